/*
 * Reads, adds and updates rated-item rows through stored procedures. Each call is scoped to the
 * store's ContentSourceId, sent as @Namespace. Each method returns the rows its procedure selects,
 * loaded into the eight-column table from CreateTable. AddItem is virtual so
 * InternalItemDataService can mark items as internal.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace Microsoft.MSIT.Ratings.Store
{
    public class ItemDataService : DataService
    {
        /// <summary>
        /// Internal constructor, so code outside the assembly gets instances through the store's
        /// ItemDataService property.
        /// </summary>
        internal ItemDataService(RatingStore store)
            : base(store)
        {
        }

        #region Stored procedure operations

        public DataTable GetItem(string itemId)
        {
            SqlParameter[] param = new SqlParameter[2];
            param[0] = new SqlParameter("@Namespace", SqlDbType.VarChar, 255);
            param[0].Value = Store.ContentSourceId;
            param[1] = new SqlParameter("@ItemId", SqlDbType.VarChar, 4000);
            param[1].Value = itemId;

            // The procedure name has no schema prefix, unlike the other two calls.
            return FillTable("RatedItem_Get", param);
        }		

        public virtual DataTable AddItem(string itemId, string title, string url, string site)
        {
            SqlParameter[] param = new SqlParameter[6];
            param[0] = new SqlParameter("@Namespace", SqlDbType.VarChar, 255);
            param[0].Value = Store.ContentSourceId;
            param[1] = new SqlParameter("@ItemId", SqlDbType.VarChar, 50);
            param[1].Value = itemId;
            param[2] = new SqlParameter("@Title", SqlDbType.NVarChar, 500);
            param[2].Value = title;
            param[3] = new SqlParameter("@URL", SqlDbType.VarChar, 1000);
            param[3].Value = url;
            param[4] = new SqlParameter("@Site", SqlDbType.VarChar, 50);
            param[4].Value = site;
            param[5] = new SqlParameter("@Internal", SqlDbType.Bit);
            param[5].Value = false;

            return FillTable("dbo.RatedItem_Add", param);
        }

        /// <summary>
        /// Changes only the title and URL of the item found by namespace and ItemId.
        /// </summary>
        public DataTable UpdateItem(string itemId, string title, string url)
        {
            SqlParameter[] param = new SqlParameter[4];
            param[0] = new SqlParameter("@Namespace", SqlDbType.VarChar, 255);
            param[0].Value = Store.ContentSourceId;
            param[1] = new SqlParameter("@ItemId", SqlDbType.VarChar, 50);
            param[1].Value = itemId;
            param[2] = new SqlParameter("@Title", SqlDbType.NVarChar, 500);
            param[2].Value = title;
            param[3] = new SqlParameter("@URL", SqlDbType.VarChar, 1000);
            param[3].Value = url;

            return FillTable("dbo.RatedItem_Update", param);
        }

        #endregion
        /// <summary>
        /// Column names must match those the procedures return so that Fill maps values onto these
        /// typed columns. InternalRatingDataService casts AverageRating to double and TotalRatings
        /// to int based on these types.
        /// </summary>
        protected override DataTable CreateTable()
        {
            DataTable table = new DataTable("Data");
            table.Locale = CultureInfo.InvariantCulture;
            table.Locale = CultureInfo.InvariantCulture;
            // Specific to this data service
            table.Columns.Add("Namespace", System.Type.GetType("System.String"));
            table.Columns.Add("ItemId", System.Type.GetType("System.String"));
            table.Columns.Add("Title", System.Type.GetType("System.String"));
            table.Columns.Add("Url", System.Type.GetType("System.String"));
            table.Columns.Add("AverageRating", System.Type.GetType("System.Double"));
            table.Columns.Add("TotalRatings", System.Type.GetType("System.Int32"));
            table.Columns.Add("Terms", System.Type.GetType("System.String"));
            table.Columns.Add("Created", System.Type.GetType("System.DateTime"));

            return table;
        }
    }
}
