/*
 * Represents one LOB item in a content source, with its aggregate rating values and, when loaded,
 * its collection of individual ratings. The constructor sets the starting state: a new unsaved
 * item with no ratings collection, an item built from a list row, or an item read from the store
 * holding all of its ratings or one page of them. Update writes title and url back, inserting or
 * updating depending on whether the item came from the store. The ratings collection raises
 * OnUpdate when a rating changes, which sets _collectionChanged so the next read of AverageRating,
 * TotalRatings or Ratings goes back to the store.
 */
using System;
using System.Text;
using System.Xml;
using Microsoft.MSIT.Ratings.Store;
using System.Data;
using Microsoft.Security.Application;

namespace Microsoft.MSIT.Ratings.Business
{
    using static Microsoft.MSIT.Ratings.Utility;
    /// <summary>
    /// Item within a given instance of the rating store.
    /// </summary>
    public class RatedItem : IDisposable
    {
        private const string RESOURCENOTFOUNDERROR = "Resource for item id {0} does not exist.";
        RatingStore _store;
        /// <summary>
        /// Single-item service used by Update and GetRatedItem.
        /// </summary>
        ItemDataService _service;
        string _itemId;

        #region Local Storage Backing Fields
        string _title;
        string _url;
        double _averageRating;
        int _totalRatings;
        bool _disposed = false;
        #endregion

        #region Collection Fields
        /// <summary>
        /// Paging values kept from the paging constructor. A page number of 0, the default left by
        /// the other constructors, means the ratings collection holds every rating.
        /// </summary>
        int _pageNumber;
        int _rowLimit;
        string _sort;
        string _sortDir;
        RatingCollection _ratings;
        /// <summary>
        /// Set by the ratings collection's OnUpdate event and cleared by GetRatedItem; while it is
        /// true, the aggregate getters reload and Ratings rebuilds its collection before returning.
        /// </summary>
        bool _collectionChanged;
        /// <summary>
        /// True for items read from the store, built from a store row or added by Update. It makes
        /// Update call UpdateItem instead of AddItem, and makes the Xml setter keep the existing
        /// item id.
        /// </summary>
        bool _itemExistsInStore;
        #endregion

        #region Public Properties
        /// <summary>
        /// The friendly name of the item being rated.
        /// </summary>
        public string Title
        { 
            get { return _title; } 
            set { _title = value; } 
        }
        /// <summary>
        /// A text link presented to the user for navigation
        /// </summary>
        public string Url
        { 
            get { return _url; } 
            set { _url = value; } 
        }
        /// <summary>
        /// The database that holds the rating information.  Maps to the 
        /// content source in the crawler.
        /// </summary>
        public string Namespace { get { return _store.ContentSourceId; } }
        /// <summary>
        /// Any string value to associate with the LOB being rated.
        /// DefaultNS:itemId
        /// </summary>
        public string ItemId { get { return _itemId; } }
        /// <summary>
        /// The current calculated average rating.
        /// </summary>
        public double AverageRating
        {
            get
            {
                // A rating added or changed through the collection alters the average, so the row
                // is read again once and the flag is cleared.
                if (_collectionChanged)
                    GetRatedItem();
                return _averageRating;
            }
        }
        /// <summary>
        /// The current number of ratings.
        /// </summary>
        public int TotalRatings
        {
            get
            {
                // Reloads for the same reason as AverageRating, since either getter clears the
                // flag for both.
                if (_collectionChanged)
                    GetRatedItem();
                return _totalRatings;
            }
        }

