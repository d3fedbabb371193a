/*
 * Reads and deletes ratings in the SQL store for the content source held by the owning
 * RatingStore. Every query sends Store.ContentSourceId as @namespace alongside the item or user
 * filter, so each procedure receives the content source with its filter. The reads cover all
 * ratings for an item, one sorted page of them with a total count, ratings for a comma-separated
 * item list, and one user's ratings for an item. GenerateIdXml turns the comma-separated list into
 * an XML fragment. Results come back through FillTable in DataService as DataTable objects shaped
 * by CreateTable, and the delete goes through ExecProcedure.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Security;
using System.Text;

namespace Microsoft.MSIT.Ratings.Store
{
    /// <summary>
    /// Manage rating collection data between an instance of the Ratings <see cref="Microsoft.MSIT.Ratings.Business.RatingStore">RatingStore</see> class and a SQL Ratings data store.
    /// </summary>
    public class RatingCollectionDataService : DataService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RatingCollectionDataService"/> class.
        /// </summary>
        /// <param name="store">The Ratings Store to be configured with information about the RatingCollectionDataService.</param>
        public RatingCollectionDataService(RatingStore store) : base(store)
        {
        }

        /// <summary>
        /// Gets the ratings for a specific item.
        /// </summary>
        /// <param name="itemId">The item to which the ratings apply.</param>
        /// <returns>A <see cref="DataTable"/> object containing the ratings for the indicated item.</returns>
        public DataTable GetRatings(string itemId)
        {
            // Two inputs are sent: the content source taken from Store, and the item id as varchar
            // of up to 50 characters.
            SqlParameter[] parameters = new SqlParameter[2];

            SqlParameter procParam = new SqlParameter("@namespace", SqlDbType.VarChar, 255);
            procParam.Value = Store.ContentSourceId;
            parameters[0] = procParam;

            procParam = new SqlParameter("@ItemId", SqlDbType.VarChar, 50);
            procParam.Value = itemId;
            parameters[1] = procParam;

            return FillTable("dbo.Ratings_Get", parameters);
        }

        /// <summary>
        /// Enumeration providing values for sorting ratings.
        /// </summary>
        public enum RatingsOrderBy
        {
            /// <summary>The ratings are sorted by newest first.</summary>
            CreatedDesc = 1,
            /// <summary>The ratings are sorted by oldest first.</summary>            
            CreatedAsc = 2,
            /// <summary>The ratings are sorted by numeric value descending.</summary>            
            RatingDesc = 3,
            /// <summary>The ratings are sorted by numeric value ascending.</summary>            
            RatingAsc = 4
        }

        /// <summary>
        /// Apply the specified business rule to determine.
        /// </summary>
        /// <param name="ratingsOrderBy">Value indicating on which column count to apply to retrieving of the results.</param>
        private static string ApplyRatingsOrderBy(RatingsOrderBy ratingsOrderBy)
        {
            // Maps each sort choice to the text sent as @OrderBy. RatingId in the same direction
            // is the second key, so ratings with equal Created or Rating values keep a fixed order
            // across pages. Any value outside the four members, such as a cast from 0, falls to
            // the default: newest first, as with CreatedDesc.
            switch (ratingsOrderBy)
            {
                    case RatingsOrderBy.CreatedAsc:
                    return "Created ASC, RatingId ASC";
                    case RatingsOrderBy.CreatedDesc:
                    return "Created DESC, RatingId DESC";
                    case RatingsOrderBy.RatingAsc:
                    return "Rating ASC, RatingId ASC";
                    case RatingsOrderBy.RatingDesc:
                    return "Rating DESC, RatingId DESC";
                    default:
                    return "Created DESC, RatingId DESC";
            }
        }

        public DataTable GetRatings(string itemId, int page, int rowCount, RatingsOrderBy ratingsOrderBy, out int totalRows)        
        {
            // Page 2 with rowCount 25 gives startRow (2 - 1) * 25 + 1 = 26 and endRow 2 * 25 = 50.
            int startRow = (page-1) *  rowCount + 1;
            int endRow = page * rowCount;

            SqlParameter[] parameters = new SqlParameter[6];

            SqlParameter procParam = new SqlParameter("@namespace", SqlDbType.VarChar, 255);
            procParam.Value = Store.ContentSourceId;
            parameters[0] = procParam;

            procParam = new SqlParameter("@ItemId", SqlDbType.VarChar, 1000);
            procParam.Value = itemId;
            parameters[1] = procParam;

            procParam = new SqlParameter("@OrderBy", SqlDbType.VarChar, 1000);
            procParam.Value = ApplyRatingsOrderBy(ratingsOrderBy);
            parameters[2] = procParam;

            // No size is given here; SqlDbType.Int has a fixed width, so none is needed.
            procParam = new SqlParameter("@StartRow", SqlDbType.Int);
            procParam.Value = startRow;
            parameters[3] = procParam;

            procParam = new SqlParameter("@EndRow", SqlDbType.Int);
            procParam.Value = endRow;
            parameters[4] = procParam;

            // Output only; the procedure sets it to the full count, not the number of rows on this
            // page.
            procParam = new SqlParameter("@TotalRows", SqlDbType.Int, 4);
            procParam.Direction = ParameterDirection.Output;
            parameters[5] = procParam;

            DataTable table = FillTable("dbo.Ratings_GetPage", parameters);

            // The cast needs the procedure to have set @TotalRows to a number.
            totalRows = (int)parameters[5].Value; 
            return table;

        }

        /// <summary>
        /// Gets the ratings for a collection of items for the current site.
        /// </summary>
        /// <param name="itemIds">The itemIds to gather the information for.</param>
        /// <param name="lobUserId">The LOB account that ratings are being gathered for.</param>
        /// <returns>A <see cref="DataTable"/> object containing the ratings for the indicated items.</returns>
        public DataTable GetRatingsByItemIdList(string lobUserId, string itemIds)
        {
            SqlParameter[] parameters = new SqlParameter[3];
            // itemIds is split on commas with empty entries dropped, so "a,,b," yields two ids,
            // each trimmed and escaped inside GenerateIdXml. A null itemIds throws here, before
            // any database call.
            string itemIdsXml = GenerateIdXml(itemIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

            SqlParameter procParam = new SqlParameter("@namespace", SqlDbType.VarChar, 255);
            procParam.Value = Store.ContentSourceId;
            parameters[0] = procParam;

            // The whole XML fragment travels as one varchar of up to 4000 characters.
            procParam = new SqlParameter("@ItemIds", SqlDbType.VarChar, 4000);
            procParam.Value = itemIdsXml;
            parameters[1] = procParam;

            procParam = new SqlParameter("@LobUserId", SqlDbType.VarChar, 50);
            procParam.Value = lobUserId;
            parameters[2] = procParam;

            return FillTable("dbo.Ratings_GetByItemIdList", parameters);
        }

        /// <summary>
        /// Gets the ratings for a specific item and user.
        /// </summary>
        /// <param name="lobUserId">The LOB account that ratings are being gathered for.</param>
        /// <param name="itemId">The item to get ratings for.</param>
        /// <returns>A <see cref="DataTable"/> object containing the ratings for the indicated item for the item.</returns>
        public DataTable GetRatingsByLobUserId(string lobUserId, string itemId)
        {
            // Three inputs are sent as varchar: the content source, one item id and the LOB user
            // id.
            SqlParameter[] parameters = new SqlParameter[3];

            SqlParameter procParam = new SqlParameter("@namespace", SqlDbType.VarChar, 255);
            procParam.Value = Store.ContentSourceId;
            parameters[0] = procParam;

            procParam = new SqlParameter("@ItemId", SqlDbType.VarChar, 50);
            procParam.Value = itemId;
            parameters[1] = procParam;

            procParam = new SqlParameter("@LobUserId", SqlDbType.VarChar, 50);
            procParam.Value = lobUserId;
            parameters[2] = procParam;

            return FillTable("dbo.Rating_GetByLobUserId", parameters);
        }

        /// <summary>
        /// Deletes the rating by id.
        /// </summary>
        /// <param name="ratingId">The identifier for the rating to be deleted.</param>
        public void DeleteRatingById(int ratingId)
        {
            SqlParameter[] parameters = new SqlParameter[1];
            // Only the rating id goes in and nothing comes back, hence the empty output array.
            SqlParameter[] outputParameters = new SqlParameter[0];

            SqlParameter procParam = new SqlParameter("@RatingId", SqlDbType.Int, 4);
            procParam.Value = ratingId;
            parameters[0] = procParam;

            ExecProcedure("dbo.Rating_Delete", parameters, outputParameters);
        }

        /// <summary>
        /// Creates a <see cref="DataTable"/> object.
        /// </summary>
        /// <returns>A <see cref="DataTable"/> object containing ratings data.</returns>
        protected override DataTable CreateTable()
        {
            DataTable dataTable = new DataTable("Data");
            // Invariant locale keeps string comparisons and formatting in the table independent of
            // the server culture.
            dataTable.Locale = CultureInfo.InvariantCulture;
            dataTable.Columns.Add("RatingId", System.Type.GetType("System.Int32"));
            dataTable.Columns.Add("Namespace", System.Type.GetType("System.String"));
            dataTable.Columns.Add("ItemId", System.Type.GetType("System.String"));
            dataTable.Columns.Add("Comment", System.Type.GetType("System.String"));
            dataTable.Columns.Add("Rating", System.Type.GetType("System.Int32"));
            dataTable.Columns.Add("Created", System.Type.GetType("System.DateTime"));
            dataTable.Columns.Add("PositiveEvalCount", System.Type.GetType("System.Int32"));
            dataTable.Columns.Add("TotalEvalCount", System.Type.GetType("System.Int32"));
            dataTable.Columns.Add("TotalCommentCount", System.Type.GetType("System.Int32"));
            dataTable.Columns.Add("AccountId", System.Type.GetType("System.Int32"));
            dataTable.Columns.Add("LobUserId", System.Type.GetType("System.String"));
            dataTable.Columns.Add("DisplayName", System.Type.GetType("System.String"));
            dataTable.Columns.Add("JobRole", System.Type.GetType("System.String"));
            return dataTable;
        }

        /// <summary>
        /// Generates an xml fragment based on itemIds.
        /// </summary>
        /// <param name="ids">The item ids in an array, to apply to the results, offered for filtering purposes.</param>
        private static string GenerateIdXml(string[] ids)
        {
            // Wraps one <item id="..." /> per id inside <ROOT>. For example, ids " 12" and "a&b"
            // give <ROOT><item id="12" /><item id="a&amp;b" /></ROOT>. An empty array gives
            // <ROOT></ROOT>.
            StringBuilder buf = new StringBuilder("<ROOT>");
            foreach (string item in ids)
            {                
                buf.Append("<item id=\"");
                // Trim removes spaces left around the commas. SecurityElement.Escape replaces <,
                // >, &, " and ' with XML entities, so an id cannot close the attribute or add
                // elements to the fragment.
                buf.Append(SecurityElement.Escape(item.Trim()));
                buf.Append("\" />");
            }            
            buf.Append("</ROOT>");
            return buf.ToString();
        }
    }
}
