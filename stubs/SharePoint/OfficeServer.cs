// Stand-in for Office Server's user profiles and diagnostics (Microsoft.Office.Server,
// .UserProfiles, .Diagnostics): not Office Server itself. Profiles are kept in memory for the
// process; the log writes to the trace listeners.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server
{
    public class ServerContext
    {
        private ServerContext() { }
        private static readonly ServerContext Shared = new ServerContext();
        public static ServerContext GetContext(SPSite site) { return site == null ? null : Shared; }
    }
}

namespace Microsoft.Office.Server.UserProfiles
{
    public class UserProfileValueCollection
    {
        public object Value { get; set; }
    }

    public class UserProfile
    {
        private readonly Dictionary<string, UserProfileValueCollection> _properties = new Dictionary<string, UserProfileValueCollection>(StringComparer.OrdinalIgnoreCase);
        internal UserProfile(string accountName) { AccountName = accountName; }
        public string AccountName { get; private set; }

        /// <summary>The values of a property; null when the store defines no such property.</summary>
        public UserProfileValueCollection this[string propertyName]
        {
            get { UserProfileValueCollection v; return _properties.TryGetValue(propertyName, out v) ? v : null; }
        }

        /// <summary>Defines a property of the profile, with its value.</summary>
        public void Define(string propertyName, object value) { _properties[propertyName] = new UserProfileValueCollection { Value = value }; }
    }

    public class UserProfileManager
    {
        private static readonly Dictionary<string, UserProfile> Profiles = new Dictionary<string, UserProfile>(StringComparer.OrdinalIgnoreCase);

        public UserProfileManager(ServerContext context) { }

        public bool UserExists(string accountName) { lock (Profiles) return Profiles.ContainsKey(accountName); }

        public UserProfile GetUserProfile(string accountName)
        {
            lock (Profiles)
            {
                UserProfile profile;
                if (!Profiles.TryGetValue(accountName, out profile)) throw new ArgumentException("User profile not found: " + accountName);
                return profile;
            }
        }

        public UserProfile CreateUserProfile(string accountName)
        {
            lock (Profiles) { UserProfile p = new UserProfile(accountName); Profiles[accountName] = p; return p; }
        }
    }
}

namespace Microsoft.Office.Server.Diagnostics
{
    /// <summary>The host's trace log (ULS): here the standard error of the site's process.</summary>
    public static class PortalLog
    {
        public static void LogString(string format, params object[] args)
        {
            Console.Error.WriteLine(String.Format(format, args));
        }
    }
}
