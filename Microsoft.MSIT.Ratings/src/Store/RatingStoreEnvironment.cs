/*
 * Holds the SharePoint-backed store settings for the process in one lazily created instance. On
 * first use the constructor reads the current site's configuration list: the store connection
 * string, a LobUserProvider entry split into class and assembly names, and a set of user-property
 * provider descriptors. Those descriptors are loaded by reflection into the Decorators list of one
 * PropertyProvider. GetRatingStore hands the stored connection string to a new RatingStore, or to
 * a MossRatingStore when the content source id has two brace parts joined by @. SitePath, unlike
 * the other members, reads the current request's site on every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.MSIT.Ratings.Configuration;
using Microsoft.SharePoint;

namespace Microsoft.MSIT.Ratings.Store
{
    /// <summary>
    ///  Class denoting elements and behaviors of SharePoint acting as a Ratings store provider.
    /// </summary>
    public sealed class RatingStoreEnvironment : IRatingStoreEnvironment
    {
        /// <summary>
        /// Gets the value of the SharePoint content source.
        /// </summary>
        /// <value>The value of the SharePoint content source.</value>
        public string SitePath
        {
            get
            {
                return GetSitePath();
            }
        }

        /// <summary>
        /// These fields are set once by the constructor from the site configuration and only read
        /// afterwards.
        /// </summary>
        private string _connectionString;
        private IDecorateAccount _propertyProvider;
        private string _lobUserProviderAssemblyName;
        private string _lobUserProviderClass;

        /// <summary>
        /// Holds the singleton instance of the RatingStoreEnvironment.
        /// </summary>
        private static RatingStoreEnvironment _instance;

        /// <summary>
        ///  Gets the RatingStoreEnvironment singleton instance.
        /// </summary>
        public static RatingStoreEnvironment Instance
        {
            get
            {
               // The first null test skips the lock once the instance exists. The second test,
               // inside the lock, keeps two threads that both saw null from each building one. The
               // instance lives for the process, so settings read from the site of the first
               // caller are what every later caller gets.
               if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new RatingStoreEnvironment();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RatingStoreEnvironment"/> class.
        /// </summary>
        private RatingStoreEnvironment()
        {
            // Get SharePoint configuration that holds the connection string to the store
            ConfigurationManager sharepointConfig = new ConfigurationManager();
            Dictionary<string, string> config;

            // Load store configuration parameters stored in MOSS
            config = sharepointConfig.GetConfiguration(
                        SPContext.Current.Site,
                        GlobalStrings.RatingStoreConfigurationListName,
                        GlobalStrings.RatingStoreConfigurationName);

            // The Dictionary indexer throws KeyNotFoundException when the Store entry lacks a
            // connection string. The constructor then fails and _instance stays null, so the next
            // call to Instance tries again.
            this._connectionString = config[GlobalStrings.ConnectionString];

            // Load customizable LobUserId provider settings to retreive connection string required to connect to LobUser store
            // The providerString look like [class name]; [AssemblyName]
            string providerString = config[GlobalStrings.LobUserProvider];
            // Splits "[class name]; [assembly name]" on the semicolon. An assembly display name
            // can hold commas but no semicolon, so index 1 is the whole assembly name and index 0
            // the class. A value without a semicolon throws IndexOutOfRangeException.
            string[] providerParts = providerString.Split(new char[] { ';' });
            this._lobUserProviderAssemblyName = providerParts[1].Trim();
            this._lobUserProviderClass = providerParts[0].Trim();

            // Load customizable user account property provider settings to retrieve a collection of decorators. These decorators 
            // implement a customizable way to retrieve user data such as display name and job role information. If none are
            // explicitly configured for your installation, a default will be used.
            config = sharepointConfig.GetConfiguration(
                        SPContext.Current.Site,
                        GlobalStrings.RatingStoreConfigurationListName,
                        GlobalStrings.UserPropertyProvider);

            LoadProviders(config);     
        }

        private static string GetSitePath()
        {
            // SPContext.Current must be set, so this works only during a SharePoint request.
            string sitePath = SPContext.Current.Site.Url;
            
            if (sitePath.StartsWith("https", StringComparison.InvariantCultureIgnoreCase))
            {
                return sitePath.Substring(8);
            }
            else
            {
                return sitePath.Substring(7);
            }
        }

        /// <summary>
        /// Creates the property decorators configured for this installation.
        /// </summary>
        /// <param name="config">Dictionary keyed by name of decorator returning its class declaration and properties.</param>
        private void LoadProviders(Dictionary<string, string> config)
        {
            // A new PropertyProvider is the root object. Each configuration entry adds one
            // decorator to its list, in the order the dictionary enumerates its keys. The keys
            // only name the entries; the values carry the descriptors.
            this._propertyProvider = new PropertyProvider();

            // Create all our property providers
            foreach (string key in config.Keys)
            {
                this._propertyProvider.Decorators.Add(CreateProvider(config[key]));
            }
        }

        /// <summary>
        /// Uses reflection to create a decorator object.
        /// </summary>
        /// <param name="descriptor">Provider descriptor.</param>
        /// <returns>A <see cref="IDecorateAccount">IDecorateAccount</see> instance.</returns>
        private static IDecorateAccount CreateProvider(string descriptor)
        {
            // Break up provider string.
            // {class;assembly fullname}
            // {property_name|property_value}*
            string[] lines = descriptor.Split(new char[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            // The descriptor is split on newlines with empty lines dropped. Its first line is
            // "class;assembly full name", and each later line is a property.
            string[] creator = lines[0].Split(new char[] { ';' });
            AssemblyName assemblyName = new AssemblyName(creator[1]);
            // Assembly.Load resolves the name through normal assembly binding, so an assembly with
            // that name must be loadable by the process.
            Assembly assembly = Assembly.Load(assemblyName);
            // The class name is matched ignoring case, and the instance is created with no
            // constructor arguments. If the type is not found or does not implement
            // IDecorateAccount, provider is null.
            IDecorateAccount provider = assembly.CreateInstance(creator[0], true, BindingFlags.CreateInstance, null, null, null, null) as IDecorateAccount;

            SetProviderProperties(provider, lines);

            return provider;
        }

        /// <summary>
        /// Sets the provider's properties.
        /// </summary>
        /// <param name="provider">The provider.</param>
        /// <param name="properties">The properties.</param>
        private static void SetProviderProperties(IDecorateAccount provider, string[] properties)
        {
            // Skip the first element because we've already created the account
            for (int i = 1; i < properties.Length; i++)
            {
                // Each line is "name|value", so "timeout|30" adds key timeout with value 30. Text
                // after a second bar is dropped, and a line with no bar throws
                // IndexOutOfRangeException.
                string[] prop = properties[i].Split(new char[] { '|' });
                provider.Properties.Add(prop[0], prop[1]);
            }
        }

        #region IRatingStoreEnvironment Members

        /// <summary>
        /// Gets the class declaration for LOB User Id provider.
        /// </summary>        
        public string LobUserProviderClass
        {
            get { return this._lobUserProviderClass; }
        }

        /// <summary>
        /// Gets the assembly name for a class supporting the LOB User Id provider.
        /// </summary>
        public string LobUserProviderAssemblyName
        {
            get { return this._lobUserProviderAssemblyName; }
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
        /// <param name="contentSourceId">A supported format for content source id. Specific to SharePoint items.</param>
        /// <returns>A <see cref="RatingStore">RatingStore</see> object.</returns>
        public RatingStore GetRatingStore(string contentSourceId)
        {
            // An id containing "}@{" is split on @, so "{A}@{B}" gives "{A}" and "{B}". The
            // MossRatingStore then receives the full id, the connection string, "{B}" and "{A}" in
            // that order. Any other id gets a plain RatingStore with the same connection string.
            if (contentSourceId.IndexOf("}@{", StringComparison.Ordinal) > -1)
            {                
                string[] itemIds = contentSourceId.Split(new char[] { '@' });

                return new MossRatingStore(contentSourceId, this._connectionString, itemIds[1], itemIds[0]);
            }

            return new RatingStore(contentSourceId, this._connectionString);
        }

        #endregion

        /// <summary>
        /// Holds a syncRoot used to lock the RatingStoreEnvironment Instance property.
        /// </summary>
        private static object _syncRoot = new Object();
    }
}
