/*
 * Reads, adds and updates single rating comments in the SQL store. Each method packs its arguments
 * into SqlParameter arrays and passes them, with a stored procedure name, to FillTable or
 * ExecProcedure from DataService. Adding a comment also returns the new identifier through a
 * separate output-parameter array that ExecProcedure receives. CreateTable gives the column layout
 * of a comment row with its author's account fields.
 */
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Web;

namespace Microsoft.MSIT.Ratings.Store
{
    /// <summary>
    /// Manage rating comment data between an instance of the Ratings <see cref="Microsoft.MSIT.Ratings.Business.RatingStore">RatingStore</see> class and a SQL Ratings data store.
    /// </summary>
    public class RatingCommentDataService : DataService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RatingCommentDataService"/> class.
        /// </summary>
        /// <param name="store">The Ratings Store to be configured with information about the RatingCommentDataService.</param>
        public RatingCommentDataService(RatingStore store) : base(store)
        {
        }

        /// <summary>
        /// Gets the rating comment by identifier.
        /// </summary>
        /// <param name="commentId">Identifier for the comment.</param>
        /// <returns>A <see cref="DataTable"/> object containing the comment.</returns>
        public DataTable GetRatingComment(int commentId)
        {
            // Looks the comment up by its id alone; 4 is the byte width of a SQL int. This
            // procedure name has no dbo. schema prefix, so SQL Server resolves it against the
            // caller's default schema first.
            SqlParameter[] parameters = { new SqlParameter("@CommentId", SqlDbType.Int, 4) };
            parameters[0].Value = commentId;

            return FillTable("RatingComment_Get", parameters);
        }

        /// <summary>
        /// Adds the rating comment.
        /// </summary>
        /// <param name="ratingId">Identifier for the rating.</param>
        /// <param name="comment">The comment content.</param>
        /// <param name="accountId">Identifier for the account associated with the comment.</param>
        /// <returns>The identifier for the comment just added.</returns>
        public int AddRatingComment(int ratingId, string comment, int accountId)
        {
            // Inputs and outputs travel in separate arrays. The three inputs describe the new
            // comment, and the single output slot receives the identifier the procedure assigns.
            SqlParameter[] parameters = new SqlParameter[3];
            SqlParameter[] outputParameters = new SqlParameter[1];
            SqlParameter procParam = new SqlParameter("@AccountId", SqlDbType.Int, 4);
            procParam.Value = accountId;
            parameters[0] = procParam;
            procParam = new SqlParameter("@RatingId", SqlDbType.Int, 4);
            procParam.Value = ratingId;
            parameters[1] = procParam;

            // NText has no fixed size, so the comment length is not capped by this parameter.
            procParam = new SqlParameter("@Comment", SqlDbType.NText);
            // The text is HTML-encoded before it is stored, so "<b>" is saved as "&lt;b&gt;". When
            // the stored value is later written into a page, it shows as literal characters
            // instead of markup.
            procParam.Value = HttpUtility.HtmlEncode(comment);
            parameters[2] = procParam;
            procParam = new SqlParameter("@CommentId", SqlDbType.Int, 4);
            procParam.Direction = ParameterDirection.Output;
            outputParameters[0] = procParam;

            ExecProcedure("dbo.RatingComment_Add", parameters, outputParameters);

            // ExecProcedure must have run dbo.RatingComment_Add and filled @CommentId by now. The
            // cast to int needs a numeric value there.
            return ((int)outputParameters[0].Value);
        }

        /// <summary>
        /// Updates the rating comment.
        /// </summary>
        /// <param name="commentId">Identifier for the comment.</param>
        /// <param name="comment">The comment content.</param>
        public void UpdateRatingComment(int commentId, string comment)
        {
            SqlParameter[] parameters = new SqlParameter[2];
            // An empty output array tells ExecProcedure there is nothing to read back, so the
            // update returns no value.
            SqlParameter[] outputParameters = new SqlParameter[0];
            SqlParameter procParam = new SqlParameter("@CommentId", SqlDbType.Int, 4);
            procParam.Value = commentId;
            parameters[0] = procParam;
            procParam = new SqlParameter("@Comment", SqlDbType.NText);
            procParam.Value = HttpUtility.HtmlEncode(comment);
            parameters[1] = procParam;

            ExecProcedure("dbo.RatingComment_Update", parameters, outputParameters);
        }

        /// <summary>
        /// Creates a <see cref="DataTable"/> object
        /// </summary>
        /// <returns>A <see cref="DataTable"/> object containing comments data.</returns>
        protected override DataTable CreateTable()
        {
            DataTable dataTable = new DataTable("Data");
            dataTable.Locale = CultureInfo.InvariantCulture;
            dataTable.Columns.Add("CommentId", System.Type.GetType("System.Int32"));
            dataTable.Columns.Add("RatingId", System.Type.GetType("System.Int32"));
            dataTable.Columns.Add("Comment", System.Type.GetType("System.String"));
            dataTable.Columns.Add("Created", System.Type.GetType("System.DateTime"));
            dataTable.Columns.Add("AccountId", System.Type.GetType("System.Int32"));
            dataTable.Columns.Add("LobUserId", System.Type.GetType("System.String"));
            dataTable.Columns.Add("DisplayName", System.Type.GetType("System.String"));
            dataTable.Columns.Add("JobRole", System.Type.GetType("System.String"));
            return dataTable;
        }
    }
}
