/*
 * Lists SharePoint list items whose birthday or anniversary falls into a window around the site's
 * current date, renders them as an HTML grid and can e-mail the people who match today.
 * CreateChildControls parses the Options string, works out site-local time and builds an
 * SPGridView. OnLoad picks the field template, calls PopulateDataset to filter list items into a
 * DataTable and binds the grid. During binding, gv_RowDataBound decides on the header row whether
 * mail may go out, then rewrites each data cell into HTML and sends mail for today's birthdays.
 * RenderContents writes the license notice, header, grid, footer and collected messages.
 * User-visible errors accumulate in lit for every viewer, while diagnostics collect in dmp and are
 * written only when tracing is on.
 */
using System;

using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

using System.Configuration;
using System.Data;
using System.Drawing;
using System.IO;
using System.Collections;
using System.Collections.Specialized;

using System.ComponentModel;

namespace ElnoTor
{
  /// <summary>
  /// Property setters only store values; all parsing happens per request in CreateChildControls,
  /// OnLoad and PopulateDataset, so a changed property takes effect on the next page load.
  /// </summary>
  public class BelbeTra : Microsoft.SharePoint.WebPartPages.WebPart	{


    protected string _SiteName="";
    protected string _ListName="";
    protected string _ViewName="";
    /// <summary>
    /// Used only when the AEBD_Birthday app setting is empty; OnLoad resolves the effective name
    /// into birthdayColumn.
    /// </summary>
    protected string _BirthdateColumn="Birthday";
    /// <summary>
    /// Semicolon-separated column specification parsed by PopulateDataset; a template query-string
    /// parameter replaces it for one request, and an empty template leaves the grid unbound.
    /// </summary>
    protected string _Template="";
    /// <summary>
    /// Both day counts are replaced per request by the future and past query-string values, then
    /// PopulateDataset turns them into the fromDate..toDate window.
    /// </summary>
    protected int _DaysToShow=7;
    protected int _DaysPast=1;
    protected bool _OnlyCurrentYear=false;
    protected bool _OnlyCurrentMonth=false;
    protected bool _OnlyCurrentWeek = false;
    /// <summary>
    /// Length N of the anniversary cycle; PopulateDataset multiplies it by 365.25, so N=5 targets
    /// about day 1826 after the start date.
    /// </summary>
    protected int _AnniversaryYears=0;

		
		/// <summary>
		/// Selects which date column PopulateDataset tests and which rule it applies; the numeric
		/// values are what the personalized property stores.
		/// </summary>
		public enum ViewOptions
		{
			Birthdays = 0,
			Anniversaries = 1,
			Yearly_Anniversaries = 2,
			Every_N_Years_Anniversaries = 3,
      New_Hires = 4
		}

		
    /// <summary>
    /// Birthdays uses the birthday column; every other option uses the anniversary column, and
    /// PopulateDataset stops with a message if that column is missing.
    /// </summary>
    protected ViewOptions _ViewOption=ViewOptions.Birthdays;
    /// <summary>
    /// Any value above zero turns on grid paging with this page size even when EnablePaging is
    /// false; EnablePaging only adds the page-change handler and the pager position.
    /// </summary>
    protected int _RowLimit=0;
    protected bool _EnablePaging=false;
    protected int _ThumbnailHeight=0;
    protected string _DefaultThumbnail="";
    protected string _HeaderText="Congratulations!";
    protected string _ImageURL="";
    protected int _HeaderHeight=0;
    protected bool _ShowHeaderRow=false;
    protected string _BGColor="";
    protected string _DetailsField="";
    protected string _Localization="";
    /// <summary>
    /// Pipe-separated key=value pairs read in CreateChildControls, for example log=1|photostyle=2;
    /// keys are case-insensitive and unknown keys are ignored.
    /// </summary>
    protected string _Options="";
    protected string _LicenseKey="";
    /// <summary>
    /// MinValue means no first render has been recorded yet; OnPreRender stamps it and the
    /// evaluation period in RenderContents counts from it.
    /// </summary>
    protected DateTime _InstallDate=DateTime.MinValue;
    protected bool _SendEmails=false;
    protected string _Subject="Happy Birthday!";
    protected string _EmailTemplate="";
    protected string _MailColumn="";
    protected string _SentBy="";
    protected string _Tester="";

    /// <summary>
    /// License status text shown after the grid; an empty string means there is nothing to report.
    /// </summary>
    private string lic="";
    /// <summary>
    /// Collects user-visible error text from every stage; RenderContents writes it out for every
    /// viewer, not only when tracing.
    /// </summary>
    private string lit="";
    /// <summary>
    /// Set false by OnLoad when no field template exists; RenderContents then skips the empty-grid
    /// check and the grid, since myTable was never built.
    /// </summary>
    private bool gvOK=true;
    private string AEBDVisit="";
    /// <summary>
    /// Date column for anniversary views; the hiredatecolumn option or a template column named
    /// Anniversary replaces this default.
    /// </summary>
    private string anniversaryColumn="HireDate";
    private string emptyDataText="";
    private string detailURL="";
    private string AESDImageColumn="";
    private string birthdayColumn="";
    /// <summary>
    /// HTML list-item trace buffer appended throughout the request and written only when trace is
    /// true; several steps add to it even without tracing.
    /// </summary>
    private string dmp="";
    private bool hasIDColumn = true;
    /// <summary>
    /// Created in CreateChildControls, filled with BoundFields in PopulateDataset and bound in
    /// OnLoad; RowDataBound events drive all cell rendering.
    /// </summary>
    private Microsoft.SharePoint.WebControls.SPGridView gv;
    private System.Data.DataTable myTable;
    private bool trace=false;
    private System.Web.UI.LiteralControl headText;
    /// <summary>
    /// Default .NET format for date cells; "m" is the month-and-day pattern. The AEBD_DateFormat
    /// app setting, then the dateformat option, replace it, and a per-column ~format replaces both.
    /// </summary>
    private string dateFormat="m";
    private string blinkingStar="";
    private int thumbHeight=0;
    /// <summary>
    /// Split from Localization as singular;plural;empty text: entries 0 and 1 label year counts and
    /// entry 2 controls the empty-grid message.
    /// </summary>
    private string[] localeString;
    private bool userImgBorder=false;
    /// <summary>
    /// These six arrays are parallel with one entry per template column: cleaned names, raw entries
    /// (for the ! hide flag), format or expression, inline CSS, per-column date format and header
    /// text.
    /// </summary>
    private string[] columns;
    private string[] hiddens;
    private string[] formats;
    private string[] styles;
    private string[] dateFmt;
    private string[] headers;
    private string pageURL;
    /// <summary>
    /// Days added to shown birthday and anniversary dates, from the AEBD_DateOffset app setting; it
    /// affects display and the same-day check, not which items PopulateDataset selects.
    /// </summary>
    private int dateOffset=0;
    /// <summary>
    /// CreateChildControls appends the page path and web part ID, so each web part instance on each
    /// page tracks its own last mail run.
    /// </summary>
    private string mailCacheKey="AEBDmailjob";
    /// <summary>
    /// Current time in the root web's regional time zone; the selection window and the birthday
    /// same-day check use it instead of server time.
    /// </summary>
    private DateTime siteNow;
    private DateTime siteToday;
    private bool suppressIfEmpty=false;
    /// <summary>
    /// Farm major version: 14 and above opens details in a modal dialog, 15 and above switches to
    /// /_layouts/15 image paths and the newer presence markup.
    /// </summary>
    private int SPVersion=0;
    private int rowCount;
    private bool sendEmails;
    /// <summary>
    /// Set in the header row handler when the page is in edit or design mode, which blocks mail.
    /// </summary>
    private bool wpEditing=false;
    private bool pageDesignMode=false;
    private int traceLevel=0;
    private bool disabled=false;
    private int nbrRows=0;
    private string headerCSS="";
    private string cssStyle="";
    private string customSortBy="";
    private string bDayGreeting="";
    private string userDetailColumns="";
    private string alternateRowColor="";
    private string footer="";
    private string fontAwesomeStyle="";
    private string headerDateFormat="d";
    private string photoStyle="";
    private bool roundedPhotos=false;
    private bool squaredPhotos=false;
    private bool logging=false;
    private string groupBy="";
    private int SPBuild;
    /// <summary>
    /// Level from the aetrace query parameter: below 100 OnPreRender stops early, below 200
    /// RenderContents writes only the trace list; 9999 leaves both fully active.
    /// </summary>
    private int aetrace=9999;
    private string testRecipient="";
    /// <summary>
    /// Template used for this request; when it differs from _Template it came from the query
    /// string, and headers, dates and expression templates are then HTML-encoded.
    /// </summary>
    private string fieldTemplate="";
    /// <summary>
    /// Effective day counts after query-string overrides; gv_RowDataBound reuses daysToShow when it
    /// renders template expressions.
    /// </summary>
    private int daysToShow=7;
    private int daysPast=1;
    private string layoutsPath="";
    private string wpID="";
    private string mailSubject="";
    /// <summary>
    /// Static, so the last evaluation message set by any instance is shared across the application
    /// domain.
    /// </summary>
    public static string licenseInfo="";
    
    /// <summary>
    /// Empty uses the current web; a value starting with http opens that site collection, and any
    /// other value is opened as a web path under the current site collection.
    /// </summary>
    [WebBrowsable(true),
    WebDescription("Enter the name of the site"),
     Personalizable, WebDisplayName("Site Name")]
    public string SiteName{
      get { return _SiteName; }
      set {_SiteName=value; }
    }
    
    /// <summary>
    /// A list query-string parameter overrides this name for the request.
    /// </summary>
    [WebBrowsable(true),
     WebDescription("Enter the name of the list"),
     Personalizable, WebDisplayName("List Name")]
    public string ListName
    {
      get { return _ListName; }
      set { _ListName=value; }
    }
    
    /// <summary>
    /// When set, only the view's query text is copied into a new SPQuery, so its filter and order
    /// apply but not its column selection.
    /// </summary>
    [WebBrowsable(true),
     WebDisplayName("View Name"),
     WebDescription("Enter the name of the List View (optional)"),
     Personalizable()]
    public string ViewName{
      get { return _ViewName; }
      set {_ViewName=value; }
    }

    [WebBrowsable(true),
     WebDescription("Enter the name of the List column containing the birthdate"),
     WebDisplayName("Birthdate List Column Name"),
     Personalizable()]
    public string BirthdateColumn{
      get { return _BirthdateColumn; }
      set {_BirthdateColumn=value; }
    }

