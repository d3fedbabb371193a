using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Microsoft.MSIT.Ratings.Configuration
{
    /// <summary>
    /// Feature receiver that, on activation, stores the feature's properties as configuration of
    /// the site. A property named "[list]|[configuration name]|[key]" is stored under that key in
    /// that configuration (merged with what is already there); other properties are left alone.
    /// </summary>
    public abstract class ConfigurationReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPSite site = properties.Feature.Parent as SPSite;
            Dictionary<string, Dictionary<string, Dictionary<string, string>>> lists =
                new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

            foreach (SPFeatureProperty property in properties.Feature.Properties)
            {
                string[] parts = property.Name.Split('|');
                if (parts.Length != 3)
                    continue;
                if (!lists.ContainsKey(parts[0]))
                    lists[parts[0]] = new Dictionary<string, Dictionary<string, string>>();
                if (!lists[parts[0]].ContainsKey(parts[1]))
                    lists[parts[0]][parts[1]] = new Dictionary<string, string>();
                lists[parts[0]][parts[1]][parts[2]] = property.Value;
            }

            ConfigurationManager cm = new ConfigurationManager();
            foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, string>>> list in lists)
                foreach (KeyValuePair<string, Dictionary<string, string>> configuration in list.Value)
                    cm.SetConfiguration(site, list.Key, configuration.Key, ConfigurationUpdateMode.Merge, configuration.Value);
        }
    }
}
