/*
 * Wraps one content source of the rating store and hands out RatedItem objects from it. Items come
 * back in one of three forms: new unsaved items, single items read from the store, or a list
 * loaded from a comma-delimited set of ids. The constructor resolves the RatingStore once, and
 * every instance method passes that store into the RatedItem constructors it calls. GetRatedItems
 * fills the cached _itemList, which GetRatedItemCollectionXml serializes and Dispose later
 * disposes item by item. The static GetItem and GetRating overloads do not use an instance at all;
 * each call resolves the store again from a content source id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Data;
using Microsoft.MSIT.Ratings.Store;

namespace Microsoft.MSIT.Ratings.Business
{
    using static Microsoft.MSIT.Ratings.Utility;
    /// <summary>
    /// Represents a content source in the rating store.  An instance can be 
    /// used to retrieve RatedItems in the current content source.  In addition
    /// a LOB application has visibility into all other ratings in the
    /// content source for item aggregation.
    /// </summary>
    public class RatingContentSource : IDisposable
    {
        /// <summary>
        /// Store for this content source, resolved once in the constructor and shared with every
        /// RatedItem this instance builds.
        /// </summary>
        RatingStore _store;
        /// <summary>
        /// Bulk item service taken from the store; only GetRatedItems uses it.
        /// </summary>
        ItemCollectionDataService _service;
        /// <summary>
        /// Null until GetRatedItems runs; replaced wholesale on each load and disposed item by item
        /// in Dispose.
        /// </summary>
        List<RatedItem> _itemList;
        /// <summary>
        /// Guards Dispose so the cached items are disposed at most once.
        /// </summary>
        bool _disposed = false;
        public string ContentSourceId { get { return _store.ContentSourceId; } }

        #region Constructors/Destructor
        /// <summary>
        /// Do not instantiate a blank ContentSource
        /// </summary>
        private RatingContentSource()
        {

        }

        /// <summary>
        /// Identifies a content source in the rating store.
        /// </summary>
        /// <param name="contentSource">The name of the content source.</param>
        public RatingContentSource(string contentSource)
        {
            // Both fields are set only here, so every instance method relies on this constructor
            // having run.
            _store = RatingStoreEnvironment.GetRatingStore(contentSource);
            _service = _store.ItemsDataService;
        }
        #endregion

        /// <summary>
        /// Adds a new item to the rating store
        /// </summary>
        /// <param name="itemId">string value referencing a LOB item</param>
        /// <param name="title">Item title</param>
        /// <param name="url">Link a user can be directed to for additional info</param>
        /// <returns>A new RatedItem instance read to be rated</returns>
        public RatedItem AddItem(string itemId, string title, string url)
        {
            // Only builds the object in memory; nothing is written until the caller invokes Update
            // on the returned item, and that item's Ratings property throws until then.
            RatedItem item = new RatedItem(_store, itemId, title, url);
            return item;
        }

        /// <summary>
        /// Adds a new item to the rating store
        /// The xml format is
        /// <RatedItem>
        /// <itemId>Long</itemId>
        /// <title>String</title>
        /// <url>String</url>
        /// </RatedItem>
        /// </summary>
        /// <param name="xml">xml attributes for a RatedItem</param>
        /// <returns>A new RatedItem instance read to be rated</returns>
        public RatedItem AddItem(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // Malformed XML makes LoadXml throw an XmlException; a missing itemId, title or url
            // element makes SelectSingleNode return null, so the InnerText access throws.
            doc.LoadXml(xml);
            RatedItem item = new RatedItem(_store, doc.SelectSingleNode("/RatedItem/itemId").InnerText,
                doc.SelectSingleNode("/RatedItem/title").InnerText, 
                doc.SelectSingleNode("/RatedItem/url").InnerText);
            return item;
        }

        /// <summary>
        /// Gets an existing item from this content source.
        /// </summary>
        /// <param name="itemId">string value referencing a LOB item</param>
        /// <returns>The RatedItem instance read from the store</returns>
        public RatedItem GetItem(string itemId)
        {
            // The item row is read immediately, so an id that is not in the store throws
            // RatingServiceException 1020 here rather than on first use.
            RatedItem item = new RatedItem(itemId, _store.ContentSourceId);
            return item;
        }

        /// <summary>
        /// Gets a collection of RatedItem values.  If any of the IDs in the
        /// item list are not in the Rating Store, they will not be
        /// included in the returned collection.  Ratings returned by this method
        /// are read only -- they cannot be modified and saved.
        /// </summary>
        /// <param name="itemIds">Comma delimitted values</param>
        /// <returns>A collection of ratings</returns>
        public IList<RatedItem> GetRatedItems(string itemIds)
        {
            // create a new collection of ratings
            LoadList(_service.GetItems(itemIds));
            // Returns the cached list itself, so the next call to this method replaces what
            // GetRatedItemCollectionXml and Dispose work on.
            return _itemList;
        }

        /// <summary>
        /// Builds a xml string with all rating objects in this content source that
        /// contribute to items in the comma delimited list of item Ids.
        /// The names nested within this object do not contain a namespace.
        /// This allows custom XSLT to be written per content source / LOB 
        /// to allow ease of reading the xml in external applications.
        /// </summary>
        /// <param name="itemIds">Comma delimited list of itemIds</param>
        /// <returns>
        ///      <RatedItemCollection>
        ///             <ratedItems>
        ///                 <Ratings>
        ///                             <Rating></Rating>
        ///                             <Rating></Rating>
        ///                             <Rating></Rating>
        ///                 </Ratings>
        ///             </ratedItems>
        ///             <ratedItems></ratedItems>
        ///             <ratedItems></ratedItems>
        ///             <ratedItems></ratedItems>
        ///             <ratedItems></ratedItems>
        ///        </RatedItemCollection>
        /// </returns>
        public string GetRatedItemCollectionXml(string itemIds)
        {
            // The items of itemIds are loaded anew, replacing any list an earlier call cached.
            GetRatedItems(itemIds);
            StringBuilder builder = new StringBuilder();
            builder.Append("<RatedItemCollection><ratedItems>");
            // Each item contributes one RatedItem element, all inside a single ratedItems element;
            // this loop emits no Rating elements.
            foreach (RatedItem ri in _itemList)
                builder.Append(ri.Xml);
            builder.Append("</ratedItems></RatedItemCollection>");
            return builder.ToString();
        }

        /// <summary>
        /// Static creation method.  Assigns data to classes that do not inherit
        /// from IRatingDataService.
        /// </summary>
        public static RatedItem GetItem(string contentSourceId, string itemId)
        {
            // Resolves the store from contentSourceId and reads the item at once, so an unknown
            // item id throws RatingServiceException 1020.
            return new RatedItem(itemId, contentSourceId);
        }

        /// <summary>
        /// Static creation method.  Assigns data to classes that do not inherit
        /// from IRatingDataService.
        /// </summary>
        public static RatedItem GetItem(string contentSourceId, string itemId,
            int pageNumber, int rowLimit, string sort, string sortDir)
        {
            // The paging values are kept on the item so its Ratings collection can be rebuilt on
            // the same page after a rating changes.
            return new RatedItem(itemId, contentSourceId, pageNumber, rowLimit, sort, sortDir);
        }

        /// <summary>
        /// Static creation method.  Assigns data to classes that do not inherit
        /// from IRatingDataService.  Returns comment collection for all comments.
        /// </summary>
        public static Rating GetRating(string contentSourceId, int ratingId)
        {
            // Loads the rating row, its owner and all of its comments in one call.
            return new Rating(ratingId, contentSourceId);
        }

        /// <summary>
        /// Static creation method.  Assigns data to classes that do not inherit
        /// from IRatingDataService.  Use the properties, PageCount and TotalComments
        /// to build a control for in the LOB application to page the ratings.
        /// </summary>
        public static Rating GetRating(string contentSourceId, int ratingId, 
            int pageNumber, int rowLimit, string sort, string sortDir)
        {
            return new Rating(ratingId, contentSourceId, pageNumber, rowLimit, sort, sortDir);
        }

        /// <summary>
        /// Static creation method.  Assigns data to classes that do not inherit
        /// from IRatingDataService.
        /// </summary>
        public static Rating GetRating(string contentSourceId, string itemId, string lobUserId)
        {
            RatedItem item = new RatedItem(itemId, contentSourceId);
            // Loads the full, unpaged rating collection for the item, then picks the entry keyed
            // by the LOB user id.
            return item.Ratings[lobUserId];
        }

        #region Private Methods
        /// <summary>
        /// AverageRating and TotalRatings are read with unboxing casts, so those columns must hold
        /// exactly double and int values. Each row becomes an item already marked as existing in
        /// the store, with its aggregates taken from the row.
        /// </summary>
        private void LoadList(DataTable table)
        {
            // thow away the old collection
            _itemList = new List<RatedItem>();

            foreach (DataRow r in table.Rows)
            {
                _itemList.Add(new RatedItem(r["ItemId"].ToString(), 
                    r["Title"].ToString(), r["Url"].ToString(),
                    (double)r["AverageRating"],
                    (int)r["TotalRatings"], _store));

            }
        }

        /// <summary>
        /// Items are disposed only on the explicit Dispose path; from the finalizer only the flag
        /// is set, because the items may already have been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                { 
                    if (_itemList != null)
                    {
                        foreach (RatedItem r in _itemList)
                            r.Dispose();
                    }
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called.
        /// </summary>
        ~RatingContentSource()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            // dispose all inner objects because of collection
            Dispose(true);
            // After an explicit Dispose the finalizer has nothing left to do, so it is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
