using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.SharePoint;

namespace Microsoft.MSIT.Ratings.Configuration
{
    /// <summary>
    /// How SetConfiguration treats the pairs already stored under the configuration name.
    /// </summary>
    public enum ConfigurationUpdateMode
    {
        /// <summary>The stored pairs are replaced by the given ones.</summary>
        Overwrite,
        /// <summary>The given pairs are added to the stored ones, replacing values of the same key.</summary>
        Merge
    }

    /// <summary>
    /// Reads and writes named sets of key/value pairs kept in a configuration list of the site's
    /// root web. Each item of the list holds one pair: its Title is the configuration name, and its
    /// Key and Value fields the pair. The list is created on the first write.
    /// </summary>
    public class ConfigurationManager
    {
        private const string KeyField = "Key";
        private const string ValueField = "Value";

        public Dictionary<string, string> GetConfiguration(SPSite site, string listName, string configurationName)
        {
            return GetConfiguration(site, listName, configurationName, true);
        }

        /// <summary>
        /// Returns the pairs stored under the configuration name, empty when there are none. With
        /// useCache, a set read once is kept for the rest of the request.
        /// </summary>
        public Dictionary<string, string> GetConfiguration(SPSite site, string listName, string configurationName, bool useCache)
        {
            string cacheKey = CacheKey(listName, configurationName);
            HttpContext context = HttpContext.Current;
            if (useCache && context != null && context.Items[cacheKey] != null)
                return new Dictionary<string, string>((Dictionary<string, string>)context.Items[cacheKey]);

            Dictionary<string, string> configuration = new Dictionary<string, string>();
            SPList list = site.RootWeb.Lists.TryGetList(listName);
            if (list != null)
            {
                foreach (SPListItem item in GetItems(list, configurationName))
                    configuration[(string)item[KeyField]] = (string)item[ValueField];
            }

            if (useCache && context != null)
                context.Items[cacheKey] = new Dictionary<string, string>(configuration);
            return configuration;
        }

        public void SetConfiguration(SPSite site, string listName, string configurationName, Dictionary<string, string> properties)
        {
            SetConfiguration(site, listName, configurationName, ConfigurationUpdateMode.Overwrite, properties);
        }

        public void SetConfiguration(SPSite site, string listName, string configurationName, ConfigurationUpdateMode mode, Dictionary<string, string> properties)
        {
            SPWeb web = site.RootWeb;
            SPList list = web.Lists.TryGetList(listName);
            if (list == null)
            {
                list = web.Lists[web.Lists.Add(listName, listName, SPListTemplateType.GenericList)];
                list.Fields.Add(new SPFieldText(list.Fields, KeyField));
                list.Fields.Add(new SPFieldText(list.Fields, ValueField));
                list.Update();
            }

            foreach (SPListItem item in GetItems(list, configurationName))
            {
                if (mode == ConfigurationUpdateMode.Overwrite || properties.ContainsKey((string)item[KeyField]))
                    item.Delete();
            }

            foreach (KeyValuePair<string, string> property in properties)
            {
                SPListItem item = list.Items.Add();
                item["Title"] = configurationName;
                item[KeyField] = property.Key;
                item[ValueField] = property.Value;
                item.Update();
            }

            if (HttpContext.Current != null)
                HttpContext.Current.Items.Remove(CacheKey(listName, configurationName));
        }

        /// <summary>
        /// The configuration names of the list, each once, in the order they were first stored.
        /// </summary>
        public List<string> GetDistinctConfigurationNames(SPSite site, string listName)
        {
            List<string> names = new List<string>();
            SPList list = site.RootWeb.Lists.TryGetList(listName);
            if (list != null)
            {
                foreach (SPListItem item in list.Items)
                {
                    string name = (string)item["Title"];
                    if (!names.Contains(name))
                        names.Add(name);
                }
            }
            return names;
        }

        private static SPListItemCollection GetItems(SPList list, string configurationName)
        {
            SPQuery query = new SPQuery();
            query.Query = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>" +
                System.Security.SecurityElement.Escape(configurationName) + "</Value></Eq></Where>";
            return list.GetItems(query);
        }

        private static string CacheKey(string listName, string configurationName)
        {
            return typeof(ConfigurationManager).FullName + "|" + listName + "|" + configurationName;
        }
    }
}
