/*
 * Holds the user-facing messages for a rejected account and for an unconfigured profile store as
 * shared constants.
 */
namespace Microsoft.MSIT.Ratings.PropertyProviders {
    internal static class GlobalStrings {
        public const string PropertyProvider_InvalidLoginAccount = "Invalid user account.  Log in using primary windows account.";
        public const string PropertyProvider_ProfileStoreNotConfigured = "Profile Store is not configured.  Set up Profile Store or use a different property provider.";
    }
}
