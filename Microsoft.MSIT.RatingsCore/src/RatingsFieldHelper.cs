using Microsoft.JScript;
using Microsoft.MSIT.Ratings;
using Microsoft.MSIT.Ratings.Configuration;
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.UI;

namespace Microsoft.MSIT.RatingsCore
{
    public class RatingsFieldHelper
    {
        private static ConfigurationManager _configurationManager;

        static RatingsFieldHelper()
        {
            _configurationManager = new ConfigurationManager();
        }

        /// <summary>
        /// Gets the configuration values for the specified config name.
        /// </summary>
        public static Dictionary<string, string> GetConfigData(string configurationName)
        {
            Dictionary<string, string> configProperties = _configurationManager.GetConfiguration(SPContext.Current.Site,
             GlobalConstants.RatingsConfigurationList,
             configurationName);

            // Default to global settings in case none where found.
            if (configProperties.Count == 0)
                configProperties = _configurationManager.GetConfiguration(SPContext.Current.Site, GlobalConstants.RatingsConfigurationList, GlobalConstants.RatingsDefaultConfigurationName);

            return configProperties;
        }

        /// <summary>
        /// Locates configurations defined for a list
        /// </summary>
        public static string GetCurrentListConfiguration(SPList list)
        {
            Dictionary<string, string> listConfigData = _configurationManager.GetConfiguration(SPContext.Current.Site,
             GlobalConstants.RatingsStoreConfigurationList,
             "{" + list.ParentWeb.ID + "}@{" + list.ID + "}");

            if (listConfigData.Count == 0)
                return null;

            foreach (String configName in listConfigData.Keys)
            {
                return configName;
            }

            return null;
        }

        /// <summary>
        /// Returns the sorted names of the files in the given folder of the root web.
        /// </summary>
        public static List<string> GetFileNames(string filesPath)
        {
            SPWeb web = null;
            List<string> skinNames;

            try
            {
                web = SPContext.Current.Site.OpenWeb(SPContext.Current.Site.RootWeb.ID);
                SPFolder folder = web.GetFolder(filesPath);
                SPFileCollection files = folder.Files;
                skinNames = new List<string>(files.Count);
                foreach (SPFile file in files)
                    skinNames.Add(file.Name);

                skinNames.Sort();
            }
            finally
            {
                if (web != null && SPContext.Current != null && !web.Equals(SPContext.Current.Web))
                    web.Dispose();
            }

            return skinNames;
        }

        /// <summary>
        /// Determines the ratings configuration for the specified list based on the web id and list guid passed in.
        /// </summary>
        public static string FetchListConfigurationName(Guid webId, Guid listGuid)
        {
            SPList list = null;
            using (SPWeb web = SPContext.Current.Site.OpenWeb(webId))
            {
                list = web.Lists[listGuid];
            }

            return GetCurrentListConfiguration(list);
        }

        /// <summary>
        /// Enables ratings on the current list by adding the appropriate fields, assigning the configuration, and updating the view.
        /// </summary>
        public static void EnableRatingsForList(SPList list, bool enableTotalRatings, bool enableAverageRating, string configurationName)
        {
            SPSite site = SPContext.Current.Site;

            Dictionary<string, string> configProperties = new Dictionary<string, string>();
            configProperties.Add(configurationName, list.DefaultViewUrl);

            _configurationManager.SetConfiguration
                (
                    site,
                    GlobalConstants.RatingsStoreConfigurationList,
                    "{" + list.ParentWeb.ID + "}@{" + list.ID + "}",
                    ConfigurationUpdateMode.Merge,
                    configProperties
                );

            if (!list.Fields.ContainsField("Rating"))
            {
                SPWeb web = null;
                try
                {
                    web = site.OpenWeb(site.RootWeb.ID);

                    SPField ratingsField = web.Fields.GetFieldByInternalName("Rating");
                    list.Fields.Add(ratingsField);

                    SPField averageRatingField = web.Fields.GetFieldByInternalName("AverageRating");
                    list.Fields.Add(averageRatingField);

                    SPField totalRatingsField = web.Fields.GetFieldByInternalName("TotalRatings");
                    list.Fields.Add(totalRatingsField);

                    list.Update();

                    // Ensure values show up in default view if despite all other reason they do not show up or fail to be enabled.
                    SPView view = list.DefaultView;
                    view.ViewFields.Add(ratingsField);
                    view.ViewFields.Add(averageRatingField);
                    view.ViewFields.Add(totalRatingsField);
                    view.Update();
                }
                finally
                {
                    if (web != null && SPContext.Current != null && !web.Equals(SPContext.Current.Web))
                        web.Dispose();
                }
            }
        }

