/*
 * Loads the comments on one rating from the store's comment collection data service the first time
 * they are read, and caches them as RatingComment objects, either all of them or one sorted page.
 * Each reader of the contents (the indexer, Xml, Count, enumeration and CopyTo) calls
 * GetRatingComments while the cache is null. That call fills _table and _totalRatingComments, and
 * LoadList turns each row into a comment. Add creates a blank comment bound to this rating, clears
 * the cache and subscribes to the comment's updates, which ratingComment_OnUpdateEvent passes on
 * through the collection's own OnUpdate.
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
    /// A class to represent a collection of <see cref="RatingComment"/> objects for a rating
    /// </summary>
    public class RatingCommentCollection : ICollection, IEnumerable<RatingComment>, IDisposable
    {
        /// <summary>
        /// Every comment loaded or added by this collection belongs to this rating.
        /// </summary>
        private int _ratingId;
        private RatingStore _store = null;
        private RatingCommentCollectionDataService _service = null;
        /// <summary>
        /// null until the first read, and set back to null by Add so the next read queries again.
        /// </summary>
        private List<RatingComment> _ratingComments = null;
        private DataTable _table = null;
        private bool _disposed = false;
        /// <summary>
        /// 0 requests all comments at once; any other value requests that page of _rowLimit rows in
        /// _orderBy order.
        /// </summary>
        private int _pageNumber = 0;
        private int _rowLimit = 0;
        /// <summary>
        /// Either the row count of an unpaged load or the total the service reports when paged.
        /// </summary>
        private int _totalRatingComments = 0;
        private RatingCommentCollectionDataService.RatingCommentsOrderBy _orderBy;

        /// <summary>
        /// Return the Rating Comment at the specified position in the collection
        /// </summary>
        public RatingComment this[int i]
        {
            get
            {
                // The position counts within the loaded page only; out-of-range positions throw
                // ArgumentOutOfRangeException from List<T>.
                if (_ratingComments == null)
                {
                    GetRatingComments();
                }

                return _ratingComments[i];
            }
        }

        /// <summary>
        /// Returns the Rating Collection in a XML
        /// </summary>
        /// <remarks>Class used to build XML: StringBuilder <see cref="System.Text.StringBuilder"/>
        /// In order to ensure columns are always there even if they don't have values
        /// Stringbuilder class is used to incorporate sql null and db null checks.</remarks>
        public string Xml
        {
            get
            {
                // With no comments the result is the empty wrapper
                // <RatingCommentCollection><ratingComments></ratingComments></RatingCommentCollection>;
                // each loaded comment adds its own Xml, with its owner taken from the same row.
                StringBuilder xml = new StringBuilder();

                if (_ratingComments == null)
                {
                    GetRatingComments();
                }

                ////build XML string
                xml.Append("<RatingCommentCollection>");
                xml.Append("<ratingComments>");
                foreach (RatingComment ratingComment in _ratingComments)
                {
                    xml.Append(ratingComment.Xml);
                }

                xml.Append("</ratingComments>");
                xml.Append("</RatingCommentCollection>");

                return xml.ToString();
            }
        }

        /// <summary>
        /// Gets the total rating comments.
        /// </summary>
        /// <value>The total rating comments.</value>
        public int TotalRatingComments
        {
            get
            {
                // Not lazy: this stays 0 until a read such as Count or Xml has loaded the
                // comments.
                return _totalRatingComments;
            }
        }

        /// <summary>
        /// Occurs when [on update].
        /// </summary>
        internal event OnUpdateEventHandler OnUpdate;

        /// <summary>
        /// Prevents a default instance of the <see cref="RatingCommentCollection"/> class from being created.
        /// </summary>
        private RatingCommentCollection()
        {
        }

        /// <summary>
        /// Default constructor used when Data Directly needs to be used.
        /// </summary>
        /// <param name="ratingStore">Object referenced to take calls to Data Layer</param>
        /// <param name="ratingId">Identifier to locate specific Rating to work with</param>
        public RatingCommentCollection(RatingStore ratingStore, int ratingId)
        {
            // The store is needed at once to get the data service, so a null store is rejected
            // here instead of failing later.
            if (ratingStore == null)
            {
                throw new ArgumentNullException("ratingStore");
            }

            _ratingId = ratingId;
            _store = ratingStore;
            _service = _store.RatingCommentCollectionDataService;
        }

        /// <summary>
        /// Constructor used when Data needs to be returned via paging
        /// </summary>
        /// <param name="ratingStore">Object referenced to take calls to Data Layer</param>
        /// <param name="ratingId">Identifier to locate specific Rating to work with</param>
        /// <param name="pageNumber">Page number to return</param>
        /// <param name="rowLimit">The number of rows per page</param>
        /// <param name="sort">The sort.</param>
        /// <param name="sortDir">The sort dir.</param>
        public RatingCommentCollection(RatingStore ratingStore, int ratingId, int pageNumber, int rowLimit, string sort, string sortDir)
        {
            if (ratingStore == null)
            {
                throw new ArgumentNullException("ratingStore");
            }

            _ratingId = ratingId;
            _store = ratingStore;
            _service = _store.RatingCommentCollectionDataService;

            // A nonzero page number switches GetRatingComments to the paged query.
            _pageNumber = pageNumber;
            _rowLimit = rowLimit;
            // A null sort or sortDir throws NullReferenceException inside ConvertOrderBy.
            _orderBy = ConvertOrderBy(sort, sortDir);
        }

        /// <summary>
        /// Convert the Sort order to individula sort by object.
        /// </summary>
        /// <param name="sort">The sort.</param>
        /// <param name="dir">The dir.</param>
        /// <returns>Sort order.</returns>
        private static RatingCommentCollectionDataService.RatingCommentsOrderBy ConvertOrderBy(string sort, string dir)
        {
            // Matching ignores case; for example ("Comment", "ASC") gives CommentAsc.
            sort = sort.ToLower(CultureInfo.InvariantCulture);
            dir = dir.ToLower(CultureInfo.InvariantCulture);
            switch (sort.ToLower(CultureInfo.InvariantCulture))
            {
                case "created":
                    if (dir.ToLower(CultureInfo.InvariantCulture) == "asc")
                    {
                        return RatingCommentCollectionDataService.RatingCommentsOrderBy.CreatedAsc;
                    }

                    return RatingCommentCollectionDataService.RatingCommentsOrderBy.CreatedDesc;
                case "comment":
                    if (dir.ToLower(CultureInfo.InvariantCulture) == "asc")
                    {
                        return RatingCommentCollectionDataService.RatingCommentsOrderBy.CommentAsc;
                    }

                    return RatingCommentCollectionDataService.RatingCommentsOrderBy.CommentDesc;
                // Other names, including "rating", which this order has no case for, fall back to
                // creation date, and any direction but "asc" is descending; for example ("rating",
                // "asc") gives CreatedAsc.
                default:
                    if (dir.ToLower(CultureInfo.InvariantCulture) == "asc")
                    {
                        return RatingCommentCollectionDataService.RatingCommentsOrderBy.CreatedAsc;
                    }

                    return RatingCommentCollectionDataService.RatingCommentsOrderBy.CreatedDesc;
            }
        }

        /// <summary>
        /// Adds the specified LOB user id.
        /// </summary>
        /// <param name="lobUserId">The lob user id.</param>
        /// <returns>Returns a <see cref="RatingComment"/> object so it can be modified and updated.</returns>
        public RatingComment Add(string lobUserId)
        {
            // Clearing the cache lets the comment appear on the next read once it has been saved
            // with Update.
            _ratingComments = null;
            RatingComment ratingComment = new RatingComment(lobUserId, _store, _ratingId);
            // This subscription is what carries the comment's Update through to the collection's
            // OnUpdate.
            ratingComment.OnUpdate += new OnUpdateEventHandler(this.ratingComment_OnUpdateEvent);
            return ratingComment;
        }

        /// <summary>
        /// Called when [rating comment event].
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void ratingComment_OnUpdateEvent(object source, EventArgs e)
        {
            // Passes on the changed comment as sender with no event data; when nobody has
            // subscribed, nothing happens.
            if (OnUpdate != null)
            {
                OnUpdate(source, null);
            }
        }

        /// <summary>
        /// Gets the rating comments.
        /// </summary>
        private void GetRatingComments()
        {
            // Example: page 3 with row limit 20 asks the service for that page and takes the total
            // through the out parameter, while page 0 loads every comment and counts the rows.
            if (_pageNumber == 0)
            {
                _table = _service.GetRatingComments(_ratingId);
                _totalRatingComments = _table.Rows.Count;
            }
            else
            {
                _table = _service.GetRatingComments(_ratingId, _pageNumber, _rowLimit, _orderBy, out _totalRatingComments);
            }

            // LoadList rebuilds the list from scratch, so nothing is kept from a previous load.
            LoadList();
        }

        /// <summary>
        /// Method populates the rating comments arraylist.
        /// </summary>
        private void LoadList()
        {
            _ratingComments = new List<RatingComment>();
            foreach (DataRow row in _table.Rows)
            {
                // Text columns are read with ToString, so a DBNull in them does not throw, but the
                // ids, the account id and Created must be non-null values of the cast types; each
                // comment gets its owner from the same row.
                _ratingComments.Add(new RatingComment(
                    (int)row["CommentId"],
                    _store,
                    (int)row["RatingId"],
                    row["Comment"].ToString(),
                    (DateTime)row["Created"],
                    (int)row["AccountId"],
                    row["LobUserId"].ToString(),
                    row["DisplayName"].ToString(),
                    row["JobRole"].ToString()));
            }
        }

        #region ICollection Members

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>Returns the GetEnumerator <see cref="IEnumerator"/>.</returns>
        public IEnumerator<RatingComment> GetEnumerator()
        {
            if (_ratingComments == null)
            {
                GetRatingComments();
            }

            return _ratingComments.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Copies the rating comments to an array.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="index">The index.</param>
        public void CopyTo(Array array, int index)
        {
            // Argument checks come from List<T>'s ICollection.CopyTo.
            if (_ratingComments == null)
            {
                GetRatingComments();
            }

            ((ICollection)_ratingComments).CopyTo(array, index);
        }

        /// <summary>
        /// Return the number of items for this Rating
        /// </summary>
        public int Count
        {
            get
            {
                if (_ratingComments == null)
                {
                    GetRatingComments();
                }

                // Counts only the loaded page; TotalRatingComments holds the full total when
                // paged.
                return _ratingComments.Count;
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
                // The collection itself is the lock object.
                return this;
            }
        }

        #endregion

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
                // Only the table is released, and only from an explicit Dispose; the finalizer
                // just sets the flag.
                if (disposing)
                {
                    // Dispose of managed resources.
                    if (_table != null)
                    {
                        _table.Dispose();
                    }
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="RatingCommentCollection"/> class.
        /// </summary>
        ~RatingCommentCollection()
        {
            Dispose(false);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization after a full dispose stops Dispose(false) from running
            // later.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
