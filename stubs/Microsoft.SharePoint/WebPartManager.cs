// Stand-in for the SharePoint server API's page side: the Web Parts manager that SharePoint pages
// carry (Mono's System.Web has none).
// The display mode comes from the request's DisplayMode parameter (Edit, Design), as SharePoint's
// page URLs give it; without one the page is browsed.
using System;
using System.Web.UI;

namespace System.Web.UI.WebControls.WebParts
{
  public class WebPartDisplayMode
  {
    internal WebPartDisplayMode(string name)
    {
      Name=name;
    }

    public string Name{ get; private set; }
  }

  public class WebPartManager : Control
  {
    public static readonly WebPartDisplayMode BrowseDisplayMode=new WebPartDisplayMode("Browse");
    public static readonly WebPartDisplayMode DesignDisplayMode=new WebPartDisplayMode("Design");
    public static readonly WebPartDisplayMode EditDisplayMode=new WebPartDisplayMode("Edit");

    public static WebPartManager GetCurrentWebPartManager(Page page)
    {
      return (WebPartManager)page.Items[typeof(WebPartManager)];
    }

    public WebPartDisplayMode DisplayMode{
      get {
        switch(Page.Request["DisplayMode"]){
          case "Edit": return EditDisplayMode;
          case "Design": return DesignDisplayMode;
        }
        return BrowseDisplayMode;
      }
    }

    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);
      Page.Items[typeof(WebPartManager)]=this;
    }
  }
}
