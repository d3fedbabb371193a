using System;
using System.IO;
using System.Web.UI.WebControls;
using Microsoft.MSIT.Ratings.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.MSIT.RatingsCore
{
    public enum RequestOrigin
    {
        /// <summary>
        /// Default configuration for the list.
        /// </summary>
        ListConfiguration,
        /// <summary>
        /// Default configuration for a given page (using the arg property)
        /// </summary>
        PageConfiguration,
        /// <summary>
        /// The request is coming from a rating item.
        /// </summary>
        PageRequest,
        /// <summary>
        /// The request is coming from a rating item in a list.
        /// </summary>
        ListRequest
    }

    /// <summary>
    /// The ratings settings page of the list named by ?List={guid}: it shows the list's configuration and a
    /// preview of a rater skin, and Save enables ratings on the list with the chosen configuration, or disables them.
    /// </summary>
    public class RatingsConfig : LayoutsPageBase
    {
        protected Label lblCurrentConfigurationValue;
        protected DropDownList drpConfiguration;
        protected DropDownList drpRaterSkin;
        protected Literal litSkinPreview;
        protected CheckBox chkEnableRatings;
        protected CheckBox chkEnableTotalRatings;
        protected CheckBox chkEnableAverageRating;
        protected Button btnSubmit;

        private SPList _list;

        protected void Page_Load(object sender, EventArgs e)
        {
            _list = SPContext.Current.List;
            string currentConfiguration = RatingsFieldHelper.GetCurrentListConfiguration(_list);
            lblCurrentConfigurationValue.Text = currentConfiguration;

            if (!Page.IsPostBack)
            {
                foreach (string name in RatingsFieldHelper.GetAllConfigurations())
                    drpConfiguration.Items.Add(name);
                if (currentConfiguration != null)
                    drpConfiguration.SelectedValue = currentConfiguration;
                foreach (string name in RatingsFieldHelper.GetFileNames(GlobalConstants.RaterSkinsPath))
                    drpRaterSkin.Items.Add(name);
                chkEnableRatings.Checked = _list.Fields.ContainsField("Rating");
            }

            litSkinPreview.Text = RatingsFieldHelper.GetHtmlControl(drpConfiguration.SelectedValue, Path.Combine(GlobalConstants.RaterSkinsPath, drpRaterSkin.SelectedValue));
        }

        protected void btnSubmit_Click(object sender, EventArgs e)
        {
            if (chkEnableRatings.Checked)
                RatingsFieldHelper.EnableRatingsForList(_list, chkEnableTotalRatings.Checked, chkEnableAverageRating.Checked, drpConfiguration.SelectedValue);
            else
                RatingsFieldHelper.DisableRatingsForList(_list, chkEnableTotalRatings.Checked, chkEnableAverageRating.Checked);

            lblCurrentConfigurationValue.Text = RatingsFieldHelper.GetCurrentListConfiguration(_list);
        }
    }
}
