/*
 * Static helpers for the web service: a lazily cached LOB user id provider, and the config cache
 * timeout read from the Store configuration entry.
 */
using Microsoft.MSIT.Ratings.Business;
using Microsoft.MSIT.Ratings.Configuration;
using Microsoft.SharePoint;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.MSIT.RatingsCore.WebService
{
    public sealed class Utility
    {
        private Utility()
        {
        }

        private static ILobUserIdProvider _lobUserIdProvider;

        public static ILobUserIdProvider LobUserIdProvider
        {
            get
            {
                // The provider is created on first access and kept in the static field for the
                // life of the process.
                if (_lobUserIdProvider == null)
                    _lobUserIdProvider = Microsoft.MSIT.Ratings.Utility.GetLobUserIdProvider();

                return _lobUserIdProvider;
            }
        }

        public static int ConfigCacheTimeout
        {
            get
            {
                ConfigurationManager cm = new ConfigurationManager();
                Dictionary<string, string> storeConfig = cm.GetConfiguration(SPContext.Current.Site, RatingsCore.GlobalConstants.RatingsStoreConfigurationList, RatingsCore.GlobalConstants.RatingsStoreConfigurationName);
                // The value is read anew on each call. A missing key throws KeyNotFoundException
                // and a non-numeric value throws FormatException; activation writes "0".
                return int.Parse(storeConfig[RatingsCore.GlobalConstants.RatingsStoreConfigCacheTimeoutKey], CultureInfo.InvariantCulture);
            }
        }

      }
}
