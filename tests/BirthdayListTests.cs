/*
 * Renders a page whose birthday web part reads the Employees list, with each Items string giving
 * the attributes of one list row, and checks the HTML for which birthdays show, in what order and
 * in what format.
 */
using System;
using Xunit;

namespace ElnoTor.Tests
{
  public class BirthdayListTests
  {
    [Fact]
    public void ListsTheBirthdaysInTheWindowWithTheStarForToday()
    {
      // Site.Date(n) is used as a birthday n days from today; with no DaysToShow the rows 0 and 1
      // days out show while the one 21 days out falls outside the window.
      string html=new Site()
        .Page("ListName=\"Employees\" Template=\"Title;Birthday\"")
        .Items("ID=\"1\" Title=\"Tomorrow Person\" Birthday=\""+Site.Date(1)+"\"",
               "ID=\"2\" Title=\"Today Person\" Birthday=\""+Site.Date(0)+"\"",
               "ID=\"3\" Title=\"Later Person\" Birthday=\""+Site.Date(21)+"\"")
        .Get();
      Assert.Contains("Tomorrow Person</td><td>"+Site.Today.AddDays(1).ToString("m")+"</td>",html);
      Assert.Contains(Site.Today.ToString("m")+"<img src='/_layouts/15/images/ElnoTor/star.gif'>",html);
      Assert.DoesNotContain("Later Person",html);
      // Today's row must come first although its item is listed second.
      Assert.True(html.IndexOf("Today Person")<html.IndexOf("Tomorrow Person"));
    }

    [Fact]
    public void CalculatedAndLeapDayBirthdaysGreetingAndDateFormat()
    {
      // Field makes Birthday a Calculated field, so its values stay "datetime;#date time" strings
      // that the part has to take apart itself.
      Site site=new Site().Items(
        "ID=\"1\" Title=\"Calculated Person\" Birthday=\"datetime;#"+Site.Date(0)+" 00:00:00\"",
        "ID=\"2\" Title=\"Leap Person\" Birthday=\"datetime;#1988-02-29 00:00:00\"").Field("Birthday","Calculated");
      // DaysToShow 366 spans a whole year, which brings the 1988-02-29 birthday into range;
      // Options holds name=value pairs split by '|'.
      string html=site.Page("ListName=\"Employees\" Template=\"Title;Birthday\" DaysToShow=\"366\" Options=\"greeting=Happy Birthday!|dateformat=dd.MM.\"").Get();
      // For today's birthday the greeting stands in place of the date, while the dateformat option
      // turns the leap day into 29.02.
      Assert.Contains("Calculated Person</td><td>Happy Birthday!</td>",html);
      Assert.Contains("Leap Person</td><td>29.02.</td>",html);
      Assert.DoesNotContain("Error",html);
    }
  }
}
