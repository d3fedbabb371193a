/*
 * Shows one rating in a popup and saves an edited comment for it. Page_Load reads the rating id
 * from the RatingId query string on every request. On the first request GetRatingData fills the
 * labels and the comment box from the rating data service. On a postback, btnSubmit_Click passes
 * that id and the trimmed comment to SaveRatingData, which loads the rating by the namespace shown
 * on the page and updates it. On success it sets PopUpClosure to a ClosePopUp call.
 */
using Microsoft.MSIT.Ratings;
using Microsoft.MSIT.Ratings.Business;
using Microsoft.MSIT.Ratings.Store;
using System;
using System.Data;
using System.Diagnostics;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.MSIT.RatingsModification
{
    public class ProcessRating : System.Web.UI.Page
    {
        protected Label lblUserName;
        protected Label lblUserNameValue;
        protected Label lblUserJobRole;
        protected Label lblUserJobRoleValue;
        protected Label lblRatingId;
        protected Label lblRatingIdValue;
        protected Label lblNamespace;
        protected Label lblNamespaceValue;
        protected Label lblRating;
        protected Label lblRatingValue;
        protected Label lblItemID;
        protected Label lblItemIDValue;
        protected Label lblCreatedDate;
        protected Label lblCreatedDateValue;
        protected Label lblRatingComment;
        protected TextBox txtRatingCommentValue;
        protected Button btnSubmit;

        /// <summary>
        /// Script text that stays empty until a save succeeds, when btnSubmit_Click sets it to a
        /// ClosePopUp('true') call.
        /// </summary>
        protected string PopUpClosure = string.Empty;
        /// <summary>
        /// -1 marks that there is no id. Fields reset on each request, so Page_Load must re-read
        /// the query string before the click handler uses this value.
        /// </summary>
        private int _ratingId = -1;

        protected void Page_Load(object sender, EventArgs e)
        {
            string ratingId = Request.QueryString["RatingId"];

            if (!string.IsNullOrEmpty(ratingId))
            {
                _ratingId = Convert.ToInt32(ratingId);
            }

            // Only positive ids are looked up. A missing RatingId leaves -1, so the message then
            // ends with "Ratingid -1".
            if (_ratingId > 0)
            {
                // Filling the controls only on the first request keeps a postback from overwriting
                // the comment the user has just edited.
                if (!Page.IsPostBack)
                {
                    GetRatingData(_ratingId);
                }
            }
            else
            {
                Response.Write("There is no Rating data available for Ratingid " + _ratingId.ToString());
            }
        }

        protected void btnSubmit_Click(object sender, EventArgs e)
        {
            // Page_Load runs before this handler, so _ratingId already holds the query-string id
            // here.
            if (SaveRatingData(_ratingId, txtRatingCommentValue.Text.Trim()))
            {
                PopUpClosure = "ClosePopUp('true');";
            }
            else
            {
                Response.Write("An error occured while updating the comments.");
            }
        }

        private bool SaveRatingData(int ratingId, string comment)
        {
            try
            {
                // The namespace comes from the label that GetRatingData filled on the first
                // request, not from the query string.
                Rating rating = RatingContentSource.GetRating(lblNamespaceValue.Text, ratingId); 
                rating.Comment = comment;
                rating.Update();

                return true;
            }
            catch (Exception ex)
            {
                // Any failure in the lookup or the update is logged by its message only and
                // reported to the caller as false.
                Utility.Log(EventLogEntryType.Error, ex.Message);
                return false;
            }
        }

        private void GetRatingData(int ratingId)
        {
            try
            {
                RatingStore ratingStore = Utility.RatingStoreEnvironment.GetRatingStore(string.Empty);
                RatingDataService ratings = ratingStore.RatingDataService;

                // Only the first row of the returned table is read. An empty table makes Rows[0]
                // throw, which the catch below logs, and the controls stay blank.
                DataTable results = ratings.GetRating(ratingId);

                if (results != null)
                {
                    object value = results.Rows[0]["RatingId"];
                    if (value != null)
                    {
                        lblRatingIdValue.Text = value.ToString();
                    }

                    value = results.Rows[0]["NameSpace"];
                    if (value != null)
                    {
                        lblNamespaceValue.Text = value.ToString();
                    }

                    value = results.Rows[0]["DisplayName"];
                    if (value != null)
                    {
                        lblUserNameValue.Text = value.ToString();
                    }

                    value = results.Rows[0]["JobRole"];
                    if (value != null)
                    {
                        lblUserJobRoleValue.Text = value.ToString();
                    }

                    value = results.Rows[0]["Rating"];
                    if (value != null)
                    {
                        lblRatingValue.Text = value.ToString();
                    }

                    value = results.Rows[0]["ItemId"];
                    if (value != null)
                    {
                        lblItemIDValue.Text = value.ToString();
                    }

                    value = results.Rows[0]["Created"];
                    if (value != null)
                    {
                        lblCreatedDateValue.Text = value.ToString();
                    }

                    value = results.Rows[0]["Comment"];
                    if (value != null)
                    {
                        // The comment goes into the editable text box rather than a label, so it
                        // becomes the value the submit handler saves back; it is stored encoded
                        // and shown as it was written, since saving encodes it again.
                        txtRatingCommentValue.Text = System.Web.HttpUtility.HtmlDecode(value.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.Log(EventLogEntryType.Error, ex.Message);
            }
        }
    }
}
