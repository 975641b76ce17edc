// Stand-in for the SharePoint server API (Microsoft.SharePoint.Utilities): mail goes out through
// System.Net.Mail as the site's web.config (system.net/mailSettings) sets it up.
using System;
using System.Collections.Specialized;
using System.Net.Mail;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
  public class SPUtility
  {
    public static bool SendEmail(SPWeb web,StringDictionary messageHeaders,string messageBody)
    {
      MailMessage message=new MailMessage();
      if(!String.IsNullOrEmpty(messageHeaders["from"])){
        message.From=new MailAddress(messageHeaders["from"]);
      }
      message.To.Add(messageHeaders["to"]);
      message.Subject=messageHeaders["subject"];
      message.Body=messageBody;
      message.IsBodyHtml=messageHeaders["content-type"]=="text/html";
      using(SmtpClient client=new SmtpClient()){
        client.Send(message);
      }
      return true;
    }
  }

  public class SPHttpUtility
  {
    public static string HtmlEncode(string value)
    {
      return HttpUtility.HtmlEncode(value);
    }
  }
}
