// Stand-in for the SharePoint server API (Microsoft.SharePoint.Administration): the farm reports
// a SharePoint 2016 build.
using System;

namespace Microsoft.SharePoint.Administration
{
  public class SPFarm
  {
    public static SPFarm Local{ get { return new SPFarm(); } }

    public Version BuildVersion{ get { return new Version(16,0,4351,1000); } }
  }
}
