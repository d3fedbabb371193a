/*
 * Models one user's rating of an item: the score, the comment, helpfulness counts, the owning
 * account and the collection of comments on it. An instance comes from one of three sources: a
 * store row passed in by a collection, an item id and LOB user id for a rating not yet saved, or a
 * rating id read back from the store, optionally with one page of comments. Update inserts when
 * RatingId is 0 and updates otherwise, then raises OnUpdate. _thisChanged, set after an evaluation
 * is added, and _collectionChanged, set after the comment collection reports a change, make the
 * dependent getters read the row again through GetRating.
 */
using System;
using System.Text;
using System.Xml;
using System.Data;
using Microsoft.MSIT.Ratings.Store;
using Microsoft.Security.Application;

namespace Microsoft.MSIT.Ratings.Business
{
    using static Microsoft.MSIT.Ratings.Utility;
    /// <summary>
    /// An individual item displayed in the RatingCollection.
    /// </summary>
    public class Rating : IDisposable
    {
        #region Local Storage Fields
        string _itemId;
        /// <summary>
        /// Score as given; no range is checked here.
        /// </summary>
        int _rating;
        /// <summary>
        /// 0 means not yet saved; AddRating replaces it with the id the store returns.
        /// </summary>
        int _ratingId;
        string _comment;
        int _positiveEvalCount;
        int _totalEvalCount;
        /// <summary>
        /// Count from the last row read; TotalCommentCount refreshes it when the comment collection
        /// reports a change.
        /// </summary>
        int _totalCommentCount;
        DateTime _createdDate;

        RatingStore _store;
        // inner objects that will implement their own dispose
        RatingDataService _service;
        /// <summary>
        /// Owning account; set by the constructors, or looked up on demand by Account using
        /// _lobUserId.
        /// </summary>
        UserAccount _ratingOwner;
        /// <summary>
        /// Built for the current rating id and rebuilt on every GetRating call, so a reload also
        /// replaces the comment list.
        /// </summary>
        RatingCommentCollection _ratingComments;
        /// <summary>
        /// Set by AddEvaluation; makes PositiveEvalCount, TotalEvalCount and Xml read the row
        /// again.
        /// </summary>
        bool _thisChanged = false;
        /// <summary>
        /// Set when the comment collection raises OnUpdate; makes TotalCommentCount read the row
        /// again.
        /// </summary>
        bool _collectionChanged = false;
        string _lobUserId;
        bool _disposed = false;
        #endregion

        /// <summary>
        /// The database that holds the rating information.  Maps to the 
        /// content source in the crawler.
        /// </summary>
        public string Namespace { get { return _store.ContentSourceId; } }
        /// <summary>
        /// Any string value to associate with the LOB being rated.
        /// </summary>
        public string ItemId { get { return _itemId; } }
        /// <summary>
        /// Unique identifier in the database.
        /// </summary>
        public int RatingId { get { return _ratingId; } }
        /// <summary>
        /// An integer rating value that defaults to 1, 2, 3, 4.
        /// </summary>
        public int RatingValue 
        { 
            get { return _rating; } 
            set { _rating = value; } 
        }
        /// <summary>
        /// An text comment added by the LOB user.
        /// </summary>
        public string Comment 
        { 
            get { return _comment; } 
            set { _comment = value; } 
        }
        /// <summary>
        /// The number of comments on this rating
        /// </summary>
        public int TotalCommentCount
        {
            get
            {
                // A comment change reported by RatingComments alters the count, so the row and a
                // fresh comment collection are loaded once and both flags are cleared.
                if (_collectionChanged)
                    GetRating(_ratingId);
                return _totalCommentCount;
            }
        }
        /// <summary>
        /// The created datetime of this rating.  
        /// Comments created against this rating have a separate created date.
        /// </summary>
        public DateTime CreatedDate { get { return _createdDate; } }

