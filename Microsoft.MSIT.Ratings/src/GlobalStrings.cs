namespace Microsoft.MSIT.Ratings
{
    /// <summary>
    /// GlobalStrings defines all textual messages delivered by the RatingsCore library.
    /// </summary>
    public static class GlobalStrings
    {
        /// <summary>
        /// Name of SharePoint configuration list holding store settings.
        /// </summary>
        public const string RatingStoreConfigurationListName = "Content Rating Store Configuration Settings";

        /// <summary>
        /// Name of SharePoint configuration element holding store settings.
        /// </summary>
        public const string RatingStoreConfigurationName = "Store";

        /// <summary>
        /// Name of SharePoint configuration element holding connection string.
        /// </summary>
        public const string ConnectionString = "connectionString";

        /// <summary>
        /// Name of SharePoint configuration element holding LOB user provider settings.
        /// </summary>
        public const string LobUserProvider = "LobUserProvider";

        /// <summary>
        /// Name of SharePoint configuration element holding property provider settings.
        /// </summary>
        public const string UserPropertyProvider = "UserPropertyProvider";


        /// <summary>
        /// "Not allowed to set the ItemId property on an existing rated Item"
        /// </summary>
        public const string RatedItem_InvalidPropertySet = "Not allowed to set the ItemId property on an existing rated Item.";

        /// <summary>
        /// "This item does not exist in the rating store.  Call Update(), and then access the ratings collection."
        /// </summary>
        public const string RatedItem_ItemNotExists = "This item does not exist in the rating store.  Call Update(), and then access the ratings collection.";

        /// <summary>
        /// "This site does not have access to rate specified content source {0}"
        /// </summary>
        public const string RatedItem_AccessDeniedToContentSource = "This site does not have access to rate specified content source {0}.";

        /// <summary>
        /// "This item does not exist in the rating store."
        /// </summary>
        public const string RatedItem_RatingDoesNotExist = "This item does not exist in the rating store.";

        /// <summary>
        /// "This rating already exists."
        /// </summary>
        public const string Rating_RatingExists = "This rating already exists.";

        /// <summary>
        /// "Invalid user account.  Log in using primary windows account."
        /// </summary>
        public const string PropertyProvider_InvalidLoginAccount = "Invalid user account.  Log in using primary windows account.";

        /// <summary>
        /// Indicates that profile store is not configured.
        /// </summary>
        public const string PropertyProvider_ProfileStoreNotConfigured = "Profile Store is not configured.  Set up Profile Store or use a different property provider.";

        /// <summary>
        /// "Rating environment failed to initialize."
        /// </summary>
        public const string Utility_EnvInitFailure = "Rating environment failed to initialize.  {0}.  Stack trace: {1}";

        /// <summary>
        /// "Rating environment successfully initialized."
        /// </summary>
        public const string Utility_EnvInitSuccess = "Rating environment successfully initialized.";

        /// <summary>
        /// "Rating environment failed to load assembly class."
        /// </summary>
        public const string Utility_AssemblyLoadFailure = "Failed to load assembly name {0}.  Check spelling and that assembly is in GAC.  {1} {2}";

        /// <summary>
        /// "List item for this rating has been deleted from the SPList at {0}."
        /// </summary>
        public const string InternalRatingDataService_Error = "List item for this rating has been deleted from the SPList at {0}.";

        /// <summary>
        /// "This item is currently being edited.  Your rating will be reflected when the item is checked in."
        /// </summary>
        public const string InternalRatingDataService_ResourceCheckedOut = "This item is currently being edited.  Your rating will be reflected when the item is checked in.";

        /// <summary>
        /// Indicates that user's account has connection error.
        /// </summary>
        public const string DataService_UserConnectionFailure = "Connection failure for '{0}'.";

        /// <summary>
        /// Indicates can't connect to ratings engine backing store.
        /// </summary>
        public const string DataService_ConnectionFailure = "Unable to connect to Ratings Store.  Server unreachable.";
        
        /// <summary>
        /// Describes a SQL error raised by the backing store.
        /// </summary>
        public const string DataService_CustomSqlError = "Sql error number: {0}.\nProcedure name: {1}\nError msg: {2}.\nStack trace: {3}";
                 
    }   
}
