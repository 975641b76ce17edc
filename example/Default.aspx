<%@ Page Language="C#" %>
<%@ Register TagPrefix="wp" Namespace="System.Web.UI.WebControls.WebParts" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="elnotor" Namespace="ElnoTor" Assembly="ElnoTor" %>
<script runat="server">
  // in edit mode the tool pane shows the web part's editor parts, rendered after the web part
  void Page_Load(object sender, EventArgs e)
  {
    if (Manager.DisplayMode == WebPartManager.EditDisplayMode) {
      ToolPane.SetRenderMethodDelegate(delegate(HtmlTextWriter writer, Control container) {
        foreach (EditorPart part in Birthdays.CreateEditorParts()) part.RenderControl(writer);
      });
    }
  }
</script>
<html>
<head runat="server"><title>Birthdays</title></head>
<body>
<form id="Page" runat="server" method="get">
<wp:WebPartManager ID="Manager" runat="server" />
<elnotor:BelbeTra ID="Birthdays" runat="server" Title="Birthdays" ListName="Employees"
  Template="Attachments;Title|Name;Birthday;Email;Manager/user" DaysToShow="365" ShowHeaderRow="true" />
<asp:PlaceHolder ID="ToolPane" runat="server" />
</form>
</body>
</html>