        /// <summary>
        /// Gets or sets the xml format of this instance.  You can change values
        /// then update the rating store by calling Update().  
        /// All attributes are required on get
        /// On set you can omit the ItemId if the item was created from the store.
        /// </summary>
        /// <RatedItem>
        /// <contentSourceId>String</contentSourceId>
        /// <itemId>String</itemId>
        /// <title>String</title>
        /// <url>String</url>
        /// <averageRating>Double</averageRating>
        /// <totalRatings>Int</totalRatings>
        /// </RatedItem>
        public string Xml
        {
            get
            {
                // Reads the backing fields directly, so the aggregates are those of the last load.
                // contentSourceId is written unencoded, the title goes through
                // HttpUtility.HtmlEncode, and the item id and url go through XmlEncode.
                StringBuilder builder = new StringBuilder();
                builder.Append("<RatedItem>");
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<contentSourceId>{0}</contentSourceId>", _store.ContentSourceId);
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<itemId>{0}</itemId>", AntiXss.XmlEncode(_itemId));
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<title>{0}</title>", System.Web.HttpUtility.HtmlEncode(_title));
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<url>{0}</url>", AntiXss.XmlEncode(_url));
                // The invariant culture keeps the decimal point fixed, so an average of 3.5 is
                // written as 3.5 and never as 3,5.
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<averageRating>{0}</averageRating>", _averageRating);
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<totalRatings>{0}</totalRatings>", _totalRatings);
                builder.Append("</RatedItem>");
                return builder.ToString();
            }
            set
            {
                XmlDocument doc = new XmlDocument();
                // Malformed XML throws an XmlException here, before any field changes.
                doc.LoadXml(value);

                //itemId == null when object is from store
                if (!_itemExistsInStore)
                    _itemId = doc.SelectSingleNode("/RatedItem/itemId").InnerText;

                // Title and url are always replaced; a missing element makes SelectSingleNode
                // return null, so InnerText throws.
                _title = doc.SelectSingleNode("/RatedItem/title").InnerText;
                _url = doc.SelectSingleNode("/RatedItem/url").InnerText;
            }
        }

        /// <summary>
        /// Collection of Rating values
        /// </summary>
        public RatingCollection Ratings
        {
            get
            {
                // Only the new-item constructor leaves the collection null, and Update assigns
                // one.
                if (_ratings == null)
                    throw (new RatingServiceException(
                        GlobalStrings.RatedItem_ItemNotExists, 1020));
                // Rebuilds with the same shape the item was created with. For example, an item
                // opened on page 2 with 10 rows per page gets page 2 with 10 rows again after a
                // rating is saved.
                if (_collectionChanged)
                {
                    // previous reference will be GC'd before new collection
                    _ratings.Dispose();
                    
                    // all ratings
                    if (_pageNumber == 0)
                        _ratings = new RatingCollection(_itemId, _store);
                    // specific number of ratings
                    else
                        _ratings = new RatingCollection(_itemId, _store,
                             _pageNumber, _rowLimit, _sort, _sortDir);
                    _ratings.OnUpdate += new OnUpdateEventHandler(ratings_OnUpdateEvent);
                }
                return _ratings;
            }
        }
        #endregion

        #region Constructors
        // Object created inside class assembly to support one creation method
        internal RatedItem(RatingStore store, string itemId, string title, 
            string url)
        {
            // Leaves _ratings null and _itemExistsInStore false, so Ratings throws and Update
            // inserts rather than updates.
            _itemId = itemId;
            _title = title;
            _url = url;
            _store = store;
            _service = _store.ItemDataService;
        }

        // Object created as list from IRatingStore.GetDisplayRatings method
        internal RatedItem(string itemId, string title, string url,
            double averageRating, int totalRatings,
            RatingStore ratingStore)
        {
            _itemId = itemId;
            _title = title;
            _url = url;
            _averageRating = averageRating;
            _totalRatings = totalRatings;
            _store = ratingStore;
            _service = _store.ItemDataService;
            // create an empty collection
            _ratings = new RatingCollection(_itemId, _store);
            _ratings.OnUpdate += new OnUpdateEventHandler(ratings_OnUpdateEvent);
            _itemExistsInStore = true;
        }

