/*
 * Reads the signed-in Windows user's display name and job role from the SharePoint user profile
 * store and adds them to the attribute bag. AddUserAttributes stores the bag in a field and lets
 * SetPropertyNames replace the default profile property names from Properties. It then runs with
 * elevated privileges to get the site's ServerContext and a UserProfileManager. The user is
 * identified by the request's logon identity, not by lobUserId. A missing context, an unknown user
 * or a profile without a PersonnelNumber value raises RatingServiceException, while a missing job
 * role becomes an empty string.
 */
using System;
using System.Collections.Generic;
using Microsoft.MSIT.Ratings.Store;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.Office.Server;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.MSIT.Ratings.PropertyProviders {
    /// <summary>
    /// This is a local property provider - you can plug in your own version
    /// by creating a new class that implements the <see cref="IDecorateAccount"/> interface.
    /// 
    /// You can inherit from the IDecorateAccount decorator - this lets your inheriting class use
    /// the decorators. You can use property providers as decorators.
    /// </summary>
    public class SPProfilePropertyProvider : IDecorateAccount  {

        /// <summary>
        /// Set at the start of each AddUserAttributes call and written to from inside the elevated
        /// delegate.
        /// </summary>
        IDictionary<string, string> _attributeBag;

        public IList<IDecorateAccount> Decorators {
            get { return _decorators; }
        }

        public IDictionary<string, string> Properties {
            get { return _properties; }
        }

        #region members
        // property provider decorates user account.
        private List<IDecorateAccount> _decorators = new List<IDecorateAccount>();
        private Dictionary<string, string> _properties = new Dictionary<string, string>();
        /// <summary>
        /// Default profile property names; SetPropertyNames replaces them, and a replacement stays
        /// in effect for later calls on the same instance.
        /// </summary>
        private string jobRole = "JobRole";
        private string displayName = "PreferredName";

        #endregion

        #region methods
        /// <summary>
        /// Add job role, display name
        /// </summary>
        /// <param name="attributeBag"></param>
        /// <param name="lobUserId"></param>
        public void AddUserAttributes(IDictionary<string, string> attributeBag, string lobUserId) {

            _attributeBag = attributeBag;

            SetPropertyNames();

            /* The current user has already been authenticated. We use 
            HttpContext.Current.Request.LogonUserIdentity.Name to find out who the current user is.

            We use ServerContext (of Microsoft.Office.Server) to get access to the SSP infrastructure. One of 
            the services enabled by SSP is user profiles. We get the user profile information from the user 
            profile manager.
            */
            SPSecurity.RunWithElevatedPrivileges(delegate() {
                // Requires SPContext.Current, so this only works inside a SharePoint request.
                ServerContext context = ServerContext.GetContext(SPContext.Current.Site);
                if (context == null) {
                    // can't run without SSP.
                    Utility.Log(System.Diagnostics.EventLogEntryType.Error, 
                        GlobalStrings.PropertyProvider_ProfileStoreNotConfigured);
                    throw new RatingServiceException(
                        GlobalStrings.PropertyProvider_ProfileStoreNotConfigured,
                        (int)RatingServiceException.ErrorType.ReservedKeyInUse);
                }
                // Both lookups below use the current HTTP request's logon identity name; the
                // lobUserId argument plays no part in this provider.
                UserProfileManager manager = new UserProfileManager(context);

                // must log in as a primary user.
                if (!manager.UserExists(System.Web.HttpContext.Current.Request.LogonUserIdentity.Name)) {
                    throw new RatingServiceException(GlobalStrings.PropertyProvider_InvalidLoginAccount,
                        (int)RatingServiceException.ErrorType.ReservedKeyInUse);
                }

                UserProfile profile = manager.GetUserProfile(System.Web.HttpContext.Current.Request.LogonUserIdentity.Name);
                try {
                    // A missing PersonnelNumber property surfaces as NullReferenceException and is
                    // reported as an unconfigured store with the LobSystemIdNotFound code; a
                    // property that exists but has no value rejects the account.
                    if (profile["PersonnelNumber"].Value == null) {
                        throw new RatingServiceException(GlobalStrings.PropertyProvider_InvalidLoginAccount,
                            (int)RatingServiceException.ErrorType.ReservedKeyInUse);
                    }
                }
                catch (NullReferenceException) {
                    throw new RatingServiceException(
                        GlobalStrings.PropertyProvider_ProfileStoreNotConfigured,
                        (int)RatingServiceException.ErrorType.LobSystemIdNotFound);
                }
                if (profile["PersonnelNumber"].Value == null) {
                    throw new RatingServiceException(GlobalStrings.PropertyProvider_InvalidLoginAccount,
                        (int)RatingServiceException.ErrorType.ReservedKeyInUse);
                }

                // Add throws if the bag already holds DisplayName; a null display name value is
                // not caught here, unlike the job role below.
                _attributeBag.Add("DisplayName", profile[displayName].Value.ToString());
                try {
                    // A null job role value makes ToString throw NullReferenceException, which is
                    // turned into an empty job role.
                    _attributeBag.Add("JobRole", profile[jobRole].Value.ToString());
                }
                catch (NullReferenceException) {
                    _attributeBag.Add("JobRole", string.Empty);
                }
            });
        }

        #endregion

        #region helpers
        /// <summary>
        /// Maps bag keys to profile property names, e.g. Properties["DisplayName"] = "X" makes the
        /// provider read profile["X"] instead of "PreferredName".
        /// </summary>
        private void SetPropertyNames() {
            if (_properties.Count > 0) {
                if (_properties.ContainsKey("JobRole")) {
                    jobRole = _properties["JobRole"];
                }
                if (_properties.ContainsKey("DisplayName")) {
                    displayName = _properties["DisplayName"];
                }
            }
        }
    }
    #endregion
}
