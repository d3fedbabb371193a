/*
 * Represents one comment on a rating. It is either loaded with all its fields and owner details,
 * or created blank for a user and saved later. Update chooses between insert and update by whether
 * _commentId is still 0, calls the comment data service, then raises OnUpdate so a subscribed
 * collection learns of the change. The Xml getter serializes the comment and its owner's account
 * with encoded text, and the setter reads back only the id and the text. The owner UserAccount
 * comes from the constructor arguments or, for a new comment, is looked up by user id when it is
 * first added.
 */
using Microsoft.MSIT.Ratings.Store;
namespace Microsoft.MSIT.Ratings.Business
{
    using System;
    using System.Data;
    using System.Globalization;
    using System.Text;
    using System.Web;
    using System.Xml;
    using static Microsoft.MSIT.Ratings.Utility;
    using Microsoft.Security.Application;

    /// <summary>
    /// Rating Comment business layer
    /// </summary>
    public class RatingComment
    {
        /// <summary>
        /// 0 marks a comment not yet in the store; the value comes from the database row or from
        /// the Xml setter, and Update relies on it to choose between add and update.
        /// </summary>
        private int _commentId;
        private int _ratingId;
        private string _lobUserId;
        private string _comment;
        private DateTime _createdDate;
        private RatingStore _store = null;
        private RatingCommentDataService _service = null;
        /// <summary>
        /// Supplies the account id used when adding and the owner fields written by Xml; for a new
        /// comment it is null until AddRatingComment fetches it.
        /// </summary>
        private UserAccount _commentOwner;

        /// <summary>
        /// Gets the comment id.
        /// </summary>
        /// <value>The comment id.</value>
        public int CommentId
        {
            get
            {
                return _commentId;
            }
        }

        /// <summary>
        /// Gets the rating id.
        /// </summary>
        /// <value>The rating id.</value>
        public int RatingId
        {
            get
            {
                return _ratingId;
            }
        }

        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        /// <value>The comment.</value>
        public string Comment
        {
            get
            {
                return _comment;
            }

            set
            {
                // Changes only the in-memory text; Update must be called to store it.
                _comment = value;
            }
        }

        /// <summary>
        /// Gets the lob user id.
        /// </summary>
        /// <value>The lob user id.</value>
        public string LobUserId
        {
            get
            {
                return _lobUserId;
            }
        }

        /// <summary>
        /// Gets the comment owner.
        /// </summary>
        /// <value>The comment owner.</value>
        public UserAccount CommentOwner
        {
            get
            {
                return _commentOwner;
            }
        }

        /// <summary>
        /// Gets the created date.
        /// </summary>
        /// <value>The created date.</value>
        public DateTime CreatedDate
        {
            get
            {
                return _createdDate;
            }
        }

        /// <summary>
        /// Returns the Xml for this business class
        /// </summary>
        /// <remarks>In order to ensure columns are always there even if they don't have values
        /// Stringbuilder class is used to incorporate sql null and db null checks.</remarks>
        public string Xml
        {
            get
            {
                StringBuilder text = new StringBuilder();

                // build XML String
                text.Append("<RatingComment>");
                // Numbers are formatted with the invariant culture, so the XML does not vary with
                // the server's locale.
                text.AppendFormat(CultureInfo.InvariantCulture, "<commentid>{0}</commentid>", _commentId);
                text.AppendFormat(CultureInfo.InvariantCulture, "<ratingid>{0}</ratingid>", _ratingId);
                // The comment text goes through AntiXss.XmlEncode, while the display name and job
                // role below use HttpUtility.HtmlEncode.
                text.AppendFormat(CultureInfo.InvariantCulture, "<comment>{0}</comment>", AntiXss.XmlEncode(_comment));
                // The date is written as whole milliseconds since the Unix epoch, as computed by
                // ConvertToUTC.
                text.AppendFormat(CultureInfo.InvariantCulture, "<createdDate>{0}</createdDate>", ConvertToUTC(_createdDate));

                text.Append("<userAccount>");
                // _commentOwner must be set at this point: a comment made with the three-argument
                // constructor has no owner until its first Update, and reading Xml before then
                // throws NullReferenceException.
                text.AppendFormat(CultureInfo.InvariantCulture, "<accountId>{0}</accountId>", _commentOwner.AccountId);
                text.AppendFormat(CultureInfo.InvariantCulture, "<lobUserId>{0}</lobUserId>", _commentOwner.LobUserId);
                text.AppendFormat(CultureInfo.InvariantCulture, "<displayName>{0}</displayName>", HttpUtility.HtmlEncode(_commentOwner.DisplayName));
                text.AppendFormat(CultureInfo.InvariantCulture, "<jobRole>{0}</jobRole>", HttpUtility.HtmlEncode(_commentOwner.JobRole));
                text.Append("</userAccount>");

                text.Append("</RatingComment>");
 
                return text.ToString();
            }

            set
            {
                // Expects a RatingComment root with commentid and comment children, and a missing
                // node throws NullReferenceException. For example,
                // <RatingComment><commentid>7</commentid><comment>Fine</comment></RatingComment>
                // sets id 7 and the text Fine, so a following Update stores that text under
                // comment 7. All other fields keep their values.
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(value);
                _commentId = int.Parse(xmldoc.SelectSingleNode("/RatingComment/commentid").InnerText, CultureInfo.InvariantCulture);
                _comment = xmldoc.SelectSingleNode("/RatingComment/comment").InnerText;
            }
        }

