/*
 * Builds the web part's editor pane, which only writes fixed product, version and details text
 * plus an optional license line. It has no input controls, so syncing and applying changes do
 * nothing.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using System.Collections.Generic;

using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Web;


namespace ElnoTor
{
    public class MyEditor : EditorPart
    {
        //control the look and feel of the property tool pane
        protected override void RenderContents(HtmlTextWriter writer)
        {
            
            writer.Write("Birthday (List) Web Part<br>&copy; 2019 <a href='http://www.vendor.example/sharepoint' title='Northwind Software Sharepoint Homepage'>NORTHWIND SOFTWARE AG</a>");
            writer.Write("<br><span style='color:gray'>Version 1.0.75</span>");
            writer.Write("&nbsp;<a href='http://www.vendor.example/apps/page.asp?Q=5787' target=_blank>(Details..)</a>");

            // The green license line is added only when BelbeTra.licenseInfo differs from the
            // empty string.
            if (BelbeTra.licenseInfo != "")
            {
                writer.Write("<br/><font color=green>" + BelbeTra.licenseInfo + "</font>");
            }
        }

        /// <summary>
        /// Nothing is loaded from the web part into the pane.
        /// </summary>
        public override void SyncChanges()
        {

        }

        /// <summary>
        /// Returning true reports success to the framework even though no values are written back.
        /// </summary>
        public override bool ApplyChanges()
        {
            return true;
        }

	    
    }//class
    

}
