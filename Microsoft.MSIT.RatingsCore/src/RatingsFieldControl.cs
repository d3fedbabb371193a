/*
 * Renders a list item's rating as a client script call and writes a changed rating back to the
 * item. CreateChildControls reads the item's Rating value into _fieldValue and looks up the list's
 * ratings configuration. It then adds a script calling renderListRatingControl with the list id,
 * rating, item id, title, URL, configuration name and web id. On postbacks, Dispose compares the
 * stored Rating with _fieldValue and saves only when they differ. Failures in either step are
 * logged and rethrown as SPException.
 */
using Microsoft.JScript;
using Microsoft.MSIT.Ratings;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;

namespace Microsoft.MSIT.RatingsCore
{
    /// <summary>
    /// Extends TextField control to encapsulate creation of a Rater skin.  Also processes and saves rater values
    /// at save time.
    /// </summary>
    [AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    [SharePointPermissionAttribute(SecurityAction.LinkDemand, ObjectModel = true)]
    [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    [SharePointPermissionAttribute(SecurityAction.InheritanceDemand, ObjectModel = true)]
    public class RatingsFieldControl : TextField
    {
        private RatingsField _field;
        private string _fieldValue;       

        #region Constructors
        public RatingsFieldControl(RatingsField parentField)
        {
            _field = parentField;
        }
        #endregion

        /// <summary>
        /// Outputs the rendering script to the client.
        /// </summary>
        protected override void CreateChildControls()
        {
            try
            {
                // An item with no rating leaves _fieldValue null, and JavaScriptStringEncode turns
                // null into an empty string.
                if (ListItem["Rating"] != null)
                {
                    _fieldValue = ListItem["Rating"].ToString();
                }
            
                string defaultConfigurationName = RatingsFieldHelper.FetchListConfigurationName(Web.ID, ListId);

                // Values placed in single quotes go through JavaScriptStringEncode, the title in
                // double quotes is URI-encoded, and the list and web GUIDs are wrapped in braces.
                string script = "<script>renderListRatingControl('{" + ListId + "}','" + HttpUtility.JavaScriptStringEncode(_fieldValue) + "','" + ItemId + "',\""
                    + GlobalObject.encodeURIComponent(ListItem["Title"]) + "\",'" + HttpUtility.JavaScriptStringEncode(ListItem.Url) + "','" + HttpUtility.JavaScriptStringEncode(defaultConfigurationName) + "','{" + Web.ID + "}');</script>";

                Controls.Add(new LiteralControl(script));
            }
            catch (Exception ex)
            {
                Utility.Log(EventLogEntryType.Error, String.Format("Message: {0}  Stack trace: {1}", ex.Message, ex.StackTrace));
                // The message becomes "Error in RatingsFieldControl.", and the original exception
                // is kept as the inner exception.
                throw new SPException(String.Format(GlobalConstants.GenericCodeBehindError, "RatingsFieldControl"), ex);
            }
        }

        /// <summary>
        /// Saves the rating back to the list item on a postback that changed it.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                // A null _fieldValue counts as empty, so an item with an empty stored rating is
                // not saved.
                if (Page.IsPostBack && Convert.ToString(ListItem["Rating"]) != (_fieldValue ?? String.Empty))
                {
                    ListItem["Rating"] = _fieldValue;
                    // SystemUpdate(false) saves the item without changing Modified or Editor and
                    // without adding a new version.
                    ListItem.SystemUpdate(false);
                }
            }
            catch (Exception ex)
            {
                Utility.Log(EventLogEntryType.Error, String.Format("Message: {0}  Stack trace: {1}", ex.Message, ex.StackTrace));           
                throw new SPException(String.Format(GlobalConstants.GenericCodeBehindError, "RatingsFieldControl"), ex);
            }

            base.Dispose();
        }
    }
}