        /// <summary>
        /// Occurs when [on update].
        /// </summary>
        internal event OnUpdateEventHandler OnUpdate;

        /// <summary>
        /// Initializes a new instance of the <see cref="RatingComment"/> class.
        /// </summary>
        /// <param name="commentId">The comment id.</param>
        /// <param name="ratingStore">The rating store.</param>
        /// <param name="ratingId">The rating id.</param>
        /// <param name="comment">The comment.</param>
        /// <param name="created">The created.</param>
        /// <param name="accountId">The account id.</param>
        /// <param name="lobUserId">The lob user id.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="jobRole">The job role.</param>
        internal RatingComment(int commentId, RatingStore ratingStore, int ratingId, string comment, DateTime created, int accountId, string lobUserId, string displayName, string jobRole)
        {
            // Full constructor for rows read from the store; it builds the owner account from the
            // same data, so Xml and Update need no further queries.
            _commentId = commentId;
            _ratingId = ratingId;
            _comment = comment;
            _createdDate = created;
            _store = ratingStore;
            _service = _store.RatingCommentDataService;

            _lobUserId = lobUserId;

            _commentOwner = new UserAccount(_store, accountId, lobUserId, displayName, jobRole);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RatingComment"/> class.
        /// </summary>
        /// <param name="lobUserId">LOB user ID of interest</param>
        /// <param name="ratingStore">Data store connection.</param>
        /// <param name="ratingId">Identifier of <see cref="Rating"/> object on which this object comments</param>
        internal RatingComment(string lobUserId, RatingStore ratingStore, int ratingId)
        {
            // Blank constructor for a new comment: _commentId stays 0, so Update adds it, and the
            // owner is resolved from lobUserId at that time.
            _lobUserId = lobUserId;
            _store = ratingStore;
            _service = _store.RatingCommentDataService;

            _ratingId = ratingId;
        }

        /// <summary>
        /// Adds the rating comment if it is new, otherwise updates the existing comment.
        /// </summary>
        public void Update()
        {
            // A comment id of 0 means the comment has never been stored.
            if (_commentId == 0)
            {
                AddRatingComment();
            }
            else
            {
                UpdateRatingComment();
            }
        }

        /// <summary>
        /// Gets the rating comment by comment Id.
        /// </summary>
        /// <param name="commentId">The comment id.</param>
        private void GetRatingComment(int commentId)
        {
            RatingCommentDataService commentService = new RatingCommentDataService(_store);
            DataTable table = commentService.GetRatingComment(commentId);
            _commentId = (int)table.Rows[0]["CommentId"];
            _ratingId = (int)table.Rows[0]["RatingId"];
            _comment = table.Rows[0]["Comment"].ToString();
            _createdDate = (DateTime)table.Rows[0]["Created"];
            _lobUserId = table.Rows[0]["LobUserId"].ToString();

            _commentOwner = new UserAccount(
                _store,
                (int)table.Rows[0]["AccountId"],
                table.Rows[0]["LobUserId"].ToString(),
                table.Rows[0]["DisplayName"].ToString(),
                table.Rows[0]["JobRole"].ToString());
        }

        /// <summary>
        /// Update the comment if it exists by itself.
        /// </summary>
        private void UpdateRatingComment()
        {
            // Only the id and text are sent; the rating, owner and date are not changed by an
            // update.
            _service.UpdateRatingComment(_commentId, _comment);
            if (OnUpdate != null)
            {
                // Rating collection code subscribes to change events from individual ratings.
                OnUpdate(this, null);
            }
        }

        /// <summary>
        /// Adds the rating comment to the data store.
        /// </summary>
        private void AddRatingComment()
        {
            // The owner is looked up only when the constructor did not supply one.
            if (_commentOwner == null)
            {
                GetUserAccount();
            }

            // The comment is stored against the owner's numeric account id, not against the user
            // id string.
            _commentId = _service.AddRatingComment(_ratingId, _comment, _commentOwner.AccountId);

            // OnUpdate is raised only after the store call returns, so subscribers do not hear of
            // a failed add.
            if (OnUpdate != null)
            {
                // Rating collection code subscribes to change events from individual ratings.
                OnUpdate(this, null);
            }
        }

        /// <summary>
        /// Gets the user account object from the datalayer based on the account ID of the comment owner.
        /// This is just used for display info, doesn't include the property info.
        /// </summary>
        private void GetUserAccount()
        {
            // first check for available user
            UserAccountDataService userService = _store.UserAccountDataService;
            // The owner is built from the first row returned for _lobUserId through the
            // environment's user property provider; with no rows, Rows[0] throws
            // IndexOutOfRangeException.
            DataTable table = userService.GetUserAccount(_lobUserId, RatingStoreEnvironment.UserPropertyProvider);
            _commentOwner = new UserAccount(_store, (int)table.Rows[0]["AccountId"], table.Rows[0]["LobUserId"].ToString(), table.Rows[0]["DisplayName"].ToString(), table.Rows[0]["JobRole"].ToString());
        }

        /// <summary>
        /// Utility to convert the date Time to UTC & pass the in millisecnd.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <returns></returns>
        private static long ConvertToUTC(DateTime date)
        {
            // ToUniversalTime treats Local and Unspecified values as local time before the span
            // from 1970-01-01 is taken; for example 1970-01-02 00:00 UTC gives 86,400,000, and the
            // cast drops any fraction of a millisecond.
            return (long)(date.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }
    }
}
