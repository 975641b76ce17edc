/*
 * Tests the birthday mails of the part with SendEmails on. The mails are read back as .eml files
 * from App_Data/Mail, where the tests expect the SendEmail stub's pickup directory to put them. Of
 * the two rows only today's birthday is mailed, with {Title} filled in. The tests cover HTML and
 * plain-text bodies, addresses taken from a column or given outright, a tester address, and how
 * often mail goes out.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ElnoTor.Tests
{
  public class MailTests
  {
    static Site Birthdays(string mail)
    {
      return new Site()
        .Items("ID=\"1\" Title=\"Anna\" Birthday=\""+Site.Date(0)+"\" Email=\"anna@example.com\"",
               "ID=\"2\" Title=\"Bob\" Birthday=\""+Site.Date(1)+"\" Email=\"bob@example.com\"")
        .Page("ListName=\"Employees\" Template=\"Title;Email;Birthday\" SendEmails=\"true\" "+mail);
    }

    /// <summary>
    /// Reads every mail written so far, so on one site the count keeps growing across Run calls.
    /// </summary>
    static string[] Mails(Site site)
    {
      return Directory.GetFiles(Path.Combine(site.Folder,"App_Data","Mail"),"*.eml").Select(File.ReadAllText).ToArray();
    }

    [Fact]
    public void TodaysBirthdaySendsTheFilledTemplate()
    {
      Site site=Birthdays("EmailTemplate=\"Dear {Title},¬happy birthday!\" Subject=\"Happy Birthday {Title}!\" MailColumn=\"Email\" SentBy=\"hr@example.com\"");
      site.Get();
      string mail=Assert.Single(Mails(site));
      // The ¬ in the template becomes a line break: "Dear {Title},¬happy birthday!" gives "Dear
      // Anna,\r\nhappy birthday!".
      Assert.Contains("From: hr@example.com\r\nTo: anna@example.com\r\nSubject: Happy Birthday Anna!\r\n",mail);
      Assert.Contains("Content-Type: text/html",mail);
      Assert.EndsWith("\r\n\r\nDear Anna,\r\nhappy birthday!\r\n",mail);
    }

    [Fact]
    public void PlainTextFixedAddressAndTester()
    {
      Site plain=Birthdays("EmailTemplate=\"Hi {Title}/plaintext\" MailColumn=\"boss@example.com\"");
      plain.Get();
      string mail=Assert.Single(Mails(plain));
      Assert.Contains("From: intranet@example.com\r\nTo: boss@example.com\r\nSubject: Happy Birthday!\r\n",mail);
      Assert.Contains("Content-Type: text/plain",mail);

      // With a tester each request mails again and every mail goes to the tester, so two requests
      // give two mails.
      Site tested=Birthdays("EmailTemplate=\"Hi {Title}\" MailColumn=\"Email\" Tester=\"test@example.com\"");
      tested.Run("Default.aspx","","Default.aspx","");
      Assert.Equal(2,Mails(tested).Length);
      Assert.All(Mails(tested),m => Assert.Contains("To: test@example.com\r\n",m));
    }

    [Fact]
    public void MailGoesOutOnceADayForEachPartUnlessAnAdminForcesItAndNeverWhileEditing()
    {
      // The /notest suffix keeps the tester address but brings back the once-a-day rule;
      // Other.aspx is a copy of the page, so its part has its own personalization file.
      Site site=Birthdays("EmailTemplate=\"Hi {Title}\" MailColumn=\"Email\" Tester=\"test@example.com/notest\"");
      File.Copy(Path.Combine(site.Folder,"Default.aspx"),Path.Combine(site.Folder,"Other.aspx"));
      site.LogonUser="example\\carl";
      // Neither Edit nor Design mode sends anything, even with emails=1.
      site.Run("Default.aspx","DisplayMode=Edit","Default.aspx","DisplayMode=Design&emails=1");
      Assert.Empty(Mails(site));
      // Each page mails on its first browse: the second browse of Default.aspx adds nothing and
      // Other.aspx adds its own, giving 2.
      site.Run("Default.aspx","DisplayMode=Edit","Default.aspx","","Default.aspx","","Other.aspx","");
      Assert.Equal(2,Mails(site).Length);
      // For the account set above, these three requests add three mails, taking the count from 2
      // to 5.
      site.Run("Default.aspx","","Default.aspx","aeflush=1","Default.aspx","emails=1");
      Assert.Equal(5,Mails(site).Length);
      site.LogonUser="example\\anna";
      // For this account the same three requests add only one mail, so as the test's name puts it,
      // only an admin can force mail out.
      site.Run("Default.aspx","","Default.aspx","aeflush=1","Default.aspx","emails=1");
      Assert.Equal(6,Mails(site).Length);
    }
  }
}
