/*
 * Checks how the part renders cells and the parts around the table: the Template field syntax,
 * image and link cells, the header, footer and styles, the text shown for an empty result, and the
 * trace and disable switches. Each test edits a Site copy of the example with Field, Items and
 * AppSetting, then sets the part's properties and compares the HTML with exact fragments.
 */
using System;
using Xunit;

namespace ElnoTor.Tests
{
  public class TemplateAndChromeTests
  {
    /// <summary>
    /// A year-long window, so every date in the list is in range.
    /// </summary>
    const string Year="ListName=\"Employees\" DaysToShow=\"365\" ";

    [Fact]
    public void FieldTemplateHidesWrapsSortsStylesFormatsAndComputesColumns()
    {
      // The template hides HireDate as a column yet uses it in the computed Department text,
      // renames Title to Name with a red nowrap style, shows Birthday bold as dd.MM., and fills
      // {v} with the department value.
      string html=new Site().Page(Year+"ShowHeaderRow=\"true\" "
        +"Template=\"!HireDate;^Title|Name:color:red;Birthday:font-weight:bold~dd.MM.;**Department=In {v} since {HireDate}, born {Birthday}\"").Get();
      Assert.Contains("<td align=\"left\">Name</td><td align=\"left\">Birthday</td><td align=\"left\">Department</td>",html);
      Assert.Contains("<td style=\"white-space:nowrap;vertical-align:middle;padding-left:4px;color:red\">Anna Berg</td>"
                      +"<td style=\"vertical-align:middle;padding-left:4px;font-weight:bold\">12.01.</td><td>In Sales since March 01, born January 12</td>",html);
      Assert.DoesNotContain("<td>March 01</td>",html);
      // The rows must come in descending order of department: Sales, then Management, then IT.
      Assert.True(html.IndexOf("In Sales")<html.IndexOf("In Management") && html.IndexOf("In Management")<html.IndexOf("In IT"));

      // A template in the query replaces the Template property; its ampersands come out
      // HTML-encoded in both the heading and the cell.
      string query=new Site().Page(Year+"ShowHeaderRow=\"true\" Template=\"Title\"").Get("template="+Uri.EscapeDataString("Title|Fish & Chips={v} & co"));
      Assert.Contains("<td align=\"left\">Fish &amp; Chips</td>",query);
      Assert.Contains("<td>Anna Berg &amp; co</td>",query);
    }

    [Fact]
    public void ImageCellsShowPhotosPicturesAndDefaultThumbnails()
    {
      // Photo is a URL field whose value is "url, description"; only the URL is used. The
      // attachment URL is built from the list path and item ID, and Carl, who has no image, gets
      // DefaultThumbnail with {Title} filled in.
      string html=new Site().Field("Photo","URL")
        .Items("ID=\"1\" Title=\"Anna\" Birthday=\""+Site.Date(1)+"\" Attachments=\"anna.jpg\" Photo=\"http://intranet/anna.jpg, Anna\" Picture=\"http://intranet/a.png, A\"",
               "ID=\"2\" Title=\"Carl\" Birthday=\""+Site.Date(2)+"\"")
        .AppSetting("AESD_ImageColumn","Photo").AppSetting("AEBD_ImageBorder","1")
        .Page(Year+"Template=\"Title;Attachments;Photo;Picture\" DefaultThumbnail=\"/img/{Title}.png\" ThumbnailHeight=\"30\"").Get();
      const string img=" border=0 width=30 style='border:1px solid silver;padding:2px'>";
      Assert.Contains("<td><img src='http://127.0.0.1/Lists/Employees/Attachments/1/anna.jpg'"+img+"</td><td><img src='http://intranet/anna.jpg'"+img
                      +"</td><td><img src='http://intranet/a.png'"+img+"</td>",html);
      Assert.Contains("<td>Carl</td><td><img src='/img/Carl.png'"+img+"</td>",html);

      string rounded=new Site().Page(Year+"Template=\"Title;Picture\" ThumbnailHeight=\"40\" Options=\"photostyle=2\"").Get();
      // With photostyle=2 the picture becomes a round div sized to ThumbnailHeight.
      Assert.Contains("<div class=AEBDphoto style='width:40px;height:40px;background:url(http://localhost/images/anna.png) 50% 50% no-repeat;background-size:cover;border-radius:50%'></div>",rounded);
    }

    [Fact]
    public void LinkCellsShowPresenceMailVisitDetailsAndUsers()
    {
      string html=new Site().Field("Homepage","URL")
        .Items("ID=\"7\" Title=\"Anna O&apos;Neil\" Birthday=\""+Site.Date(1)+"\" Email=\"anna@example.com\" Homepage=\"http://intranet/anna, Anna\" Manager=\"2;#Carl Dahl\"")
        .AppSetting("AEBD_Visit","Go")
        .Page(Year+"Template=\"Title;Email;Presence;Homepage;Manager/user\" DetailsField=\"Title\" Options=\"subject=Hi|userdetails=JobTitle\"").Get();
      Assert.Contains("url:'http://127.0.0.1/Lists/Employees/DispForm.aspx?ID=7', title:'Details - Anna O\\u0027Neil'",html);
      Assert.Contains("<a href='mailto:anna@example.com?subject=Hi'><img src='/_layouts/15/images/ElnoTor/email.png' hspace=9 border=0></a>",html);
      Assert.Contains("sip='anna@example.com'",html);
      Assert.Contains("<td><a href='http://intranet/anna'>Go&hellip;</a></td>",html);
      Assert.Contains("<img src='http://localhost/images/carl.png'></td><td valign=top style='padding-left:8px;font-size:0.9em'>"
                      +"<span style='font:13px Segoe UI;color:#444'>Carl Dahl</span><br/>Managing Director</td>",html);
    }

