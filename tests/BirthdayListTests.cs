using System;
using Xunit;

namespace ElnoTor.Tests
{
  public class BirthdayListTests
  {
    [Fact]
    public void ListsTheBirthdaysInTheWindowWithTheStarForToday()
    {
      string html=new Site()
        .Page("ListName=\"Employees\" Template=\"Title;Birthday\"")
        .Items("ID=\"1\" Title=\"Tomorrow Person\" Birthday=\""+Site.Date(1)+"\"",
               "ID=\"2\" Title=\"Today Person\" Birthday=\""+Site.Date(0)+"\"",
               "ID=\"3\" Title=\"Later Person\" Birthday=\""+Site.Date(21)+"\"")
        .Get();
      Assert.Contains("Tomorrow Person</td><td>"+Site.Today.AddDays(1).ToString("m")+"</td>",html);
      Assert.Contains(Site.Today.ToString("m")+"<img src='/_layouts/15/images/ElnoTor/star.gif'>",html);
      Assert.DoesNotContain("Later Person",html);
      Assert.True(html.IndexOf("Today Person")<html.IndexOf("Tomorrow Person"));
    }
  }
}
