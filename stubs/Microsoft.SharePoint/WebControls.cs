// Stand-in for the SharePoint server API (Microsoft.SharePoint.WebControls): SPGridView is a
// GridView that can group its rows (and makes up for what Mono's GridView leaves out), and
// CssRegistration puts a stylesheet link into the page head.
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
  public class SPGridView : GridView
  {
    private bool creatingRows;

    // SharePoint's own pager template shows no page links; a page sets PagerTemplate to null for them
    private class NoPagerLinks : ITemplate
    {
      public void InstantiateIn(Control container) { }
    }

    public SPGridView()
    {
      PagerTemplate=new NoPagerLinks();
    }

    public bool AllowGrouping{ get; set; }
    public bool AllowGroupCollapse{ get; set; }
    public bool DisplayGroupFieldName{ get; set; }
    public string GroupField{ get; set; }
    public string GroupDescriptionField{ get; set; }

    // every field gets its cell, hidden ones too, so that cell indexes match the fields; when
    // grouping, each row starts with one leading cell
    protected override void InitializeRow(GridViewRow row,DataControlField[] fields)
    {
      if(AllowGrouping){row.Cells.Add(new TableCell());}
      DataControlCellType cellType=DataControlCellType.DataCell;
      if(row.RowType==DataControlRowType.Header){cellType=DataControlCellType.Header;}
      if(row.RowType==DataControlRowType.Footer){cellType=DataControlCellType.Footer;}
      foreach(DataControlField field in fields){
        DataControlFieldCell cell=new DataControlFieldCell(field);
        row.Cells.Add(cell);
        field.InitializeCell(cell,cellType,row.RowState,row.RowIndex);
      }
    }

    // as in ASP.NET, the header row is made and bound even when it is not shown (Mono's GridView
    // leaves it out); ShowHeader then hides it
    public override bool ShowHeader{
      get { return creatingRows || base.ShowHeader; }
      set { base.ShowHeader=value; }
    }

    // a group heading row goes before each data row whose group field value differs from the last
    protected override int CreateChildControls(IEnumerable dataSource,bool dataBinding)
    {
      creatingRows=true;
      int count=base.CreateChildControls(dataSource,dataBinding);
      creatingRows=false;
      if(AllowGrouping && dataBinding && Controls.Count>0){
        Table table=(Table)Controls[0];
        string last=null;
        for(int i=0;i<table.Rows.Count;i++){
          GridViewRow row=(GridViewRow)table.Rows[i];
          if(row.RowType!=DataControlRowType.DataRow){continue;}
          string group=Convert.ToString(DataBinder.Eval(row.DataItem,GroupField));
          if(group==last){continue;}
          last=group;
          GridViewRow heading=new GridViewRow(-1,-1,DataControlRowType.Separator,DataControlRowState.Normal);
          TableCell cell=new TableCell();
          cell.ColumnSpan=row.Cells.Count;
          cell.CssClass="ms-gb";
          cell.Text=(DisplayGroupFieldName ? GroupField+": " : "")+HttpUtility.HtmlEncode(group);
          heading.Cells.Add(cell);
          table.Rows.AddAt(i++,heading);
        }
      }
      return count;
    }

    // hidden fields keep their cells but do not render them
    protected override void PrepareControlHierarchy()
    {
      base.PrepareControlHierarchy();
      if(Controls.Count==0){return;}
      foreach(TableRow row in ((Table)Controls[0]).Rows){
        foreach(TableCell cell in row.Cells){
          DataControlFieldCell fieldCell=cell as DataControlFieldCell;
          if(fieldCell!=null){fieldCell.Visible=fieldCell.ContainingField.Visible;}
        }
      }
    }
  }

  public class CssRegistration
  {
    public static void Register(string name)
    {
      HtmlLink link=new HtmlLink();
      link.Href=name;
      link.Attributes["rel"]="stylesheet";
      link.Attributes["type"]="text/css";
      ((Page)HttpContext.Current.Handler).Header.Controls.Add(link);
    }
  }
}
