/*
 * Checks which rows the birthday web part picks by date: the future and past window from the
 * query, the current year, month and week restrictions, the anniversary view options and grouping
 * by years. Each test fills a fresh Site's Employees list with dates set relative to today, sets
 * the part's properties with Page and reads the HTML that Get returns.
 */
using System;
using Xunit;

namespace ElnoTor.Tests
{
  public class RangeAndAnniversaryTests
  {
    /// <summary>
    /// Takes a date in this year and sets the birthday thirty years before it, so only its day and
    /// month decide whether it is in range.
    /// </summary>
    static string Person(int id,string name,DateTime birthday)
    {
      return "ID=\""+id+"\" Title=\""+name+"\" Birthday=\""+birthday.AddYears(-30).ToString("yyyy-MM-dd")+"\"";
    }

    /// <summary>
    /// The hire date falls the given days from today, yearsAgo years back; Hire(1,"Five",2,5) is a
    /// five-year anniversary two days from now.
    /// </summary>
    static string Hire(int id,string name,int days,int yearsAgo)
    {
      return "ID=\""+id+"\" Title=\""+name+"\" HireDate=\""+Site.Date(days,yearsAgo)+"\"";
    }

    [Fact]
    public void WindowEdgesFollowTheFutureAndPastQuery()
    {
      // Items sit two and three days back and three and four days ahead, so the asserts show both
      // window ends are inclusive and one day more is out.
      string html=new Site()
        .Page("ListName=\"Employees\" Template=\"Title;Birthday\"")
        .Items("ID=\"1\" Title=\"PastEdge\" Birthday=\""+Site.Date(-2)+"\"",
               "ID=\"2\" Title=\"PastOut\" Birthday=\""+Site.Date(-3)+"\"",
               "ID=\"3\" Title=\"FutureEdge\" Birthday=\""+Site.Date(3)+"\"",
               "ID=\"4\" Title=\"FutureOut\" Birthday=\""+Site.Date(4)+"\"")
        .Get("future=3&past=2");
      Assert.Contains("PastEdge",html);
      Assert.Contains("FutureEdge",html);
      Assert.DoesNotContain("PastOut",html);
      Assert.DoesNotContain("FutureOut",html);
    }

    [Fact]
    public void RestrictionsReplaceTheWindowWithTheCurrentYearMonthOrWeek()
    {
      DateTime today=Site.Today;
      DateTime month=new DateTime(today.Year,today.Month,1);
      // DayOfWeek counts Sunday as 0, so this is the Sunday of the current week; on a Wednesday it
      // is three days back, and week.AddDays(6) is the Saturday.
      DateTime week=today.AddDays(-(int)today.DayOfWeek);
      Site site=new Site().Items(
        Person(1,"YearStart",new DateTime(today.Year,1,1)),Person(2,"YearEnd",new DateTime(today.Year,12,31)),
        Person(3,"MonthStart",month),Person(4,"MonthEnd",month.AddMonths(1).AddDays(-1)),Person(5,"NextMonth",month.AddMonths(1)),
        Person(6,"WeekStart",week),Person(7,"WeekEnd",week.AddDays(6)),Person(8,"NextWeek",week.AddDays(7)));

      string year=site.Page("ListName=\"Employees\" Template=\"Title;Birthday\" OnlyCurrentYear=\"true\"").Get();
      Assert.Contains("YearStart",year);
      Assert.Contains("YearEnd",year);

      string monthly=site.Page("ListName=\"Employees\" Template=\"Title;Birthday\" OnlyCurrentMonth=\"true\"").Get();
      Assert.Contains("MonthStart",monthly);
      Assert.Contains("MonthEnd",monthly);
      Assert.DoesNotContain("NextMonth",monthly);

      string weekly=site.Page("ListName=\"Employees\" Template=\"Title;Birthday\" OnlyCurrentWeek=\"true\"").Get();
      Assert.Contains("WeekStart",weekly);
      Assert.Contains("WeekEnd",weekly);
      Assert.DoesNotContain("NextWeek",weekly);
    }

    [Fact]
    public void AnniversaryViewOptionsSelectFromTheHireDate()
    {
      Site site=new Site().Items(Hire(1,"Five",2,5),Hire(2,"Ten",3,10),Hire(3,"One",1,1),Hire(4,"Seven",5,7),
                                 Hire(5,"NewHire",-10,0),Hire(6,"FiveLater",40,5));
      const string list="ListName=\"Employees\" Template=\"Title;HireDate\" ";

      string exact=site.Page(list+"ViewOption=\"Anniversaries\" AnniversaryYears=\"5\"").Get();
      Assert.Contains("Five",exact);
      Assert.DoesNotContain("Ten",exact);
      Assert.DoesNotContain("Seven",exact);

      string yearly=site.Page(list+"ViewOption=\"Yearly_Anniversaries\" Localization=\"Jahr;Jahre\"").Get();
      // Localization gives the singular and plural year word: ten years reads "Jahre" and one year
      // "Jahr", after a date in the month-day pattern "m".
      Assert.Contains("Ten</td><td>"+Site.Today.AddDays(3).ToString("m")+" <nobr>(10 Jahre)</nobr>",yearly);
      Assert.Contains("One</td><td>"+Site.Today.AddDays(1).ToString("m")+" <nobr>(1 Jahr)</nobr>",yearly);
      Assert.DoesNotContain("FiveLater",yearly);

      string everyN=site.Page(list+"ViewOption=\"Every_N_Years_Anniversaries\" AnniversaryYears=\"5\"").Get();
      // The cells are matched with their brackets because "Five" is also part of "FiveLater"; Five
      // and Ten are multiples of five, Seven is not.
      Assert.Contains(">Five<",everyN);
      Assert.Contains(">Ten<",everyN);
      Assert.DoesNotContain("Seven",everyN);

      string hires=site.Page(list+"ViewOption=\"New_Hires\" DaysPast=\"30\"").Get();
      Assert.Contains("NewHire",hires);
      Assert.DoesNotContain(">Five<",hires);
    }

    [Fact]
    public void GroupByYearsPutsRowsUnderYearHeadings()
    {
      string html=new Site().Items(Hire(1,"Five",2,5),Hire(2,"Ten",3,10))
        .Page("ListName=\"Employees\" Template=\"Title;HireDate\" ViewOption=\"Yearly_Anniversaries\" Options=\"groupby=years\"")
        .Get();
      // The heading is today's year minus the hire date's year. If today is 30 December, Ten's
      // date is 2 January ten years before next year, giving "9 years". The ten-year group must
      // come before its row and before the five-year group.
      int ten=html.IndexOf(">"+(Site.Today.Year-Site.Today.AddDays(3).AddYears(-10).Year)+" years</td>");
      Assert.True(ten>0 && ten<html.IndexOf("<td></td><td>Ten</td>"));
      int five=html.IndexOf(">"+(Site.Today.Year-Site.Today.AddDays(2).AddYears(-5).Year)+" years</td>");
      Assert.True(ten<five && five<html.IndexOf("<td></td><td>Five</td>"));
    }
  }
}
