// Stand-in for the SharePoint host's web controls and web part pages (Microsoft.SharePoint.WebControls,
// .WebPartPages): not SharePoint itself; plain ASP.NET controls with only the members this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using AspWebParts = System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>A page of the _layouts folder, with the context's site and web.</summary>
    public class LayoutsPageBase : Page
    {
        public SPSite Site { get { return SPContext.Current.Site; } }
        public SPWeb Web { get { return SPContext.Current.Web; } }
    }

    public static class SPControl
    {
        public static SPWeb GetContextWeb(HttpContext context) { return SPContext.Current.Web; }
        public static SPSite GetContextSite(HttpContext context) { return SPContext.Current.Site; }
    }

    /// <summary>A control that shows one field of the context's list item (the list from ?List=, the item from ?ID=).</summary>
    public class BaseFieldControl : CompositeControl
    {
        private SPListItem _listItem;

        public string FieldName { get; set; }
        public SPWeb Web { get { return SPContext.Current.Web; } }
        public SPList List { get { return SPContext.Current.List; } }
        public Guid ListId { get { return List.ID; } }
        public int ItemId { get { return int.Parse(Context.Request.QueryString["ID"]); } }

        public SPListItem ListItem
        {
            get { return _listItem ?? (_listItem = List.GetItemById(ItemId)); }
            set { _listItem = value; }
        }

        public SPField Field { get { return List.Fields[FieldName]; } }

        /// <summary>As the host's form does, the control starts from the item's value of its field.</summary>
        protected override void OnLoad(EventArgs e)
        {
            if (!Page.IsPostBack) Value = ListItem[FieldName];
            base.OnLoad(e);
        }

        public virtual object Value
        {
            get { return ListItem[FieldName]; }
            set { ListItem[FieldName] = value; }
        }
    }

    /// <summary>The host's form body: one rendering control for each field of the context's list item.</summary>
    public class ListFieldIterator : CompositeControl
    {
        protected override void CreateChildControls()
        {
            foreach (SPField field in SPContext.Current.List.Fields)
            {
                BaseFieldControl control = field.FieldRenderingControl;
                control.FieldName = field.InternalName;
                Controls.Add(new LiteralControl("<div class=\"field\" title=\"" + HttpUtility.HtmlAttributeEncode(field.Title) + "\">"));
                Controls.Add(control);
                Controls.Add(new LiteralControl("</div>"));
            }
        }
    }

    public class TextField : BaseFieldControl
    {
        protected override void CreateChildControls()
        {
            Controls.Add(new LiteralControl(HttpUtility.HtmlEncode(Convert.ToString(Value))));
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public enum Storage { None, Personal, Shared }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WebPartStorageAttribute : Attribute { public WebPartStorageAttribute(Storage storage) { Storage = storage; } public Storage Storage { get; private set; } }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FriendlyNameAttribute : Attribute { public FriendlyNameAttribute(string name) { Name = name; } public string Name { get; private set; } }

    /// <summary>A web part of a web part page, with the tool parts that edit it.</summary>
    public class WebPart : AspWebParts.WebPart
    {
        /// <summary>Mono's WebPart leaves these unimplemented; the host renders parts left to right with no scroll bars.</summary>
        public override ContentDirection Direction { get { return ContentDirection.NotSet; } set { } }
        public override HorizontalAlign HorizontalAlign { get { return HorizontalAlign.NotSet; } set { } }
        public override ScrollBars ScrollBars { get { return ScrollBars.None; } set { } }

        /// <summary>The page's web part manager (Mono has none): here the page, which finds the parts placed on it.</summary>
        public new Control WebPartManager { get { return Page; } }

        /// <summary>The stored properties of the parts (WebPartStorage or Personalizable), by page path and part ID, kept in memory.</summary>
        private static readonly Dictionary<string, Dictionary<string, object>> Stored = new Dictionary<string, Dictionary<string, object>>();

        private System.Reflection.PropertyInfo[] StoredProperties
        {
            get
            {
                return GetType().GetProperties().Where(p => p.CanWrite && (p.IsDefined(typeof(WebPartStorageAttribute), true)
                    || p.IsDefined(typeof(AspWebParts.PersonalizableAttribute), true))).ToArray();
            }
        }

        private string StorageKey { get { return Context.Request.Path + "|" + ID; } }

        /// <summary>As the host does, the part starts from its stored properties, before its own OnInit code reads them.</summary>
        protected override void OnInit(EventArgs e)
        {
            Dictionary<string, object> values;
            lock (Stored)
                if (Stored.TryGetValue(StorageKey, out values))
                    foreach (var property in StoredProperties) property.SetValue(this, values[property.Name], null);
            base.OnInit(e);
        }

        /// <summary>Stores the part's properties, as the host does once the tool pane is applied.</summary>
        internal void SaveProperties()
        {
            lock (Stored) Stored[StorageKey] = StoredProperties.ToDictionary(p => p.Name, p => p.GetValue(this, null));
        }

        /// <summary>The host's own tool parts: the common properties and the custom properties.</summary>
        public virtual ToolPart[] GetToolParts()
        {
            return new ToolPart[] { new WebPartToolPart(), new CustomPropertyToolPart() };
        }
    }

    /// <summary>The editing pane: it shows the tool parts of the selected web part and applies them on post back.</summary>
    public class ToolPane : Panel
    {
        private readonly List<ToolPart> _parts = new List<ToolPart>();

        public ToolPane(AspWebParts.WebPart selected) { SelectedWebPart = selected; }

        public AspWebParts.WebPart SelectedWebPart { get; private set; }

        protected override void OnInit(EventArgs e)
        {
            WebPart part = SelectedWebPart as WebPart;
            if (part != null)
                foreach (ToolPart toolPart in part.GetToolParts())
                {
                    toolPart.ParentToolPane = this;
                    toolPart.ID = "ToolPart" + _parts.Count;
                    _parts.Add(toolPart);
                    Controls.Add(toolPart);
                }
            Button apply = new Button { ID = "Apply", Text = "Apply" };
            apply.Click += delegate
            {
                foreach (ToolPart toolPart in _parts) toolPart.ApplyChanges();
                if (part != null) part.SaveProperties();
            };
            Controls.Add(apply);
            base.OnInit(e);
        }
    }

    public class ToolPart : Panel
    {
        public string Title { get; set; }
        public ToolPane ParentToolPane { get; internal set; }
        public AspWebParts.WebPart WebPartToEdit { get { return ParentToolPane.SelectedWebPart; } }
        public virtual void ApplyChanges() { EnsureChildControls(); }

        /// <summary>The host builds the tool part's controls before the posted values are loaded into them.</summary>
        protected override void OnLoad(EventArgs e) { EnsureChildControls(); base.OnLoad(e); }
        public virtual void SyncChanges() { }
        public virtual void CancelChanges() { }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("<h3>" + HttpUtility.HtmlEncode(Title) + "</h3>");
            base.RenderContents(writer);
        }
    }

    /// <summary>The host's tool part for the common web part properties (title).</summary>
    public class WebPartToolPart : ToolPart
    {
        private TextBox _title;
        public WebPartToolPart() { Title = "Appearance"; }
        protected override void CreateChildControls()
        {
            _title = new TextBox { ID = "Title", Text = ParentToolPane.SelectedWebPart.Title };
            Controls.Add(_title);
        }
        public override void ApplyChanges() { base.ApplyChanges(); ParentToolPane.SelectedWebPart.Title = _title.Text; }
    }

    /// <summary>The host's tool part for the properties marked WebBrowsable; it applies the values changed in it, so that
    /// what the part's own tool parts applied stands.</summary>
    public class CustomPropertyToolPart : ToolPart
    {
        private readonly List<TextBox> _changed = new List<TextBox>();
        public CustomPropertyToolPart() { Title = "Miscellaneous"; }
        protected override void CreateChildControls()
        {
            foreach (var property in ParentToolPane.SelectedWebPart.GetType().GetProperties()
                .Where(p => p.CanWrite && p.PropertyType == typeof(string) && p.GetCustomAttributes(typeof(AspWebParts.WebBrowsableAttribute), true).Length > 0))
            {
                TextBox box = new TextBox { ID = property.Name, Text = (string)property.GetValue(ParentToolPane.SelectedWebPart, null) };
                box.TextChanged += delegate { _changed.Add(box); };
                Controls.Add(box);
            }
        }
        public override void ApplyChanges()
        {
            base.ApplyChanges();
            foreach (TextBox box in _changed)
                ParentToolPane.SelectedWebPart.GetType().GetProperty(box.ID).SetValue(ParentToolPane.SelectedWebPart, box.Text, null);
        }
    }

    /// <summary>The web parts of a page: those placed on the running page when it is that page (Mono has no WebPartManager).</summary>
    public class SPLimitedWebPartManager : IDisposable
    {
        internal SPLimitedWebPartManager(string pageUrl)
        {
            WebParts = new List<AspWebParts.WebPart>();
            Page page = HttpContext.Current == null ? null : HttpContext.Current.Handler as Page;
            if (page != null) Collect(page);
        }

        private void Collect(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is AspWebParts.WebPart) WebParts.Add((AspWebParts.WebPart)control);
                else Collect(control);
            }
        }

        public List<AspWebParts.WebPart> WebParts { get; private set; }
        public void Dispose() { }
    }
}