    /// <summary>
    /// Each entry is a column name with optional prefixes (! hidden, ^ no wrap, * or ** sort
    /// ascending or descending) and suffixes (/user, |Header, =expression, :css~dateformat), parsed
    /// by PopulateDataset.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Enter the Sharepoint List fields (separated by semicolons) to be displayed"),
     WebDisplayName("Field Template")]
    public string Template{
      get { return _Template; }
      set {_Template=value; }
    }
    
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Enter the number of upcoming Days to include"),
     WebDisplayName("Nbr. of Days to show")]
    public int DaysToShow{
      get { return _DaysToShow; }
      set {_DaysToShow=value; }
    }
    
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Enter the number of past Days to include"),
     WebDisplayName("Nbr. of Days past")]
    public int DaysPast{
      get { return _DaysPast; }
      set {_DaysPast=value; }
    }
    
    /// <summary>
    /// If several of the year, month and week flags are set, PopulateDataset applies them in that
    /// order, so week wins over month and month over year.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Show all anniversaries that fall into the current year"),
     WebDisplayName("Expand range to current year")]
    public bool OnlyCurrentYear{
      get { return _OnlyCurrentYear; }
      set {_OnlyCurrentYear=value; }
    }

    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Show only entries that fall into the current month's range"),
     WebDisplayName("Restrict range to current month")]
    public bool OnlyCurrentMonth{
      get { return _OnlyCurrentMonth; }
      set {_OnlyCurrentMonth=value; }
    }
    
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Show only entries that fall into the current week"),
     WebDisplayName("Restrict range to current week")]
    public bool OnlyCurrentWeek
    {
      get { return _OnlyCurrentWeek; }
      set { _OnlyCurrentWeek = value;}
    }

    /// <summary>
    /// The every-N-years view also divides by this value, so it must be at least 1 there; a zero
    /// makes each item fail as a Date Error.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Enter the number of anniversary years (enter 0 for birthdays)"),
     WebDisplayName("Anniversary (Years)")]
    public int AnniversaryYears{
      get { return _AnniversaryYears; }
      set {_AnniversaryYears=value; }
    }
    
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Select an anniversary type"),
     WebDisplayName("Anniversary Type")]
    public ViewOptions ViewOption
    {
      get { return _ViewOption; }
      set { _ViewOption=value; }
    }
    
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("restrict the number of users returned. Set to zero to show all users"),
     WebDisplayName("Max. nbr. of Rows displayed")]
    public int RowLimit{
      get { return _RowLimit; }
      set {_RowLimit=value; }
    }    
    
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Enable paging according to the 'Max. nbr. of Rows displayed' setting"),
     WebDisplayName("Enable Paging")]
    public bool EnablePaging{
      get { return _EnablePaging; }
      set {_EnablePaging=value; }
    }
    
    /// <summary>
    /// Despite the name, it becomes the width attribute of plain images and both width and height
    /// of styled photos; 0 leaves plain images at natural size.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Enter the width of the User's thumnail image in pixels (0=default size)"),
     WebDisplayName("User Picture Width")]
    public int ThumbnailHeight{
      get { return _ThumbnailHeight; }
      set {_ThumbnailHeight=value; }
    }
    
    /// <summary>
    /// Shown when an image cell is empty; for the Attachments column, {Column} placeholders are
    /// filled from the same row.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Use the default image if no user image is available"),
     WebDisplayName("Default User Image")]
    public string DefaultThumbnail{
      get { return _DefaultThumbnail; }
      set {_DefaultThumbnail=value; }
    }
    
    /// <summary>
    /// Supports /empty=alternative text for an empty grid, a {date} placeholder and one {fa-name}
    /// icon placeholder, all resolved in RenderContents.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Enter the optional header text"),
     WebDisplayName("Header Text")]
    public string HeaderText{
      get { return _HeaderText; }
      set {_HeaderText=value; }
    }
    
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Enter the optional header background image URL"),
     WebDisplayName("Header Image URL")]
    public string ImageURL{
      get { return _ImageURL; }
      set {_ImageURL=value; }
    }
    
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Enter the optional header height in pixels"),
     WebDisplayName("Header Height")]
    public int HeaderHeight{
      get { return _HeaderHeight; }
      set {_HeaderHeight=value; }
    }
    
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Show or hide the column headers"),
     WebDisplayName("Show Column Headers")]
    public bool ShowHeaderRow{
      get { return _ShowHeaderRow; }
      set {_ShowHeaderRow=value; }
    }
    
    /// <summary>
    /// A value ending in .jpg, .gif or .png becomes a background image; anything else is used as a
    /// CSS background color.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Enter the optional background color"),
     WebDisplayName("Background Color")]
    public string BGColor{
      get { return _BGColor; }
      set {_BGColor=value; }
    }
    
    /// <summary>
    /// Naming a column here appends a hidden ID column to the template and turns this column's
    /// cells into links to the list's display form.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("optionally enter the name of the column to be used as a link to the user's details page"),
     WebDisplayName("Details Link")]
    public string DetailsField{
      get { return _DetailsField; }
      set {_DetailsField=value; }
    }
    
    /// <summary>
    /// Format singular;plural;empty text; a third entry of hide suppresses an empty grid, and a
    /// first entry of none turns off year counts in expressions.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Enter the localized UI strings"),
     WebDisplayName("Localization")]
    public string Localization{
      get { return _Localization; }
      set {_Localization=value; }
    }
    
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Enter additional web part options as needed"),
     WebDisplayName("Options")]
    public string Options{
      get { return _Options; }
      set {_Options=value; }
    }
    
    /// <summary>
    /// When empty, RenderContents looks in the AEBD and AEWB app settings and then in a License.txt
    /// file.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     WebDescription("Enter your Product License Key"),
     WebDisplayName("License Key")]
    public string LicenseKey{
      get { return _LicenseKey; }
      set {_LicenseKey=value; }
    }
    
    /// <summary>
    /// Not shown in the tool pane; it is written once by OnPreRender and persisted through
    /// personalization.
    /// </summary>
    [WebBrowsable(false),
     Personalizable(),
     WebDisplayName("Install Date")]
    public DateTime InstallDate{
      get { return _InstallDate; }
      set {_InstallDate=value; }
    }

    /// <summary>
    /// Mail goes out only when this is on and EmailTemplate is non-empty, and then still subject to
    /// the daily cache check in gv_RowDataBound.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     Category("E-Mail Configuration"),
     WebDisplayName("Enable E-Mails"),
     WebDescription("Send e-mails to users having their brithday or anniversary")]
    public bool SendEmails{
      get { return _SendEmails; }
      set {_SendEmails=value; }
    }

    [WebBrowsable(true),
     Personalizable(),
     Category("E-Mail Configuration"),
     WebDisplayName("Mail Subject"),
     WebDescription("Enter the e-mail Subject")]
    public string Subject{
      get { return _Subject; }
      set {_Subject=value; }
    }

    /// <summary>
    /// {Column} and {Column/n} placeholders are replaced per matching row, ¬ becomes a line break,
    /// and a trailing /plaintext drops the HTML content type.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     Category("E-Mail Configuration"),
     WebDisplayName("E-Mail Template"),
     WebDescription("Enter the custom E-Mail template")]
    public string EmailTemplate{
      get { return _EmailTemplate; }
      set {_EmailTemplate=value; }
    }

    /// <summary>
    /// A value containing @ is taken as a fixed recipient address for every mail instead of a
    /// column name.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     Category("E-Mail Configuration"),
     WebDisplayName("E-Mail Column Name"),
     WebDescription("Enter the list column name of the column that contains the user's e-mail address")]
    public string MailColumn{
      get { return _MailColumn; }
      set {_MailColumn=value; }
    }

    [WebBrowsable(true),
     Personalizable(),
     Category("E-Mail Configuration"),
     WebDisplayName("Sender E-Mail"),
     WebDescription("Enter the sender e-mail address")]
    public string SentBy{
      get { return _SentBy; }
      set {_SentBy=value; }
    }

    /// <summary>
    /// A non-empty address receives every mail in place of the list recipients and allows repeat
    /// runs on the same day; a trailing /notest keeps the redirect but restores the once-a-day
    /// limit.
    /// </summary>
    [WebBrowsable(true),
     Personalizable(),
     Category("E-Mail Configuration"),
     WebDisplayName("Test Recipient"),
     WebDescription("Enter the e-mail address of the test recipient")]
    public string Tester{
      get { return _Tester; }
      set {_Tester=value; }
    }

		
		
    /// <summary>
    /// Returns one custom editor part; its ID is derived from the web part ID so several instances
    /// on a page don't collide.
    /// </summary>
    public override	
    EditorPartCollection CreateEditorParts()
    {
			var editorParts = new System.Collections.ArrayList();
			var editorPart = new MyEditor();
			editorPart.ID = this.ID + "_editorPart";
			
			editorParts.Add(editorPart);
			return new EditorPartCollection(editorParts);		
    }

    
    
    /// <summary>
    /// Appends one line to aelog.txt under the layouts folder, only when the log=1 option is set;
    /// layoutsPath must already be set by CreateChildControls.
    /// </summary>
    private void LogEvent(string message)
    {
      if(logging){
        // Runs as the application pool identity, so the file write does not depend on the visiting
        // user's rights.
        SPSecurity.CodeToRunElevated writeLogLine =new SPSecurity.CodeToRunElevated(delegate()
        {
          System.IO.StreamWriter writer = new 
            StreamWriter(layoutsPath+"\\aelog.txt",true);
          writer.WriteLine("AEBD "+DateTime.Now.ToString()+"|"+wpID+":"+message);
          writer.Close();
        });
        SPSecurity.RunWithElevatedPrivileges(writeLogLine);
      }
    }
    
    
    /// <summary>
    /// Builds and sends one mail from a matching row: walks the DataTable columns in template
    /// order, cleans each cell text, fills body and subject placeholders and takes the recipient
    /// from the mail column. The birthdays flag is not read.
    /// </summary>
    private void SendMail(TableCellCollection cells,bool birthdays)
    {
      string r,testPrefix="";
      int b2,e2;
      if(trace){dmp+="<li>Sending Mail..";}
      string content=_EmailTemplate;
      string subject=_Subject;
      string rcpt="";
      bool isPlainText=false;
      bool isAddressWithinList = _MailColumn.Contains("@");
      if(content.EndsWith("/plaintext")){
        content=content.Replace("/plaintext","");
        isPlainText=true;
      }
			
			// Stops one short of the DataTable's column count; with grouping on, each cell index
			// is shifted by one past the group cell.
			for (int i = 0; i < myTable.Columns.Count-1; i++)
			{
        r=cells[i].Text;
        if(gv.AllowGrouping){r=cells[i+1].Text;}
        // The first two cell values form a short label used only in the trace log line.
        if(i==0){testPrefix=r;}
        if(i==1){testPrefix+=","+r;}
        // Lookup and calculated values arrive as id;#value: the prefix is dropped and a trailing
        // .00000 decimal part cut, so 5;#3.00000000 becomes 3.
        int p = r.IndexOf(";#");
        if(p>0){
          r = r.Substring(p + 2);
          if (r.Contains(".00000"))
          {
            p = r.IndexOf(".00000");
            r =r.Substring(0,p);
          }
        }
        string colname=myTable.Columns[i].ColumnName;
        dmp+="<br>Mail Template Column:"+colname+"="+r;
        if(colname==_MailColumn){
					rcpt = r;
					// Mail cells already turned into mailto anchors earlier in this row are
					// unwrapped: the address is the text between mailto: (7 characters) and the
					// closing '>.
					if(rcpt.StartsWith("<a ")){
            b2 = r.IndexOf("mailto:");
            e2 = r.IndexOf("'>", b2+1);
            rcpt = r.Substring(b2+7, e2-b2-7);
          }
        }
        // Cells earlier in the row may already hold rendered HTML, which is substituted as it
        // stands.
        content=content.Replace("{"+colname+"}", r);
        content=content.Replace("{"+colname+"/n}", r);  // for ending with CrLf
        // ¬ in the template marks a CRLF line break in the mail body.
        content=content.Replace("¬","\r\n");
        subject=subject.Replace("{"+colname+"}", r);
      }
      if(trace){dmp+="<li>Body="+content;}
      // Recipient precedence: a fixed address in MailColumn, then the test recipient, then the
      // row's own address.
      if(isAddressWithinList){
        rcpt=_MailColumn;
      } else {
        if(!String.IsNullOrEmpty(testRecipient)){
          rcpt=testRecipient;
        }
      }
      if(trace){dmp+="<br>sending to:"+rcpt;}
      // &nbsp; is what an empty grid cell holds, so it counts as no address.
      if(!String.IsNullOrEmpty(rcpt) && rcpt!="&nbsp;")
      {
        if(trace){dmp+="<br>creating message header";}
        StringDictionary headers = new StringDictionary();
        if(trace){dmp+="<br>sending to:"+rcpt;}
        if(isAddressWithinList){
          rcpt=_MailColumn;
        } else {
          if(!String.IsNullOrEmpty(testRecipient)){
            rcpt=testRecipient;
          }
        }
        headers.Add("to",rcpt);
        if(trace){dmp+="<br>creating sender";}
        headers.Add("from",_SentBy);
        headers.Add("subject",subject);
        // Omitting the content-type header sends the body as plain text.
        if(!isPlainText){
          headers.Add("content-type","text/html");
        }
        if(trace){
          dmp+="<br>sending mail..";
          LogEvent("Mail:"+testPrefix);
        }
        // Sent through the current web's SharePoint mail settings; exceptions are not caught here
        // and surface as a row error for the birthday column.
        SPUtility.SendEmail(
          SPContext.Current.Web,
          headers,
          content);
      }
    }

    /// <summary>
    /// Rebinds the sorted DefaultView at the new page index; a failure is shown to viewers through
    /// lit.
    /// </summary>
    protected void gv_PageIndexChanging(object sender, GridViewPageEventArgs e)
    {
      if(trace){dmp+="<li><b>PageIndexChanging</b>="+e.NewPageIndex;}
      try{
        gv.PageIndex = e.NewPageIndex;
        gv.PageSize = _RowLimit;
        gv.DataBind();
      }
      catch(Exception x){lit+="<br>Page Index Error:"+x.Message;}
    }
    

    /// <summary>
    /// On the header row, decides once per bind whether mail may be sent; on each data row,
    /// rewrites every column's cell into HTML according to its name, format and style.
    /// </summary>
    protected void gv_RowDataBound(object sender, GridViewRowEventArgs e)
    {
      int n,n1,userID,b;
      string[] author;
      DateTime dt;
      string s,imgW,imgStyle;
			// columns has one entry per template column, including the hidden ID column added for
			// DetailsField.
			int colNbr = columns.Length;
      
      if(e.Row.RowType == DataControlRowType.Header)
      {
        // With grouping on, cell 0 is treated as the group cell, so template column i sits in cell
        // i+1.
        for (int i = 0; i < colNbr; i++) {
          int colOfs=i;
          if(gv.AllowGrouping){colOfs=i+1;}
          if(trace){dmp+="<li>Header="+(colOfs)+"|"+e.Row.Cells[colOfs].Text;}
          e.Row.Cells[colOfs].HorizontalAlign=HorizontalAlign.Left;
          if(!string.IsNullOrEmpty(headerCSS)){
            e.Row.Cells[colOfs].Attributes.Add("style",headerCSS);
          }
        }
        //  SEND EMAILS?
        sendEmails= _SendEmails && !string.IsNullOrEmpty(_EmailTemplate);
        // The mail decision starts from the properties and is then changed by the cache entry, the
        // query string and the display mode, in that order.
        DateTime today=DateTime.Today;
        testRecipient=_Tester;
				// /notest is stripped so the remaining text is a usable address.
				bool testerIgnore = testRecipient.EndsWith("/notest");
				if (testerIgnore) { testRecipient = testRecipient.Replace("/notest", ""); }
        // The cache value is the last run as year-month-day; when it equals today, mail is skipped
        // unless a test recipient without /notest is set.
        if(HttpContext.Current.Cache[mailCacheKey]!=null){
          string lastRun=(string)HttpContext.Current.Cache[mailCacheKey];
          string[] tm=lastRun.Split('-');
          if(trace){dmp+="<li>Mail Job last ran on:"+lastRun;}
          LogEvent("MailJob:"+lastRun);
          // if running between 0:00-03:59 only run once per day
          if(today.Hour<4)  // between midnight and 4am
          {
            // Unpadded numbers compared as strings, matching the format written by Cache.Insert
            // below.
            if(tm[0]==today.Year.ToString())
            {
              if(tm[1]==today.Month.ToString())
              {
                if(tm[2]==today.Day.ToString())
                {
                  if(String.IsNullOrEmpty(testRecipient) || testerIgnore)
                  {
                    sendEmails=false;
                  }
                }
              }
            }
          }
          // A web admin can force a run with aeflush, but only when a previous run is cached.
          if(HttpContext.Current.Request.QueryString["aeflush"]!=null && SPContext.Current.Web.UserIsWebAdmin){
            sendEmails=true;
          }
          if(trace){dmp+="/"+sendEmails;}
          LogEvent("MailJob:"+lastRun+"|"+sendEmails);
        } else {
          LogEvent("MailCheck:"+sendEmails);
        }
        // emails=1 from a web admin forces sending whether or not a run is cached.
        if(this.Page.Request.QueryString["emails"]=="1" && SPContext.Current.Web.UserIsWebAdmin){
          sendEmails=true;
        }

        /* test for Web Part Edit Mode */
        try{
          // Edit or design mode always blocks mail, overriding both query-string forces.
          WebPartManager wpm = WebPartManager.GetCurrentWebPartManager(this.Page);
          if (wpm != null){
            if (wpm.DisplayMode == WebPartManager.EditDisplayMode){
              wpEditing = true;
            }
            if(trace){dmp+="<li>wpManager="+wpEditing;}
            if (wpm.DisplayMode == WebPartManager.DesignDisplayMode){
              pageDesignMode = true;
            }
            if(trace){dmp+="<li>DesignMode="+pageDesignMode;}
            if(wpEditing || pageDesignMode){sendEmails=false;}
          }
        }
        catch(Exception ex){
          dmp+="<li>Web Part Manager Error: "+ex.Message;
        }
        if(trace){dmp+="<li>Update Mail Cache..";}
        // Today is stamped only when mail will actually go out; the entry expires 24 hours after
        // insertion, with no sliding expiration.
        if(sendEmails){
          HttpContext.Current.Cache.Insert(
            mailCacheKey,
            today.Year
            +"-"+today.Month
            +"-"+today.Day,
            null,
            DateTime.Now.AddHours(24d),
            System.TimeSpan.Zero);
        }
        if(trace){dmp+="<li>Send E-Mails="+sendEmails;}
      }
      else if (e.Row.RowType == DataControlRowType.DataRow)
      {
        // rowCount makes the presence element ids unique per row.
        rowCount++;
        try{
          // Each column has its own try, so one bad cell is reported and the rest of the row still
          // renders.
          for(int i = 0; i < columns.Length; i++)
          {
            try{
              string fmt="";
              int colOfs=i;
              if(gv.AllowGrouping){colOfs=i+1;}
              e.Row.Cells[colOfs].Style.Add("vertical-align","middle");
              e.Row.Cells[colOfs].Style.Add("padding-left","4px");
              // A ^ prefix in the raw template entry turns off wrapping for this column.
              if(formats[i].StartsWith("^")){e.Row.Cells[colOfs].Wrap=false;}
              string cellText=e.Row.Cells[colOfs].Text;
              if(!String.IsNullOrEmpty(cellText))
              {
                // Holds the URL of the item's first attachment, shown as a photo.
                if(myTable.Columns[i].ColumnName=="Attachments"){
                  imgW="";
                  if(thumbHeight!=0){imgW=" width="+thumbHeight;}
                  imgStyle="";
                  if(userImgBorder){
                    imgStyle=" style='border:1px solid silver;padding:2px'";
                  }
                  if(cellText!="&nbsp;")
                  {
                    // photostyle 1 or 2 renders a cropped background-image div instead of an img
                    // tag.
                    if(roundedPhotos||squaredPhotos)
                    {
                      e.Row.Cells[colOfs].Text="<div class=AEBDphoto style='"+photoStyle.Replace("[photo]",cellText)+"'></div>";
                    } else {
                       e.Row.Cells[colOfs].Text="<img src='"+cellText+"' border=0"+imgW+imgStyle+">";
                    }
                  }
                  else if(!String.IsNullOrEmpty(_DefaultThumbnail))
                  {
                    s=_DefaultThumbnail;
                    if(s.Contains("{"))
                    {
                      // Placeholders use DataTable column names; n0+colOfs-i turns a table column
                      // index into the cell index in this row.
                      for(int n0=0;n0<myTable.Columns.Count;n0++)
                      {
                        if (s.Contains("{" + myTable.Columns[n0] + "}"))
                        {
                          s = s.Replace("{" + myTable.Columns[n0] + "}",
                            e.Row.Cells[n0+colOfs-i].Text);
                        }
                      }
                    }
                    e.Row.Cells[colOfs].Text="<img src='"+s+"' border=0"+imgW+imgStyle+">";
                  }

                }
                else if( myTable.Columns[i].ColumnName==AESDImageColumn
                         || myTable.Columns[i].ColumnName.ToLower()=="pictureurl")
                {
                  imgW="";
                  if(thumbHeight!=0){imgW=" width="+thumbHeight;}
                  imgStyle="";
                  if(userImgBorder){
                    imgStyle=" style='border:1px solid silver;padding:2px'";
                  }
                  if(cellText!="&nbsp;")
                  {
                    // Strips an id;# prefix and the description after the first comma of a URL
                    // field value, which is stored as url, description.
                    if(cellText.Contains(";#")){
                      n1=cellText.IndexOf(";#");
                      cellText=cellText.Substring(n1+2);
                    }
                    n=cellText.IndexOf(",");
                    if(n>=0){cellText=cellText.Substring(0,n);}
                    
                    if(roundedPhotos||squaredPhotos)
                    {
                      e.Row.Cells[colOfs].Text="<div class=AEBDphoto style='"+photoStyle.Replace("[photo]",cellText)+"'></div>";
                    } else {
                    
                      e.Row.Cells[colOfs].Text=
                        "<img src='"
                        +cellText
                        +"' border=0"
                        +imgW
                        +imgStyle+">";
                    }
                  }
                  else if(!String.IsNullOrEmpty(_DefaultThumbnail))
                  {
                    e.Row.Cells[colOfs].Text="<img src='"+_DefaultThumbnail+"' border=0"+imgW+imgStyle+">";
                  }
                }
                else if(myTable.Columns[i].ColumnName=="Presence")
                {
                  // The presence icon is keyed by the cell value, which PopulateDataset fills from
                  // the Email field.
                  string pawn="<span><img border=0 height=\"12\" src=\"/_layouts/images/imnhdr.gif\" onload=\"IMNRC('"+cellText+"')\" ShowOfflinePawn=\"1\" alt=\"presence info\" id=\"AEBDW_pawn"+rowCount+"_"+cellText+"\" >&nbsp;</span>";
                  if(SPVersion>=15){
                    pawn="<span class='ms-imnSpan'><a class='ms-imnlink ms-spimn-presenceLink' onclick='IMNImageOnClick(event);return false;' href='#'><span class='ms-spimn-presenceWrapper ms-imnImg ms-spimn-imgSize-10x10'><img name='imnmark' title='' class='ms-spimn-img ms-spimn-presence-offline-10x10x32' id='imn_"+rowCount+",type=smtp' alt='Offline' src='/_layouts/15/images/spimn.png' sip='"+cellText+"' showofflinepawn='1'></span></a></span>";
                  }
                  e.Row.Cells[colOfs].Text=pawn;
                }
                else if(myTable.Columns[i].ColumnName==birthdayColumn && cellText!="&nbsp;")
                {
                  fmt=dateFormat;
                  if(!String.IsNullOrEmpty(dateFmt[i])){fmt=dateFmt[i];}
                  dt=DateTime.Parse(e.Row.Cells[colOfs].Text);
                  if(trace){dmp+="<br>Birthdate="+dt.ToShortDateString();}
                  if(dateOffset!=0){
                    dt=dt.AddDays(dateOffset);
                  }
                  e.Row.Cells[colOfs].Text=String.Format("{0:"+fmt+"}",dt);
                  // Dates are encoded when the template came from the query string.
                  if(fieldTemplate!=_Template){e.Row.Cells[colOfs].Text=SPHttpUtility.HtmlEncode(e.Row.Cells[colOfs].Text);}
                  
                  // Same day is judged on month and day against site time, after the date offset
                  // is applied.
                  if(dt.Month==siteNow.Month && dt.Day==siteNow.Day){
                    //  E-MAIL..
                    if(sendEmails){
                      SendMail(e.Row.Cells,true);
                    }

                    // The greeting option replaces the date text outright; otherwise the star
                    // image is appended after it.
                    if(!String.IsNullOrEmpty(bDayGreeting)){
                      e.Row.Cells[colOfs].Text=bDayGreeting;
                    } else {
                      e.Row.Cells[colOfs].Text+="<img src='"+blinkingStar+"'>";
                    }
                  }
                }
                else if( myTable.Columns[i].ColumnName==anniversaryColumn && cellText!="&nbsp;")
                {
                  // The anniversary cell is reformatted the same way as the birthday cell, with
                  // offset and per-column format.
                  dt=DateTime.Parse(e.Row.Cells[colOfs].Text);
                  if(dateOffset!=0){
                    dt=dt.AddDays(dateOffset);
                  }
                  fmt=dateFormat;
                  if(!String.IsNullOrEmpty(dateFmt[i])){fmt=dateFmt[i];}
                  e.Row.Cells[colOfs].Text=String.Format("{0:"+fmt+"}",dt);
                  if(fieldTemplate!=_Template){e.Row.Cells[colOfs].Text=SPHttpUtility.HtmlEncode(e.Row.Cells[colOfs].Text);}
                  // Appends the completed years, e.g. 3651 elapsed days / 365.2425 = 9.996,
                  // rounded to 10; skipped in the N-year view grouped by years, where the group
                  // row already shows the count.
                  if(_ViewOption==ViewOptions.Yearly_Anniversaries
                     || (_ViewOption==ViewOptions.Every_N_Years_Anniversaries
                         && groupBy!="years"))
                  {
                    double years=(siteNow-dt).TotalDays/365.2425;
                    double yi=Math.Round(years);
                    if(trace){dmp+="<li>Years="+years+"|"+yi;}
										string ls = localeString[1];
                    if(yi==1){ls=localeString[0];}
                    e.Row.Cells[colOfs].Text+=" <nobr>("+yi
                      +" "+ls+")</nobr>";
                  }
                }
                else
                {
                  // Other columns: links and images first, then e-mail addresses, then id;#
                  // values.
                  bool isUrl=false;
                  // for Mail Addresses (as anchors)
                  if(cellText.Length>7){
                    // A length above 7 keeps both prefix checks inside the string.
                    if(cellText.Substring(0,7)=="http://"
                       || cellText.Substring(0,8)=="https://")
                    {
											// Only the part before the first comma is used,
											// dropping a URL field's description.
											int comma = cellText.IndexOf(",");
											if (comma >= 0) { cellText = cellText.Substring(0, comma); }
                      if(cellText.ToLower().EndsWith(".gif")
                         || cellText.ToLower().EndsWith(".jpg")
                         || cellText.ToLower().EndsWith(".png")
                         || cellText.ToLower().EndsWith(".jpeg"))
                      {
                          imgW="";
                          if(thumbHeight!=0){imgW=" width="+thumbHeight;}
                          imgStyle="";
                          if(userImgBorder){
                            imgStyle=" style='border:1px solid silver;padding:2px'";
                          }
                          if(roundedPhotos || squaredPhotos)
                          {
                            e.Row.Cells[colOfs].Text="<div class=AEBDphoto style='"+photoStyle.Replace("[photo]",cellText)+"'></div>";
                          } else {
                            e.Row.Cells[colOfs].Text="<img src='"+cellText+"' border=0"+imgW+imgStyle+">";
                          }
                          isUrl=true;
                      } else {
                        // Non-image links show a Visit label, or the AEBD_Visit setting as text,
                        // or as an image when it ends in .gif, .jpg or .png.
                        s="Visit";
                        if(!String.IsNullOrEmpty(AEBDVisit)){
                          s=AEBDVisit;
                        }
                        if(s.EndsWith(".gif")
                           || s.EndsWith(".jpg")
                           || s.EndsWith(".png"))
                        {
                          s="<img src='"+s+"' border=0 title='visit..'>";
                        } else {
                          s+="&hellip;";
                        }
                        e.Row.Cells[colOfs].Text="<a href='"+cellText+"'>"+s+"</a>";
                        isUrl=true;
                      }

                    }
                  }
                  // Treated as an address only if it looks like one: contains @ and a dot, no
                  // space, fewer than 50 characters.
                  if(!isUrl && cellText.Contains("@") && cellText.Contains(".")
                     && !cellText.Contains(" ")
                     && cellText.Length<50)
                  {
                    if(cellText.StartsWith("string;#")){
                      cellText=cellText.Substring(cellText.IndexOf(";#")+2);
                    }
                    s="";
                    // SharePoint 15 and above use the deployed layouts image; older versions use
                    // the embedded web resource.
                    if(SPVersion>=15){
                      s = "/_layouts/15/images/ElnoTor/email.png";
                    } else {
                      s = Page.ClientScript.GetWebResourceUrl(this.GetType(),"ElnoTor.email.png");
                    }
                    // The subject option is appended as a mailto query so the mail client fills
                    // the subject.
                    if(!String.IsNullOrEmpty(mailSubject)){
                      cellText=cellText+"?subject="+mailSubject;
                    }
                    e.Row.Cells[colOfs].Text=
                      "<a href='mailto:"
                      +cellText
                      +"'><img src='"
                      +s
                      +"' hspace=9 border=0></a>";
                  }
                  else if(!isUrl && cellText.Contains(";#"))
                  {
                    if(trace){dmp+="<li>RDB="+cellText;}
                    // /user columns hold id;#name: author[0] is the user id and author[1] starts
                    // with the # left by ;#, hence Substring(1).
                    if(formats[i].EndsWith("/user")){

                      // for current user information
                      if(trace){dmp+=" USER";}
                      author=cellText.Split(';');
                      userID= int.Parse(author[0]);
                      string siteUrl=SPContext.Current.Web.Url;
                      // Reads the site's user information list with elevated rights through a
                      // fresh SPSite and SPWeb, disposed in finally; the result leaves the
                      // delegate through the captured cellText.
                      SPSecurity.CodeToRunElevated readUserInfo =new SPSecurity.CodeToRunElevated(delegate()
                      {
                        SPSite site=new SPSite(siteUrl);
                        SPWeb web=site.OpenWeb();
                        try{
                        SPList userInfoList = web.SiteUserInfoList;
                        SPListItem item = userInfoList.Items.GetItemById (userID);
                        cellText="";
                        string pic=(string)item["Picture"];
                        // Users without a picture fall back to DefaultThumbnail, and get an empty
                        // cell when that is empty too.
                        if(string.IsNullOrEmpty(pic) && !string.IsNullOrEmpty(_DefaultThumbnail)){
                          pic=_DefaultThumbnail;
                        }
                        if(!string.IsNullOrEmpty(pic)){
                          n=pic.IndexOf(",");
                          if(n>0){pic=pic.Substring(0,n);}
                          imgW="";
                          if(thumbHeight!=0){imgW=" width="+thumbHeight;}
                          cellText="<td valign=top><img src='"+pic+"'"+imgW+"></td>";
                        } else {
                          cellText="<td>&nbsp;</td>";
                        }
                        cellText+="<td valign=top style='padding-left:8px;font-size:0.9em'><span style='font:13px Segoe UI;color:#444'>"+author[1].Substring(1)+"</span>";
                        // The userdetails option lists user information fields, separated by
                        // semicolons, that are added as extra lines when non-empty.
                        if(!string.IsNullOrEmpty(userDetailColumns)){
                          string[] udc=userDetailColumns.Split(';');
                          for(int y=0;y<udc.Length;y++){
                            string obj=(string)item[udc[y]];
                            if(!string.IsNullOrEmpty(obj)){
                              cellText+="<br/>"+obj;
                            }
                          }
                        }
                        cellText="<table border=0><tr>"+cellText+"</td></tr></table>";
                        }
                        finally{
                        web.Dispose();
                        site.Dispose();
                        }
                      });
                      SPSecurity.RunWithElevatedPrivileges(readUserInfo);
                    } else {
                      // Plain lookups keep only the text after the first ;#, then render images or
                      // trim a .00000 decimal part.
                      n=cellText.IndexOf(";#");
                    
                      cellText=cellText.Substring(n+2);
                      if(cellText.ToLower().EndsWith(".gif")
                         || cellText.ToLower().EndsWith(".jpg")
                         || cellText.ToLower().EndsWith(".png")
                         || cellText.ToLower().EndsWith(".jpeg"))
                      {
                        imgW="";
                        if(thumbHeight!=0){imgW=" width="+thumbHeight;}
                        imgStyle="";
                        if(userImgBorder){
                          imgStyle=" style='border:1px solid silver;padding:2px'";
                        }
                        cellText="<img src='"+cellText+"' border=0"+imgW+imgStyle+">";
                      }
                      else if(cellText.Contains(".00000")){
                        n=cellText.IndexOf(".00000");
                        cellText = cellText.Substring(0, n);
                      }
                    }
                    e.Row.Cells[colOfs].Text=cellText;
                  }
                }
                // linkID is read from the last template column, which PopulateDataset makes the
                // hidden ID column whenever DetailsField is set.
                if(myTable.Columns[i].ColumnName==_DetailsField)
                {
                  string linkID=e.Row.Cells[columns.Length-1+colOfs-i].Text;
                  if(trace){dmp+="<br>ID="+linkID;}
                  if(SPVersion>=14)
                  {
                    // The title text is decoded, JavaScript-escaped and HTML-encoded so it can sit
                    // inside the onclick attribute.
                    string x="onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'"+detailURL+"?ID="+linkID+"', title:'Details - "+SPHttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlDecode(cellText)))+"'})}tdql1();\" href=\"#\">";
                    e.Row.Cells[colOfs].Text="<a "+x+cellText+"</a>";
                  } else {
                    e.Row.Cells[colOfs].Text="<a href='"+detailURL+"?ID="+linkID+"'>"+cellText+"</a>";
                  }
                }
                // Formats starting with = come from Column=template entries, where ¦ has already
                // become ; again.
                if(formats[i].StartsWith("="))
                {
                  string ex=formats[i].Substring(1);
                  // a template from the query string is text, not markup
                  if(fieldTemplate!=_Template){ex=SPHttpUtility.HtmlEncode(ex);}
                  // The result is blanked only if this cell is empty and no referenced column has
                  // a value.
                  bool resultEmpty=cellText=="&nbsp;";
                  ex=ex.Replace("{v}",cellText);
                  for(int k=0;k<myTable.Columns.Count;k++)
                  {
                    if(ex.Contains("{"+myTable.Columns[k].ColumnName+"}"))
                    {
                      // Same index shift as elsewhere: table column k sits in cell k plus the
                      // grouping offset.
                      b=k+colOfs-i;
                      string x1=e.Row.Cells[b].Text;
                      if(x1!="&nbsp;")
                      {
                        resultEmpty=false;
                        // Date columns are formatted from the bound DataItem value with the
                        // default format, because their cell text may already be rewritten.
                        if(myTable.Columns[k].ColumnName==birthdayColumn)
                        {
                          DateTime dt0=(DateTime)((DataRowView)e.Row.DataItem)[k];
                          x1=String.Format("{0:"+dateFormat+"}",dt0);
                        }
                        else if(myTable.Columns[k].ColumnName==anniversaryColumn)
                        {
                          DateTime dt0=(DateTime)((DataRowView)e.Row.DataItem)[k];
                          // Shows the start date moved forward by AnniversaryYears, i.e. the
                          // anniversary being marked.
                          x1=String.Format("{0:"+dateFormat+"}",dt0.AddYears(_AnniversaryYears));
                          if(_ViewOption==ViewOptions.Yearly_Anniversaries
                             || _ViewOption==ViewOptions.Every_N_Years_Anniversaries)
                          {
                            int nbrYears = DateTime.Now.Year
                              - dt0.AddDays(-daysToShow).Year;
                            if (dt0.Date.Year != (dt0.AddDays(-daysToShow)).Year)
                            {
                               nbrYears--;
                            }
                            // The count shown is elapsed days divided by 365.25 and rounded, e.g.
                            // 1827 / 365.25 = 5.002 gives 5.
                            double days = DateTime.Today.Subtract(dt0).TotalDays;
                            if (trace) { dmp += "<li>Year Diff=" + (days / 365.25);}
                            nbrYears = (int)Math.Round((days / 365.25), 0);
                            string lcl=localeString[0];
                            // A first Localization entry of none turns the count off; otherwise
                            // any count other than 1 takes the plural label.
                            if(lcl!="none")
                            {
                              if (nbrYears != 1) { lcl = localeString[1]; }
                              x1 += " <nobr>(" + nbrYears
                              + " " + lcl + ")</nobr>";
                            }
                          }
                        }
                      }
                      ex=ex.Replace("{"+myTable.Columns[k].ColumnName+"}", x1);
                    }
                  }
                  if(resultEmpty){
                    e.Row.Cells[colOfs].Text="";
                  } else {
                    e.Row.Cells[colOfs].Text=ex;
                  }
                }
                // Column CSS from the :css part of the template replaces the inline style set
                // above, keeping alignment and padding.
                if(!String.IsNullOrEmpty(styles[i])){
                  e.Row.Cells[colOfs].Attributes.Add("style","vertical-align:middle;padding-left:4px;"+styles[i]);
                }
              }
            }
            catch(Exception x)
            {
              // The message is shown to viewers; the stack trace only goes into the trace buffer.
              lit+="<br>Row Error in column "+i+": "+x.Message;
              dmp+="<br>Row Error in column "+i+": "+x.StackTrace;
            }
          }
        }
        catch(Exception x)
        {
          lit+="<br>Row Databind Error:"+x.Message;
          if(trace){dmp+="<li>"+x.StackTrace;}
        }
      }
    }

    /// <summary>
    /// Runs before OnLoad's PopulateDataset: reads options and app settings, computes site time and
    /// creates the header literal and the grid with paging, styling and empty-data text.
    /// </summary>
    protected override
    void CreateChildControls()
    {
      /*
       * Adds the controls to the control tree.
       */
      disabled= (Page.Request.QueryString["AEdisabled"]=="1"
                 || Title.EndsWith("/disabled"));
      // A disabled web part builds nothing; OnLoad, PopulateDataset, OnPreRender and
      // RenderContents test the same flag and stop too.
      if(disabled){return;}
      
      dmp+="<li><b>CreateChildControls</b>";
      // Query-string tracing is limited to web admins and also sets the aetrace level.
      if(HttpContext.Current.Request.QueryString["aetrace"]!=null && SPContext.Current.Web.UserIsWebAdmin)
      {
        aetrace=int.Parse(HttpContext.Current.Request.QueryString["aetrace"]);
        trace=true;
      }
      
      string s=ConfigurationSettings.AppSettings["AEBD_DateFormat"];
      if(!string.IsNullOrEmpty(s)){
        dateFormat=s;
      }
      string wpClass="";
      string pgPos="";
      // Options are applied in order, so a later duplicate key overwrites an earlier one; an entry
      // without = gets an empty value.
      string[] opts=_Options.Split('|');
      foreach(string sm in opts){
        string opt=sm;
        string optVal="";
        int eqi=opt.IndexOf("=");
        if(eqi>0){
          optVal=opt.Substring(eqi+1);
          opt=opt.Substring(0,eqi);
        }
        switch(opt.ToLower()){
          case "dateformat":  
            dateFormat=optVal;
            break;
          case "headercss":  
            headerCSS=optVal;
            break;
          case "css":  
            cssStyle=optVal;
            break;
          case "sort":  
            customSortBy=optVal;
            break;
          case "greeting":  
            bDayGreeting=optVal;
            break;
          case "userdetails":  
            userDetailColumns=optVal;
            break;
          case "alternaterowcolor":  
            alternateRowColor=optVal;
            break;
          case "hiredatecolumn":  
            anniversaryColumn=optVal;
            break;
          case "footer":  
            footer=optVal;
            break;
          case "wpclass":  
            wpClass=optVal;
            break;
          case "fontawesome":  
            if(optVal=="1"){
              // Registers the Font Awesome stylesheet used by {fa-...} header icons.
              CssRegistration.Register("//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css");
            }
            break;
          case "font":  
            // The value is a Google Fonts family name added to the stylesheet request.
            CssRegistration.Register("https://fonts.googleapis.com/css?family="+optVal);
            break;
          case "fontawesomestyle":  
            fontAwesomeStyle = optVal;
            break;
          case "headerdate":  
            headerDateFormat=optVal;
            break;
          case "photostyle":  
            // 1 gives square cropped photos, 2 round ones (square plus border-radius).
            squaredPhotos=optVal=="1" || optVal=="2";
            roundedPhotos=optVal=="2";
            break;
          case "groupby":  
            groupBy=optVal;
            break;
          case "pagerposition":  
            pgPos=optVal;
            break;
          case "subject":  
            mailSubject=optVal;
            break;
          case "log":  
            logging=optVal=="1";
            break;
          case "trace":  
            // trace=n turns tracing on for any n above 0; levels above 1 add per-item dates in
            // PopulateDataset.
            traceLevel=int.Parse(optVal);
            trace= traceLevel>0;
            break;
        }
        dmp+="<li>Option "+opt+"="+optVal;
      }
      thumbHeight=_ThumbnailHeight;

      if(roundedPhotos || squaredPhotos)
      {
        // [photo] is replaced per cell with the image URL; a thumbnail size of 48 gives a 48 by 48
        // pixel cropped, centred background.
        photoStyle="width:"+thumbHeight+"px;height:"+thumbHeight+"px;background:url([photo]) 50% 50% no-repeat;background-size:cover";
        if(roundedPhotos)
        {
          photoStyle +=";border-radius:50%";
        }
      }
      // The build number is needed by the license check in RenderContents.
      SPVersion=Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Major;
      SPBuild=Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Build;
      if(trace){dmp+="<li>SP Version="+SPVersion+"|Build="+SPBuild;}
      
      wpID=ID;
      // Must follow wpID, which is why the key is finished here rather than in its initializer.
      mailCacheKey+=Page.Request.Path+"|"+wpID;
      // Sets layoutsPath before the first LogEvent call, which writes its file there.
      layoutsPath = System.Web.HttpContext.Current.Server.MapPath("~\\_layouts");
      LogEvent("trace started..");

      if(!String.IsNullOrEmpty(wpClass)){
        this.CssClass = wpClass;
      } else {
        this.CssClass = "AEBD AEWebpart";
      }

      // Server time is converted to UTC and then into the root web's regional time zone, so
      // matches follow the site's calendar day.
      DateTime serverNow=DateTime.Now.ToUniversalTime();
      if(trace){dmp+="<li>Server Time UTC="+serverNow;}
      Microsoft.SharePoint.SPTimeZone MyTimeZone =
        SPContext.Current.Site.RootWeb.RegionalSettings.TimeZone;
      siteNow=MyTimeZone.UTCToLocalTime(serverNow);
      siteToday=siteNow.Date;
      if(trace){dmp+="<li>Site Time="+siteNow;}
      
      AEBDVisit = ConfigurationSettings.AppSettings["AEBD_Visit"];
      userImgBorder= ConfigurationSettings.AppSettings["AEBD_ImageBorder"]=="1";
      AESDImageColumn = ConfigurationSettings.AppSettings["AESD_ImageColumn"];
      if(string.IsNullOrEmpty(AESDImageColumn)){
        AESDImageColumn = "Picture";
      }
      // A non-numeric AEBD_DateOffset throws here.
      s=ConfigurationSettings.AppSettings["AEBD_DateOffset"];
      if(!string.IsNullOrEmpty(s))
      {
        dateOffset=int.Parse(s);
      }
      pageURL= HttpContext.Current.Request.Url.PathAndQuery;
      if(trace){dmp+="<li>Postback="+Page.IsPostBack;}
      
      s=_Localization;
      if(String.IsNullOrEmpty(s)){
        s="year;years";
      }
      // Without Localization the labels are year and years and there is no third entry.
      localeString=s.Split(';');
      try
      {
        s=HttpContext.Current.Server.MapPath("~\\_layouts\\images");
        if(trace){dmp+="<li>Image Path="+s;}
        // A star.gif deployed under the layouts images folder takes precedence over the built-in
        // one.
        if(File.Exists(s+"\\ElnoTor\\star.gif"))
        {
          blinkingStar="/_layouts/images/ElnoTor/star.gif";
          if(trace){dmp+="<li>custom Star used";}
        }
        else
        {
          if (SPVersion >= 15)
          {
            blinkingStar = "/_layouts/15/images/ElnoTor/star.gif";
          }
          else
          {
            blinkingStar = Page.ClientScript.GetWebResourceUrl(this.GetType(), "ElnoTor.star.gif");
          }
          if(trace){dmp+="<li>built-in Star used";}
        }
      }
      catch(Exception x)
      {
        if(trace){dmp+="<li>Star Image File Read Error:"+x.Message;}
      }

      headText = new LiteralControl();
      Controls.Add(headText);

      gv = new Microsoft.SharePoint.WebControls.SPGridView();
      // View state is off, so the grid is rebuilt and rebound from the list on every request,
      // including paging postbacks.
      gv.EnableViewState=false;
      gv.AutoGenerateColumns = false;

      if(_RowLimit>0)
      {
        gv.AllowPaging = true;
        gv.PageSize=_RowLimit;
        gv.PagerStyle.CssClass="AEBDpager";
      
        if(_EnablePaging){
          if(trace){dmp+="<li>Paging="+_RowLimit;}
          if(pgPos=="1"){
            gv.PagerSettings.Position=PagerPosition.Top;
          }
          if(pgPos=="2"){
            gv.PagerSettings.Position=PagerPosition.TopAndBottom;
          }
          gv.PageIndexChanging+=new GridViewPageEventHandler(gv_PageIndexChanging);
        }
      }
      gv.ShowHeader= _ShowHeaderRow;
      gv.HeaderStyle.HorizontalAlign=HorizontalAlign.Left;
      gv.RowDataBound+=new GridViewRowEventHandler(gv_RowDataBound);
      gv.RowStyle.VerticalAlign = VerticalAlign.Middle;
      if(string.IsNullOrEmpty(alternateRowColor)){
        gv.AlternatingRowStyle.BackColor=Color.Transparent;
      } else {
        gv.AlternatingRowStyle.BackColor=ColorTranslator.FromHtml(alternateRowColor);
      }

      // The third Localization entry wins over the AEGV_EmptyDataText app setting; in either
      // source, hide means render nothing when empty.
      if(localeString.Length>2)
      {
        s=localeString[2];
        if(s=="hide"){
          s="";
          suppressIfEmpty=true;
        }
        gv.EmptyDataText=s;
      } else {
        emptyDataText=ConfigurationSettings.AppSettings["AEGV_EmptyDataText"];
        if(emptyDataText=="hide"){
          emptyDataText="";
          suppressIfEmpty=true;
        }
        if(!string.IsNullOrEmpty(emptyDataText)){
          gv.EmptyDataText=emptyDataText;
        }
      }
      
      // The grid is added after the header literal, so it renders below it.
      base.CreateChildControls();
      this.Controls.Add(gv);
      if(_EnablePaging){
        gv.PagerTemplate=null;
      }
    }
    
    protected override 
    void OnLoad(EventArgs e){
      // Recomputed here because OnLoad can run without CreateChildControls having been called yet.
      disabled= (Page.Request.QueryString["AEdisabled"]=="1"
                 || Title.EndsWith("/disabled"));
      if(disabled){return;}
      dmp+="<li><b>OnLoad</b>";
      
      if(HttpContext.Current.Request.QueryString["aetrace"]!=null && SPContext.Current.Web.UserIsWebAdmin)
      {
        aetrace=int.Parse(HttpContext.Current.Request.QueryString["aetrace"]);
        trace=true;
      }
      
      fieldTemplate=_Template;
      if(HttpContext.Current.Request.QueryString["template"]!=null){
        fieldTemplate=HttpContext.Current.Request.QueryString["template"];
      }
      // Without any template there is nothing to bind; RenderContents then shows the
      // not-configured message.
      if(String.IsNullOrEmpty(fieldTemplate)){
        gvOK=false;
        return;
      }
    
      try
      {
        base.OnLoad(e);

        // Birthday column precedence: the AEBD_Birthday app setting, then the property, then
        // Birthday.
        birthdayColumn =  ConfigurationSettings.AppSettings["AEBD_Birthday"];
        if(string.IsNullOrEmpty(birthdayColumn)){birthdayColumn=_BirthdateColumn;}
        if(string.IsNullOrEmpty(birthdayColumn)){birthdayColumn="Birthday";}
        dmp+="<li>Birthday Column="+birthdayColumn;
        
        // Must run before PopulateDataset, which needs gv, the parsed options and siteNow.
        EnsureChildControls();

        PopulateDataset();
      
        gv.DataSource= myTable.DefaultView;
        try{
          gv.DataBind();
        }
        catch(Exception x1)
        {
          // With paging, a failed bind (for example a page index beyond the last page) is retried
          // from page 0.
          if(_EnablePaging){
            gv.PageIndex=0;
            gv.DataBind();
          } else {
            lit+="<br>DataBind Error: "+x1.Message;
            dmp+="<li>DataBind Error: "+x1.Message+"<br>"+x1.StackTrace;
            return;
          }
        }
        // Counts only the rows on the current page; RenderContents uses it to pick the /empty=
        // header text.
        nbrRows=gv.Rows.Count;
        dmp+="<li>Nbr. of records="+nbrRows;
        // Raw entries starting with ! hide their BoundField; indexes line up because one
        // BoundField is added per entry in order.
        for(int i = 0; i < hiddens.Length; i++) {
          dmp+="<li>Column "+i+"="+hiddens[i];
          if(hiddens[i].StartsWith("!")){
            gv.Columns[i].Visible=false;
          }
        }
      }
      catch (Exception ex1)
      {
        // Any failure removes the header literal and the grid, leaving only messages to render.
        Controls.Clear();
        lit+="OnLoad error:"+ex1.Message;
        dmp+="<li>OnLoad error:"+ex1.Message+"<br>"+ex1.StackTrace;
      }
    }

    /// <summary>
    /// Parses the field template into the parallel column arrays, creates the DataTable, opens the
    /// site and list, keeps items whose date falls in the window, then builds the BoundFields,
    /// grouping and sort.
    /// </summary>
    private void PopulateDataset() {
      if(disabled){return;}
      if(trace){dmp+="<li><b>PopulateData</b>";}
      
      string tpl=fieldTemplate;
      if(tpl.EndsWith(";")){tpl=tpl.TrimEnd(';');}
      // The hidden ID column gives gv_RowDataBound the item id for detail links.
      if(!string.IsNullOrEmpty(_DetailsField)){
        tpl+=";!ID";
      }
      columns = tpl.Split(';');
      hiddens = tpl.Split(';');
      formats = tpl.Split(';');
      styles= tpl.Split(';');
      dateFmt=tpl.Split(';');
      headers = tpl.Split(';');

      try {
        // create the DataSource
        myTable = new System.Data.DataTable();

        // add a column to table for each item in arColumns
        for (int i = 0; i < columns.Length; i++) {
          dateFmt[i]="";
          // A colon starts CSS and ~ a date format, e.g. Birthday:font-weight:bold,color:red~dd
          // MMM gives column Birthday, style font-weight:bold;color:red and format dd MMM; entries
          // with =, http: or https: are skipped.
          if(styles[i].Contains(":") && !styles[i].Contains("=")
             && !styles[i].Contains("http:") && !styles[i].Contains("https:"))
          {
            int ci=styles[i].IndexOf(":");
            styles[i]=styles[i].Substring(ci+1);
            columns[i]=columns[i].Substring(0,ci);
            formats[i]=formats[i].Substring(0,ci);
            if(styles[i].Contains("~"))
            {
              int tci=styles[i].IndexOf("~");
              dateFmt[i]=styles[i].Substring(tci+1);
              styles[i]=styles[i].Substring(0,tci);
            }
            styles[i]=styles[i].Replace(",",";");
          } else {
            styles[i]="";
          }
          columns[i]=columns[i].Trim();
          if(columns[i].EndsWith("/user")){
            columns[i]=columns[i].Replace("/user","");
          }
          // Prefixes are removed in the order !, ^, *, so they must appear in that order in an
          // entry.
          if(columns[i].StartsWith("!")){
            columns[i]=columns[i].TrimStart('!');
          }
          if(columns[i].StartsWith("^")){
            columns[i]=columns[i].TrimStart('^');
          }
          // s is the bare name, without expression or header, used to build the sort expression.
          string s=columns[i];
          if(s.Contains("=")){
            int si=s.IndexOf("=");
            s=s.Substring(0,si);
          }
          if(s.Contains("|")){
            int si=s.IndexOf("|");
            s=s.Substring(0,si);
          }
          // A template sort replaces the sort option; the birthday column sorts by BDayInternal,
          // the next occurrence, rather than by birth year.
          if(columns[i].StartsWith("**")){
            columns[i]=columns[i].TrimStart('*');
            if(s.Substring(2)==_BirthdateColumn){customSortBy="BDayInternal DESC";}
                  else{customSortBy=s.Substring(2)+" DESC";}
          } else if(columns[i].StartsWith("*")){
            columns[i]=columns[i].TrimStart('*');
            if(s.Substring(1)==_BirthdateColumn){customSortBy="BDayInternal";}
            else{customSortBy=s.Substring(1);}
          }
          
          if(columns[i].Contains("="))
          {
            int ci=columns[i].IndexOf("=");
            // formats keeps the leading =, which gv_RowDataBound strips when it renders the
            // expression.
            formats[i]=columns[i].Substring(ci).Replace("¦", ";");
            columns[i]=columns[i].Substring(0,ci);
          }
          if(columns[i].Contains("|"))
          {
            int ci=columns[i].IndexOf("|");
            headers[i]=columns[i].Substring(ci+1);
            columns[i]=columns[i].Substring(0,ci);
          }
          else
          {
            headers[i]=columns[i];
          }
          if(columns[i]=="Anniversary"){
            anniversaryColumn="Anniversary";
          }
          // BDayInternal is added once at the end, so a template column with that name creates no
          // duplicate.
          if(columns[i]!="BDayInternal"){
            DataColumn col = new DataColumn();
            // Birthday and anniversary columns are DateTime so that sorting is by date, not text.
            if(columns[i]==birthdayColumn || columns[i]==anniversaryColumn)
              { col.DataType =System.Type.GetType("System.DateTime"); }
            else
            { col.DataType = System.Type.GetType("System.String"); }
            col.ColumnName =columns[i];
            myTable.Columns.Add(col); 
          }
        }
        DataColumn col1 = new DataColumn();
        col1.DataType=System.Type.GetType("System.DateTime");
        col1.ColumnName="BDayInternal";
        myTable.Columns.Add(col1);
        // A string column holding e.g. 5 years, filled per row below and used as the grid's group
        // field.
        if(groupBy=="years")
        {
          DataColumn col2 = new DataColumn();
          col2.DataType =System.Type.GetType("System.String");
          col2.ColumnName =groupBy;
          myTable.Columns.Add(col2);
        }
      } catch(Exception x){
        lit+="<br>DataTable Error: "+x.Message;
        if(trace){dmp+="<li>"+x.StackTrace;}
        return;
      }
      SPSite site=null;
      SPWeb web=null;
      bool dispose=false;
      SPList list=null;
      // The list query parameter overrides the property for this request.
      string strListName=_ListName;
      if(HttpContext.Current.Request.QueryString["list"]!=null){
        strListName=HttpContext.Current.Request.QueryString["list"];
      }
      daysToShow=_DaysToShow;
      if(HttpContext.Current.Request.QueryString["future"]!=null){
        daysToShow=int.Parse(HttpContext.Current.Request.QueryString["future"]);
      }
      daysPast=_DaysPast;
      if(HttpContext.Current.Request.QueryString["past"]!=null){
        daysPast=int.Parse(HttpContext.Current.Request.QueryString["past"]);
      }
      try{
        if(!string.IsNullOrEmpty(_SiteName)){
          if(trace){dmp+="<li>opening Site:"+_SiteName;}
          // Only a site opened from a URL is created here and needs disposing; the context site
          // belongs to SharePoint.
          if(_SiteName.StartsWith("http")){
            dispose=true;
            site = new SPSite(_SiteName);
            web = site.OpenWeb();
          }
          else{
            site=SPContext.Current.Site;
            web=site.OpenWeb(_SiteName);
          }
        } else {
          web = SPContext.Current.Web;
        }
        if(!string.IsNullOrEmpty(strListName)){
          if(trace){dmp+="<li>opening List:"+strListName;}
          string errmsg=strListName+": Sharepoint List not found!";
          SPListItemCollection coll=null;
          try {
            list = web.Lists[strListName];
            if(!string.IsNullOrEmpty(_ViewName))
            {
              errmsg=_ViewName+": Sharepoint List View not found!";
              if(trace){dmp+="<li>opening View:"+_ViewName;}
              // A missing view throws and is reported through errmsg, which names the view.
              SPView view = list.Views[_ViewName];
              SPQuery q = new SPQuery();
              q.Query=view.Query;
              coll=list.GetItems(q);
            } else {
              coll = list.Items;
            }
            errmsg="Error:";
            if(trace){dmp+="<li>Nbr. Items="+coll.Count;}
            hasIDColumn = list.Fields.ContainsField("ID");
            int n=0;
            // Default window: from daysPast days before site today to daysToShow days after, both
            // ends inclusive.
            DateTime fromDate=siteToday.Subtract(new System.TimeSpan(daysPast,0,0,0));
            DateTime toDate=siteToday.AddDays(daysToShow);
            if(_OnlyCurrentYear){
              fromDate=new DateTime(siteToday.Year,1,1);
              toDate=fromDate.AddYears(1);
              toDate=toDate.AddDays(-1);
            }
            if(_OnlyCurrentMonth){
              int td=siteToday.Day;
              fromDate=siteToday.Subtract(new System.TimeSpan(td-1,0,0,0));
              toDate=fromDate.AddMonths(1);
              toDate=toDate.AddDays(-1);
            }
            if(_OnlyCurrentWeek){
              uint fd=SPContext.Current.Web.RegionalSettings.FirstDayOfWeek;
              uint today=(uint)siteToday.DayOfWeek;
              if(trace){dmp+="<li>First Day of week="+fd+";Today="+today;}
              // Steps back to the regional first day of the week, e.g. first day 1 and today 3
              // gives (3+7-1)%7 = 2 days back.
              fromDate=siteToday.AddDays(-((today+7-fd)%7));
              toDate=fromDate.AddDays(6);
            }
            DateTime recDateTime=siteToday;
            DateTime recDate=siteToday;
            if(trace){dmp+="<li>fromDate="+fromDate+"<li>toDate="+toDate;}
            bool isRecord=false;
            // Days in N years, used by the anniversary and every-N-years rules.
            double anDays=(365.25*_AnniversaryYears);
            // Display-form URL that detail links append ?ID= to.
            detailURL=web.Url+"/"+list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
            bool birthDayOK=list.Fields.ContainsField(birthdayColumn);
            bool anniversaryOK=list.Fields.ContainsField(anniversaryColumn);
            // Calculated date columns return text like type;#value, so their type is checked
            // before conversion.
            SPFieldType bdayType=SPFieldType.DateTime;
            if(birthDayOK){
              bdayType=list.Fields[birthdayColumn].Type;
            }
            if(trace){dmp+="<li>Anniversary Column="+anniversaryColumn+"<li>Anniversary Type="+_ViewOption+"|"+_AnniversaryYears;}
            // The column the view needs must exist; otherwise a message is shown and any opened
            // web is disposed.
            if(_ViewOption!=ViewOptions.Birthdays && !anniversaryOK){
              lit+="Anniversary Column not found: "+anniversaryColumn;
              if(!string.IsNullOrEmpty(_SiteName)){if(dispose){site.Dispose();}web.Dispose();}
              return;
            }
            if(_ViewOption==ViewOptions.Birthdays && !birthDayOK){
              lit+="Birthday Column not found: "+birthdayColumn;
              if(!string.IsNullOrEmpty(_SiteName)){if(dispose){site.Dispose();}web.Dispose();}
              return;
            }
            foreach(SPListItem item in coll){
              n++;
              isRecord=false;
              DateTime recVal=DateTime.Today;
              try{
                string id="";
                if(trace && hasIDColumn){
                  id=item.ID.ToString();
                }
                //  BIRTHDAYS
                if(_ViewOption==ViewOptions.Birthdays){
                  // Birthdays: the birth date is moved into the current year and tested against
                  // the window.
                  if(birthDayOK && item[birthdayColumn]!=null){
                    if(bdayType==SPFieldType.Calculated)
                    {
                      string z=item[birthdayColumn].ToString();
                      recVal=
                      DateTime.Parse(
                        z.Substring(z.IndexOf(";#")+2)
                      );
                    } else {
                      recVal = (DateTime)Convert.ChangeType(
                        item[birthdayColumn],
                        typeof(DateTime)
                      );
                    }
                    recDate=recVal;
                    // A 29 February birthday becomes 28 February so it can be built in any year.
                    if(recVal.Month==2 && recVal.Day==29){
                      recVal=recVal.AddDays(-1);
                    }
                    recDateTime = new DateTime(
                      siteNow.Year,
                      recVal.Month,
                      recVal.Day);
                    // Handles windows that cross the year end: a date already before fromDate
                    // counts in the next year, e.g. an early January birthday seen in late
                    // December.
                    if(recDateTime<fromDate){
                      recDateTime=recDateTime.AddYears(1);
                    }
                    if(trace && traceLevel>1){dmp+="<li>"+id+":"+recDateTime;}
                    isRecord = fromDate<=recDateTime 
                      && recDateTime<=toDate;
                  }
                }
                else if(_ViewOption==ViewOptions.New_Hires)
                {
                  // New hires test the actual start date, so only people who started within the
                  // window appear.
                  if(anniversaryOK && item[anniversaryColumn]!=null){
                    recVal = (DateTime)Convert.ChangeType(
                      item[anniversaryColumn],
                      typeof(DateTime)
                    );
                    if(trace){dmp+="<li>"+id+":"+recVal;}
                    isRecord = recVal>=fromDate 
                      && recVal<=toDate;
                  }
                } 
                else
                {
                  //  ANNIVERSARY/YEARS
                  if(anniversaryOK && item[anniversaryColumn]!=null){
                    if(trace){dmp+="<li><b>"+id+"</b>:"+item[anniversaryColumn];}
                    recVal = (DateTime)Convert.ChangeType(
                      item[anniversaryColumn],
                      typeof(DateTime)
                    );
                    // ts is measured from the exact site time, so its Days count is whole elapsed
                    // days.
                    TimeSpan ts = siteNow - recVal;
                    if(trace){dmp+="|"+recVal+"|"+ts.Days+"|"+anDays;}
                    if(_ViewOption==ViewOptions.Yearly_Anniversaries){
                      if(recVal.Month==2 && recVal.Day==29){
                        recVal=recVal.AddDays(-1);
                      }
                      DateTime ann = new DateTime(
                        siteNow.Year,
                        recVal.Month,
                        recVal.Day);
                      // A date already past moves to next year only when the start year lies
                      // before the current year.
                      if((ann<fromDate)
                         && (recVal.Year<siteNow.Year)){
                        ann=ann.AddYears(1);
                      }
                      // ts.Days >= 365-daysToShow leaves out people who started less than about a
                      // year ago.
                      isRecord = fromDate<=ann 
                        && ann<=toDate
                        && ts.Days>=(365-daysToShow);
                    } else if(_ViewOption==ViewOptions.Every_N_Years_Anniversaries){
                      if(_OnlyCurrentYear){
                        // With the current-year flag, matches any year where the years elapsed is
                        // a multiple of N, excluding the start year itself.
                        int r = (siteNow.Year-recVal.Year)%_AnniversaryYears;
                        if(trace){dmp+="/mod="+r;}
                        isRecord=r==0 && siteNow.Year!=recVal.Year;
                        if(trace){if(isRecord){dmp+=" <font color=red>..OK</font>";}}
                      } else {
                        // m is the distance to the nearest N-year mark, e.g. N=5 (1826 days),
                        // ts.Days=1823, daysToShow 7: (1830 % 1826) - 7 = -3, three days before
                        // the mark.
                        int m=((ts.Days+daysToShow)%(int)anDays)-daysToShow;
                        if(trace){dmp+="/mod="+m;}
                        // && binds tighter than ||: up to daysPast days after a mark, or up to
                        // daysToShow days before it.
                        isRecord=m>=0 && m<=daysPast || m<0 && -m<=daysToShow;
                        if(ts.Days < 365-daysPast)
                        {
                          isRecord=false;
                        }
                        if(trace){if(isRecord){dmp+=" <font color=red>OK</font>";}}
                        if(isRecord && _OnlyCurrentMonth){
                          isRecord=siteToday.Month==recVal.Month;
                        }
                      }
                    } else {
                      // Anniversaries: only the single N-year mark, within daysToShow before and
                      // daysPast after it.
                      isRecord = ts.Days<=anDays+daysPast 
                        && ts.Days>=anDays-daysToShow;
                    }
                  }
                }
              }
              catch(Exception x){
                // A failing item is reported and skipped; the loop goes on with the next one.
                lit+="<br>Date Error: "+x.Message;
                if(trace){dmp+="<li>"+x.StackTrace;}
              }
              if(isRecord){
                if(trace){dmp+="|OK";}
                DataRow row = myTable.NewRow();
                for(int i = 0; i < columns.Length; i++){
									string col = columns[i];
										// A Presence column is filled from the Email field, which
										// the presence icon needs.
										if (col == "Presence") { col = "Email"; }
                    try{
											if (col == birthdayColumn) {
                        // The birthday view keeps the original birth date for display and the
                        // upcoming occurrence for sorting.
                        if(_ViewOption==ViewOptions.Birthdays){
                          row[columns[i]] = recDate;
                          row["BDayInternal"] = recDateTime;
                        } else {
                          // In other views the birthday is converted directly, moved to the next
                          // year if before fromDate, and stored as text in the DateTime column.
                          recDate = (DateTime)Convert.ChangeType(
                            item[birthdayColumn],
                            typeof(DateTime)
                          );
                          recDateTime = new DateTime(
                            recDate.Year,
                            recDate.Month,
                            recDate.Day);
                          if(recDateTime<fromDate){
                            recDateTime=recDateTime.AddYears(1);
                          }

                          row[columns[i]] = recDateTime.ToString();
                        }
											} else if (col == "Attachments") {
												// Only the first attachment URL is used.
												if ((Boolean)(item["Attachments"])) {
													foreach (string attachmentUrl in item.Attachments)
													{
														row[columns[i]] = item.Attachments.UrlPrefix + attachmentUrl;
														if (trace) { dmp += "<br>Attachment=" + row[columns[i]]; }
														break;
													}
												}
                      } else if (col != "BDayInternal"
                                 && item[col]!=null)
                      {
                        row[columns[i]] = item[col].ToString();
                      }
                    }
                    catch(Exception x){
                      lit+="<br>List Column <b>"+col+"</b>: "+x.Message;
                    }
                  }
                  if(groupBy=="years")
                  {
                    if(_ViewOption==ViewOptions.Yearly_Anniversaries
                       || _ViewOption==ViewOptions.Every_N_Years_Anniversaries)
                    {
                      // Groups by the difference in calendar years between site today and the
                      // start date.
                      int nbrYears=siteNow.Year-recVal.Year;
                      string ls=localeString[1];
                      if(nbrYears==1){ls=localeString[0];}
                      row[groupBy]=nbrYears+" "+ls;
                    }
                  }
                  myTable.Rows.Add(row);
                }
              }
            // Counts every list item read, before filtering.
            if(n==0){lit+="<br>List is empty!";}
          }
          catch(Exception x){
            lit+="<br>"+errmsg+"<br>"+x.Message;
            if(trace){dmp+="<li>"+x.StackTrace;}
          }
        }
        else
        {
          lit="No Sharepoint List defined!";
        }
        // Only a web opened here is disposed; the context web is left alone.
        if(!string.IsNullOrEmpty(_SiteName)){
          if(dispose){site.Dispose();}
          web.Dispose();
        }
      }
      catch{
        // Any failure opening the site or web ends here; the message replaces earlier lit text and
        // no grid columns are built.
        lit="<br>Site not found:"+_SiteName;
        return;
      }

      gv.Columns.Clear();
      if(trace){dmp+="<li>Bind Columns";}
      
      for(int i = 0; i < columns.Length; i++)
      {
        try{
          BoundField datacolumn = new BoundField();
          if(trace){dmp+="<br>- "+columns[i];}
          datacolumn.DataField = columns[i];
          // Presence and Attachments columns get no header text.
          if(columns[i]=="Presence" || columns[i]=="Attachments"){
            datacolumn.HeaderText = "";
          } else {
            datacolumn.HeaderText =headers[i];
            if(fieldTemplate!=_Template){datacolumn.HeaderText=SPHttpUtility.HtmlEncode(headers[i]);}
          }
          gv.Columns.Add(datacolumn);
        }
        catch
        {
          lit+="<br>List column not found: "+columns[i];
          return;
        }
      }
      // The hidden years column feeds grouping; other groupby values must name an existing
      // DataTable column.
      if(!String.IsNullOrEmpty(groupBy)){
        if(trace){dmp+="<li>GroupBy="+groupBy;}
        try{
          if(groupBy=="years")
          {
            BoundField datacolumn = new BoundField();
            datacolumn.DataField = groupBy;
            datacolumn.Visible=false;
            gv.Columns.Add(datacolumn);
          }
          gv.AllowGrouping=true;
          gv.AllowGroupCollapse=false;
          gv.DisplayGroupFieldName=false;
          gv.GroupField=groupBy;
          gv.GroupDescriptionField="";
        }
        catch(Exception x)
        {
          lit+="<br>GroupBy error: "+x.Message;
          if(trace){dmp+="<li>"+x.StackTrace;}
          return;
        }
      }
      // Default sort is the next birthday occurrence; anniversary views sort by the anniversary
      // column; a template or sort option overrides both.
      string sort="BDayInternal asc";
      if(_ViewOption!=ViewOptions.Birthdays){
        sort=anniversaryColumn;
      }
      if(!string.IsNullOrEmpty(customSortBy)){
        sort=customSortBy;
      }
      if(trace){dmp+="<li>Sorting by="+sort;}
      myTable.DefaultView.Sort = sort;
    }


    /// <summary>
    /// Applies the grid CSS class and records the first render time as InstallDate, marking
    /// personalization dirty so it is saved.
    /// </summary>
    protected override
    void OnPreRender(EventArgs e){
      if(disabled){return;}
      // Trace levels below 100 stop here, skipping the CSS class and the install stamp.
      if(aetrace<100){return;}
      if(trace){dmp+="<br><b>OnPrerender</b>";}

      gv.CssClass = "ms-listviewtable AEBDtable";

      bool wpManagerOK=false;
      try{
        WebPartManager webPartManager = WebPartManager.GetCurrentWebPartManager(Page);
        wpManagerOK=webPartManager!=null;
      }
      catch(Exception x){
        lit+="Web Part Manager:"+x.Message;
      }
      if(InstallDate==DateTime.MinValue){
        InstallDate=System.DateTime.Now;
        if(wpManagerOK){
          SetPersonalizationDirty();
        }
      }
    }
    
      /// <summary>
      /// Writes the output: license and evaluation notices, optional background wrapper and header,
      /// the grid, footer, messages, custom CSS and the trace list.
      /// </summary>
      protected override 
      void RenderContents(HtmlTextWriter writer) {
      /*
       * This event handler renders the markup 
       * for this Web Part.
      */
      if(disabled){return;}
      if(trace){dmp+="<li><b>Render</b>";}
      // Trace levels below 200 render only the trace list, or nothing without tracing.
      if(aetrace<200){
        if(trace){
          writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>"+dmp+"</ul>");
        }
        return;
      }
      
      int nag=0;
      // Key lookup order: property, AEBD app setting, AEWB app setting, then License.txt in the
      // feature folder.
      string lk=_LicenseKey;
      if(String.IsNullOrEmpty(lk)){
        lk=ConfigurationSettings.AppSettings["AEBD"];
      }
      if(String.IsNullOrEmpty(lk)){
        lk=ConfigurationSettings.AppSettings["AEWB"];
      }
      if(String.IsNullOrEmpty(lk))
      {
        try
        {
          string layoutsPath=HttpContext.Current.Server.MapPath("~\\_layouts");
          // The layouts path is moved to the hive folder that matches the running version.
          if(SPVersion==15){
            layoutsPath=layoutsPath.Replace("\\14","\\15");
          } else if(SPVersion==16) {
            layoutsPath=layoutsPath.Replace("\\14","\\16");
          }
          if(trace){dmp+="<li>Feature Folder="+layoutsPath;}
          int n=layoutsPath.LastIndexOf("\\");
          string licFile=layoutsPath.Substring(0,n)+"\\Features\\ElnoTor\\License.txt";
          if(trace){dmp+="<br>LicFile="+licFile;}
          StreamReader sr = new StreamReader(licFile);
          lk=sr.ReadToEnd();
          if(trace){dmp+="<br>LicKey=["+lk+"]";}
          sr.Close();
        }
        catch(Exception x)
        {
          if(trace){dmp+="<li>License File Read Error:"+x.Message;}
        }
      }
      // With no key, the evaluation period is counted from InstallDate.
      if(String.IsNullOrEmpty(lk)){
        TimeSpan ts=DateTime.Now-InstallDate;
        if(ts.Days>30)  // evaluation versions expire in 30 days
        {
          lic="30 day Evaluation period has expired!";
        } else {
          nag=4;
          licenseInfo="30 day Evaluation period: "+(30-ts.Days)+" days left";
        }
      }
      else
      {
        try
        {
          licenseInfo="";
          lic="Invalid License Key";  // or expired..
          string[] li=lk.Split('-');
          // Keys are dash-separated fields: a product prefix, then an id, a day count, a trial
          // flag and a checksum; any parse or index failure gives License Key Error.
          if((li[0]=="AEBD" && li[1]=="2") || li[0]=="AEWB")
          {
            int myID = int.Parse(li[2]);
            int nbrDays=int.Parse(li[3]);
            int trial=int.Parse(li[4]);
            // On version 16, keys whose day count is below fixed thresholds are rejected unless
            // the trial flag is 11.
            if(SPVersion==16 && SPBuild>10000 && nbrDays<28130 && trial!=11){
              lic="No valid SP 2019 License Key";
            }
            else if(SPVersion==16 && nbrDays<27254 && trial!=11){
              lic="No valid SP 2016 License Key";
            }
            else
            {
              // The checksum field must match a value computed from the id and day fields.
              int val=(myID+nbrDays)%99;
              if(val==int.Parse(li[5]))
              {
                DateTime dt = new DateTime(1951,10,17);
                TimeSpan ts = DateTime.Now - dt;
                int offset=ts.Days;
                // The key is valid until the days elapsed since a fixed base date pass its day
                // count; trial keys also show the days left.
                if(offset<=nbrDays)
                {
                  lic="";
                  nag=4;
                  if(trial==11){
                    lic="Evaluation copy:"+(nbrDays-offset)+" days left";
                  }
                } else {
                  lic="Trial License has expired!";
                }
              }
            }
          }
        }
        catch
        {
          lic="<br>License Key Error";
        }
      }
      // nag stays 0 unless a valid key or a running evaluation set it, so the evaluation notice is
      // written.
      if(nag==0){
        writer.Write(lic+"<br><b><a href='http://www.webpartvendor.example/apps/page.asp?Q=5787'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2019 <a href='http://www.webpartvendor.example'>WEBPART VENDOR LTD</a>)");
      }

      // An empty result can hide the whole web part, including the header.
      if(gvOK){
        if(myTable.DefaultView.Count==0)
        {
          if(emptyDataText=="suppress" || suppressIfEmpty){
            return;
          }
        }
      }
      
      if(!String.IsNullOrEmpty(_BGColor))
      {
        if(_BGColor.EndsWith(".jpg") || _BGColor.EndsWith(".gif") || _BGColor.EndsWith(".png")){
          writer.Write("<div style='background-image:url("+_BGColor+")'>");
        } else {
          writer.Write("<div style='background-color:"+_BGColor+"'>");
        }
      }
      
      //  the HEADER is empty in the WebPartPages when displaying the web part  
      bool isWebPart=HttpContext.Current.Request.QueryString["wp"]!=null;
      // A wp query parameter clears the header, and a header parameter replaces it with encoded
      // text.
      string aeHeader=_HeaderText;
      if(isWebPart){aeHeader="";}

      if(HttpContext.Current.Request.QueryString["header"]!=null){
        aeHeader=SPHttpUtility.HtmlEncode(HttpContext.Current.Request.QueryString["header"]);
      }
      // /empty= splits the header, e.g. Birthdays/empty=None today shows Birthdays when rows exist
      // and None today otherwise.
      int emp = aeHeader.IndexOf("/empty=");
      if(emp>0)
      {
        if(nbrRows==0){
          aeHeader = aeHeader.Substring(emp+7);
        } else {
          aeHeader = aeHeader.Substring(0, emp);
        }
      }
      // {date} uses the headerdate option format, default d.
      aeHeader=aeHeader.Replace("{date}",String.Format("{0:"+headerDateFormat+"}",DateTime.Today));
      // Only the first {fa-name} placeholder becomes a Font Awesome icon with the fontawesomestyle
      // CSS.
      if(aeHeader.Contains("{fa-"))
      {
        int fi = aeHeader.IndexOf("{fa-");
        int se = aeHeader.IndexOf("}",fi+4);
        if(se>0)
        {
          string faName = aeHeader.Substring(fi+1, se-fi-1);
          aeHeader = aeHeader.Replace("{"+faName+"}","<i style='"+fontAwesomeStyle+"' class='fa "+faName+"' aria-hidden='true'></i>");
        }
      }
      int headerHeight=_HeaderHeight;
      // A headerheight query parameter overrides the property.
      if(HttpContext.Current.Request.QueryString["headerheight"]!=null){
        headerHeight=int.Parse(HttpContext.Current.Request.QueryString["headerheight"]);
      }
      string headerH="";
      if(headerHeight>0)
      {
        headerH=" height:"+headerHeight+"px;";
      }
      string hbk="";
      if(!String.IsNullOrEmpty(_ImageURL))
      {
        hbk=" background-image: url("+_ImageURL+")";
      }
      // The header div is written if there is text, a background image or a height.
      if(!String.IsNullOrEmpty(aeHeader) || !String.IsNullOrEmpty(_ImageURL) || headerHeight>0){
        writer.Write("<div class=AEBDheader style='padding:5px;"+headerH+hbk+"'>"+aeHeader+"</div>");
      }
      // Children are the header literal and the grid, rendered only when a template exists.
      if(gvOK){
        EnsureChildControls();
        RenderChildren(writer);
      }

      // render footer
      if(!String.IsNullOrEmpty(footer)){
        writer.Write(footer);
      }

      if(!String.IsNullOrEmpty(_BGColor)){
        writer.Write("</div>");
      }

      if(String.IsNullOrEmpty(fieldTemplate)){
        writer.Write("Web Part not configured yet!");
      }
      // Error text from all stages is shown after the grid.
      writer.Write(lit);
      
      if(lic!=""){ writer.Write("<br>"+lic); }
      
      // The css option is emitted as an inline style block after the content.
      if(!string.IsNullOrEmpty(cssStyle)){
        writer.Write("<style>"+cssStyle+"</style>");
      }

      // The trace list is written last so it includes entries added during rendering.
      if(trace){
        writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>"+dmp+"</ul>");
      }

    }
   }
   
}
