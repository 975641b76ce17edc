// Stand-in for the SharePoint server API (Microsoft.SharePoint): SharePoint cannot be had here.
// Sites, webs and lists come from plain files under the site's App_Data: the site root is the
// App_Data folder, a sub-web or a site URL's path is a folder below it, and each list is one
// XML file there (<List> with <Field Name Type>, <View Name> holding its CAML query, <Item> rows).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web;
using System.Xml;

namespace Microsoft.SharePoint
{
  public class SPSecurity
  {
    public delegate void CodeToRunElevated();

    /// <summary>
    /// Runs the delegate as the current caller with no change of identity, where SharePoint runs it
    /// under the application pool's account.
    /// </summary>
    public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
    {
      secureCode();
    }
  }

  public class SPContext
  {
    private SPSite site;

    public static SPContext Current{
      get {
        HttpContext http=HttpContext.Current;
        SPContext context=(SPContext)http.Items[typeof(SPContext)];
        if(context==null){
          context=new SPContext();
          context.site=new SPSite(http.Request.Url.GetLeftPart(UriPartial.Authority)+http.Request.ApplicationPath);
          http.Items[typeof(SPContext)]=context;
        }
        return context;
      }
    }

    public SPSite Site{ get { return site; } }
    /// <summary>
    /// Always the root web, where SharePoint gives the web that holds the requested page.
    /// </summary>
    public SPWeb Web{ get { return site.RootWeb; } }
  }

  public class SPSite : IDisposable
  {
    private string url;
    private string folder;

    public SPSite(string requestUrl)
    {
      url=requestUrl.TrimEnd('/');
      folder=HttpContext.Current.Server.MapPath("~/App_Data")+new Uri(requestUrl).AbsolutePath.TrimEnd('/');
      if(!Directory.Exists(folder)){
        throw new FileNotFoundException("The site "+requestUrl+" could not be found in the Web application.");
      }
    }

    public SPWeb RootWeb{ get { return new SPWeb(url,folder); } }

    public SPWeb OpenWeb()
    {
      return RootWeb;
    }

    public SPWeb OpenWeb(string strUrl)
    {
      string webFolder=Path.Combine(folder,strUrl.Trim('/'));
      if(!Directory.Exists(webFolder)){
        throw new FileNotFoundException("There is no Web named \"/"+strUrl.Trim('/')+"\".");
      }
      return new SPWeb(url+"/"+strUrl.Trim('/'),webFolder);
    }

    /// <summary>
    /// Frees nothing, whereas SharePoint's Dispose releases the site's resources.
    /// </summary>
    public void Dispose() { }
  }

  public class SPWeb : IDisposable
  {
    private string url;

    internal SPWeb(string webUrl,string folder)
    {
      url=webUrl;
      Lists=new SPListCollection(this,folder);
    }

    public string Url{ get { return url; } }
    public SPListCollection Lists{ get; private set; }
    public SPList SiteUserInfoList{ get { return Lists["User Information List"]; } }
    public SPRegionalSettings RegionalSettings{ get { return new SPRegionalSettings(); } }

    // the signed-in account (the server's LOGON_USER) administers the web when the User Information
    // List marks it IsSiteAdmin; an anonymous visitor does not
    public bool UserIsWebAdmin{
      get {
        string account=HttpContext.Current.Request.ServerVariables["LOGON_USER"];
        if(string.IsNullOrEmpty(account)){return false;}
        foreach(SPListItem user in SiteUserInfoList.Items){
          if(account.Equals(user["Name"]) && true.Equals(user["IsSiteAdmin"])){return true;}
        }
        return false;
      }
    }

    public void Dispose() { }
  }

  public class SPRegionalSettings
  {
    /// <summary>
    /// Uses the server's local time zone, not the time zone set on the web as SharePoint does.
    /// </summary>
    public SPTimeZone TimeZone{ get { return new SPTimeZone(); } }
    /// <summary>
    /// Comes from the thread's current culture rather than from the web's regional settings.
    /// </summary>
    public uint FirstDayOfWeek{ get { return (uint)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek; } }
  }

