using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace ElnoTor.Tests
{
  // A copy of the example site in a folder of its own, run through the example host.
  public class Site
  {
    public static readonly DateTime Today=DateTime.Today;
    public readonly string Folder=Path.Combine(Path.GetTempPath(),"elnotor-"+Guid.NewGuid().ToString("N"));
    // the account the requests are signed in as (the example's User Information List makes example\carl
    // a site admin); empty for an anonymous visitor
    public string LogonUser="";

    public Site()
    {
      string example=AppDomain.CurrentDomain.BaseDirectory;
      while(!File.Exists(Path.Combine(example,"example","Default.aspx"))){example=Path.GetDirectoryName(example);}
      example=Path.Combine(example,"example");
      foreach(string dir in Directory.GetDirectories(example,"*",SearchOption.AllDirectories)){
        Directory.CreateDirectory(dir.Replace(example,Folder));
      }
      foreach(string file in Directory.GetFiles(example,"*",SearchOption.AllDirectories)){
        if(!file.EndsWith(".personalization") && !file.EndsWith(".eml")){File.Copy(file,file.Replace(example,Folder));}
      }
    }

    // a birthday or hire date that falls the given number of days from today, years ago
    public static string Date(int days,int yearsAgo=30)
    {
      return Today.AddDays(days).AddYears(-yearsAgo).ToString("yyyy-MM-dd");
    }

    // Default.aspx with the web part's properties set as given
    public Site Page(string properties)
    {
      string page=File.ReadAllText(Path.Combine(Folder,"Default.aspx"));
      page=Regex.Replace(page,"<elnotor:BelbeTra .*?(?=<asp:PlaceHolder)",
        "<elnotor:BelbeTra ID=\"Birthdays\" runat=\"server\" "+properties+" />\n",RegexOptions.Singleline);
      File.WriteAllText(Path.Combine(Folder,"Default.aspx"),page);
      return this;
    }

    // the Employees list with the given <Item> attribute lists in place of the example's items
    public Site Items(params string[] items)
    {
      string file=Path.Combine(Folder,"App_Data","Employees.xml");
      string list=Regex.Replace(File.ReadAllText(file),"  <Item [^>]*/>\n","");
      foreach(string item in items){list=list.Replace("</List>","  <Item "+item+" />\n</List>");}
      File.WriteAllText(file,list);
      return this;
    }

    // a field added to the Employees list; a field of the same name is replaced
    public Site Field(string name,string type)
    {
      string file=Path.Combine(Folder,"App_Data","Employees.xml");
      File.WriteAllText(file,File.ReadAllText(file).Replace("</List>","  <Field Name=\""+name+"\" Type=\""+type+"\" />\n</List>"));
      return this;
    }

    public Site AppSetting(string key,string value)
    {
      string file=Path.Combine(Folder,"web.config");
      File.WriteAllText(file,File.ReadAllText(file).Replace("<appSettings>","<appSettings><add key=\""+key+"\" value=\""+value+"\" />"));
      return this;
    }

    // the HTML of each request; the cell style that every data cell carries is left out
    public string Run(params string[] pagesAndQueries)
    {
      ProcessStartInfo start=new ProcessStartInfo("mono",Path.Combine(Folder,"bin","ElnoTorHost.exe"));
      foreach(string arg in pagesAndQueries){start.Arguments+=" \""+arg+"\"";}
      start.UseShellExecute=false;
      start.RedirectStandardOutput=true;
      start.EnvironmentVariables["MONO_IOMAP"]="all";
      start.EnvironmentVariables["LOGON_USER"]=LogonUser;
      using(Process host=Process.Start(start)){
        string html=host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return html.Replace(" style=\"vertical-align:middle;padding-left:4px;\"","");
      }
    }

    public string Get(string query="")
    {
      return Run("Default.aspx",query);
    }
  }
}
