/*
 * Fetches rating summaries for several items in one call. GetItems turns a comma-separated id list
 * into an XML fragment and passes it to a single stored procedure, scoped to the store's
 * ContentSourceId. It returns the rows in a six-column table.
 */
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Security;
using System.Text;

namespace Microsoft.MSIT.Ratings.Store
{
    public class ItemCollectionDataService : DataService
    {
        internal ItemCollectionDataService(RatingStore ratingStore)
            : base(ratingStore)
        {
        } 

        /// <summary>
        /// Empty entries are dropped, so "a,,b" yields two ids and "" yields an empty ROOT element.
        /// A null argument throws on Split. The XML is sent in a VarChar parameter sized at 4000.
        /// </summary>
        public DataTable GetItems(string itemIds)
        {            
            string ids = GenerateIdXml(itemIds.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries));
            SqlParameter[] param = new SqlParameter[2];
            param[0] = new SqlParameter("@namespace", SqlDbType.VarChar, 255);
            param[0].Value = Store.ContentSourceId;
            param[1] = new SqlParameter("@ItemIds", SqlDbType.VarChar, 4000);
            param[1].Value = ids;
            return FillTable("dbo.RatedItems_Get", param);
        }

        protected override DataTable CreateTable()
        {
            DataTable table = new DataTable("Data");
            table.Locale = CultureInfo.InvariantCulture;
            table.Columns.Add("Namespace", System.Type.GetType("System.String"));
            table.Columns.Add("ItemId", System.Type.GetType("System.String"));
            table.Columns.Add("AverageRating", System.Type.GetType("System.Double"));
            table.Columns.Add("TotalRatings", System.Type.GetType("System.Int32"));
            table.Columns.Add("Terms", System.Type.GetType("System.String"));
            table.Columns.Add("Created", System.Type.GetType("System.DateTime"));

            return table;
        }

        /// <summary>
        /// Each id is trimmed and XML-escaped. For example, " a, b&amp;c" gives
        /// &lt;ROOT&gt;&lt;item id="a" /&gt;&lt;item id="b&amp;amp;c" /&gt;&lt;/ROOT&gt;.
        /// </summary>
        private static string GenerateIdXml(string[] ids)
        {
            StringBuilder sb = new StringBuilder("<ROOT>");
            foreach (string id in ids)
            {
                sb.Append("<item id=\"");
                sb.Append(SecurityElement.Escape(id.Trim()));
                sb.Append("\" />");
            }
            sb.Append("</ROOT>");

            return sb.ToString();
        }
    }
}
