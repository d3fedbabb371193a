/*
 * Emits a script block once per page that sets listName on a client-side ContextInfo object to the
 * current list's GUID in braces, and HttpPath to the list's web URL plus /_vti_bin.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Web.UI;

namespace Microsoft.MSIT.RatingsCore
{
    public class RatingsAjaxControl : Control
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (!this.Page.ClientScript.IsClientScriptBlockRegistered(this.GetType(), "RatingsScript"))
            {   
                // Build the script
                string script = String.Empty;
                try
                {
                    SPList list = SPContext.Current.List;
                    if (list != null)
                    {
                        script = "<script>ctx = new ContextInfo();ctx.listName = '{" + list.ID.ToString() + "}';ctx.HttpPath = '" + list.ParentWeb.ServerRelativeUrl + "/_vti_bin';</script>";
                    }
                }
                catch
                {
                }

                // The block is registered even when empty, so a page with no list or a failed
                // lookup still marks the key and does not build the script again.
                this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "RatingsScript", script);            
            }
        }
    }
}