        // Creation method for single rated item data object
        internal RatedItem(string itemId, string contentSourceId)
        {
            _itemId = itemId;
            _store = RatingStoreEnvironment.GetRatingStore(contentSourceId);
            _service = _store.ItemDataService;
            // create a ratings collection
            _ratings = new RatingCollection(_itemId, _store);
            _ratings.OnUpdate += new OnUpdateEventHandler(ratings_OnUpdateEvent);
            // Throws RatingServiceException 1020 if the item id has no row. It must come after
            // _service is assigned, because GetRatedItem reads through it.
            GetRatedItem();
            _itemExistsInStore = true;
        }

        // Creation method with paging rules
        internal RatedItem(string itemId, string contentSourceId, int pageNumber,
            int rowLimit, string sort, string sortDir)
        {
            _itemId = itemId;

            // used if the collection needs to be rebuilt
            _pageNumber = pageNumber;
            _rowLimit = rowLimit;
            _sort = sort;
            _sortDir = sortDir;

            _store = RatingStoreEnvironment.GetRatingStore(contentSourceId);
            _service = _store.ItemDataService;
            // create a ratings collection
            _ratings = new RatingCollection(_itemId, _store, pageNumber, rowLimit, sort, sortDir);
            _ratings.OnUpdate += new OnUpdateEventHandler(ratings_OnUpdateEvent);
            GetRatedItem();
            _itemExistsInStore = true;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// This method updates the title and url information.  The title
        /// and Url are optionally display data.
        /// </summary>
        public void Update()
        {
            try
            {
                // the object was created from the store
                if (_itemExistsInStore)
                    _service.UpdateItem(_itemId, _title, _url);
                else
                    _service.AddItem(_itemId, _title, _url,
                        RatingStoreEnvironment.SitePath);
            }
            catch (System.Data.SqlClient.SqlException sqlExc)
            {
                // SQL error 50004 becomes RatingServiceException 1010, with the content source
                // named in the message.
                if (sqlExc.Number == 50004)
                {
                    throw (new RatingServiceException(
                        string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        GlobalStrings.RatedItem_AccessDeniedToContentSource, 
                        _store.ContentSourceId), 
                        1010, sqlExc));
                }
                throw;
            }
            _itemExistsInStore = true;
            if (_ratings != null)
                _ratings.Dispose();
            // this will reset the two aggregate properties above by calling GetRatedItem
            _ratings = new RatingCollection(_itemId, _store);
            // The subscription lets later rating changes in the new collection mark the aggregates
            // stale again.
            _ratings.OnUpdate += new OnUpdateEventHandler(ratings_OnUpdateEvent);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Retrieves values from store database
        /// </summary>
        private void GetRatedItem()
        {
            // Cleared before reading, so the getters treat the values loaded here as current.
            _collectionChanged = false;
            DataTable table = _service.GetItem(_itemId);
            if (table.Rows.Count == 0)
                throw (new RatingServiceException(GlobalStrings.RatedItem_RatingDoesNotExist, 1020));
            LoadItem(table);
        }

        /// <summary>
        /// Reads only the first row; the unboxing casts require AverageRating as double and
        /// TotalRatings as int.
        /// </summary>
        private void LoadItem(DataTable table)
        {
            _averageRating = (double)table.Rows[0]["AverageRating"];
            _totalRatings = (int)table.Rows[0]["TotalRatings"];
            _title = table.Rows[0]["Title"].ToString();
            _url = table.Rows[0]["Url"].ToString();
        }

        /// <summary>
        /// Handler for the ratings collection's OnUpdate; it only marks the aggregates stale and
        /// leaves the reload to the next getter call.
        /// </summary>
        private void ratings_OnUpdateEvent(object sender, EventArgs e)
        {
            _collectionChanged = true;
        }

        /// <summary>
        /// Disposes the ratings collection only on the explicit path; a new unsaved item has none
        /// to dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_ratings != null)
                        _ratings.Dispose();
                }
                _disposed = true;
            }
        }

        ~RatedItem()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            // clean up current collection
            Dispose(true);
            // The collection is already disposed, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