        /// <summary>
        /// Number of evaluations that determined this rating was 
        /// either positive (useful) or not.
        /// </summary>
        public int PositiveEvalCount
        {
            get
            {
                // The evaluation counts change only through AddEvaluation, which sets this flag;
                // TotalEvalCount below works the same way.
                if (_thisChanged)
                    GetRating(_ratingId);
                return _positiveEvalCount;
            }
        }
        /// <summary>
        /// Total number of evaluations for this rating.
/// </summary>
        public int TotalEvalCount
        {
            get
            {
                if (_thisChanged)
                    GetRating(_ratingId);
                return _totalEvalCount;
            }
        }
        /// <summary>
        /// Identifies the user account that created this rating.  Collection
        /// values will populate for users in the store, all other Userids
        /// will populate non-default values.
        /// </summary>
        public UserAccount Account
        {
            get
            {
                // Looked up by _lobUserId on first access; constructors that already know the
                // account skip the lookup.
                if (_ratingOwner == null)
                    GetUserAccount();
                return _ratingOwner;
            }
        }

        /// <summary>
        /// Collection of comments tied to this rating.
        /// This collection will be automatically loaded when creating
        /// a rating.
        /// </summary>
        public RatingCommentCollection RatingComments { get { return _ratingComments; } }
        /// <summary>
        /// Gets or sets the xml format of this instance.  You can call
        /// update to save the changes to the rating store.  You can omit
        /// the ratingid on set when updating through the xml property.
        /// Note, omitting the ratingId will create a new rating.
        /// <Rating>
        /// <contentSourceId>String</contentSourceId>
        /// <itemId>String</itemId>
        /// <ratingid>Int</ratingid>
        /// <rating>Int</rating>
        /// <comment>String</comment>
        /// <positiveevals>Int</positiveevals>
        /// <totalevals>Int</totalevals>
        /// <totalcomments>Int</totalcomments>
        /// <createdDate>Int64</createdDate>
        /// <userAccount>
        /// <accountId>Int</accountId>
        /// <lobUserId>String</lobUserId>
        /// <displayName>String</displayName>
        /// <jobRole>String</jobRole>
        /// </userAccount>
        /// </Rating>
        /// </summary>
        public string Xml
        {
            get
            {
                // read back the store for most recent eval information and rating
                if (_thisChanged)
                    GetRating(_ratingId);
                // The owner is written from _ratingOwner directly rather than through Account, and
                // every non-private constructor sets it. The comment and LOB user id are
                // XML-encoded, display name and job role are HTML-encoded, and contentSourceId is
                // written unencoded.
                StringBuilder builder = new StringBuilder();
                builder.Append("<Rating>");
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<contentSourceId>{0}</contentSourceId>", _store.ContentSourceId);
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<itemId>{0}</itemId>", AntiXss.XmlEncode(_itemId));
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<ratingid>{0}</ratingid>", _ratingId);
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<rating>{0}</rating>", _rating);
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<comment>{0}</comment>", 
                    AntiXss.XmlEncode(_comment));
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<positiveevals>{0}</positiveevals>", _positiveEvalCount);
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<totalevals>{0}</totalevals>", _totalEvalCount);
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<totalcomments>{0}</totalcomments>", _totalCommentCount);
                // The date is written as whole milliseconds since the Unix epoch, computed by
                // ConvertToUTC.
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<createdDate>{0}</createdDate>", 
                    ConvertToUTC(_createdDate));
                builder.Append("<userAccount>");
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<accountId>{0}</accountId>", _ratingOwner.AccountId);
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<lobUserId>{0}</lobUserId>", AntiXss.XmlEncode(_ratingOwner.LobUserId));
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<displayName>{0}</displayName>", 
                    AntiXss.HtmlEncode(_ratingOwner.DisplayName));
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<jobRole>{0}</jobRole>", 
                    AntiXss.HtmlEncode(_ratingOwner.JobRole));
                builder.Append("</userAccount>");
                builder.Append("</Rating>");
                return builder.ToString();
            }
            set
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(value);
                // ratingid must be present and numeric: a missing element makes InnerText throw on
                // null, and non-numeric text makes Convert.ToInt32 throw FormatException.
                int ratingId = Convert.ToInt32(
                    doc.SelectSingleNode("/Rating/ratingid").InnerText,
                    System.Globalization.CultureInfo.InvariantCulture);
                // 0 keeps the current id, so a new rating stays new and Update adds it; any other
                // value repoints this instance, for example 42 makes Update change rating 42. Both
                // branches read only comment and rating; the counts, date and account in the XML
                // are ignored.
                if (ratingId == 0)
                {
                    _comment = doc.SelectSingleNode("/Rating/comment").InnerText;
                    _rating = Convert.ToInt32(
                         doc.SelectSingleNode("/Rating/rating").InnerText,
                         System.Globalization.CultureInfo.InvariantCulture);
                }
                else {
                    _ratingId = ratingId;
                    _comment = doc.SelectSingleNode("/Rating/comment").InnerText;
                    _rating = Convert.ToInt32(
                         doc.SelectSingleNode("/Rating/rating").InnerText,
                         System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Raised by UpdateRating and AddRating after the store call; both check for null first,
        /// because the event may have no subscribers.
        /// </summary>
        internal event OnUpdateEventHandler OnUpdate;

        #region Constructors
        // private empty constructor to ensure data gets populated
        Rating()
        {
 
        }

        // constructor used when returning collection from IRatingStore
        // this constructor is internal because the LOB does not need to create
        internal Rating(RatingStore ratingStore, string itemid, string lobUserId,
            int rating, string comment, int ratingId, 
            int positiveEvals, int totalEvals, int totalCommentCount, 
            DateTime created, int accountId, string displayName, string jobRole)
        {
            // No store read: every value, including the owner account, comes from the caller, and
            // the comment collection is created for this rating id.
            _itemId = itemid;
            _rating = rating;
            _ratingId = ratingId;
            _positiveEvalCount = positiveEvals;
            _totalEvalCount = totalEvals;
            _totalCommentCount = totalCommentCount;
            _comment = comment;
            _store = ratingStore;
            _createdDate = created;
            _lobUserId = lobUserId;
            _ratingOwner = new UserAccount(_store, accountId, 
                lobUserId, displayName, jobRole);
            _service = _store.RatingDataService;
            _ratingComments = new RatingCommentCollection(_store, _ratingId);
            _ratingComments.OnUpdate += new OnUpdateEventHandler(ratingComments_OnUpdateEvent);
  }

        // constructor used when only accountId and itemId are supplied
        internal Rating(RatingStore ratingStore, string itemId, string lobUserId)
        {
            // Leaves _ratingId at 0 so Update adds a new rating. The owner is resolved here, which
            // throws if the LOB user id has no account row.
            _itemId = itemId;
            _lobUserId = lobUserId;
            _store = ratingStore;
            _service = _store.RatingDataService;
            GetUserAccount();
            // The collection uses id -1 until AddRating replaces it with one built for the id the
            // store returns.
            _ratingComments = new RatingCommentCollection(_store, -1);
        }

        // constructor used for static data access method
        internal Rating(int ratingId, string contentSourceId)
        {
            _store = RatingStoreEnvironment.GetRatingStore(contentSourceId);
            _service = _store.RatingDataService;
            // The whole state, including a comment collection with every comment, comes from this
            // read.
            GetRating(ratingId);
        }

        // constructor used for static paging data access method
        internal Rating(int ratingId, string contentSourceId, int pageNumber,
            int rowlimit, string sort, string sortDir)
        {
            _store = RatingStoreEnvironment.GetRatingStore(contentSourceId);
            _service = _store.RatingDataService;
            // Same as the constructor above, except the comment collection holds only the
            // requested page.
            GetRating(ratingId, pageNumber, rowlimit, sort, sortDir);
        }
        #endregion

        #region Public Methods
        public void Update()
        {
            // A rating loaded from the store, or given a nonzero ratingid through the Xml setter,
            // is updated; any other rating is inserted.
            if (_ratingId == 0)
                AddRating();
            else
                UpdateRating();
        }

        /// <summary>
        /// This method will add a helpfulness rating to this instance and 
        /// update the collection in the RatingContentSource instance that
        /// contains ratings for a given content item.
        /// </summary>
        /// <param name="eval">Value of helpful / not helpful</param>
        /// <param name="evaluator">lobUserId evaluator</param>
        public void AddEvaluation(bool eval, string evaluator)
        {
            // The evaluator is looked up before the insert, so an unknown LOB user id fails before
            // the store call.
            UserAccount evaluatorAccount = new UserAccount(_store, evaluator);
            try
            {
                _service.AddEvaluation(evaluatorAccount.AccountId, _ratingId, eval);
                // Set only after the insert succeeds, so a failed evaluation does not force a
                // reread.
                _thisChanged = true;
            }
            catch (System.Data.SqlClient.SqlException sqlExc)
            {
                // reviewer is the evaluator
                if (sqlExc.Number == 50000)
                {
                    throw (new RatingServiceException(sqlExc.Message, 1050, sqlExc));
                }
                // reviewer had already reviewed this rating
                else if (sqlExc.Number == 50001)
                {
                    throw (new RatingServiceException(sqlExc.Message, 1040, sqlExc));
                }
                else
                {
                    // Any other SQL error is written to the event log with its stack trace, then
                    // rethrown with throw; so the original stack is kept.
                    Utility.Log(System.Diagnostics.EventLogEntryType.Error,
                        sqlExc.Message + "  " + sqlExc.StackTrace);
                    throw;
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Overwrites every field from the first row, so an unknown id throws from Rows[0]. The
        /// unboxing casts need the numeric columns as int and Created as DateTime. The comment
        /// collection is rebuilt and subscribed again, and both stale flags are cleared at the end.
        /// </summary>
        private void GetRating(int ratingId)
        {
            RatingDataService data = new RatingDataService(_store);
            DataTable table = data.GetRating(ratingId);
            _itemId = table.Rows[0]["ItemId"].ToString();
            _rating = (int)table.Rows[0]["Rating"];
            _ratingId = (int)table.Rows[0]["RatingId"];
            _positiveEvalCount = (int)table.Rows[0]["PositiveEvalCount"];
            _totalEvalCount = (int)table.Rows[0]["TotalEvalCount"];
            _totalCommentCount = (int)table.Rows[0]["TotalCommentCount"];
            _comment = table.Rows[0]["Comment"].ToString();
            _lobUserId = table.Rows[0]["LobUserId"].ToString();
            _createdDate = (DateTime)table.Rows[0]["Created"];
            _ratingOwner = new UserAccount(_store, 
                (int)table.Rows[0]["AccountId"],
                table.Rows[0]["LobUserId"].ToString(),
                table.Rows[0]["DisplayName"].ToString(),
                table.Rows[0]["JobRole"].ToString());

            // create a ratings collection that will grab all comments for 
            // this specific rating.  Only populated when a specific rating is
            // selected using the creation techniques specified above
            _ratingComments = new RatingCommentCollection(_store, _ratingId);
            _ratingComments.OnUpdate += new OnUpdateEventHandler(ratingComments_OnUpdateEvent);
            // The values have been copied out, so the table is no longer needed.
            table.Dispose();
            _collectionChanged = false;
            _thisChanged = false;
        }

        /// <summary>
        /// Same load as the other GetRating; the only difference is that the comment collection is
        /// built with the given page, row limit and sort.
        /// </summary>
        private void GetRating(int ratingId, int pageNumber,
            int rowlimit, string sort, string sortDir)
        {
            RatingDataService data = new RatingDataService(_store);
            DataTable table = data.GetRating(ratingId);
            _itemId = table.Rows[0]["ItemId"].ToString();
            _rating = (int)table.Rows[0]["Rating"];
            _ratingId = (int)table.Rows[0]["RatingId"];
            _positiveEvalCount = (int)table.Rows[0]["PositiveEvalCount"];
            _totalEvalCount = (int)table.Rows[0]["TotalEvalCount"];
            _totalCommentCount = (int)table.Rows[0]["TotalCommentCount"];
            _comment = table.Rows[0]["Comment"].ToString();
            _lobUserId = table.Rows[0]["LobUserId"].ToString();
            _createdDate = (DateTime)table.Rows[0]["Created"];
            _ratingOwner = new UserAccount(_store,
                (int)table.Rows[0]["AccountId"],
                table.Rows[0]["LobUserId"].ToString(),
                table.Rows[0]["DisplayName"].ToString(),
                table.Rows[0]["JobRole"].ToString());

            // create a ratings collection that will grab all comments for 
            // this specific rating.  Only populated when a specific rating is
            // selected using the creation techniques specified above
            _ratingComments = new RatingCommentCollection(_store, 
                _ratingId, pageNumber, rowlimit, sort, sortDir);
            _ratingComments.OnUpdate += new OnUpdateEventHandler(ratingComments_OnUpdateEvent);
            table.Dispose();
            // Both flags are cleared only after every field and the comment collection are loaded.
            _collectionChanged = false;
            _thisChanged = false;
        }

        /// <summary>
        /// Total Milliseconds from start of time to supplied UTC value
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        private static Int64 ConvertToUTC(DateTime date)
        {
            // Converts to UTC, then subtracts the epoch. For example, a UTC time one and a half
            // seconds after the epoch yields 1500. ToUniversalTime treats a value of unspecified
            // kind as local time, and the Int64 cast drops fractional milliseconds.
            return (Int64 )(date.ToUniversalTime() -
                 new DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds;
        }

        private void UpdateRating()
        {
            // Sends the current comment and score with the site path; evaluation and comment
            // counts are not written here.
            _service.UpdateRating(_ratingId, _itemId, _comment, _rating,
                RatingStoreEnvironment.SitePath);
            // if content item is open, notify it of change
            if (OnUpdate != null)
                OnUpdate(this, null);
        }

        /// <summary>
        /// Reading Account inside the call resolves the owner first when needed. SQL error 50003
        /// becomes RatingServiceException 1030.
        /// </summary>
        private void AddRating()
        {
            try
            {
                // get unique identifier during creation
                _ratingId = _service.AddRating(_itemId, _comment, _rating,
                    Account.AccountId,
                    RatingStoreEnvironment.SitePath);
            }
            catch (System.Data.SqlClient.SqlException sqlExc)
            {
                if (sqlExc.Number == 50003)
                {
                    throw (new RatingServiceException(GlobalStrings.Rating_RatingExists, 1030, sqlExc));
                }
                throw;
            }
            // Replaces the collection created under id -1 with one for the id just assigned.
            _ratingComments = new RatingCommentCollection(_store, _ratingId);
            _ratingComments.OnUpdate += new OnUpdateEventHandler(ratingComments_OnUpdateEvent);
            
            // if content item is open, notify it of change
            if (OnUpdate != null)
                OnUpdate(this, null);

        }

        private void GetUserAccount()
        {
            // The account lookup throws when _lobUserId has no account row.
            _ratingOwner = new UserAccount(_store, _lobUserId);
        }

        /// <summary>
        /// Only marks the comment count stale; TotalCommentCount does the reload.
        /// </summary>
        private void ratingComments_OnUpdateEvent(object sender, EventArgs e)
        {
            _collectionChanged = true;
        }

        /// <summary>
        /// Only the comment collection is disposed, and only on the explicit path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // dispose inner objects
                if (disposing)
                {
                    if (_ratingComments != null)
                        _ratingComments.Dispose();
                }

                _disposed = true;
            }
        }

        ~Rating()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            // dispose all inner objects because of collection
            Dispose(true);
            // The inner collection is already disposed, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
