/*
 * Holds one user account from the rating store and renders it as a UserAccount XML fragment. An
 * instance is built in one of two ways. Either the caller passes values it already holds, as
 * Rating does with a joined row, or the user is looked up by LOB user id through the store's user
 * account service, which maps that id to the store's account id. There are no setters, so values
 * stay as loaded.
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
    /// Information about a user in the rating store.  This object is read only
    /// </summary>
    public class UserAccount
    {
        int _accountId;
        string _lobUserId;
        string _displayName;
        string _jobRole;
        /// <summary>
        /// Kept by every constructor, but the getters and the Xml property never read it.
        /// </summary>
        RatingStore _store;

        #region Properties
        public int AccountId { get { return _accountId; } }
        public string LobUserId { get { return _lobUserId; } }
        public string DisplayName { get { return _displayName; } }
        public string JobRole { get { return _jobRole; } }

        /// <summary>
        /// <UserAccount>
        /// <accountId>Int</accountId>
        /// <lobUserId>String</lobUserId>
        /// <displayName>String</displayName>
        /// <jobRole>String</jobRole>
        /// </UserAccount>
        /// </summary>
        public string Xml
        {
            get
            {
                // lobUserId is XML-encoded while displayName and jobRole are HTML-encoded;
                // accountId is an int formatted with the invariant culture.
                StringBuilder builder = new StringBuilder();
                builder.Append("<UserAccount>");
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<accountId>{0}</accountId>", _accountId);
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<lobUserId>{0}</lobUserId>", AntiXss.XmlEncode(_lobUserId));
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<displayName>{0}</displayName>", AntiXss.HtmlEncode(_displayName));
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "<jobRole>{0}</jobRole>", AntiXss.HtmlEncode(_jobRole));
                builder.Append("</UserAccount>");
                return builder.ToString();
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Takes the values as given, with no store round trip; used when the caller already holds
        /// the joined account columns.
        /// </summary>
        internal UserAccount(RatingStore ratingStore, int accountId, string lobUserId, 
            string displayName, string jobRole)
        {
            _accountId = accountId;
            _lobUserId = lobUserId;
            _displayName = displayName;
            _jobRole = jobRole;
            _store = ratingStore;
        }

        /// <summary>
        /// Throws from Rows[0] if the lookup returns no row. The instance keeps the LobUserId
        /// returned by the store, not the argument.
        /// </summary>
        internal UserAccount(RatingStore ratingStore, string lobUserId)
        {
            _store = ratingStore;
            UserAccountDataService data = _store.UserAccountDataService;
            // this maps the individual lobUserId to the reporting user id
            DataTable table = data.GetUserAccount(lobUserId, 
                RatingStoreEnvironment.UserPropertyProvider);
            // An unboxing cast, so AccountId must come back as an int column.
            _accountId = (int)table.Rows[0]["AccountId"];
            _lobUserId = table.Rows[0]["LobUserId"].ToString();
            _displayName = table.Rows[0]["DisplayName"].ToString();
            _jobRole = table.Rows[0]["JobRole"].ToString();            
        }

        /// <summary>
        /// Same lookup as the internal constructor, but it first resolves the store from a content
        /// source id, so code outside the assembly can call it.
        /// </summary>
        public UserAccount(string contentSourceId, string lobUserId)
        {
            _store = RatingStoreEnvironment.GetRatingStore(contentSourceId);
            UserAccountDataService data = _store.UserAccountDataService;
            // this maps the individual lobUserId to the reporting user id
            DataTable table = data.GetUserAccount(lobUserId,
                RatingStoreEnvironment.UserPropertyProvider);
            _accountId = (int)table.Rows[0]["AccountId"];
            _lobUserId = table.Rows[0]["LobUserId"].ToString();
            _displayName = table.Rows[0]["DisplayName"].ToString();
            _jobRole = table.Rows[0]["JobRole"].ToString();  
        }

        #endregion
    }
}
