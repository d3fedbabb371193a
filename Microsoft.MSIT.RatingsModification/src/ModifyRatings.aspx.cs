/*
 * Searches ratings by comment text and user and shows them in a paged grid. Page_Load rebinds when
 * a hidden form field signals a search or a refresh. The search button and page changes rebind
 * directly, and every path ends in BindData. Truncate shortens text at a word boundary and appends
 * an ellipsis.
 */
using Microsoft.MSIT.Ratings;
using Microsoft.MSIT.Ratings.Store;
using System;
using System.Diagnostics;
using System.Web.UI.WebControls;

namespace Microsoft.MSIT.RatingsModification
{
    public class ModifyRatings : System.Web.UI.Page
    {
        protected TextBox txtCommentData;
        protected TextBox txtUserData;
        protected DataGrid dgReportData;

        #region Global_Variables
        /// <summary>
        /// False on each new request, and set only when one of the hidden fields holds "1".
        /// </summary>
        private bool _needsRefresh;
        #endregion
        #region Page Methods
        protected void Page_Load(object sender, EventArgs e)
        {
            if (Request.Form["hdnSearch"] != null && Request.Form["hdnSearch"] == "1")
            {
                _needsRefresh = true;
                //always reset the paging back to the first page when searching. 
                dgReportData.CurrentPageIndex = 0;
            }
            else if (Request.Form["hdnRatingRefresh"] != null && Request.Form["hdnRatingRefresh"] == "1")
            {
                // A refresh rebinds without resetting paging, so the grid stays on its current
                // page.
                _needsRefresh = true;
            }

            if (_needsRefresh)
            {
                BindData();
            }
        }

        protected void btnSearch_Click(object sender, EventArgs e)
        {
            //always reset the paging back to the first page when searching. 		
            dgReportData.CurrentPageIndex = 0;
            BindData();
        }

        protected void dgReportData_PageIndexChanged(object sender, DataGridPageChangedEventArgs e)
        {
            // The grid does not change pages by itself; the new index must be set before
            // rebinding.
            dgReportData.CurrentPageIndex = e.NewPageIndex;
            BindData();
        }

        private void BindData()
        {
            try
            {
                RatingStore ratingStore = Utility.RatingStoreEnvironment.GetRatingStore(string.Empty);
                RatingDataService ratings = new RatingDataService(ratingStore);

                // Both search strings are trimmed and passed together with the environment's site
                // path.
                dgReportData.DataSource = ratings.SearchRatings(txtCommentData.Text.Trim(), txtUserData.Text.Trim(), Utility.RatingStoreEnvironment.SitePath);
                dgReportData.DataBind();
            }
            catch (Exception ex)
            {
                // A failed search is only logged, and the grid is not rebound.
                Utility.Log(EventLogEntryType.Error, ex.Message);
            }
        }

        protected string Truncate(string input, int characterLimit)
        {
            var truncated = input;
            // Text within the limit, or a limit of zero or less, is returned unchanged with no
            // ellipsis.
            if (truncated.Length > characterLimit && characterLimit > 0)
            {
                truncated = truncated.Substring(0, characterLimit);
                // If the cut falls inside a word, back up to the last space. For example, "hello
                // world" at 8 gives "hello wo", then "hello...". Text with no space keeps the hard
                // cut.
                if (input.Substring(truncated.Length, 1) != " ")
                {
                    int lastSpace = truncated.LastIndexOf(" ");
                    if (lastSpace != -1)
                    {
                        truncated = truncated.Substring(0, lastSpace);
                    }
                }
                truncated = truncated + "...";
            }
            return truncated;
        }
        #endregion
    }
}
