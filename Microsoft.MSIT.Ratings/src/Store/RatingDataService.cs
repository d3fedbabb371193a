/*
 * Reads and writes single ratings through stored procedures: lookup by id, text search, adding,
 * updating, comment edits and evaluations. Reads use FillTable and return rows in the
 * thirteen-column table from CreateTable. That table combines rating fields with evaluation and
 * comment counts and the rater's account details. Writes use ExecProcedure. AddRating and
 * UpdateRating are virtual so InternalRatingDataService can also refresh the matching list item
 * after each write.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Globalization;

namespace Microsoft.MSIT.Ratings.Store
{
    /// <summary>
    /// Data service for a simple <see cref="RatingStore" />.
    /// </summary>
    public class RatingDataService : DataService
    {
        public RatingDataService(RatingStore store)
            : base(store)
        {
        }

        #region Stored procedure operations

        public DataTable GetRating(int ratingId)
        {
            SqlParameter[] param = new SqlParameter[1];
            param[0] = new SqlParameter("@RatingId", SqlDbType.Int, 4);
            param[0].Value = ratingId;

            return FillTable("dbo.Rating_Get", param);
        }

        /// <summary>
        /// A filter that is null or empty keeps its parameter with no value assigned instead of an
        /// empty string, so "" and null behave alike. No namespace is sent, so the search is not
        /// scoped to this store's content source.
        /// </summary>
        public DataTable SearchRatings(string commentName, string userName, string hostName)
        {
            SqlParameter[] param = new SqlParameter[3];
            param[0] = new SqlParameter("@CommentText", SqlDbType.NVarChar, 4000);
            if (!String.IsNullOrEmpty(commentName))
                param[0].Value = commentName;
            param[1] = new SqlParameter("@UserNameText", SqlDbType.VarChar, 1000);
            if (!String.IsNullOrEmpty(userName))
                param[1].Value = userName;
            param[2] = new SqlParameter("@HostName", SqlDbType.VarChar, 200);
            if (!String.IsNullOrEmpty(hostName))
                param[2].Value = hostName;

            return FillTable("SearchRatingData", param);
        }
        
        public virtual int AddRating(string itemId, string comment, int rating, int accountId, string site)
        {
            SqlParameter[] input = new SqlParameter[6];
            SqlParameter[] output = new SqlParameter[1];

            input[0] = new SqlParameter("@namespace", SqlDbType.VarChar, 255);
            input[0].Value = Store.ContentSourceId;
            input[1] = new SqlParameter("@ItemId", SqlDbType.VarChar, 4000);
            input[1].Value = itemId;
            input[2] = new SqlParameter("@Comment", SqlDbType.NText);
            input[2].Value = HttpUtility.HtmlEncode(comment);
            input[3] = new SqlParameter("@Rating", SqlDbType.Int, 4);
            input[3].Value = rating;
            input[4] = new SqlParameter("@AccountId", SqlDbType.Int, 4);
            input[4].Value = accountId;
            input[5] = new SqlParameter("@Site", SqlDbType.VarChar, 50);
            input[5].Value = site;
            output[0] = new SqlParameter("@RatingId", SqlDbType.Int, 4);
            output[0].Direction = ParameterDirection.Output;

            ExecProcedure("dbo.Rating_Add", input, output);
            return (int)output[0].Value;
        }

        /// <summary>
        /// Rewrites the rating value, comment and site of an existing rating, found by ratingId
        /// together with namespace and item. The empty output array adds no parameters.
        /// </summary>
        public virtual void UpdateRating(int ratingId, string itemId, string comment, int rating, string site)
        {
            SqlParameter[] input = new SqlParameter[6];
            SqlParameter[] output = new SqlParameter[0];

            input[0] = new SqlParameter("@RatingId", SqlDbType.Int, 4);
            input[0].Value = ratingId;
            input[1] = new SqlParameter("@Namespace", SqlDbType.VarChar, 255);
            input[1].Value = Store.ContentSourceId;
            input[2] = new SqlParameter("@ItemId", SqlDbType.VarChar, 4000);
            input[2].Value = itemId;
            input[3] = new SqlParameter("@Comment", SqlDbType.NText);
            input[3].Value = HttpUtility.HtmlEncode(comment);
            input[4] = new SqlParameter("@Rating", SqlDbType.Int, 4);
            input[4].Value = rating;
            input[5] = new SqlParameter("@Site", SqlDbType.VarChar, 50);
            input[5].Value = site;

            ExecProcedure("dbo.Rating_Update", input, output);
        }

        /// <summary>
        /// Changes only the comment text. Null is passed for outputs, and ExecProcedure skips it.
        /// </summary>
        public void UpdateRatingComments(int ratingId, string comment)
        {
            SqlParameter[] input = new SqlParameter[2];
            input[0] = new SqlParameter("@RatingId", SqlDbType.Int, 4);
            input[0].Value = ratingId;
            input[1] = new SqlParameter("@Comment", SqlDbType.NText);
            input[1].Value = HttpUtility.HtmlEncode(comment);

            ExecProcedure("dbo.SaveRatingComments", input, null);
        }

        /// <summary>
        /// Stores accountId's yes/no evaluation of ratingId as a bit.
        /// </summary>
        public void AddEvaluation(int accountId, int ratingId, bool eval)
        {
            SqlParameter[] input = new SqlParameter[3];
            input[0] = new SqlParameter("@AccountId", SqlDbType.Int, 4);
            input[0].Value = accountId;
            input[1] = new SqlParameter("@RatingId", SqlDbType.Int, 4);
            input[1].Value = ratingId;
            input[2] = new SqlParameter("@Eval", SqlDbType.Bit, 1);
            input[2].Value = eval;

            ExecProcedure("dbo.RatingEval_Add", input, null);
        }

        #endregion

        /// <summary>
        /// Schema shared by the results of GetRating and SearchRatings. Column names must match the
        /// procedures' result columns for Fill to map them.
        /// </summary>
        protected override DataTable CreateTable()
        {
            DataTable table = new DataTable("Data");
            table.Locale = CultureInfo.InvariantCulture;
            // Specific to this data service
            table.Columns.Add("RatingId", System.Type.GetType("System.Int32"));
            table.Columns.Add("Namespace", System.Type.GetType("System.String"));
            table.Columns.Add("ItemId", System.Type.GetType("System.String"));
            table.Columns.Add("Comment", System.Type.GetType("System.String"));
            table.Columns.Add("Rating", System.Type.GetType("System.Int32"));
            table.Columns.Add("Created", System.Type.GetType("System.DateTime"));
            table.Columns.Add("PositiveEvalCount", System.Type.GetType("System.Int32"));
            table.Columns.Add("TotalEvalCount", System.Type.GetType("System.Int32"));
            table.Columns.Add("TotalCommentCount", System.Type.GetType("System.Int32"));
            table.Columns.Add("AccountId", System.Type.GetType("System.Int32"));
            table.Columns.Add("LobUserId", System.Type.GetType("System.String"));
            table.Columns.Add("DisplayName", System.Type.GetType("System.String"));
            table.Columns.Add("JobRole", System.Type.GetType("System.String"));

            return table;
        }
    }
}
