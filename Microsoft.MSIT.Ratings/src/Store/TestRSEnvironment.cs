/*
 * Supplies a ratings environment from fixed values, with no SharePoint context or configuration
 * list needed. Like RatingStoreEnvironment it is one lazily created instance. Its site path,
 * connection string and LOB user provider names are constants, and its user-property provider
 * holds a single EDSPropertyProvider decorator built in code.
 */
using System;

namespace Microsoft.MSIT.Ratings.Store
{
       /// <summary>
    ///  Class denoting elements and behaviors of TestRepository acting as a Ratings store provider.
    /// </summary>
    public sealed class TestRSEnvironment : IRatingStoreEnvironment
    {
        /// <summary>
        /// Gets the value of content source.
        /// </summary>
        /// <value>The value of the SharePoint content source.</value>
        public string SitePath
        {
            get
            {
                return "ratings-sql.example";
            }
        }

        /// <summary>
        /// Holds the singleton instance of the TestRSEnvironment.
        /// </summary>
        private static TestRSEnvironment _instance;
        /// <summary>
        /// Every store returned by GetRatingStore uses this one fixed connection string.
        /// </summary>
        private string _connectionString = "Data Source=ratings-sql.example;Initial Catalog=RatingsStore;Integrated Security=SSPI";
        private IDecorateAccount _propertyProvider;

        /// <summary>
        ///  Gets the TestRepository singleton instance.
        /// </summary>
        public static TestRSEnvironment Instance
        {
            get
            {
                // The lock is taken only while no instance exists, and the inner test keeps
                // construction to one.
                if (_instance == null)
                 {
                     lock (_syncRoot)
                     {
                         if (_instance == null)
                         {
                             _instance = new TestRSEnvironment();
                         }
                     }
                 }

                return _instance;
            }
        }
    
        private TestRSEnvironment()
        {
            // Load customizable UserAccount property provider settings
            this._propertyProvider = new PropertyProvider();
            // This is the only decorator. Its connectionString property is set directly here
            // rather than parsed from a descriptor line.
            EDSPropertyProvider p = new EDSPropertyProvider();
            p.Properties["connectionString"] = "Data Source=directory-sql.example;Initial Catalog=EDS;Integrated Security=SSPI;";
            this._propertyProvider.Decorators.Add( p );
        } 


        #region IRatingStoreEnvironment Members

        /// <summary>
        /// Gets the class declaration for LOB User Id provider.
        /// </summary>        
        public string LobUserProviderClass
        {
            get { return "Microsoft.MSIT.RatingsCore.WebService.WindowsAuthLobUserIdProvider"; }
        }

        /// <summary>
        /// Gets the assembly name for a class supporting the LOB User Id provider.
        /// </summary>
        public string LobUserProviderAssemblyName
        {
            get { return "Microsoft.MSIT.RatingsCore, Version=1.0.0.0, Culture=neutral, PublicKeyToken=039e36666027bfc6"; }
        }

        /// <summary>
        /// Gets the User Property Provider object for this installation.
        /// </summary>
        public IDecorateAccount UserPropertyProvider
        {
            get { return this._propertyProvider; }
        }

        /// <summary>
        /// Gets a Rating Store object configured for this deployed environment.
        /// </summary>
        /// <param name="contentSourceId">A supported format for content source id. Specific to Windows Sharepoint Services items.</param>
        /// <returns>A <see cref="RatingStore">RatingStore</see> object.</returns>
        public RatingStore GetRatingStore(string contentSourceId)
        {
            // Always a plain RatingStore; an id containing "}@{" is not turned into a
            // MossRatingStore here.
            return new RatingStore(contentSourceId, this._connectionString);
        }

        /// <summary>
        /// Gets a Logger that can be used to log error conditions, critical information, and bookkeeping data.
        /// </summary>
        /// <value>The rating event logger.</value>
        public Logger RatingEventLogger
        {
            // No logger exists in this environment, so callers receive null.
            get { return null; }
        }

        #endregion

        /// <summary>
        /// Holds a syncRoot used to lock the TestRSEnvironment Instance property.
        /// </summary>
        private static object _syncRoot = new Object();           
    }
}