  public class SPTimeZone
  {
    public DateTime UTCToLocalTime(DateTime date)
    {
      return TimeZoneInfo.ConvertTimeFromUtc(date,TimeZoneInfo.Local);
    }
  }

  public class SPListCollection
  {
    private SPWeb web;
    private string folder;

    internal SPListCollection(SPWeb parentWeb,string webFolder)
    {
      web=parentWeb;
      folder=webFolder;
    }

    public SPList this[string strListName]{
      get {
        string file=Path.Combine(folder,strListName+".xml");
        if(!File.Exists(file)){
          throw new ArgumentException("List '"+strListName+"' does not exist at site with URL '"+web.Url+"'.");
        }
        XmlDocument doc=new XmlDocument();
        doc.Load(file);
        return new SPList(web,strListName,doc.DocumentElement);
      }
    }
  }

  public enum SPFieldType
  {
    Counter, Text, Note, DateTime, Number, Boolean, URL, User, Calculated, Attachments
  }

  public enum PAGETYPE
  {
    PAGE_DISPLAYFORM = 4
  }

  public class SPField
  {
    public SPFieldType Type{ get; internal set; }
  }

  public class SPFieldCollection
  {
    private Dictionary<string,SPField> fields=new Dictionary<string,SPField>();

    public bool ContainsField(string fieldName)
    {
      return fields.ContainsKey(fieldName);
    }

    public SPField this[string strDisplayName]{
      get { return fields[strDisplayName]; }
    }

    internal void Add(string name,SPFieldType type)
    {
      SPField field=new SPField();
      field.Type=type;
      fields[name]=field;
    }
  }

  public class SPView
  {
    public string Query{ get; internal set; }
  }

  public class SPViewCollection
  {
    private XmlElement list;

    internal SPViewCollection(XmlElement listElement)
    {
      list=listElement;
    }

    public SPView this[string strViewName]{
      get {
        foreach(XmlElement e in list.SelectNodes("View")){
          if(e.GetAttribute("Name")==strViewName){
            SPView view=new SPView();
            view.Query=e.InnerXml;
            return view;
          }
        }
        throw new ArgumentException("The view '"+strViewName+"' does not exist.");
      }
    }
  }

  public class SPQuery
  {
    public string Query{ get; set; }
  }

  public class SPForm
  {
    public string Url{ get; internal set; }
  }

  public class SPFormCollection
  {
    private string listTitle;

    internal SPFormCollection(string title)
    {
      listTitle=title;
    }

    /// <summary>
    /// The page type is ignored, so every request gives the display form's URL.
    /// </summary>
    public SPForm this[PAGETYPE type]{
      get {
        SPForm form=new SPForm();
        form.Url="Lists/"+listTitle+"/DispForm.aspx";
        return form;
      }
    }
  }

  public class SPList
  {
    private XmlElement element;
    private List<SPListItem> items=new List<SPListItem>();

    internal SPList(SPWeb web,string title,XmlElement listElement)
    {
      element=listElement;
      Fields=new SPFieldCollection();
      foreach(XmlElement f in element.SelectNodes("Field")){
        Fields.Add(f.GetAttribute("Name"),(SPFieldType)Enum.Parse(typeof(SPFieldType),f.GetAttribute("Type")));
      }
      Views=new SPViewCollection(element);
      Forms=new SPFormCollection(title);
      string attachments=web.Url+"/Lists/"+title+"/Attachments/";
      foreach(XmlElement i in element.SelectNodes("Item")){
        items.Add(new SPListItem(this,i,attachments));
      }
    }

    public SPFieldCollection Fields{ get; private set; }
    public SPViewCollection Views{ get; private set; }
    public SPFormCollection Forms{ get; private set; }
    public SPListItemCollection Items{ get { return new SPListItemCollection(items); } }

