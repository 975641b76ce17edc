// Stand-in for the SharePoint server API (Microsoft.SharePoint.WebPartPages): the base of
// SharePoint web parts. It also covers what Mono's WebPart leaves undone: Controls is the control's
// real child collection, Title is never null, Direction does not throw, CreateEditorParts exists,
// and SetPersonalizationDirty saves the personalizable values changed during the request into a
// file in App_Data (one per page and web part), which later requests load.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
  public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
  {
    private ContentDirection direction=ContentDirection.NotSet;
    private Dictionary<string,string> saved=new Dictionary<string,string>();
    private Dictionary<string,string> loaded;

    public override ControlCollection Controls{
      get { return ((Control)this).Controls; }
    }

    public override string Title{
      get { return base.Title ?? ""; }
      set { base.Title=value; }
    }

    public override ContentDirection Direction{
      get { return direction; }
      set { direction=value; }
    }

    public virtual EditorPartCollection CreateEditorParts()
    {
      return EditorPartCollection.Empty;
    }

    private string PersonalizationFile{
      get { return HttpContext.Current.Server.MapPath("~/App_Data/"+Path.GetFileName(Page.Request.FilePath)+"."+ID+".personalization"); }
    }

    private Dictionary<string,string> PersonalizableValues()
    {
      Dictionary<string,string> values=new Dictionary<string,string>();
      foreach(PropertyDescriptor p in TypeDescriptor.GetProperties(this)){
        PersonalizableAttribute a=(PersonalizableAttribute)p.Attributes[typeof(PersonalizableAttribute)];
        if(a!=null && a.IsPersonalizable){
          values[p.Name]=p.Converter.ConvertToInvariantString(p.GetValue(this));
        }
      }
      return values;
    }

    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);
      string file=PersonalizationFile;
      if(File.Exists(file)){
        PropertyDescriptorCollection properties=TypeDescriptor.GetProperties(this);
        foreach(string line in File.ReadAllLines(file)){
          string name=line.Substring(0,line.IndexOf('='));
          saved[name]=line.Substring(name.Length+1);
          properties[name].SetValue(this,properties[name].Converter.ConvertFromInvariantString(saved[name]));
        }
      }
      loaded=PersonalizableValues();
    }

    protected new void SetPersonalizationDirty()
    {
      foreach(KeyValuePair<string,string> value in PersonalizableValues()){
        if(loaded[value.Key]!=value.Value){saved[value.Key]=value.Value;}
      }
      List<string> lines=new List<string>();
      foreach(KeyValuePair<string,string> value in saved){lines.Add(value.Key+"="+value.Value);}
      File.WriteAllLines(PersonalizationFile,lines.ToArray());
    }
  }
}
