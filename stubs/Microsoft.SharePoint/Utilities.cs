// Stand-in for the SharePoint server API (Microsoft.SharePoint.Utilities): mail goes out through
// System.Net.Mail as the site's web.config (system.net/mailSettings) sets it up.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;
using System.Web;
using System.Web.Configuration;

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
      SmtpSection config=(SmtpSection)WebConfigurationManager.GetSection("system.net/mailSettings/smtp");
      using(SmtpClient client=new SmtpClient()){
        // Mono's SmtpClient leaves out the configured delivery method; a relative pickup
        // directory is taken from the site's folder
        if(config.DeliveryMethod==SmtpDeliveryMethod.SpecifiedPickupDirectory){
          client.DeliveryMethod=config.DeliveryMethod;
          client.PickupDirectoryLocation=Path.Combine(HttpRuntime.AppDomainAppPath,config.SpecifiedPickupDirectory.PickupDirectoryLocation);
        }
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
