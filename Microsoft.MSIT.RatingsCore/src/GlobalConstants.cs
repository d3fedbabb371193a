/*
 * Holds the string constants the ratings code shares: configuration list and entry names, keys and
 * default values written at feature activation, skin folder paths in the resource library, and
 * message texts and format strings for errors.
 */
using System;

namespace Microsoft.MSIT.RatingsCore
{
    public class GlobalConstants
    {
        public const string RatingsDocumentLibrary = "ContentRatingResourceFiles";

        public const string RatingsConfigurationList = "Content Rating Configuration Settings";
        /// <summary>
        /// RatingsFieldHelper.GetConfigData reads this entry as a fallback when the requested
        /// configuration returns no values.
        /// </summary>
        public const string RatingsDefaultConfigurationName = "@DefaultSettings$";

        public const string RatingsStoreConfigurationList = "Content Rating Store Configuration Settings";
        public const string RatingsStoreConfigurationName = "Store";
        public const string RatingsStoreConnectionStringKey = "connectionString";
        public const string RatingsStoreConnectionStringValue = "Data Source=<SERVER>;Initial Catalog=RatingStore;Integrated Security=SSPI;";
        public const string RatingsStoreLobUserProviderKey = "LobUserProvider";
        /// <summary>
        /// The value is a type name and an assembly name separated by a semicolon.
        /// </summary>
        public const string RatingsStoreLobUserProviderValue = "Microsoft.MSIT.RatingsCore.WebService.DefaultLobUserIdProvider; Microsoft.MSIT.RatingsCore, Version=1.0.0.0, Culture=neutral, PublicKeyToken=039e36666027bfc6";
        public const string RatingsStoreEDSConnectionStringValue = "Data Source=dbserver.example;Initial Catalog=EDS;Integrated Security=SSPI;";

        public const string RatingsStoreConfigCacheTimeoutKey = "ConfigCacheTimeout";
        /// <summary>
        /// WebService.Utility.ConfigCacheTimeout parses this as an int, so it must stay a whole
        /// number.
        /// </summary>
        public const string RatingsStoreConfigCacheTimeoutValue = "0";
        public const string RatingsStoreNamespaceConfigurationName = "Namespace";

        public const string SkinsPath = "/" + RatingsDocumentLibrary + "/" + "Skins";
        /// <summary>
        /// These paths are concatenated at compile time; for example, this one is
        /// /ContentRatingResourceFiles/Skins/Raters.
        /// </summary>
        public const string RaterSkinsPath = SkinsPath + "/" + "Raters";
        public const string CommentSkinsPath = SkinsPath + "/" + "Comments";
        
        public const string MethodNotAllowedExceptionMsg = "This method is not allowed.";
        
        public const string UserPropertyProviderKey = "User Property Provider";
        public const string UserPropertyProviderValue = "Microsoft.MSIT.Ratings.PropertyProviders.UserInfoListPropertyProvider; Microsoft.MSIT.Ratings.PropertyProviders, Version=1.0.0.0, Culture=neutral, PublicKeyToken=039e36666027bfc6";

        public const string UserPropertyConfigName = "UserPropertyProvider";

        // Handler Errors
        public const string BadAddressError = "Malformed service call.";
        public const string IndexViolationError = "Index violation in the database, probably a result of a user inserting a duplicate rating.";

        // BadAddressExceptionCodes
        public const string EntityRatedItem_UpdateNotAllowed = "Update is not allowed.  Add only.";
        public const string EntityRatedItem_RatingAccessError = "Only the creator of the rating can update it.";

        // GenericError
        public const string GenericError = "Error in HttpHandler. Error msg: {0}  Stack trace: {1}";
        public const string GenericCodeBehindError = "Error in {0}.";
        /// <summary>
        /// HttpHandler sends this text to the client for rating error 10000 and for any exception
        /// that is not a RatingServiceException.
        /// </summary>
        public const string GenericServiceError = "An error in the ratings service has occured.  Please contact the site administrator.";

        /// <summary>
        /// These three repeat the values of RatingsStoreConfigurationList,
        /// RatingsStoreConfigurationName and RatingsStoreConfigCacheTimeoutKey.
        /// </summary>
        public const string ConfigListName = "Content Rating Store Configuration Settings";
        public const string ConfigName = "Store";
        public const string ConfigKey = "ConfigCacheTimeout";
    }

}
