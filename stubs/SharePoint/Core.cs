// Stand-in for the SharePoint host's object model (Microsoft.SharePoint): not SharePoint itself.
// It keeps only the members this project calls: one site collection per process, built from the
// running request, with webs, lists, items, fields and files held in memory, so that what one
// request writes the next one reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Xml;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
        public SPException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class SPContext
    {
        private SPContext(HttpContext context)
        {
            Site = SPSite.ForUrl(context.Request.Url);
            Web = Site.WebForPath(context.Request.Path);
            string listId = context.Request.QueryString["List"];
            if (!String.IsNullOrEmpty(listId)) List = Web.Lists[new Guid(listId)];
        }

        /// <summary>The context of the running request; null outside a request.</summary>
        public static SPContext Current
        {
            get
            {
                HttpContext context = HttpContext.Current;
                if (context == null) return null;
                SPContext current = context.Items[typeof(SPContext)] as SPContext;
                if (current == null) context.Items[typeof(SPContext)] = current = new SPContext(context);
                return current;
            }
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
        public SPList List { get; private set; }
        /// <summary>
        /// Fixed at false in this stub, whereas SharePoint reports whether the context is in design
        /// time.
        /// </summary>
        public bool IsDesignTime { get { return false; } }
    }

    public class SPUserToken { internal SPUserToken(string loginName) { LoginName = loginName; } internal string LoginName { get; private set; } }

    public class SPUser
    {
        internal SPUser(string loginName) { LoginName = loginName; Name = loginName; }
        public string LoginName { get; private set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public SPUserToken UserToken { get { return new SPUserToken(LoginName); } }
        public string Xml { get { return "<User LoginName=\"" + System.Security.SecurityElement.Escape(LoginName) + "\" Name=\"" + System.Security.SecurityElement.Escape(Name) + "\" />"; } }
    }

    public class SPSite : IDisposable
    {
        private static readonly Dictionary<Guid, SPSite> Sites = new Dictionary<Guid, SPSite>();
        internal readonly List<SPWeb> Webs = new List<SPWeb>();

        private SPSite(Uri url)
        {
            ID = Guid.NewGuid();
            Url = url.GetLeftPart(UriPartial.Authority);
            Webs.Add(new SPWeb(this, "/"));
        }

        /// <summary>Reopens a site as the given user; in this stand-in the same site.</summary>
        public SPSite(Guid id, SPUserToken token) : this(Sites[id]) { }
        private SPSite(SPSite same) { ID = same.ID; Url = same.Url; Webs = same.Webs; }

        /// <summary>The one site collection of this process, created on the first request.</summary>
        internal static SPSite ForUrl(Uri url)
        {
            lock (Sites)
            {
                SPSite site = Sites.Values.FirstOrDefault();
                if (site == null)
                {
                    site = new SPSite(url);
                    Sites.Add(site.ID, site);
                    Administration.SPFarm.Local.OnSiteCreated(site);
                }
                return site;
            }
        }

        internal SPWeb WebForPath(string path)
        {
            return Webs.Where(w => path.StartsWith(w.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase))
                       .OrderByDescending(w => w.ServerRelativeUrl.Length).First();
        }

        public Guid ID { get; private set; }
        public string Url { get; private set; }
        public SPWeb RootWeb { get { return Webs[0]; } }
        public SPUser SystemAccount { get { return new SPUser("SHAREPOINT\\system"); } }
        public SPWebCollection AllWebs { get { return new SPWebCollection(Webs); } }

        public SPWeb OpenWeb(Guid id) { return Webs.First(w => w.ID == id); }
        public SPWeb OpenWeb(string serverRelativeUrl)
        {
            string path = "/" + (serverRelativeUrl ?? "").Trim('/');
            SPWeb web = Webs.FirstOrDefault(w => String.Equals(w.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase));
            if (web == null) { web = new SPWeb(this, path); Webs.Add(web); }
            return web;
        }

        /// <summary>
        /// Empty here; in SharePoint, Dispose releases the unmanaged resources held by the site
        /// object.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWebCollection
    {
        private readonly List<SPWeb> _webs;
        internal SPWebCollection(List<SPWeb> webs) { _webs = webs; }
        public SPWeb this[Guid id] { get { return _webs.First(w => w.ID == id); } }
        public int Count { get { return _webs.Count; } }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb(SPSite site, string serverRelativeUrl)
        {
            Site = site;
            ID = Guid.NewGuid();
            ServerRelativeUrl = serverRelativeUrl;
            Title = serverRelativeUrl;
            Lists = new SPListCollection(this);
            Fields = new SPFieldCollection(null);
            SiteGroups = new SPGroupCollection();
        }

        public Guid ID { get; internal set; }
        public SPSite Site { get; private set; }
        public string Title { get; set; }
        public string ServerRelativeUrl { get; private set; }
        public string Url { get { return Site.Url + ServerRelativeUrl.TrimEnd('/'); } }
        public SPListCollection Lists { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPGroupCollection SiteGroups { get; private set; }
        public bool AllowUnsafeUpdates { get; set; }

        /// <summary>The user of the running request, or the system account outside one.</summary>
        public SPUser CurrentUser
        {
            get
            {
                HttpContext context = HttpContext.Current;
                IPrincipal user = context != null ? context.User : null;
                // An anonymous request gets the process account's name as its user in this stub,
                // whereas SharePoint gives null for an anonymous user.
                string name = user != null && user.Identity.IsAuthenticated ? user.Identity.Name : Environment.UserName;
                return new SPUser(name);
            }
        }

        /// <summary>
        /// Always true here, without looking at the request; SharePoint checks the form digest that
        /// the page posted.
        /// </summary>
        public bool ValidateFormDigest() { return true; }

        /// <summary>A folder of the web: the folder of a document library, or a folder under the site's root on disk.</summary>
        public SPFolder GetFolder(string url)
        {
            return new SPFolder(this, url);
        }

        /// <summary>The item whose display form or file the url names (…/DispForm.aspx?ID=n or the file's url), or null.</summary>
        public SPListItem GetListItem(string url)
        {
            Uri uri = new Uri(new Uri(Site.Url), url);
            string id = HttpUtility.ParseQueryString(uri.Query)["ID"];
            foreach (SPList list in Lists)
                foreach (SPListItem item in list.Items)
                    if ((id != null && uri.AbsolutePath.StartsWith(list.RootFolderUrl + "/", StringComparison.OrdinalIgnoreCase) && item.ID.ToString() == id)
                        || String.Equals(item.Url, uri.AbsolutePath.TrimStart('/'), StringComparison.OrdinalIgnoreCase))
                        return item;
            return null;
        }

        /// <summary>
        /// The scope argument is ignored in this stub; SharePoint returns a manager for shared or
        /// personal web parts, as the scope asks.
        /// </summary>
        public WebPartPages.SPLimitedWebPartManager GetLimitedWebPartManager(string pageUrl, System.Web.UI.WebControls.WebParts.PersonalizationScope scope)
        {
            return new WebPartPages.SPLimitedWebPartManager(pageUrl);
        }

        public void Dispose() { }
    }

    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101 }

    public class SPListCollection : IEnumerable
    {
        private readonly SPWeb _web;
        private readonly List<SPList> _lists = new List<SPList>();
        internal SPListCollection(SPWeb web) { _web = web; }

        public SPList this[string title]
        {
            get
            {
                SPList list = TryGetList(title);
                if (list == null) throw new ArgumentException("List '" + title + "' does not exist.");
                return list;
            }
        }
        public SPList this[Guid id] { get { lock (_lists) return _lists.First(l => l.ID == id); } }
        public int Count { get { return _lists.Count; } }

        public SPList TryGetList(string title)
        {
            lock (_lists) return _lists.FirstOrDefault(l => String.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
        }

        public Guid Add(string title, string description, SPListTemplateType template)
        {
            SPList list = template == SPListTemplateType.DocumentLibrary ? new SPDocumentLibrary(_web, title) : new SPList(_web, title);
            // A title already in use is added again here, and TryGetList then finds only the first
            // list with it; SharePoint refuses a duplicate list title with an exception.
            lock (_lists) _lists.Add(list);
            return list.ID;
        }

        public IEnumerator GetEnumerator() { lock (_lists) return _lists.ToList().GetEnumerator(); }
    }

    public class SPList
    {
        internal SPList(SPWeb web, string title)
        {
            ParentWeb = web;
            Title = title;
            ID = Guid.NewGuid();
            Fields = new SPFieldCollection(this);
            Fields.Add(new SPFieldText(Fields, "Text", "Title"));
            Items = new SPListItemCollection(this, null);
            DefaultView = new SPView();
            Forms = new List<SPForm> { new SPForm(PAGETYPE.PAGE_DISPLAYFORM, RootFolderUrl + "/DispForm.aspx") };
        }

        internal int NextId;
        public Guid ID { get; internal set; }
        public string Title { get; set; }
        public SPWeb ParentWeb { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPListItemCollection Items { get; private set; }
        public SPView DefaultView { get; private set; }
        public List<SPForm> Forms { get; private set; }
        internal string RootFolderUrl { get { return ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/Lists/" + Title.Replace(" ", ""); } }
        public string DefaultViewUrl { get { return RootFolderUrl + "/AllItems.aspx"; } }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = Items.Cast<SPListItem>().FirstOrDefault(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist.");
            return item;
        }

        /// <summary>The items that match the query's Where clause (Eq, Neq, Contains, BeginsWith, IsNull, And, Or).</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Query>" + (query.Query ?? "") + "</Query>");
            XmlNode where = doc.DocumentElement.SelectSingleNode("Where");
            // Only the Where clause is read: OrderBy, RowLimit and ViewAttributes are ignored, so
            // all matching items come back in stored order, unlike SharePoint, which applies them.
            List<SPListItem> found = Items.Cast<SPListItem>().Where(i => where == null || Matches(i, where.FirstChild)).ToList();
            return new SPListItemCollection(this, found);
        }

        private static bool Matches(SPListItem item, XmlNode test)
        {
            if (test.Name == "And") return Matches(item, test.ChildNodes[0]) && Matches(item, test.ChildNodes[1]);
            if (test.Name == "Or") return Matches(item, test.ChildNodes[0]) || Matches(item, test.ChildNodes[1]);
            XmlElement fieldRef = (XmlElement)test.SelectSingleNode("FieldRef");
            object value = item[fieldRef.GetAttribute("Name")];
            string actual = value == null ? null : value.ToString();
            XmlNode expected = test.SelectSingleNode("Value");
            switch (test.Name)
            {
                case "IsNull": return String.IsNullOrEmpty(actual);
                case "IsNotNull": return !String.IsNullOrEmpty(actual);
                case "Eq": return String.Equals(actual, expected.InnerText, StringComparison.OrdinalIgnoreCase);
                case "Neq": return !String.Equals(actual, expected.InnerText, StringComparison.OrdinalIgnoreCase);
                case "Contains": return actual != null && actual.IndexOf(expected.InnerText, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith": return actual != null && actual.StartsWith(expected.InnerText, StringComparison.OrdinalIgnoreCase);
                default: throw new SPException("Unsupported CAML element " + test.Name);
            }
        }

        /// <summary>
        /// Empty here because field changes take effect at once; SharePoint needs Update to commit
        /// changes to the list.
        /// </summary>
        public void Update() { }
    }

    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web, string title) : base(web, title) { RootFolder = new SPFolder(web, RootFolderUrl); }
        public SPFolder RootFolder { get; private set; }
    }

    public enum PAGETYPE { PAGE_DISPLAYFORM = 4, PAGE_EDITFORM = 6, PAGE_NEWFORM = 8 }

    public class SPForm
    {
        internal SPForm(PAGETYPE type, string url) { Type = type; ServerRelativeUrl = url; }
        public PAGETYPE Type { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public string Url { get { return ServerRelativeUrl.TrimStart('/'); } }
    }

    public class SPView
    {
        internal SPView() { ViewFields = new SPViewFieldCollection(); }
        public SPViewFieldCollection ViewFields { get; private set; }
        public void Update() { }
    }

    public class SPViewFieldCollection : List<string>
    {
        public bool Exists(string name) { return Contains(name); }
        public void Add(SPField field) { if (!Contains(field.InternalName)) Add(field.InternalName); }
    }

    public class SPQuery
    {
        public string Query { get; set; }
        public string ViewAttributes { get; set; }
        public uint RowLimit { get; set; }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList _list;
        private readonly List<SPListItem> _items;
        internal SPListItemCollection(SPList list, List<SPListItem> items) { _list = list; _items = items ?? new List<SPListItem>(); }

        public int Count { get { lock (_items) return _items.Count; } }
        public SPListItem this[int index] { get { lock (_items) return _items[index]; } }

        /// <summary>A new item, kept in the list once Update is called.</summary>
        public SPListItem Add() { return new SPListItem(_list, 0); }

        internal void Store(SPListItem item) { lock (_items) if (!_items.Contains(item)) _items.Add(item); }
        internal void Remove(SPListItem item) { lock (_items) _items.Remove(item); }
        public IEnumerator GetEnumerator() { lock (_items) return _items.ToList().GetEnumerator(); }
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal SPListItem(SPList list, int id) { ParentList = list; ID = id; }

        public int ID { get; private set; }
        public SPList ParentList { get; private set; }
        public SPFieldCollection Fields { get { return ParentList.Fields; } }
        public SPFile File { get; internal set; }
        public string Title { get { return this["Title"] as string; } }
        public string DisplayName { get { return File != null ? File.Name : Title; } }
        public string Name { get { return File != null ? File.Name : Title; } }
        public string Url { get { return File != null ? File.Url : ParentList.RootFolderUrl.TrimStart('/') + "/" + ID + "_.000"; } }

        public object this[string fieldName]
        {
            get
            {
                object value;
                if (String.Equals(fieldName, "ID", StringComparison.OrdinalIgnoreCase)) return ID;
                if (_values.TryGetValue(fieldName, out value)) return value;
                SPField field = ParentList.Fields.Find(fieldName);
                if (field != null && field.InternalName != fieldName && _values.TryGetValue(field.InternalName, out value)) return value;
                if (field != null && field.Title != fieldName && _values.TryGetValue(field.Title, out value)) return value;
                // A field name that the list doesn't have gives null in this stub; SharePoint
                // throws an ArgumentException.
                return null;
            }
            set
            {
                SPField field = ParentList.Fields.Find(fieldName);
                // The setter stores a value under any name, even one the list has no field for;
                // SharePoint throws for a field that is not found.
                _values[field != null ? field.InternalName : fieldName] = value;
            }
        }

        public object this[Guid fieldId]
        {
            get { SPField f = ParentList.Fields.Cast<SPField>().FirstOrDefault(x => x.Id == fieldId); return f == null ? null : this[f.InternalName]; }
        }

        public void Update()
        {
            lock (ParentList) if (ID == 0) ID = ++ParentList.NextId;
            ParentList.Items.Store(this);
        }

        /// <summary>
        /// incrementVersion is ignored, and the call is a plain Update in this stub.
        /// </summary>
        public void SystemUpdate(bool incrementVersion) { Update(); }
        public void Delete() { ParentList.Items.Remove(this); }
    }

    public class SPFolder
    {
        private readonly SPWeb _web;
        internal SPFolder(SPWeb web, string url) { _web = web; Url = url.TrimEnd('/'); }

        public string Url { get; private set; }
        public string Name { get { return Url.Substring(Url.LastIndexOf('/') + 1); } }

        private string PhysicalPath
        {
            get { return Path.Combine(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath ?? ".", Url.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)); }
        }

        /// <summary>The files of the folder: the library's items with files, and the files under the site's root on disk.</summary>
        public SPFileCollection Files
        {
            get
            {
                List<SPFile> files = new List<SPFile>();
                foreach (SPList list in _web.Lists)
                    foreach (SPListItem item in list.Items)
                        if (item.File != null && String.Equals(item.File.FolderUrl, Url.TrimStart('/'), StringComparison.OrdinalIgnoreCase)) files.Add(item.File);
                if (Directory.Exists(PhysicalPath))
                    foreach (string path in Directory.GetFiles(PhysicalPath))
                        files.Add(new SPFile(null, Url.TrimStart('/') + "/" + Path.GetFileName(path)));
                return new SPFileCollection(files);
            }
        }

        public List<SPFolder> SubFolders
        {
            get
            {
                List<SPFolder> folders = new List<SPFolder>();
                if (Directory.Exists(PhysicalPath))
                    foreach (string path in Directory.GetDirectories(PhysicalPath)) folders.Add(new SPFolder(_web, Url + "/" + Path.GetFileName(path)));
                return folders;
            }
        }
    }

    public class SPFileCollection : IEnumerable
    {
        private readonly List<SPFile> _files;
        internal SPFileCollection(List<SPFile> files) { _files = files; }
        public int Count { get { return _files.Count; } }
        public IEnumerator GetEnumerator() { return _files.GetEnumerator(); }
    }

    public class SPFile
    {
        public enum SPCheckOutStatus { None, ShortTerm, LongTerm }

        internal SPFile(SPListItem item, string url) { Item = item; Url = url; }

        /// <summary>Adds a file to a document library, as an item of the library.</summary>
        public static SPFile AddTo(SPDocumentLibrary library, string name, byte[] content)
        {
            SPListItem item = library.Items.Add();
            item["Title"] = name;
            item.File = new SPFile(item, library.RootFolderUrl.TrimStart('/') + "/" + name) { Content = content };
            item.Update();
            return item.File;
        }

        public SPListItem Item { get; private set; }
        public string Url { get; private set; }
        public string ServerRelativeUrl { get { return "/" + Url; } }
        public string Name { get { return Url.Substring(Url.LastIndexOf('/') + 1); } }
        internal string FolderUrl { get { return Url.Substring(0, Math.Max(0, Url.LastIndexOf('/'))); } }
        internal byte[] Content { get; set; }
        public int Length { get { return Content == null ? 0 : Content.Length; } }
        public SPCheckOutStatus CheckOutStatus { get; set; }
        public byte[] OpenBinary() { return Content; }
        public Stream OpenBinaryStream() { return new MemoryStream(Content ?? new byte[0]); }
        public override string ToString() { return Url; }
    }

    public class SPGroup
    {
        private readonly List<string> _members = new List<string>();
        internal SPGroup(string name) { Name = name; }
        public string Name { get; private set; }
        public bool ContainsCurrentUser
        {
            get { HttpContext c = HttpContext.Current; return c != null && c.User != null && _members.Contains(c.User.Identity.Name, StringComparer.OrdinalIgnoreCase); }
        }
        public void AddUser(string loginName) { _members.Add(loginName); }
    }

    public class SPGroupCollection : IEnumerable
    {
        private readonly List<SPGroup> _groups = new List<SPGroup>();
        public SPGroup this[string name]
        {
            get
            {
                SPGroup group = _groups.FirstOrDefault(g => String.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
                if (group == null) throw new SPException("Group cannot be found.");
                return group;
            }
        }
        public void Add(string name) { _groups.Add(new SPGroup(name)); }
        public IEnumerator GetEnumerator() { return _groups.GetEnumerator(); }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();
        /// <summary>
        /// Runs the code as the current caller in this stub; SharePoint runs it under the
        /// application pool's account with full control.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated code) { code(); }
    }
}
