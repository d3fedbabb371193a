/*
 * Looks up the user in the "User Information List" of the current site collection's root web,
 * opened with the system account's token. It then adds the matching item's display name and
 * JobTitle field to the attribute bag. GetListItem builds a CAML query that matches the Name field
 * against the escaped lobUserId and returns the first match or null. AddUserAttributes rejects a
 * null result as an invalid account.
 */
namespace Microsoft.MSIT.Ratings.PropertyProviders {
    using System;
    using System.Collections.Generic;
    using Microsoft.SharePoint;
    using Microsoft.MSIT.Ratings.Store;
    using System.Globalization;

    /// <summary>
    /// The UserInfo List property provider enables support for site colleciton admin only users.
    /// 
    /// Every site collection has a list called User Information List. Looking up
    /// attribute info in here enables support for site collection admin only.
    /// </summary>
    public class UserInfoListPropertyProvider : IDecorateAccount {

        #region members
        // property provider decorates user account.
        private List<IDecorateAccount> _decorators = new List<IDecorateAccount>();
        private Dictionary<string, string> _properties = new Dictionary<string, string>();
        /// <summary>
        /// The {0} placeholder receives the XML-escaped user id; the match on the Name field is an
        /// exact text comparison.
        /// </summary>
        private string _query = 
            "<Where><Eq><FieldRef Name='Name'/><Value Type='Text'>{0}</Value></Eq></Where>";

        #endregion

        #region properties
        public IList<IDecorateAccount> Decorators {
            get { return _decorators; }
        }

        public IDictionary<string, string> Properties {
            get { return _properties; }
        }
        #endregion

        #region methods
        public void AddUserAttributes(IDictionary<string, string> attributeBag, string lobUserId) {
            // Reopens the site with the system account token, so the list read does not depend on
            // the caller's own permissions; both site and web are disposed by their using blocks.
            using (SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.SystemAccount.UserToken)) {
                using (SPWeb web = site.OpenWeb(site.RootWeb.ID)) {
                    SPList list = web.Lists["User Information List"];
                    SPListItem listItem = GetListItem(lobUserId, list);
                    if (listItem == null) {
                        // not in list of users allowed to do this.
                        throw new RatingServiceException(GlobalStrings.PropertyProvider_InvalidLoginAccount,
                            (int)RatingServiceException.ErrorType.ReservedKeyInUse);
                    }
                    // Add throws if the bag already holds either key; a missing JobTitle field
                    // value is stored as an empty string.
                    attributeBag.Add("DisplayName", listItem.DisplayName);
                    if (listItem["JobTitle"] != null) {
                        attributeBag.Add("JobRole", listItem["JobTitle"].ToString());
                    }
                    else {
                        attributeBag.Add("JobRole", string.Empty);
                    }
                }
            }

        }
        #endregion

        #region helper methods
        private SPListItem GetListItem(string name, SPList list) {
            string camlQuery =
                string.Format(CultureInfo.InvariantCulture, this._query, System.Security.SecurityElement.Escape(name));
            SPQuery query = new SPQuery();
            query.Query = camlQuery;
            // RecursiveAll makes the query also search items inside folders.
            query.ViewAttributes = "Scope=\"RecursiveAll\"";
            SPListItemCollection c = list.GetItems(query);
            // Zero matches yields null; when several items match, only the first is used.
            if (c.Count == 0) {
                return null;
            }
            return c[0];
        }
        #endregion
    }
}
