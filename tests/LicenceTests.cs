/*
 * Tests the evaluation licence of the part with the ID Birthdays. Its install date is a
 * personalized property, which the WebPart stub keeps in
 * App_Data/Default.aspx.Birthdays.personalization as name=value lines and loads on each request,
 * so rewriting that file moves the install date back. Edit mode shows the editor part with the
 * version and the days left. Malformed or wrong keys, whether set on the part, in appSettings or
 * in Features/ElnoTor/License.txt, show their own messages.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace ElnoTor.Tests
{
  public class LicenceTests
  {
    const string Banner="<font color=#cc0000>Evaluation Version</font>";

    /// <summary>
    /// Writes the same name=value line that OnInit reads back, with the date in the invariant
    /// format its converter parses.
    /// </summary>
    static void Installed(Site site,int daysAgo)
    {
      File.WriteAllText(Path.Combine(site.Folder,"App_Data","Default.aspx.Birthdays.personalization"),
        "InstallDate="+DateTime.Now.AddDays(-daysAgo).ToString(CultureInfo.InvariantCulture));
    }

    [Fact]
    public void EditModeShowsTheEditorPartWithTheEvaluationStateAfterThePart()
    {
      Site site=new Site();
      // In browse mode the editor part is not rendered.
      Assert.DoesNotContain("Birthday (List) Web Part",site.Get());
      string html=site.Get("DisplayMode=Edit");
      int editor=html.IndexOf("<div id=\"Birthdays_editorPart\">");
      Assert.True(editor>html.IndexOf("Anna Berg"));
      Assert.Contains("Birthday (List) Web Part",html.Substring(editor));
      Assert.Contains("<span style='color:gray'>Version 1.0.75</span>",html.Substring(editor));
      Assert.Contains("<font color=green>30 day Evaluation period: 30 days left</font>",html.Substring(editor));
    }

    [Fact]
    public void EvaluationCountsDownFromThePersistedInstallDateAndExpires()
    {
      Site site=new Site();
      // A fresh site shows no banner, and this first request saves InstallDate as the current
      // time, so the file exists afterwards.
      Assert.DoesNotContain(Banner,site.Get());
      string saved=File.ReadAllText(Path.Combine(site.Folder,"App_Data","Default.aspx.Birthdays.personalization"));
      DateTime installed=DateTime.Parse(saved.Trim().Substring("InstallDate=".Length),CultureInfo.InvariantCulture);
      Assert.InRange(installed,DateTime.Now.AddMinutes(-5),DateTime.Now);

      Installed(site,10);
      // Ten days after install, 30 - 10 = 20 days are left.
      Assert.Contains("30 day Evaluation period: 20 days left",site.Get("DisplayMode=Edit"));

      Installed(site,40);
      string expired=site.Get();
      // At 40 days the period is over: the expiry message, link and banner appear, but the list
      // rows still render.
      Assert.Contains("30 day Evaluation period has expired!"+"<br><b><a href='http://www.webpartvendor.example/apps/page.asp?Q=5787'>"+Banner,expired);
      Assert.Contains("Anna Berg",expired);
    }

    [Fact]
    public void WrongOrMalformedKeysShowTheirMessages()
    {
      Assert.Contains("License Key Error",new Site().Page("ListName=\"Employees\" Template=\"Title\" LicenseKey=\"AEBD-2-x\"").Get());
      string appSetting=new Site().AppSetting("AEBD","AEBD-1-2-3-4-5").Get();
      Assert.Contains("Invalid License Key<br><b>",appSetting);
      Assert.Contains(Banner,appSetting);

      Site site=new Site();
      Directory.CreateDirectory(Path.Combine(site.Folder,"Features","ElnoTor"));
      File.WriteAllText(Path.Combine(site.Folder,"Features","ElnoTor","License.txt"),"AEWB-x");
      Assert.Contains("License Key Error",site.Get());
    }
  }
}