    /// <summary>
    /// Only the Where element is read, so OrderBy and the rest of the query are ignored and items
    /// keep their file order; CAML operators other than And, Or, Eq and Neq, which SharePoint
    /// supports, throw NotSupportedException here.
    /// </summary>
    public SPListItemCollection GetItems(SPQuery query)
    {
      XmlDocument doc=new XmlDocument();
      doc.LoadXml("<Query>"+query.Query+"</Query>");
      XmlElement where=(XmlElement)doc.DocumentElement.SelectSingleNode("Where/*");
      return new SPListItemCollection(items.FindAll(item => where==null || Matches(where,item)));
    }

    // evaluates a CAML <Where> condition: Eq and Neq on a FieldRef and a Value, joined by And / Or
    private static bool Matches(XmlElement condition,SPListItem item)
    {
      XmlNodeList operands=condition.SelectNodes("*");
      switch(condition.Name){
        case "And":
          return Matches((XmlElement)operands[0],item) && Matches((XmlElement)operands[1],item);
        case "Or":
          return Matches((XmlElement)operands[0],item) || Matches((XmlElement)operands[1],item);
        case "Eq":
        case "Neq":
          object value=item[((XmlElement)condition.SelectSingleNode("FieldRef")).GetAttribute("Name")];
          bool equal=String.Equals(
            value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd") : Convert.ToString(value,CultureInfo.InvariantCulture),
            condition.SelectSingleNode("Value").InnerText,
            StringComparison.OrdinalIgnoreCase);
          return equal==(condition.Name=="Eq");
      }
      throw new NotSupportedException("CAML element not supported: "+condition.Name);
    }
  }

  public class SPListItemCollection : IEnumerable
  {
    private List<SPListItem> items;

    internal SPListItemCollection(List<SPListItem> listItems)
    {
      items=listItems;
    }

    public int Count{ get { return items.Count; } }

    public SPListItem GetItemById(int id)
    {
      SPListItem item=items.Find(i => i.ID==id);
      if(item==null){
        throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
      }
      return item;
    }

    public IEnumerator GetEnumerator()
    {
      return items.GetEnumerator();
    }
  }

  public class SPListItem
  {
    private SPList list;
    private XmlElement element;

    internal SPListItem(SPList parentList,XmlElement itemElement,string attachmentsUrl)
    {
      list=parentList;
      element=itemElement;
      Attachments=new SPAttachmentCollection();
      Attachments.UrlPrefix=attachmentsUrl+ID+"/";
      foreach(string name in element.GetAttribute("Attachments").Split(new char[]{';'},StringSplitOptions.RemoveEmptyEntries)){
        Attachments.Add(name);
      }
    }

    public int ID{ get { return int.Parse(element.GetAttribute("ID")); } }
    public SPAttachmentCollection Attachments{ get; private set; }

    // values come typed as SharePoint gives them; person and calculated fields stay "id;#text" strings
    public object this[string fieldName]{
      get {
        if(!list.Fields.ContainsField(fieldName)){
          throw new ArgumentException("Value does not fall within the expected range.");
        }
        XmlAttribute a=element.GetAttributeNode(fieldName);
        switch(list.Fields[fieldName].Type){
          case SPFieldType.Attachments:
            return Attachments.Count>0;
          case SPFieldType.Counter:
            return a==null ? (object)null : int.Parse(a.Value);
          case SPFieldType.Number:
            return a==null ? (object)null : double.Parse(a.Value,CultureInfo.InvariantCulture);
          case SPFieldType.Boolean:
            return a==null ? (object)null : a.Value=="1";
          case SPFieldType.DateTime:
            return a==null ? (object)null : DateTime.Parse(a.Value,CultureInfo.InvariantCulture);
        }
        return a==null ? null : a.Value;
      }
    }
  }

  public class SPAttachmentCollection : List<string>
  {
    public string UrlPrefix{ get; internal set; }
  }
}
