/*
 * Checks how the part finds its data and reports bad settings. A sub web is made as a folder of
 * its own list files, and a series of Page calls then rewrites the same Default.aspx, one setting
 * per request.
 */
using System;
using System.IO;
using Xunit;

namespace ElnoTor.Tests
{
  public class SiteListViewTests
  {
    /// <summary>
    /// A year-long window, so any birthday date is in range and only the site, list and view
    /// settings decide what shows.
    /// </summary>
    const string Shown="Template=\"Title;Birthday\" DaysToShow=\"365\" ";

    [Fact]
    public void SiteNameOpensASiteByUrlOrASubWebByNameAndViewNameFiltersItems()
    {
      Site site=new Site();
      Directory.CreateDirectory(Path.Combine(site.Folder,"App_Data","hr"));
      File.WriteAllText(Path.Combine(site.Folder,"App_Data","hr","Staff.xml"),
        "<List><Field Name=\"ID\" Type=\"Counter\" /><Field Name=\"Title\" Type=\"Text\" /><Field Name=\"Birthday\" Type=\"DateTime\" />"
        +"<Item ID=\"1\" Title=\"Hr Person\" Birthday=\""+Site.Date(1)+"\" /></List>");

      // The list is found both by the sub web name and by a URL ending in that name.
      Assert.Contains("Hr Person",site.Page(Shown+"SiteName=\"hr\" ListName=\"Staff\"").Get());
      Assert.Contains("Hr Person",site.Page(Shown+"SiteName=\"http://localhost/hr\" ListName=\"Staff\"").Get());

      string sales=site.Page(Shown+"ListName=\"Employees\" ViewName=\"Sales\"").Get();
      Assert.Contains("Anna Berg",sales);
      Assert.Contains("Eva Falk",sales);
      Assert.DoesNotContain("Carl Dahl",sales);
    }

    [Fact]
    public void EachConfigurationErrorShowsItsMessage()
    {
      Site site=new Site();
      Assert.Contains("Site not found:nosuch",site.Page(Shown+"SiteName=\"nosuch\" ListName=\"Employees\"").Get());
      Assert.Contains("Nope: Sharepoint List not found!",site.Page(Shown+"ListName=\"Nope\"").Get());
      Assert.Contains("Nope: Sharepoint List View not found!",site.Page(Shown+"ListName=\"Employees\" ViewName=\"Nope\"").Get());
      // With no ListName the part names the missing list; with no Template at all it says it is
      // not configured yet.
      Assert.Contains("No Sharepoint List defined!",site.Page(Shown).Get());
      Assert.Contains("Birthday Column not found: Born",site.Page(Shown+"ListName=\"Employees\" BirthdateColumn=\"Born\"").Get());
      Assert.Contains("Anniversary Column not found: Start",
        site.Page(Shown+"ListName=\"Employees\" ViewOption=\"New_Hires\" Options=\"hiredatecolumn=Start\"").Get());
      Assert.Contains("Web Part not configured yet!",site.Page("ListName=\"Employees\"").Get());
      // Items() with no arguments removes every item from this site's Employees list, so this
      // check has to come last.
      Assert.Contains("List is empty!",site.Items().Page(Shown+"ListName=\"Employees\"").Get());
    }
  }
}
