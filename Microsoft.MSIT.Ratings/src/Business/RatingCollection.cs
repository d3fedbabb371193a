/*
 * Loads the ratings of one content item from the rating store's collection data service the first
 * time they are read, and caches them as Rating objects, either all of them or one sorted page.
 * Each reader of the contents (the position indexer, Xml, AllRatingsTable, Count, enumeration and
 * CopyTo) calls GetRatings while the cache is null. GetRatings fills _table and _totalRatings, and
 * LoadList then turns each row into a Rating. Add, DeleteById and the user-id indexer clear the
 * cache, so the next read queries again. Ratings built by an instance are subscribed to
 * rating_OnUpdateEvent, which re-raises their updates through the collection's own OnUpdate event.
 */
using Microsoft.MSIT.Ratings.Store;
namespace Microsoft.MSIT.Ratings.Business
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Text;
    using static Microsoft.MSIT.Ratings.Utility;

    /// <summary>
    /// A collection of <see cref="Rating"/> objects for an item.
    /// </summary>
    public class RatingCollection : ICollection, IEnumerable<Rating>, IDisposable
    {
        /// <summary>
        /// Cached ratings for the requested page or the whole item; null means not loaded yet,
        /// which is the signal every lazy reader checks.
        /// </summary>
        private List<Rating> _ratings = null;
        private string _itemId = null;
        private RatingStore _store = null;
        private RatingCollectionDataService _service = null;
        /// <summary>
        /// Raw rows behind _ratings, kept so AllRatingsTable can hand them out and Dispose can
        /// release them.
        /// </summary>
        private DataTable _table = null;

        private bool _disposed = false;
        /// <summary>
        /// Set only by GetRatings: the row count when unpaged, or the count the data service
        /// reports through its out parameter when paged.
        /// </summary>
        private int _totalRatings = 0;
        /// <summary>
        /// Zero, which is the default and what the two-argument constructor leaves, selects the
        /// unpaged load of all ratings; any other value requests that page with _rowLimit rows.
        /// </summary>
        private int _pageNumber = 0;
        private int _rowLimit = 0;
        /// <summary>
        /// Only used for paged loads; the two-argument constructor leaves it at its default value.
        /// </summary>
        private RatingCollectionDataService.RatingsOrderBy _orderBy;

        /// <summary>
        /// Return the Rating at the specified position in the collection
        /// Gets the <see cref="Microsoft.MSIT.Ratings.Business.Rating"/> with the specified i.
        /// Executes datalayer to pull the Ratings object collection from the database if the program flow is the first time being excuted.
        /// </summary>
        /// <value></value>
        public Rating this[int i]
        {
            get
            {
                // The position counts within the loaded list, so when paged, 0 is the first rating
                // of the requested page, not of the whole item; an index outside the list throws
                // ArgumentOutOfRangeException from List<T>.
                if (_ratings == null)
                {
                    GetRatings();
                }

                return _ratings[i];
            }
        }

        /// <summary>
        ///  Returns the Rating based on based on the LobuserId we are looking for
        /// </summary>
        /// <param name="lobUserId">LOB user ID of interest</param>
        /// <value><returns>Object of the Rating we are looking for</returns></value>
        public Rating this[string lobUserId]
        {
            get
            {
                //get _rating object from the datalayer based on the lobuserid & returns that object.
                _ratings = null;
                // Clearing the cache first means a later positional read reloads; the rating
                // returned here is fetched on its own and is not put in the list.
                return this.GetRatingByLobUserId(lobUserId);
            }
        }

        /// <summary>
        ///  Gets the XML
        ///  Executes datalayer to pull the Ratings object collection from the database if the program flow is the first time being excuted.
        ///  Build XML string 
        /// </summary>
        public string Xml
        {
            get
            {
                if (_ratings == null)
                {
                    GetRatings();
                }

                // Each rating contributes its own Xml fragment; with no ratings the result is just
                // the empty wrapper <RatingCollection><ratings></ratings></RatingCollection>.
                StringBuilder text = new StringBuilder();

                //build XML String
                text.Append("<RatingCollection><ratings>");

                foreach (Rating rating in _ratings)
                {
                    text.Append(rating.Xml);
                }

                text.Append("</ratings></RatingCollection>");

                return text.ToString();
            }
        }

        /// <summary>
        /// Gets the AllRatingsTable.
        /// </summary>
        /// <value>The AllRatingsTable.</value>
        public DataTable AllRatingsTable
        {
            get
            {
                // Loading here fills both _table and _ratings, so the returned table matches the
                // Rating objects the collection holds.
                if (_ratings == null)
                {
                    GetRatings();
                }

                return _table;
            }
        }

        /// <summary>
        /// Gets the total rating.
        /// </summary>
        /// <value>The total rating.</value>
        public int TotalRating
        {
            get
            {
                // Not lazy: this reads 0 until something that runs GetRatings (Count, Xml,
                // enumeration and so on) has been called, so read it after the contents.
                return _totalRatings;
            }
        }

        /// <summary>
        /// Occurs when [on update].
        /// </summary>
        internal event OnUpdateEventHandler OnUpdate;

        /// <summary>
        /// Called when [update event].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void rating_OnUpdateEvent(object sender, EventArgs e)
        {
            // Relays an update from any rating this collection created, keeping the rating as
            // sender and passing no event data; nothing happens when nobody has subscribed.
            if (OnUpdate != null)
            {
                OnUpdate(sender, null);
            }
        }

        /// <summary>
        /// Prevents a default instance of the <see cref="RatingCollection"/> class from being created.
        /// </summary>
        private RatingCollection()
        {
        }

        /// <summary>
        /// Takes itemId, and Data provider as parameters to construct an instance of the <see cref="RatingCollection"/> class.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <param name="ratingStore">The rating store.</param>
        internal RatingCollection(string itemId, RatingStore ratingStore)
        {
            // Unpaged form: _pageNumber stays 0, so GetRatings loads every rating of the item, and
            // no query runs until the contents are first read.
            _store = ratingStore;
            _itemId = itemId;
            _service = _store.RatingCollectionDataService;
        }

        /// <summary>
        /// Takes values and Data provider as parameters to construct an instance of the <see cref="RatingCollection"/> class.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <param name="ratingStore">The rating store.</param>
        /// <param name="pageNumber">The page number.</param>
        /// <param name="rowLimit">The row limit.</param>
        /// <param name="sort">The sort.</param>
        /// <param name="sortDir">The sort dir.</param>
        internal RatingCollection(string itemId, RatingStore ratingStore, int pageNumber, int rowLimit, string sort, string sortDir)
        {
            _store = ratingStore;
            _itemId = itemId;
            _service = _store.RatingCollectionDataService;

            // A nonzero page number switches GetRatings to the paged query.
            _pageNumber = pageNumber;
            _rowLimit = rowLimit;
            // The sort pair is reduced to one order value here, so a null sort or sortDir throws
            // NullReferenceException during construction.
            _orderBy = ConvertOrderBy(sort, sortDir);
        }

        /// <summary>
        /// Converts the order by.
        /// </summary>
        /// <param name="sort">The sort.</param>
        /// <param name="dir">The dir.</param>
        /// <returns></returns>
        private static RatingCollectionDataService.RatingsOrderBy ConvertOrderBy(string sort, string dir)
        {
            // Both inputs are compared without regard to case; for example ("Rating", "ASC") gives
            // RatingAsc and ("created", "desc") gives CreatedDesc.
            sort = sort.ToLower(CultureInfo.InvariantCulture);
            dir = dir.ToLower(CultureInfo.InvariantCulture);
            switch (sort.ToLower(CultureInfo.InvariantCulture))
            {
                case "created":
                    if (dir.ToLower(CultureInfo.InvariantCulture) == "asc")
                    {
                        return RatingCollectionDataService.RatingsOrderBy.CreatedAsc;
                    }

                    return RatingCollectionDataService.RatingsOrderBy.CreatedDesc;
                case "rating":
                    if (dir.ToLower(CultureInfo.InvariantCulture) == "asc")
                    {
                        return RatingCollectionDataService.RatingsOrderBy.RatingAsc;
                    }

                    return RatingCollectionDataService.RatingsOrderBy.RatingDesc;
                // Any other sort name falls back to creation date, and any direction other than
                // "asc" means descending; for example ("title", "up") gives CreatedDesc.
                default:
                    if (dir.ToLower(CultureInfo.InvariantCulture) == "asc")
                    {
                        return RatingCollectionDataService.RatingsOrderBy.CreatedAsc;
                    }

                    return RatingCollectionDataService.RatingsOrderBy.CreatedDesc;
            }
        }

        /// <summary>
        /// Adds the Ratings with empty object from the Rating class.
        /// </summary>
        /// <param name="lobUserId">The lob user id.</param>
        /// <returns></returns>
        public Rating Add(string lobUserId)
        {
            // Clearing the cache makes the next read query again, so the rating shows up in the
            // results once it is saved; the Rating itself is only built here, not stored in the
            // list.
            _ratings = null;
            Rating rating = new Rating(_store, _itemId, lobUserId);
            // This subscription is what lets the new rating's updates reach the collection's
            // OnUpdate.
            rating.OnUpdate += new OnUpdateEventHandler(this.rating_OnUpdateEvent);
            return rating;
        }

        /// <summary>
        /// Deletes Rating by id.
        /// </summary>
        /// <param name="ratingId">The rating id.</param>
        public void DeleteById(int ratingId)
        {
            // The deletion goes straight to the data service by id, the cache is cleared, and
            // OnUpdate is then raised with the collection as sender.
            _service.DeleteRatingById(ratingId);
            _ratings = null;
            if (this.OnUpdate != null)
            {
                this.OnUpdate(this, null);
            }
        }

        /// <summary>
        /// Takes various parameters and pulls the Rating Objects by ID LIST.
        /// </summary>
        /// <param name="itemIds">The item IDs.</param>
        /// <param name="contentSourceId">The content source id.</param>
        /// <param name="lobUserId">The lob user id.</param>
        /// <returns></returns>
        public static IList<Rating> GetRatingsByIdList(string itemIds, string contentSourceId, string lobUserId)
        {
            // Static entry point: the store is looked up from the content source id instead of
            // taken from an instance, and itemIds is passed unchanged to the data service together
            // with the user id.
            RatingStore store = RatingStoreEnvironment.GetRatingStore(contentSourceId);
            RatingCollectionDataService service = store.RatingCollectionDataService;
            DataTable table = service.GetRatingsByItemIdList(lobUserId, itemIds);

            List<Rating> ratings = new List<Rating>();
            foreach (DataRow row in table.Rows)
            {
                // There is no collection instance to relay events, so these ratings are built
                // without an OnUpdate subscription.
                ratings.Add(RatingCollection.CreateRatingWithNoEvent(row, store));
            }

            return ratings;
        }

        /// <summary>
        /// Gets the ratings.
        /// </summary>
        private void GetRatings()
        {
            // Example: a collection built with page 2 and row limit 10 asks the service for that
            // page in _orderBy order and takes the total from the out parameter, while the
            // two-argument form loads all rows and counts them.
            if (_pageNumber != 0)
            {
                _table = _service.GetRatings(_itemId, _pageNumber, _rowLimit, _orderBy, out _totalRatings);
            }
            else
            {
                _table = _service.GetRatings(_itemId);
                _totalRatings = _table.Rows.Count;
            }
                
            // LoadList replaces the whole list, so a reload never keeps ratings from an earlier
            // load.
            LoadList();
        }

        /// <summary>
        /// Pulls the Ratings from the database and loads in into the List which is the class member data for the Ratings List information.
        /// </summary>
        private void LoadList()
        {
            _ratings = new List<Rating>();
            foreach (DataRow row in _table.Rows)
            {
                _ratings.Add(CreateRating(row, _store));
            }
        }

        /// <summary>
        /// Pulls the Ratings based on the lob user id & pulls it from the DB and return it.
        /// </summary>
        /// <param name="lobUserId">The lob user id.</param>
        /// <returns></returns>
        private Rating GetRatingByLobUserId(string lobUserId)
        {
            // Only the first row is used; when the user has no rating for this item, there is
            // no rating to return.
            DataTable table = _service.GetRatingsByLobUserId(lobUserId, _itemId);
            if (table.Rows.Count == 0)
                return null;
            return CreateRating(table.Rows[0], _store);
        }

        /// <summary>
        /// Creates the Rating from the row and adds the update event to the Rating object.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="store">The store.</param>
        /// <returns>Returns the Rating.</returns>
        private Rating CreateRating(DataRow row, RatingStore store)
        {
            Rating rating = CreateRatingWithNoEvent(row, store);

            // Ratings built by an instance get the relay subscription, unlike those from the
            // static GetRatingsByIdList path.
            rating.OnUpdate += new OnUpdateEventHandler(this.rating_OnUpdateEvent);

            return rating;
        }

        /// <summary>
        /// Creates the Rating based on the LOB userID & pushes the Ratings components to the Rating object.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="store">The store.</param>
        /// <returns>Returns the Rating</returns>
        private static Rating CreateRatingWithNoEvent(DataRow row, RatingStore store)
        {
            // Every column except LobUserId is read with a direct cast, so the row must carry
            // exactly these names and types, and a DBNull in Comment or JobRole, for example,
            // throws InvalidCastException; LobUserId goes through ToString and so accepts any
            // type.
            return new Rating(
                store,
                (string)row["ItemId"],
                row["LobUserId"].ToString(),
                (int)row["Rating"],
                (string)row["Comment"],
                (int)row["RatingId"],
                (int)row["PositiveEvalCount"],
                (int)row["TotalEvalCount"],
                (int)row["TotalCommentCount"],
                (DateTime)row["Created"],
                (int)row["AccountId"],
                (string)row["DisplayName"],
                (string)row["JobRole"]);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns></returns>
        public IEnumerator<Rating> GetEnumerator()
        {
            // The enumerator works over the cached list object; if a reload replaces the list
            // during enumeration, the running enumerator stays on the old one.
            if (_ratings == null)
            {
                GetRatings();
            }

            return _ratings.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Copies to.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="index">The index.</param>
        public void CopyTo(Array array, int index)
        {
            // Copying goes through List<T>'s ICollection.CopyTo, which performs the checks on
            // array and index.
            if (_ratings == null)
            {
                GetRatings();
            }

            ((ICollection)_ratings).CopyTo(array, index);
        }

        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>The count.</value>
        public int Count
        {
            get
            {
                // Count is the size of the loaded page, whereas TotalRating holds the service's
                // total when paged.
                if (_ratings == null)
                {
                    GetRatings();
                }

                return _ratings.Count;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is synchronized.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is synchronized; otherwise, <c>false</c>.
        /// </value>
        public bool IsSynchronized
        {
            get
            {
                if (_ratings == null)
                {
                    GetRatings();
                }

                return false;
            }
        }

        /// <summary>
        /// Gets the sync root.
        /// </summary>
        /// <value>The sync root.</value>
        public object SyncRoot
        {
            get
            {
                // The collection itself serves as the lock object.
                return this;
            }
        }

        #region IDisposable Members
        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The _disposed flag makes repeated calls do nothing.
            if (!_disposed)
            {
                // Only an explicit Dispose releases the cached ratings and the table; from the
                // finalizer (disposing false) just the flag is set.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (_ratings != null)
                    {
                        foreach (Rating rating in _ratings)
                        {
                            rating.Dispose();
                        }
                    }

                    if (_table != null)
                    {
                        _table.Dispose();
                    }
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="RatingCollection"/> class.
        /// </summary>
        ~RatingCollection()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Suppressing finalization after a full dispose stops the finalizer from running
            // Dispose(false) later.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
