/*
 * Serves and stores named rating configurations for the web service. A GET reads the isListId flag
 * and a configuration ID from the request. It resolves the configuration name, either directly or
 * from a web path and list GUID joined by '@'. It then returns a <Config> document of all
 * settings, the HTML of both skins and the web ID, cached per configuration name. A POST checks
 * the form digest, reads the posted Config XML, overwrites the named configuration and echoes the
 * XML back. A missing configuration falls back to the default one, marked by an added isDefault
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.MSIT.Ratings;
using Microsoft.MSIT.Ratings.Business;
using Microsoft.MSIT.Ratings.Configuration;

namespace Microsoft.MSIT.RatingsCore.WebService
{
    public class EntityConfigs : Entity
    {
        public EntityConfigs(HttpContext context)
            : base(context)
        {
        }

        protected override string ProcessGetRequest()
        {
            try
            {
                // A missing isListId parameter (null.ToString) or a value other than true/false
                // throws. The catch below logs it and turns it into error 4003.
                bool isListId = bool.Parse(_context.Request.QueryString["isListId"].ToString());
                // The query suffix and every slash are removed from the extension. For example,
                // "/MyConfig/?isListId=false" becomes "/MyConfig" and then "MyConfig".
                string configurationId = _extension.Replace("/?isListId=" + _context.Request.QueryString["isListId"].ToString(), "").Replace("/","");

                return GetConfigXml(configurationId, isListId);
            }
            catch (Exception ex)
            {
                Microsoft.MSIT.Ratings.Utility.Log(System.Diagnostics.EventLogEntryType.Error, String.Format("Unable to retrieve configuration settings. Error msg: {0}  Stack trace: {1}", ex.Message, ex.StackTrace));
                throw new RatingWebServiceException("Unable to retrieve configuration settings.", 4003);
            }

        }

        public static string GetConfigXml(string configurationId, bool isListId)
        {
            string configurationName = null;
            Guid webId = Guid.Empty;
            string webIdAsString = string.Empty;
            // The part before '@' is a web path with "-x-" standing for "/". For example,
            // "sites-x-team@<list guid>" gives "sites/team".
            string listConfigurationWebPath = configurationId.Split(new char[] { '@' })[0].Replace("-x-", "/");
            if (!isListId)
            {
                configurationName = configurationId;
            }
            else
            {
                SPSite site = SPContext.Current.Site;
                // Only the web's ID is kept, so the opened SPWeb is disposed at once. The site
                // object belongs to SPContext and is not disposed.
                using (SPWeb web = site.OpenWeb(listConfigurationWebPath))
                {
                    webId = web.ID;
                }

                // The text after '@' must be a GUID identifying the list; without an '@' the index
                // access throws.
                configurationName = RatingsFieldHelper.FetchListConfigurationName(webId, new Guid(configurationId.Split(new char[] { '@' })[1]));
                // For a plain configuration name webIdAsString stays empty, so the returned XML
                // holds an empty <webId/> element.
                webIdAsString = webId.ToString();


            }

            return GetConfigurationXml(configurationName, webIdAsString);
        }
        
        /// <summary>
        /// Processes the post request.
        /// </summary>
        /// <returns></returns>
        protected override string ProcessPostRequest()
        {
            SPWeb webSite = SPContext.Current.Web;
            // The form digest must be valid before anything is written; otherwise
            // UnauthorizedAccessException is thrown.
            if (!webSite.ValidateFormDigest())
                throw new UnauthorizedAccessException();

            XmlDocument configuration = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the posted XML are not
            // fetched.
            configuration.XmlResolver = null;
            configuration.LoadXml(_xml);
            // For example, an extension of "/?url=MyConfig" gives the configuration name
            // "MyConfig".
            string configurationName = _extension.Replace("/?url=", "");
            // Every listed Config element must be present, and the flags must parse as booleans;
            // otherwise SelectSingleNode returns null or bool.Parse throws, and nothing is saved.
            SetRatingsConfigurationData(
                configurationName,
                bool.Parse(configuration.SelectSingleNode("Config/EnableRerating").InnerText),
                bool.Parse(configuration.SelectSingleNode("Config/EnableUsefulness").InnerText),
                bool.Parse(configuration.SelectSingleNode("Config/RatingDisplayTotalRatings").InnerText),
                bool.Parse(configuration.SelectSingleNode("Config/RatingDisplayAverageRating").InnerText),
                bool.Parse(configuration.SelectSingleNode("Config/RatingDisplayMyRating").InnerText),
                bool.Parse(configuration.SelectSingleNode("Config/RatingDisplayPopupCommentControl").InnerText),
                bool.Parse(configuration.SelectSingleNode("Config/CommentDisplayTotalRatings").InnerText),
                bool.Parse(configuration.SelectSingleNode("Config/CommentDisplayAverageRating").InnerText),
                bool.Parse(configuration.SelectSingleNode("Config/CommentDisplayMyRating").InnerText),
                configuration.SelectSingleNode("Config/RaterSkin").InnerText,
                configuration.SelectSingleNode("Config/CommentSkin").InnerText,
                configuration.SelectSingleNode("Config/Namespace").InnerText        
            );
            // The posted XML is returned unchanged rather than read back from storage.
            return _xml;
        }
        
        private static string GetConfigurationXml(
            string configurationName,
            string webId)
        {
            string xmlString = string.Empty;
            // The cache key is the configuration name alone, so a hit returns the stored string
            // without calling GetConfigData or fetching the skins.
            if (HttpContext.Current.Cache[configurationName] == null)
            {
                StringBuilder configXml = new StringBuilder();

                Dictionary<string, string> ratingConfiguration = GetConfigData(configurationName);
                configXml.Append("<Config>");

                foreach (string key in ratingConfiguration.Keys)
                {
                    // Each key becomes an element name, and its value is written as element text
                    // without escaping.
                    configXml.AppendFormat("<{0}>{1}</{2}>", key, ratingConfiguration[key], key);
                }

                // The RaterSkin and CommentSkin entries must exist in the configuration; the files
                // they name are fetched and wrapped in CDATA.
                configXml.AppendFormat("<ratingSkinHtml><![CDATA[{0}]]></ratingSkinHtml>", RatingsFieldHelper.GetWebResponse(GlobalConstants.RaterSkinsPath + "/" + ratingConfiguration["RaterSkin"].ToString()));
                configXml.AppendFormat("<commentSkinHtml><![CDATA[{0}]]></commentSkinHtml>", RatingsFieldHelper.GetWebResponse(GlobalConstants.CommentSkinsPath + "/" + ratingConfiguration["CommentSkin"].ToString()));
                // This element also closes the <Config> root opened above.
                configXml.AppendFormat("<webId>{0}</webId></Config>", webId);

                xmlString = configXml.ToString();
                int cacheTimeoutMinutes = Utility.ConfigCacheTimeout;

                // A timeout of zero or less disables caching, so every request rebuilds the XML.
                // For example, with 10 the entry expires 10 minutes after insertion, however often
                // it is read.
                if (cacheTimeoutMinutes > 0)
                    HttpContext.Current.Cache.Insert(
                        configurationName,
                        xmlString,
                        null,
                        new DateTime(DateTime.Now.Add(new TimeSpan(0, cacheTimeoutMinutes, 0)).Ticks),
                        System.Web.Caching.Cache.NoSlidingExpiration);
            }
            else
            {
                // On a cache hit the webId argument is not used; the returned XML contains
                // whatever webId was cached.
                xmlString = HttpContext.Current.Cache[configurationName].ToString();
            }

            return xmlString;
        }

        public static Dictionary<string, string> GetConfigData(string configurationName)
        {
            ConfigurationManager configManager = new ConfigurationManager();

            SPSite mySite = SPContext.Current.Site;
            Dictionary<string, string> myConfig = configManager.GetConfiguration(mySite, GlobalConstants.RatingsConfigurationList, configurationName, false); 
            // An empty result means the named configuration was not found, so the default
            // configuration is loaded instead.
            if (myConfig.Count == 0)
            {
                 myConfig = configManager.GetConfiguration(mySite, GlobalConstants.RatingsConfigurationList, GlobalConstants.RatingsDefaultConfigurationName);
                 // Dictionary.Add throws if the loaded configuration already contains an isDefault
                 // key.
                 myConfig.Add("isDefault", "True");
            }
            else
            {
                myConfig.Add("isDefault", "False");
            }
            return myConfig;
        }

        public static void SetRatingsConfigurationData(
            string configurationName, 
            bool enableRerating,
            bool enableUsefulness,
            bool ratingDisplayTotalRatings,
            bool ratingDisplayAverageRating,
            bool ratingDisplayMyRating,
            bool ratingDisplayPopupCommentControl,
            bool commentDisplayTotalRatings,
            bool commentDisplayAverageRating,
            bool commentDisplayMyRating,
            string raterSkin,
            string commentSkin,
            string ratingNamespace)
        {
            ConfigurationManager configManager = new ConfigurationManager();
            SPSite mySite = SPContext.Current.Site;
            Dictionary<string, string> myConfig = new Dictionary<string, string>();
            // bool.ToString gives "True" or "False", so each flag is lowered to "true" or "false"
            // before it is stored.
            myConfig.Add("EnableRerating", enableRerating.ToString().ToLower());
            myConfig.Add("EnableUsefulness", enableUsefulness.ToString().ToLower());
            myConfig.Add("RatingDisplayTotalRatings", ratingDisplayTotalRatings.ToString().ToLower());
            myConfig.Add("RatingDisplayAverageRating", ratingDisplayAverageRating.ToString().ToLower());
            myConfig.Add("RatingDisplayMyRating", ratingDisplayMyRating.ToString().ToLower());
            myConfig.Add("RatingDisplayPopupCommentControl", ratingDisplayPopupCommentControl.ToString().ToLower());
            myConfig.Add("CommentDisplayTotalRatings", commentDisplayTotalRatings.ToString().ToLower());
            myConfig.Add("CommentDisplayAverageRating", commentDisplayAverageRating.ToString().ToLower());
            myConfig.Add("CommentDisplayMyRating", commentDisplayMyRating.ToString().ToLower());
            myConfig.Add("RaterSkin", raterSkin);
            myConfig.Add("CommentSkin", commentSkin);
            myConfig.Add("Namespace", ratingNamespace);
            // Overwrite mode replaces the stored settings for this name with exactly these twelve
            // entries.
            configManager.SetConfiguration(mySite, GlobalConstants.RatingsConfigurationList, configurationName, ConfigurationUpdateMode.Overwrite, myConfig);
        }
    }
}