    [Fact]
    public void HeaderBackgroundStylesAndFooterFollowPropertiesAndOptions()
    {
      Site site=new Site();
      // A single Options string carries the font links, the icon style, the header date format,
      // the header cell style, alternate row color, footer, extra CSS and sort order.
      string html=site.Page(Year+"Template=\"Title;Birthday\" ShowHeaderRow=\"true\" HeaderText=\"{fa-gift} Today is {date}\" ImageURL=\"/img/head.png\" "
        +"HeaderHeight=\"50\" BGColor=\"#eeeeee\" Options=\"fontawesome=1|font=Roboto|fontawesomestyle=color:red|headerdate=yyyy-MM-dd|"
        +"headercss=color:blue|css=.AEBD{color:green}|wpclass=MyPart|alternaterowcolor=#f0f0f0|footer=Bye|sort=Title DESC\"").Get();
      Assert.Contains("<link href=\"//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css\" rel=\"stylesheet\"",html);
      Assert.Contains("<link href=\"https://fonts.googleapis.com/css?family=Roboto\" rel=\"stylesheet\"",html);
      Assert.Contains("<div id=\"Birthdays\" class=\"MyPart\">",html);
      Assert.Contains("<div style='background-color:#eeeeee'><div class=AEBDheader style='padding:5px; height:50px; background-image: url(/img/head.png)'>"
                      +"<i style='color:red' class='fa fa-gift' aria-hidden='true'></i> Today is "+Site.Today.ToString("yyyy-MM-dd")+"</div>",html);
      Assert.Contains("<td align=\"left\" style=\"color:blue\">Title</td>",html);
      Assert.Contains("<tr valign=\"middle\" style=\"background-color:#F0F0F0;\">",html);
      Assert.Contains("Bye</div><style>.AEBD{color:green}</style>",html);
      // sort=Title DESC puts Karl Lund before Anna Berg.
      Assert.True(html.IndexOf("Karl Lund")<html.IndexOf("Anna Berg"));

      // Query values replace the header text and height, and an unclosed brace stays literal text.
      string query=site.Get("header=Fish%20%26%20Chips&headerheight=20");
      Assert.Contains("<div class=AEBDheader style='padding:5px; height:20px; background-image: url(/img/head.png)'>Fish &amp; Chips</div>",query);
      Assert.DoesNotContain("Today is",site.Get("wp=1"));
      Assert.Contains("'>Birthdays {fa-birthday-cake</div>",site.Get("header=Birthdays%20%7Bfa-birthday-cake"));
    }

    [Fact]
    public void EmptyResultShowsItsTextOrHidesThePart()
    {
      Site site=new Site().Items();
      const string none="ListName=\"Employees\" Template=\"Title;Birthday\" ";
      // HeaderText after "/empty=" is shown when there are no rows, and the third Localization
      // part is the empty text across both template columns.
      string empty=site.Page(none+"HeaderText=\"Hi/empty=Nobody\" Localization=\"year;years;No birthdays\"").Get();
      Assert.Contains("<div class=AEBDheader style='padding:5px;'>Nobody</div>",empty);
      Assert.Contains("<td colspan=\"2\">No birthdays</td>",empty);
      Assert.Contains("<td colspan=\"2\">Nothing</td>",site.AppSetting("AEGV_EmptyDataText","Nothing").Page(none).Get());
      Assert.DoesNotContain("AEBDheader",site.Page(none+"Localization=\"year;years;hide\"").Get());
      // A fresh site is used so the earlier "Nothing" setting is not in its web.config.
      Assert.DoesNotContain("AEBDheader",new Site().Items().AppSetting("AEGV_EmptyDataText","suppress").Page(none).Get());
    }

    [Fact]
    public void TraceLogAndDisableSwitches()
    {
      Site site=new Site().Page(Year+"Template=\"Title;Birthday\" Options=\"log=1\"");
      // Anonymous requests get no trace; once signed in as example\carl, aetrace=150 shows the
      // trace without rows and aetrace=300 shows both.
      Assert.DoesNotContain("<li><b>OnLoad</b>",site.Get("aetrace=300"));
      site.LogonUser="example\\carl";
      string onlyTrace=site.Get("aetrace=150");
      Assert.Contains("<li><b>PopulateData</b>",onlyTrace);
      Assert.DoesNotContain("Anna Berg",onlyTrace);
      Assert.Contains("Anna Berg</td>",site.Get("aetrace=300"));
      Assert.Contains("<li>Nbr. of records=6",site.Page(Year+"Template=\"Title;Birthday\" Options=\"trace=1\"").Get());
      // The log line is prefixed with the part's ID, which Page sets to Birthdays.
      Assert.Contains("|Birthdays:trace started..",System.IO.File.ReadAllText(System.IO.Path.Combine(site.Folder,"_layouts","aelog.txt")));

      // Both the AEdisabled query and a Title ending in "/disabled" stop the rows from showing.
      Assert.DoesNotContain("Anna Berg",site.Get("AEdisabled=1"));
      Assert.DoesNotContain("Anna Berg",site.Page(Year+"Template=\"Title;Birthday\" Title=\"Birthdays/disabled\"").Get());
    }
  }
}
