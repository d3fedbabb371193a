/*
 * Adds rated items the same way as ItemDataService but flags them as internal. MossRatingStore
 * hands out this class as its ItemDataService.
 */
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.MSIT.Ratings.Store
{
    /// <summary>
    /// Data service for content sources, where container is specified
    /// via a URL.
    /// </summary>
    public class InternalItemDataService : ItemDataService
    {
        public InternalItemDataService(RatingStore store)
            : base(store)
        {
        }

        public override DataTable AddItem(string itemId, string title, string url, string site)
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
            param[4] = new SqlParameter("@Site", SqlDbType.VarChar, 100);
            param[4].Value = site;
            param[5] = new SqlParameter("@Internal", SqlDbType.Bit);
            param[5].Value = true;

            return FillTable("dbo.RatedItem_Add", param);
        }
    }
}
