/*
 * Reads comments for one rating from the SQL store and returns them as DataTable objects. It can
 * return all of them at once or one page at a time. Both reads build SqlParameter arrays and pass
 * them, with a stored procedure name, to FillTable inherited from DataService. The paged read
 * turns a 1-based page number and page size into an inclusive row range. It maps the requested
 * sort to ORDER BY text through ApplyRatingCommentsOrderBy and reads the total match count back
 * from an output parameter. CreateTable supplies the column layout of one comment and its author.
 */
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace Microsoft.MSIT.Ratings.Store
{
    /// <summary>
    /// Manage rating comment collection data between an instance of the Ratings <see cref="Microsoft.MSIT.Ratings.Business.RatingStore">RatingStore</see> class and a SQL Ratings data store.
    /// </summary>
    public class RatingCommentCollectionDataService : DataService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RatingCommentCollectionDataService"/> class.
        /// </summary>
        /// <param name="store">The Ratings Store to be configured with information about the RatingCommentCollectionDataService.</param>
        public RatingCommentCollectionDataService(RatingStore store) : base(store)
        { }

        /// <summary>
        /// Gets comments for a specific rating.
        /// </summary>
        /// <param name="ratingId">Identifier for the rating.</param>
        /// <returns>A <see cref="DataTable"/> object containing the comments for the indicated rating.</returns>
        public DataTable GetRatingComments(int ratingId)
        {
            // The size 4 is the byte width of a SQL int. Only the rating id is sent, with no row
            // range, so this overload asks for every comment of the rating in one table.
            SqlParameter[] parameters = { new SqlParameter("@RatingId", SqlDbType.Int, 4) };
            parameters[0].Value = ratingId;

            return FillTable("dbo.RatingComments_Get", parameters);
        }

        /// <summary>
        /// Enumeration providing values for sorting rating comments.
        /// </summary>
        public enum RatingCommentsOrderBy
        {
            /// <summary>The comments are sorted by newest first.</summary>
            CreatedDesc = 1,
            /// <summary>The comments are sorted by oldest first.</summary>            
            CreatedAsc = 2,
            /// <summary>The comments are sorted by text descending.</summary>            
            CommentDesc = 3,
            /// <summary>The comments are sorted by text ascending.</summary>            
            CommentAsc = 4
        }

        /// <summary>
        /// Apply the specified business rule to determine.
        /// </summary>
        /// <param name="commentsOrderBy">Value indicating on which column count to apply to retrieving of the results.</param>
        private static string ApplyRatingCommentsOrderBy(RatingCommentsOrderBy commentsOrderBy)
        {
            // Maps each sort choice to the text sent as @OrderBy. Every branch adds CommentId in
            // the same direction as a second key, so rows with equal Created or Comment values
            // still come back in a fixed order and cannot shift between pages. Any value outside
            // the four members, such as a cast from 0, falls to the default and sorts newest
            // first, the same as CreatedDesc.
            switch (commentsOrderBy)
            {
                case RatingCommentsOrderBy.CreatedAsc:
                    return "Created ASC, CommentId ASC";
                case RatingCommentsOrderBy.CreatedDesc:
                    return "Created DESC, CommentId DESC";
                case RatingCommentsOrderBy.CommentAsc:
                    return "Comment ASC, CommentId ASC";
                case RatingCommentsOrderBy.CommentDesc:
                    return "Comment DESC, CommentId DESC";
                default:
                    return "Created DESC, CommentId DESC";
            }
        }

        /// <summary>
        /// Gets comments for a specific rating.
        /// </summary>
        /// <param name="ratingId">The rating for which to retrieve the ratings.</param>
        /// <param name="page">The page of data to return.</param>
        /// <param name="rowCount">The number of rows to return per page.</param>
        /// <param name="commentsOrderBy">The field to order the comments results.</param>
        /// <param name="totalRows">The total number rows in the result set.</param>
        /// <returns>A <see cref="DataTable"/> object containing the comments for the indicated rating.</returns>
        public DataTable GetRatingComments(int ratingId, int page, int rowCount, RatingCommentsOrderBy commentsOrderBy, out int totalRows)
        {
            // Pages are 1-based and the range is inclusive at both ends. Page 3 with rowCount 10
            // gives startRow (3 - 1) * 10 + 1 = 21 and endRow 3 * 10 = 30, and page 1 starts at
            // row 1.
            int startRow = (page - 1) * rowCount + 1;
            int endRow = page * rowCount;

            SqlParameter[] parameters = new SqlParameter[5];

            SqlParameter param = new SqlParameter("@RatingId", SqlDbType.Int, 4);
            param.Value = ratingId;
            parameters[0] = param;

            param = new SqlParameter("@OrderBy", SqlDbType.VarChar, 1000);
            param.Value = ApplyRatingCommentsOrderBy(commentsOrderBy);
            parameters[1] = param;

            param = new SqlParameter("@StartRow", SqlDbType.Int, 4);
            param.Value = startRow;
            parameters[2] = param;

            param = new SqlParameter("@EndRow", SqlDbType.Int, 4);
            param.Value = endRow;
            parameters[3] = param;

            // @TotalRows carries no input value; the procedure sets it to the count across all
            // pages, not just the rows of this page.
            param = new SqlParameter("@TotalRows", SqlDbType.Int, 4);
            param.Direction = ParameterDirection.Output;
            parameters[4] = param;

            DataTable table = FillTable("dbo.RatingComments_GetPage", parameters);

            // The output value can only be read after FillTable has run the procedure. The cast to
            // int needs the procedure to have set it to a number.
            totalRows = (int)parameters[4].Value;
            return table;
        }

        /// <summary>
        /// Creates a <see cref="DataTable"/> object
        /// </summary>
        /// <returns>A <see cref="DataTable"/> object containing comments data.</returns>
        protected override DataTable CreateTable()
        {
            DataTable dataTable = new DataTable("Data");
            // Invariant locale keeps the table's string comparisons and formatting the same
            // whatever culture the server runs under.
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
