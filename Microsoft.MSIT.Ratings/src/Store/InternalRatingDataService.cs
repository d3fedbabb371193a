/*
 * Adds a list-item sync to rating writes. After AddRating or UpdateRating saves the rating in the
 * database, UpdateSP finds the list item whose ID matches itemId in the list named by the
 * MossRatingStore. It reads the item's new average and total back from the store and writes them
 * into that item's fields. The database write comes first, so an exception from the sync reaches
 * the caller after the rating is already saved.
 */
using System;
using System.Data;
using System.Globalization;
using System.Security;
using Microsoft.SharePoint;

namespace Microsoft.MSIT.Ratings.Store
{
    /// <summary>
    /// A data service that, upon adding or updating a rating, will sync up the associated list
    /// item in a SPList.
    /// </summary>
    public class InternalRatingDataService : RatingDataService
    {
        /// <summary>
        /// CAML filter on the integer ID field. {0} is filled with the escaped itemId.
        /// </summary>
        private string _query = "<Where><Eq><FieldRef Name='ID'/><Value Type='Int'>{0}</Value></Eq></Where>";

        public InternalRatingDataService(RatingStore store)
            : base(store)
        {
        }

        public override int AddRating(string itemId, string comment, int rating, int accountId, string site)
        {
            // The site argument is replaced by null before the base call.
            int ratingId = base.AddRating(itemId, comment, rating, accountId, null);
            UpdateSP(itemId);

            return ratingId;
        }

        public override void UpdateRating(int ratingId, string itemId, string comment, int rating, string site)
        {
            base.UpdateRating(ratingId, itemId, comment, rating, null);    
            UpdateSP(itemId);
        }

        // Sync Rating Store and associated list item
        private void UpdateSP(string itemId)
        {
            // Store must be a MossRatingStore, as it is when MossRatingStore.RatingDataService
            // creates this class. Otherwise store is null and the next line throws. The Guid
            // constructors throw FormatException on malformed strings.
            MossRatingStore store = Store as MossRatingStore;
            Guid web = new Guid(store.WebGuid);
            Guid list = new Guid(store.ListGuid);
            
            // The site is reopened with the system account's token, so the list update runs with
            // that account's rights instead of the current user's. The using blocks dispose the
            // SPSite and SPWeb.
            using (SPSite spSite = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.SystemAccount.UserToken))
            {
                using (SPWeb spWeb = spSite.OpenWeb(web))
                {
                    SPList spList = spWeb.Lists[list];
                    SPListItem listItem = GetListItem(itemId, spList);
                    // Only checkout status is tested. A null item or one without a file skips this
                    // check and fails later in UpdateListItem.
                    bool wasCheckedOutOrModerated = (listItem != null) && (listItem.File != null) &&
                        (listItem.File.CheckOutStatus != SPFile.SPCheckOutStatus.None);
                   
                    // Can't retrieve properly if it's checked out. Will be updated at checkin.
                    if (wasCheckedOutOrModerated)    
                    {
                        // Thrown after the rating is already stored, so error 1060 reports a
                        // deferred list update, not a lost rating.
                        throw new RatingServiceException(GlobalStrings.InternalRatingDataService_ResourceCheckedOut, 1060);
                    }

                    ItemDataService itemDataService = new ItemDataService(Store);
                    DataTable itemDataTable = itemDataService.GetItem(itemId);
                    // Reads only the first row, and an empty result throws
                    // IndexOutOfRangeException.
                    double averageRating = (double)itemDataTable.Rows[0]["AverageRating"];
                    int totalRatings = (int)itemDataTable.Rows[0]["TotalRatings"];

                    UpdateListItem(listItem, averageRating, totalRatings);
                }
            }
        }

        private void UpdateListItem(SPListItem listItem, double averageRating, int totalRatings)
        {
            if (listItem == null)
            {
                throw new ArgumentNullException("listItem", String.Format(CultureInfo.InvariantCulture, 
                    GlobalStrings.InternalRatingDataService_Error, Store.ContentSourceId));
            }


            // For example, an average of 3.456 with 12 ratings gives "3.46", "12" and a Rating
            // field of "3.46,12".
            listItem["Average Rating"] = averageRating.ToString("0.00",
                CultureInfo.InvariantCulture);
            listItem["Total Ratings"] = totalRatings.ToString(CultureInfo.InvariantCulture);
            listItem["Rating"] = listItem["Average Rating"] + "," +
                                                  listItem["Total Ratings"];
            // SystemUpdate(false) saves the fields without creating a new item version.
            listItem.SystemUpdate(false);
        }

        private SPListItem GetListItem(string itemId, SPList list)
        {
            string query = String.Format(CultureInfo.InvariantCulture, _query, SecurityElement.Escape(itemId));
            SPQuery spQuery = new SPQuery();
            spQuery.Query = query;
            // RecursiveAll scope makes the query also search items inside folders.
            spQuery.ViewAttributes = "Scope=\"RecursiveAll\"";

            SPListItemCollection listItems = list.GetItems(spQuery);

            // Returns null instead of throwing and leaves the missing-item case to UpdateListItem.
            if (listItems.Count == 0)
            {
                return null;
            }

            return listItems[0];
        }
    }
}
