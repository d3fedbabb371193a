// Stand-in for the SharePoint host's start (not SharePoint itself): an HTTP module of the stand-in
// site. When the site is created on the first request it builds the site's content from
// App_Data/site.xml (fixed ids, site columns, lists, fields, items, files, groups and their members), activates the features named there with their
// properties, as SharePoint does when a feature is activated on a site collection, and then stores
// the settings named there (what an administrator would set in the configuration lists afterwards).
// A setting's value "appSettings:key" is read from web.config's appSettings.
// It serves a document library's files at their server-relative URL and a list's display form
// (DispForm.aspx?ID=n, handed on to the web part page with List= and ID=).
// It also stands in for the host's Windows sign-in: the user is the name sent with HTTP Basic
// authentication (no password is checked), or else appSettings' DefaultUser.
using System;
using System.Configuration;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPHostModule : IHttpModule
    {
        private static bool _started;

        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += SignIn;
            application.PostAuthenticateRequest += ServeListContent;
            lock (typeof(SPHostModule))
            {
                if (_started) return;
                _started = true;
                SPFarm.Local.SiteCreated += CreateSite;
            }
        }

        private static void SignIn(object sender, EventArgs e)
        {
            HttpContext context = ((HttpApplication)sender).Context;
            string header = context.Request.Headers["Authorization"];
            string name = ConfigurationManager.AppSettings["DefaultUser"];
            if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                name = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':')[0];
            context.User = new GenericPrincipal(new GenericIdentity(name, "Basic"), new string[0]);
        }

        private static void ServeListContent(object sender, EventArgs e)
        {
            HttpContext context = ((HttpApplication)sender).Context;
            if (context.Request.HttpMethod != "GET" || context.Request.Path.IndexOf("/Lists/", StringComparison.OrdinalIgnoreCase) < 0) return;
            SPListItem item = SPSite.ForUrl(context.Request.Url).WebForPath(context.Request.Path).GetListItem(context.Request.RawUrl);
            if (item == null) return;
            if (item.File != null && String.Equals(item.File.ServerRelativeUrl, context.Request.Path, StringComparison.OrdinalIgnoreCase))
            {
                context.Response.ContentType = MimeMapping.GetMimeMapping(item.File.Name);
                context.Response.BinaryWrite(item.File.OpenBinary());
                context.ApplicationInstance.CompleteRequest();
            }
            else
                context.RewritePath("~/default.aspx", "", "List=" + item.ParentList.ID.ToString("B") + "&ID=" + item.ID);
        }

        private static void CreateSite(SPSite site)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(HostingEnvironment.MapPath("~/App_Data/site.xml"));
            if (doc.DocumentElement.HasAttribute("WebId")) site.RootWeb.ID = new Guid(doc.DocumentElement.GetAttribute("WebId"));
            foreach (XmlElement field in doc.SelectNodes("/Site/Field"))
                site.RootWeb.Fields.Add(NewField(site.RootWeb.Fields, field));
            foreach (XmlElement list in doc.SelectNodes("/Site/List"))
                AddList(site.RootWeb, list);
            foreach (XmlElement group in doc.SelectNodes("/Site/Group"))
            {
                site.RootWeb.SiteGroups.Add(group.GetAttribute("Name"));
                foreach (XmlElement member in group.SelectNodes("Member"))
                    site.RootWeb.SiteGroups[group.GetAttribute("Name")].AddUser(member.GetAttribute("Name"));
            }

            foreach (XmlElement feature in doc.SelectNodes("/Site/Feature"))
            {
                SPFeaturePropertyCollection properties = new SPFeaturePropertyCollection();
                foreach (XmlElement property in feature.SelectNodes("Property"))
                    properties.Add(new SPFeatureProperty(property.GetAttribute("Key"), Value(property)));
                SPFeatureReceiver receiver = (SPFeatureReceiver)Activator.CreateInstance(Type.GetType(feature.GetAttribute("ReceiverClass"), true), true);
                receiver.FeatureActivated(new SPFeatureReceiverProperties(new SPFeature(site, properties)));
            }

            foreach (XmlElement setting in doc.SelectNodes("/Site/Setting"))
            {
                SPList list = site.RootWeb.Lists[setting.GetAttribute("List")];
                foreach (SPListItem item in list.Items)
                    if ((string)item["Title"] == setting.GetAttribute("Name") && (string)item["Key"] == setting.GetAttribute("Key"))
                        item.Delete();
                SPListItem added = list.Items.Add();
                added["Title"] = setting.GetAttribute("Name");
                added["Key"] = setting.GetAttribute("Key");
                added["Value"] = Value(setting);
                added.Update();
            }
        }

        private static void AddList(SPWeb web, XmlElement element)
        {
            SPListTemplateType template = (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), element.GetAttribute("Template"));
            SPList list = web.Lists[web.Lists.Add(element.GetAttribute("Title"), "", template)];
            if (element.HasAttribute("ID")) list.ID = new Guid(element.GetAttribute("ID"));
            foreach (XmlElement field in element.SelectNodes("Field"))
            {
                list.Fields.Add(NewField(list.Fields, field));
                list.DefaultView.ViewFields.Add(list.Fields[field.GetAttribute("Name")]);
            }
            foreach (XmlElement row in element.SelectNodes("Item"))
            {
                SPListItem item;
                if (row.HasAttribute("File"))
                    item = SPFile.AddTo((SPDocumentLibrary)list, row.GetAttribute("File"), File.ReadAllBytes(HostingEnvironment.MapPath("~/App_Data/" + row.GetAttribute("File")))).Item;
                else
                    item = list.Items.Add();
                foreach (XmlAttribute value in row.Attributes)
                    if (value.Name != "File") item[value.Name] = value.Value;
                item.Update();
            }
        }

        private static SPField NewField(SPFieldCollection fields, XmlElement field)
        {
            Type type = Type.GetType(field.GetAttribute("Class"), true);
            return (SPField)Activator.CreateInstance(type, fields, field.GetAttribute("Type"), field.GetAttribute("Name"));
        }

        private static string Value(XmlElement element)
        {
            string value = element.GetAttribute("Value");
            return value.StartsWith("appSettings:") ? ConfigurationManager.AppSettings[value.Substring(12)] : value;
        }

        public void Dispose() { }
    }
}
