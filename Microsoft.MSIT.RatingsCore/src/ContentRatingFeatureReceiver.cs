/*
 * Sets up the ratings service for a site collection when the feature is activated, and takes part
 * of it down on deactivation. Activation runs the base receiver first. It then uses
 * ConfigurationManager to write two named entries, Store and UserPropertyProvider, into the store
 * configuration list. Next it registers the ratings HTTP handler in the content web applications'
 * web.config files and makes sure the event log source exists. Deactivation only removes the
 * handler registration, so the configuration entries and the event source stay. The handler entry
 * is found again by its XPath name together with an owner equal to this class's full type name.
 */
using Microsoft.MSIT.Ratings;
using Microsoft.MSIT.Ratings.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Hosting;
using System.Web.UI;

namespace Microsoft.MSIT.RatingsCore
{
    class ContentRatingFeatureReceiver : ConfigurationReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            base.FeatureActivated(properties);

            // The as-cast yields null when the feature's parent is not an SPSite, and
            // SetConfiguration then receives that null.
            SPSite site = properties.Feature.Parent as SPSite;
            ConfigurationManager cm = new ConfigurationManager();

            //<RatingContentSource name="Store">
            Dictionary<string, string> configProperties = new Dictionary<string, string>();
            // The Store entry holds the connection string, the LOB user id provider type and a
            // cache timeout of "0", which WebService.Utility.ConfigCacheTimeout later parses.
            configProperties.Add(GlobalConstants.RatingsStoreConnectionStringKey, GlobalConstants.RatingsStoreConnectionStringValue);
            configProperties.Add(GlobalConstants.RatingsStoreLobUserProviderKey, GlobalConstants.RatingsStoreLobUserProviderValue);
            configProperties.Add(GlobalConstants.RatingsStoreConfigCacheTimeoutKey, GlobalConstants.RatingsStoreConfigCacheTimeoutValue);
            cm.SetConfiguration
                (
                    site,
                    GlobalConstants.RatingsStoreConfigurationList,
                    GlobalConstants.RatingsStoreConfigurationName, 
                    configProperties
                );

            //<UserPropertyProvider name="User Property Provider">
            configProperties = new Dictionary<string, string>();
            configProperties.Add(GlobalConstants.UserPropertyProviderKey, GlobalConstants.UserPropertyProviderValue);
            cm.SetConfiguration(site, 
                                GlobalConstants.RatingsStoreConfigurationList, 
                                GlobalConstants.UserPropertyConfigName, 
                                configProperties);

            AddRemoveHttpHandler(SPFarm.Local, false);

            // The source is created only when missing, because CreateEventSource throws if the
            // source already exists.
            if (!EventLog.SourceExists("SPP Ratings"))
                EventLog.CreateEventSource("SPP Ratings", "Application");
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Passing true removes every stored modification that matches this receiver's name and
            // owner.
            AddRemoveHttpHandler(SPFarm.Local, true);
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties) {}

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) {}


        /// <summary>
        /// With remove false, the entry is queued and applied; with remove true, every stored
        /// modification with the same Name and Owner is deleted before applying. In both cases
        /// Update persists the service object before ApplyWebConfigModifications rewrites the
        /// files.
        /// </summary>
        private void AddRemoveHttpHandler(SPFarm farm, bool remove)
        {
            SPWebConfigModification modification = new SPWebConfigModification();
            // EnsureChildNode adds the Value XML under Path only when no node matches Name, so
            // activating twice does not add a second element.
            modification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
            modification.Path = "/configuration/system.web/httpHandlers";

            // Target node name + key attribute label and value
            modification.Name = "add[@path=\"/_layouts/Service.Ratings/*,/_layouts/Service.Ratings/*/*,/_layouts/Service.Ratings/*/*/*," +
                "/_layouts/Service.Ratings/*/*/*/*,/_layouts/Service.Ratings/*/*/*/*/*,/_layouts/Service.Ratings/*/*/*/*/*/*\"]";

            // The six wildcard patterns cover one to six segments below
            // /_layouts/Service.Ratings/; for example, /_layouts/Service.Ratings/user/src1/u7
            // matches the three-segment pattern. The path attribute here must equal the one in
            // Name so the XPath finds this node.
            modification.Value = "<add path=\"/_layouts/Service.Ratings/*,/_layouts/Service.Ratings/*/*,/_layouts/Service.Ratings/*/*/*," +
                "/_layouts/Service.Ratings/*/*/*/*,/_layouts/Service.Ratings/*/*/*/*/*,/_layouts/Service.Ratings/*/*/*/*/*/*\" " +
                "type=\"Microsoft.MSIT.RatingsCore.WebService.HttpHandler,Microsoft.MSIT.RatingsCore, Version=1.0.0.0, Culture=neutral," +
                "PublicKeyToken=039e36666027bfc6\" verb=\"*\"/>";

            // Removal matches on this owner, so only entries added by this receiver type are
            // deleted.
            modification.Owner = this.GetType().FullName;

            // The stored entry is another instance than this one, so it is found by name and owner.
            if (remove)
            {
                // The loop runs over a copy because removing from the live collection inside its
                // own foreach would break the enumeration.
                foreach (SPWebConfigModification stored in new List<SPWebConfigModification>(SPWebService.ContentService.WebConfigModifications))
                    if (stored.Name == modification.Name && stored.Owner == modification.Owner)
                        SPWebService.ContentService.WebConfigModifications.Remove(stored);
            }
            else
                SPWebService.ContentService.WebConfigModifications.Add(modification);

            // Apply the change(s) to the persisted object and then to web.configs
            SPWebService.ContentService.Update();
            SPWebService.ContentService.ApplyWebConfigModifications();
        }
    }
}
