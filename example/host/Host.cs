// The example host: stands in for the web server. It makes ASP.NET process requests of the
// example site in-process and prints the HTML of each.
//   mono example/bin/ElnoTorHost.exe [page] [query] [page query ...]
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace ElnoTor.Example
{
  public class Host : MarshalByRefObject
  {
    public string Process(string page,string query)
    {
      StringWriter output=new StringWriter();
      HttpRuntime.ProcessRequest(new Request(page,query,output));
      return output.ToString();
    }

    // as IIS does on Windows, a virtual path written with backslashes maps to a physical path
    // with backslashes (which MONO_IOMAP=all lets file access take)
    class Request : SimpleWorkerRequest
    {
      public Request(string page,string query,TextWriter output) : base(page,query,output) { }

      public override string MapPath(string virtualPath)
      {
        if(!virtualPath.Contains("\\")){return base.MapPath(virtualPath);}
        return base.MapPath(virtualPath.Replace('\\','/')).Replace('/','\\');
      }

      // as Windows sign-in gives it to IIS, the account that the LOGON_USER environment variable
      // names is signed in; without it the visitor is anonymous
      public override string GetServerVariable(string name)
      {
        if(name=="LOGON_USER"){return Environment.GetEnvironmentVariable("LOGON_USER");}
        return base.GetServerVariable(name);
      }
    }

    public static void Main(string[] args)
    {
      string site=Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(typeof(Host).Assembly.Location)));
      Host host=(Host)ApplicationHost.CreateApplicationHost(typeof(Host),"/",site);
      for(int i=0;i==0 || i<args.Length;i+=2){
        Console.WriteLine(host.Process(i<args.Length ? args[i] : "Default.aspx",i+1<args.Length ? args[i+1] : ""));
      }
    }
  }
}