        /// <summary>
        /// Ensures the ratings fields are removed from the list.  Additional fields that may have been added to the list view will not be
        /// removed.
        /// </summary>
        public static void DisableRatingsForList(SPList list, bool enableTotalRatings, bool enableAverageRating)
        {
            SPSite site = SPContext.Current.Site;

            Dictionary<string, string> configProperties = new Dictionary<string, string>();

            _configurationManager.SetConfiguration
                (
                    site,
                    GlobalConstants.RatingsStoreConfigurationList,
                    "{" + list.ParentWeb.ID + "}@{" + list.ID + "}",
                    ConfigurationUpdateMode.Merge,
                    configProperties
                );

            if (list.Fields.ContainsField("Rating"))
                list.Fields.Delete("Rating");

            if (list.Fields.ContainsField("AverageRating"))
                list.Fields.Delete("AverageRating");

            if (list.Fields.ContainsField("TotalRatings"))
                list.Fields.Delete("TotalRatings");

            // Don't mess with the view.  It might clobber the customizations the users have done to the view.

            list.Update();
        }

        /// <summary>
        /// Extract the path name portion (everything up to the last '/') of a given path, url, or filename in the standard '/' format.
        /// </summary>
        public static string GetPathName(string url)
        {
            return Path.GetDirectoryName(url).Replace('\\', '/');
        }

        /// <summary>
        /// Loads a user control through a throwaway page instance, which is only needed to reach Page.LoadControl().
        /// </summary>
        public static Control LoadControl(string path)
        {
            Page page = new Page();
            return page.LoadControl(path);
        }

        /// <summary>
        /// Given the control, return the rendered html.
        /// </summary>
        public static string GetRenderedControl(Control ctrl)
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            HtmlTextWriter htw = new HtmlTextWriter(sw);

            ctrl.RenderControl(htw);

            return sb.ToString();
        }

        /// <summary>
        /// Executes a HTTP GET on the specified uri and returns the response body as a string.
        /// </summary>
        public static string GetWebResponse(string httpAddress)
        {
            if (httpAddress.ToLower().IndexOf("http://") == -1 && httpAddress.ToLower().IndexOf("https://") == -1)
            {
                httpAddress = "http://" + HttpContext.Current.Request.Url.Authority + httpAddress;
            }

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            Stream stream = null;
            StreamReader streamReader = null;
            try
            {
                httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(httpAddress);
                httpWebRequest.Credentials = CredentialCache.DefaultCredentials;
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                stream = httpWebResponse.GetResponseStream();
                streamReader = new StreamReader(stream);

                return streamReader.ReadToEnd();
            }
            finally
            {
                if (streamReader != null)
                    streamReader.Close();
                if (stream != null)
                    stream.Close();
                if (httpWebResponse != null)
                    httpWebResponse.Close();
            }
        }

        /// <summary>
        /// Given a configuration name do the following.  If there is a skinPath passed in use that,
        /// otherwise locate a default skin from the ratings configuration.
        /// Return the rendered skin control prefixed with global display options.
        /// </summary>
        public static string GetHtmlControl(string configurationName, string skinPath)
        {
            Dictionary<string, string> globalConfigData = GetConfigData(configurationName);

            if (String.IsNullOrEmpty(skinPath))
                skinPath = Path.Combine(GlobalConstants.RaterSkinsPath, globalConfigData["RaterSkin"]);

            Control thisCtrl = LoadControl(skinPath); // Load through Page.LoadControl()
            string ctrl = GetRenderedControl(thisCtrl);
            String rateable = GlobalObject.escape("<b>he\\''\\\\l\\lo</b>");
            String globalSettings = @"<###>
                                doDisplayAverageRating = " + globalConfigData["RatingDisplayAverageRating"].ToLower() + @";
                                doDisplayTotalRatings = " + globalConfigData["RatingDisplayTotalRatings"].ToLower() + @";
                                enableRatings = " + globalConfigData["EnableRatings"].ToLower() + @";
                                totalRatings = new Array('124','2342','4523','36','787','9','23','81','22','66');
                                averageRating = new Array('5','4.3','4.6','4.7','4.8','1.1','1.8','4.2','2.2','1.4');
                                commentRatings = new Array('" + rateable + @"lo','yo','yo','yo','yo','yo','yo','yo','yo','yo');
                                </###>";

            ctrl = globalSettings + ctrl;

            return ctrl;
        }

        /// <summary>
        /// Gets the nameSpace(s) and their cooresponding ratingContentSource names.
        /// </summary>
        public static Dictionary<string, string> GetAllNamespaces()
        {
            ConfigurationManager cm = new ConfigurationManager();
            Dictionary<string, string> result = cm.GetConfiguration(
                SPContext.Current.Site,
                GlobalConstants.RatingsStoreConfigurationList,
                GlobalConstants.RatingsStoreNamespaceConfigurationName);

            return result;
        }

        public static List<string> GetAllConfigurations()
        {
            ConfigurationManager cm = new ConfigurationManager();
            List<string> result = cm.GetDistinctConfigurationNames(
                SPContext.Current.Site,
                GlobalConstants.RatingsConfigurationList);

            return result;
        }
    }
}
