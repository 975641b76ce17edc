/*
 * Tests the part's paging with two rows per page. Page links post back the way a GridView pager
 * does, while RowLimit without EnablePaging cuts the list to a single page with no links, since
 * the SPGridView stub's pager template renders none.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace ElnoTor.Tests
{
  public class PagingTests
  {
    const string Paged="ListName=\"Employees\" DaysToShow=\"365\" Template=\"Title;Birthday\" RowLimit=\"2\" ";

    [Fact]
    public void FollowingThePageTwoLinkShowsTheSecondPage()
    {
      Site site=new Site().Page(Paged+"EnablePaging=\"true\"");
      string first=site.Get();
      Assert.Contains("Anna Berg",first);
      // Finds the pager's postback link to page 2; its control ID and the Page$2 argument are then
      // sent as __EVENTTARGET and __EVENTARGUMENT, as a click would post them.
      Match link=Regex.Match(first,"__doPostBack\\(&#39;([^&]+)&#39;,&#39;(Page\\$2)&#39;\\)\">2</a>");
      Assert.True(link.Success);

      string second=site.Get("__EVENTTARGET="+Uri.EscapeDataString(link.Groups[1].Value)+"&__EVENTARGUMENT="+Uri.EscapeDataString(link.Groups[2].Value));
      Assert.Contains("<td>Carl Dahl</td><td>March 29</td>",second);
      Assert.Contains("<td>Eva Falk</td><td>May 07</td>",second);
      Assert.DoesNotContain("Anna Berg",second);
      // The current page shows as a plain span, not as a link.
      Assert.Contains("<td><span>2</span></td>",second);
    }

    [Fact]
    public void RowLimitAloneShowsNoPageLinksAndPagerPositionPlacesThem()
    {
      string limited=new Site().Page(Paged).Get();
      Assert.Contains("Gustav Holm",limited);
      Assert.DoesNotContain("Carl Dahl",limited);
      Assert.DoesNotContain("__doPostBack(&#39;Birthdays",limited);

      string top=new Site().Page(Paged+"EnablePaging=\"true\" Options=\"pagerposition=1\"").Get();
      // With pagerposition=1 the pager appears on top only: even the last pager row comes before
      // the first data row.
      Assert.True(top.IndexOf("<tr class=\"AEBDpager\">")<top.IndexOf("Anna Berg"));
      Assert.True(top.LastIndexOf("<tr class=\"AEBDpager\">")<top.IndexOf("Anna Berg"));
    }
  }
}
