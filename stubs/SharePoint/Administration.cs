// Stand-in for the SharePoint host's farm administration and utilities (Microsoft.SharePoint.Administration,
// .Utilities, .Security): not SharePoint itself; only the members this project calls.
using System;
using System.Collections.ObjectModel;
using System.Security;
using System.Security.Permissions;
using System.Text;

namespace Microsoft.SharePoint
{
    public class SPFeatureReceiverProperties
    {
        public SPFeatureReceiverProperties(SPFeature feature) { Feature = feature; }
        public SPFeature Feature { get; private set; }
    }

    public class SPFeature
    {
        public SPFeature(object parent, SPFeaturePropertyCollection properties) { Parent = parent; Properties = properties; }
        public object Parent { get; private set; }
        public SPFeaturePropertyCollection Properties { get; private set; }
    }

    public class SPFeatureProperty
    {
        public SPFeatureProperty(string name, string value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class SPFeaturePropertyCollection : Collection<SPFeatureProperty> { }

    public abstract class SPFeatureReceiver
    {
        public abstract void FeatureActivated(SPFeatureReceiverProperties properties);
        public abstract void FeatureDeactivating(SPFeatureReceiverProperties properties);
        public abstract void FeatureInstalled(SPFeatureReceiverProperties properties);
        public abstract void FeatureUninstalling(SPFeatureReceiverProperties properties);
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        private SPFarm() { }
        public static readonly SPFarm Local = new SPFarm();

        /// <summary>Called by the host when it creates a site; the host's start activates its features here.</summary>
        public event Action<SPSite> SiteCreated;
        internal void OnSiteCreated(SPSite site) { if (SiteCreated != null) SiteCreated(site); }
    }

    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType { EnsureChildNode, EnsureAttribute, EnsureSection }
        public SPWebConfigModificationType Type { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Owner { get; set; }
    }

    /// <summary>The web application service; its web.config changes are kept here (the stand-in site's web.config already holds them).</summary>
    public class SPWebService
    {
        public static readonly SPWebService ContentService = new SPWebService();
        public Collection<SPWebConfigModification> WebConfigModifications { get; private set; }
        private SPWebService() { WebConfigModifications = new Collection<SPWebConfigModification>(); }
        /// <summary>
        /// Empty here, so nothing is saved; in SharePoint, Update persists the service's settings,
        /// including any web.config modifications added to the collection.
        /// </summary>
        public void Update() { }
        /// <summary>
        /// Empty here, so the modifications never reach a web.config; SharePoint applies them to
        /// the web.config files of the web applications in the farm.
        /// </summary>
        public void ApplyWebConfigModifications() { }
    }
}

namespace Microsoft.SharePoint.Security
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class SharePointPermissionAttribute : CodeAccessSecurityAttribute
    {
        public SharePointPermissionAttribute(SecurityAction action) : base(action) { }
        public bool ObjectModel { get; set; }
        /// <summary>
        /// Returns null here; in SharePoint this gives the SharePoint permission that the attribute
        /// demands.
        /// </summary>
        public override IPermission CreatePermission() { return null; }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        /// <summary>Encodes text for use inside a single- or double-quoted JavaScript string literal.</summary>
        public static string EcmaScriptStringLiteralEncode(string value)
        {
            if (value == null) return null;
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                if (Char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '_' || c == '-' || c == ',' || c == ':' || c == '/') sb.Append(c);
                else if (c < 256) sb.AppendFormat("\\x{0:x2}", (int)c);
                else sb.AppendFormat("\\u{0:x4}", (int)c);
            }
            return sb.ToString();
        }
    }
}
