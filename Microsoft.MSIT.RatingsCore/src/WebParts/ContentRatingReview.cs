/*
 * Builds the client-side startup call LoadContentRatingReview for rating and comment web parts,
 * lets editors set its inputs in a custom tool part, and shows or hides other web parts by
 * SharePoint group membership. ContentRatingReviewBase assembles the call from its shared
 * properties in a fixed order: configuration, skin type or 'Combined', client ID, the two query
 * parameter names, the item arguments from AddContentSourceIdItemIdAverageTotal, and finally
 * AddWebPartId, which closes the call and must come last. ContentRatingReview and
 * ContentRatingReviewCombined only set _combineControls before base initialization, and both the
 * web part and its tool part read that flag. RoleBrokerWebPart keeps lists of web part IDs and
 * group names, filled by its tool part, and applies them while it renders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using Microsoft.MSIT.Ratings;
using Microsoft.MSIT.Ratings.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.MSIT.RatingsCore.WebParts
{
    /// <summary>
    /// Base for both rating web parts; its properties are stored in shared scope and hidden from
    /// the default property pane, so they are edited only through
    /// ContentRatingReviewCustomSettingsToolPart.
    /// </summary>
    [ToolboxData(@"<{0}:RatingsCore runat=server></{0}:RatingsCore>"), XmlRoot(Namespace = "Microsoft.MSIT.RatingsCore.WebParts")]
    public class ContentRatingReviewBase : WebPart
    {
        private string _parentConfiguration;
        /// <summary>
        /// Provider supplied through the webPartId connection point; it stays null when no provider
        /// is connected, and then no web part ID is added to the script.
        /// </summary>
        internal IWebPartConnection _iWebPartConnection;
        private string _skinType;
        private bool _rateCurrentPage;
        private string _querystringParameterNameContentSourceId;
        private string _querystringParameterNameItemId;
        /// <summary>
        /// Set by the subclasses in OnInit and internal so the tool part can read it. When true,
        /// the script gets 'Combined' in place of SkinType, and no skin type dropdown is built or
        /// saved.
        /// </summary>
        internal bool _combineControls;

        /// <summary>
        /// Consumer endpoint for the webPartId connection; it only keeps the provider so that its
        /// WebPartId can be read when the script is built.
        /// </summary>
        [System.Web.UI.WebControls.WebParts.ConnectionConsumer("webPartId")]
        public void SetConnectionInterface(IWebPartConnection iWebPartConnection)
        {
            _iWebPartConnection = iWebPartConnection;
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public string ProviderWebPartId
        {
            get
            {
                // Returns an empty string, not null, when no provider is connected.
                if (_iWebPartConnection != null) return _iWebPartConnection.WebPartId;
                return "";
            }
        }

        [FriendlyName("Parent Configuration"), WebPartStorage(Storage.Shared), Browsable(false)]
        public string ParentConfiguration
        {
            get
            {
                return _parentConfiguration;
            }
            set
            {
                _parentConfiguration = value;
            }
        }

        [FriendlyName("Skin Type"), WebPartStorage(Storage.Shared), Browsable(false)]
        public string SkinType
        {
            get
            {
                return _skinType;
            }
            set
            {
                _skinType = value;
            }
        }

        [FriendlyName("Rate Current Page"), WebPartStorage(Storage.Shared), Browsable(false)]
        public bool RateCurrentPage
        {
            get
            {
                return _rateCurrentPage;
            }
            set
            {
                _rateCurrentPage = value;
            }
        }

        [FriendlyName("Querystring ParameterName ContentSourceId"), WebPartStorage(Storage.Shared), Browsable(false)]
        public string QuerystringParameterNameContentSourceId
        {
            get
            {
                return _querystringParameterNameContentSourceId;
            }
            set
            {
                _querystringParameterNameContentSourceId = value;
            }
        }

        [FriendlyName("Querystring ParameterName ItemId"), WebPartStorage(Storage.Shared), Browsable(false)]
        public string QuerystringParameterNameItemId
        {
            get
            {
                return _querystringParameterNameItemId;
            }
            set
            {
                _querystringParameterNameItemId = value;
            }
        }

        /// <summary>
        /// Any failure while building the script is logged with its stack trace and rethrown as an
        /// SPException that names the part and keeps the original as the inner exception.
        /// </summary>
        protected override void CreateChildControls()
        {
            try
            {
                InitializeUI();
            }
            catch (Exception exception)
            {
                Utility.Log(EventLogEntryType.Error, String.Format("Message: {0}  Stack trace: {1}", exception.Message, exception.StackTrace));
                throw new SPException(String.Format(GlobalConstants.GenericCodeBehindError, "ContentRatingReview"), exception);
            }
            base.CreateChildControls();
        }

        private void InitializeUI()
        {
            // Every value is passed through JavaScriptStringEncode before it goes between single
            // quotes, so quotes and backslashes in stored settings are escaped inside the
            // literals.
            string javaScript = "LoadContentRatingReview('" + HttpUtility.JavaScriptStringEncode(ParentConfiguration) + "'";
            if (_combineControls)
            {
                javaScript += ",'Combined'";
            }
            else
            {
                javaScript += ",'" + HttpUtility.JavaScriptStringEncode(SkinType) + "'";
            }
            // With ParentConfiguration 'Default', SkinType 'Rating', ClientID 'wp1', parameter
            // names 'src' and 'id', RateCurrentPage off and no connection, the finished script is
            // LoadContentRatingReview('Default','Rating','wp1','src','id',null,null,null,null);
            javaScript += ",'"+ HttpUtility.JavaScriptStringEncode(ClientID) + "','" + HttpUtility.JavaScriptStringEncode(QuerystringParameterNameContentSourceId) + "','" + HttpUtility.JavaScriptStringEncode(QuerystringParameterNameItemId) + "'";
            javaScript = AddContentSourceIdItemIdAverageTotal(javaScript);
            javaScript = AddWebPartId(javaScript);
            // The key includes ClientID so each instance on a page registers its own script; a
            // second registration with the same type and key would be ignored. The true argument
            // wraps the code in script tags.
            Page.ClientScript.RegisterStartupScript(GetType(), "Initialization" +this.ClientID, javaScript, true);
        }

        /// <summary>
        /// Appends the quoted provider web part ID when a connection exists, then always closes the
        /// call with ');', so it must be the last step of any script assembly.
        /// </summary>
        internal string AddWebPartId(string javaScript)
        {
            if (_iWebPartConnection != null)
            {
                javaScript += ",'" + HttpUtility.JavaScriptStringEncode(_iWebPartConnection.WebPartId) + "'";
            }
            javaScript += ");";
            return javaScript;
        }

        /// <summary>
        /// Appends the item arguments. With RateCurrentPage set outside design time, it resolves
        /// the current item; if that item has a Rating field, it appends the item's location, its
        /// ID and two rating values, and if no such item is found it appends nothing. With
        /// RateCurrentPage off it appends four nulls. In design time it adds a notice label to the
        /// part and returns null instead of the script.
        /// </summary>
        internal string AddContentSourceIdItemIdAverageTotal(string javaScript)
        {
            SPListItem spListItem;
            Label lblError;

            if (RateCurrentPage && (!SPContext.Current.IsDesignTime))
            {
                // The item is first resolved from the full request URL; when that finds nothing,
                // the ID query string value is looked up in the context list.
                spListItem = SPContext.Current.Web.GetListItem(Context.Request.Url.AbsoluteUri);
                if (spListItem == null)
                {
                    if (this.Page.Request.QueryString["ID"] != null)
                    {
                        // int.Parse throws on a non-numeric ID; the exception reaches the catch in
                        // CreateChildControls and is rethrown as an SPException.
                        spListItem = SPContext.Current.List.GetItemById(int.Parse(this.Page.Request.QueryString["ID"].ToString(CultureInfo.InvariantCulture)));
                    }
                }

                if ( (spListItem != null) && (spListItem.Fields.ContainsField("Rating")))
                {
                    // The content source ID is the web GUID and the list GUID, each in braces and
                    // joined by '@', as in '{web-guid}@{list-guid}', followed by the item's
                    // integer ID.
                    javaScript += ",'{" + spListItem.ParentList.ParentWeb.ID + "}@{" + spListItem.ParentList.ID + "}','" + spListItem.ID + "'";

                    if (spListItem["Rating"] != null)
                    {
                        // The Rating value is split on commas and its first two parts are passed
                        // on; a stored '4.5,12' gives '4.5','12'. A value with no comma makes
                        // index 1 throw IndexOutOfRangeException.
                        javaScript += ",'" + HttpUtility.JavaScriptStringEncode(spListItem["Rating"].ToString().Split(',')[0]) + "','" + HttpUtility.JavaScriptStringEncode(spListItem["Rating"].ToString().Split(',')[1]) + "'";
                    }
                    else
                    {
                        // An item that has the field but no value gets zeros, which keeps the
                        // argument count the same.
                        javaScript += ",'0','0'";
                    }
                }
            }
            else
            {
                if (SPContext.Current.IsDesignTime)
                {
                    lblError = new Label();
                    // In design time the part shows this label.
                    lblError.Text = this.Title + " is in SharePoint Designer Mode";
                    this.Controls.Add(lblError);
                    return null;
                }
                else
                {
                    // The four nulls stand in for content source ID, item ID and the two rating
                    // values, so a web part ID appended next sits in the same position as in the
                    // item branch.
                    javaScript += ",null,null,null,null";
                }
            }
            return javaScript;
        }

        /// <summary>
        /// Keeps the standard tool parts and appends the custom settings tool part as the last
        /// entry; errors are logged and wrapped as in CreateChildControls.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            try
            {
                ToolPart[] sourceArray = base.GetToolParts();

                ToolPart[] destinationArray = new ToolPart[sourceArray.Length + 1];

                Array.Copy(sourceArray, destinationArray, sourceArray.Length);
                destinationArray[sourceArray.Length] = new ContentRatingReviewCustomSettingsToolPart();

                return destinationArray;
            }
            catch (Exception exception)
            {
                Utility.Log(EventLogEntryType.Error, String.Format("Message: {0}  Stack trace: {1}", exception.Message, exception.StackTrace));
                throw new SPException(String.Format(GlobalConstants.GenericCodeBehindError, "ContentRatingReview"), exception);
            }
        }

    }

    /// <summary>
    /// Edit-mode panel for ContentRatingReviewBase. It builds a configuration profile dropdown, a
    /// skin type dropdown unless the part combines controls, a Rate Current Page checkbox and two
    /// text boxes for query parameter names, and it copies their values back in ApplyChanges.
    /// </summary>
    internal class ContentRatingReviewCustomSettingsToolPart : ToolPart
    {

        private ContentRatingReviewBase _contentRatingReviewWebPart;
        /// <summary>
        /// Fixed control ID for the skin type dropdown; the onchange script reads its ClientID.
        /// </summary>
        private string _suffixDrpSkinTypeId = "drpSkinType";
        private DropDownList _drpParentConfiguration;
        private DropDownList _drpSkinType;
        private CheckBox _rateCurrentPage;
        private TextBox _querystringParameterNameContentSourceId;
        private TextBox _querystringParameterNameItemId;

        /// <summary>
        /// Resolves the edited part with an as cast; if the selected part is not a
        /// ContentRatingReviewBase, the field stays null and the members below that use it throw.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            Title = "Custom Settings";

            // get the Web Part instance that's being edited
            _contentRatingReviewWebPart = ParentToolPane.SelectedWebPart as ContentRatingReviewBase;
        }

        /// <summary>
        /// Copies the control values into the part after the base tool part applies its own
        /// changes. SkinType is saved only when the dropdown exists, that is, when the part does
        /// not combine controls; each item's text equals its value, so reading Text stores the enum
        /// name.
        /// </summary>
        public override void ApplyChanges()
        {
            try
            {
                base.ApplyChanges();

                _contentRatingReviewWebPart.ParentConfiguration = _drpParentConfiguration.SelectedValue;
                if (!_contentRatingReviewWebPart._combineControls)
                {
                    _contentRatingReviewWebPart.SkinType = _drpSkinType.SelectedItem.Text;

                }
                _contentRatingReviewWebPart.RateCurrentPage = _rateCurrentPage.Checked;
                _contentRatingReviewWebPart.QuerystringParameterNameContentSourceId = _querystringParameterNameContentSourceId.Text;
                _contentRatingReviewWebPart.QuerystringParameterNameItemId = _querystringParameterNameItemId.Text;
            }
            catch (Exception exception)
            {
                Utility.Log(EventLogEntryType.Error, String.Format("Message: {0}  Stack trace: {1}", exception.Message, exception.StackTrace));
                throw new SPException(String.Format(GlobalConstants.GenericCodeBehindError, "ContentRatingReview"), exception);
            }
        }

        /// <summary>
        /// Rows are added in this order: configuration, skin type, checkbox, query parameters. The
        /// onchange handlers are attached only after every control exists and the table is in the
        /// control tree, because the script reads their ClientIDs and the text box values.
        /// </summary>
        protected override void CreateChildControls()
        {
            try
            {
                base.CreateChildControls();

                Table rateConfiguration = new Table();
                rateConfiguration.Width = Unit.Percentage(100);

                AddParentConfigurationDropDownList(rateConfiguration);
                if (!_contentRatingReviewWebPart._combineControls)
                {
                    AddSkinTypeDropDownList(rateConfiguration);
                }
                AddRateCurrentPage(rateConfiguration);
                AddQueryStringParameters(rateConfiguration);

                Controls.Add(rateConfiguration);

                // Changing either dropdown reruns LoadContentRatingReview in the browser with the
                // live dropdown values. The query parameter names and item arguments stay fixed at
                // the server-side values used when the page rendered.
                _drpParentConfiguration.Attributes.Add("onchange", GetLoadContentRatingReviewJavaScriptFunction());
                if(!_contentRatingReviewWebPart._combineControls)
                { 
                    _drpSkinType.Attributes.Add("onchange", GetLoadContentRatingReviewJavaScriptFunction());
                }
            }
            catch (Exception exception)
            {
                Utility.Log(EventLogEntryType.Error, String.Format("Message: {0}  Stack trace: {1}", exception.Message, exception.StackTrace));
                throw new SPException(String.Format(GlobalConstants.GenericCodeBehindError, "ContentRatingReview"), exception);
            }
        }

        private void AddParentConfigurationDropDownList(Table table)
        {
            TableRow tableRow = new TableRow();
            TableCell tableCell = new TableCell();
            Label lblParentConfigurationText = new Label();

            lblParentConfigurationText.Text = @"Parent Configuration Profile<br/><br/>";
            lblParentConfigurationText.CssClass = "UserSectionHead";
            tableCell.Controls.Add(lblParentConfigurationText);

            ConfigurationManager configurationManager = new ConfigurationManager();
            // One item is added per configuration name returned for the current site collection;
            // each item's text and value are the same name.
            List<string> configurationNames = configurationManager.GetDistinctConfigurationNames(SPContext.Current.Site, GlobalConstants.RatingsConfigurationList);
            _drpParentConfiguration = new DropDownList();
            foreach (string name in configurationNames)
            {
                _drpParentConfiguration.Items.Add(name);
            }
            // A null setting, as on a new part, keeps the first item selected. A stored name that
            // is not among the items makes the setter throw ArgumentOutOfRangeException, which the
            // catch in CreateChildControls logs and wraps.
            _drpParentConfiguration.SelectedValue = _contentRatingReviewWebPart.ParentConfiguration;

            tableCell.Controls.Add(_drpParentConfiguration);

            LiteralControl literalControl = new LiteralControl(@"<br/><br/><Div class=""UserDottedLine""></Div>");
            tableCell.Controls.Add(literalControl);
            tableRow.Cells.Add(tableCell);
            table.Rows.Add(tableRow);
        }

        private void AddSkinTypeDropDownList(Table table)
        {
            TableRow tableRow = new TableRow();
            TableCell tableCell = new TableCell();
            Label lblSkinTypeText = new Label();

            lblSkinTypeText.Text = @"Control Type<br/><br/>";
            lblSkinTypeText.CssClass = "UserSectionHead";
            tableCell.Controls.Add(lblSkinTypeText);

            _drpSkinType = new DropDownList();
            _drpSkinType.ID = _suffixDrpSkinTypeId;

            // There are two fixed choices, Rating and Comment, each with the enum member name as
            // both text and value.
            ListItem listItem = new ListItem(EnumSkinType.Rating.ToString(),EnumSkinType.Rating.ToString());
            _drpSkinType.Items.Add(listItem);
            listItem = new ListItem(EnumSkinType.Comment.ToString(), EnumSkinType.Comment.ToString());
            _drpSkinType.Items.Add(listItem);

            // Same selection rule as the configuration dropdown: null keeps the first choice, and
            // an unknown stored value throws.
            _drpSkinType.SelectedValue = _contentRatingReviewWebPart.SkinType;

            tableCell.Controls.Add(_drpSkinType);

            LiteralControl literalControl = new LiteralControl(@"<br/><br/><Div class=""UserDottedLine""></Div>");
            tableCell.Controls.Add(literalControl);
            tableRow.Cells.Add(tableCell);
            table.Rows.Add(tableRow);
        }

        /// <summary>
        /// Builds the onchange preview script with the same argument order as InitializeUI. The
        /// configuration and skin type are read from the dropdowns in the browser through
        /// document.getElementById, while the item arguments and the closing parenthesis come from
        /// the web part's own helpers.
        /// </summary>
        private string GetLoadContentRatingReviewJavaScriptFunction()
        {
            string javaScript = "LoadContentRatingReview(document.getElementById('" + _drpParentConfiguration.ClientID + "').value";
            if (_contentRatingReviewWebPart._combineControls)
            {
                javaScript += ",'Combined'";
            }
            else
            {
                javaScript += ",document.getElementById('" + _drpSkinType.ClientID + "').value";    
            }
            javaScript += ",'" + HttpUtility.JavaScriptStringEncode(_contentRatingReviewWebPart.ClientID) + "','" + HttpUtility.JavaScriptStringEncode(_querystringParameterNameContentSourceId.Text) + "','" + HttpUtility.JavaScriptStringEncode(_querystringParameterNameItemId.Text) + "'";
            javaScript = _contentRatingReviewWebPart.AddContentSourceIdItemIdAverageTotal(javaScript);
            javaScript = _contentRatingReviewWebPart.AddWebPartId(javaScript);
            return javaScript;
        }

        /// <summary>
        /// Adds two rows, one text box each for the content source ID and item ID query parameter
        /// names, prefilled from the part.
        /// </summary>
        private void AddQueryStringParameters(Table table)
        {
            TableRow tableRow = new TableRow();
            TableCell tableCell = new TableCell();
            Label lblQuerystringParameterNameContentSourceIdText = new Label();
            Label lblQuerystringParameterNameItemIdText = new Label();

            lblQuerystringParameterNameContentSourceIdText.Text = @"ContentSourceId Query Parameter Name<br/><br/>";
            lblQuerystringParameterNameContentSourceIdText.CssClass = "UserSectionHead";
            tableCell.Controls.Add(lblQuerystringParameterNameContentSourceIdText);

            _querystringParameterNameContentSourceId = new TextBox();
            _querystringParameterNameContentSourceId.Text = _contentRatingReviewWebPart.QuerystringParameterNameContentSourceId;

            tableCell.Controls.Add(_querystringParameterNameContentSourceId);

            LiteralControl literalControl = new LiteralControl(@"<br/><br/><Div class=""UserDottedLine""></Div>");
            tableCell.Controls.Add(literalControl);
            tableRow.Cells.Add(tableCell);
            table.Rows.Add(tableRow);

            //New Row
            tableRow = new TableRow();
            tableCell = new TableCell();

            lblQuerystringParameterNameItemIdText.Text = @"ItemId Query Parameter Name<br/><br/>";
            lblQuerystringParameterNameItemIdText.CssClass = "UserSectionHead";
            tableCell.Controls.Add(lblQuerystringParameterNameItemIdText);

            _querystringParameterNameItemId = new TextBox();
            _querystringParameterNameItemId.Text = _contentRatingReviewWebPart.QuerystringParameterNameItemId;

            tableCell.Controls.Add(_querystringParameterNameItemId);

            literalControl = new LiteralControl(@"<br/><br/><Div class=""UserDottedLine""></Div>");
            tableCell.Controls.Add(literalControl);
            tableRow.Cells.Add(tableCell);
            table.Rows.Add(tableRow);
        }

        /// <summary>
        /// Adds the Rate Current Page checkbox, prefilled from the part; checking it makes
        /// AddContentSourceIdItemIdAverageTotal look up the current item.
        /// </summary>
        private void AddRateCurrentPage(Table table)
        {
            TableRow tableRow = new TableRow();
            TableCell tableCell = new TableCell();
            Label lblRateCurrentPageText = new Label();

            lblRateCurrentPageText.Text = @"Rate Current Page<br/><br/>";
            lblRateCurrentPageText.CssClass = "UserSectionHead";
            tableCell.Controls.Add(lblRateCurrentPageText);

            _rateCurrentPage = new CheckBox();
            _rateCurrentPage.Checked = _contentRatingReviewWebPart.RateCurrentPage;

            tableCell.Controls.Add(_rateCurrentPage);

            LiteralControl literalControl = new LiteralControl(@"<br/><br/><Div class=""UserDottedLine""></Div>");
            tableCell.Controls.Add(literalControl);
            tableRow.Cells.Add(tableCell);
            table.Rows.Add(tableRow);
        }

    }


    /// <summary>
    /// Sets _combineControls to true before base.OnInit, so the flag is in place before
    /// CreateChildControls builds the script with 'Combined'.
    /// </summary>
    [ToolboxData(@"<{0}:RatingsCore runat=server></{0}:RatingsCore>"), XmlRoot(Namespace = "Microsoft.MSIT.RatingsCore.WebParts")]
    public class ContentRatingReviewCombined : ContentRatingReviewBase
    {
        protected override void OnInit(System.EventArgs e)
        {
            _combineControls = true;
            base.OnInit(e);
        }

    }

    /// <summary>
    /// Shows or hides the web parts listed in PageWebPartCollection depending on whether the
    /// current user belongs to one of the groups in AdministrationGroupCollection. Both lists are
    /// filled by RoleBrokerWebPartToolPart and stored in shared scope.
    /// </summary>
    [ToolboxData(@"<{0}:RatingsCore runat=server></{0}:RatingsCore>"), XmlRoot(Namespace = "Microsoft.MSIT.RatingsCore.WebParts")]
    public class RoleBrokerWebPart : WebPart
    {
        private List<string> _pageWebPartCollection = new List<string>();
        private List<string> _administrationGroupCollection = new List<string>();

        [FriendlyName("Page WebPart Collection"), WebPartStorage(Storage.Shared), Browsable(false)]
        public List<string> PageWebPartCollection
        {
            get
            {
                return _pageWebPartCollection;
            }
            set
            {
                _pageWebPartCollection = value;
            }
        }

        [FriendlyName("Administration Group"), WebPartStorage(Storage.Shared), Browsable(false)]
        public List<string> AdministrationGroupCollection
        {
            get
            {
                return _administrationGroupCollection;
            }
            set
            {
                _administrationGroupCollection = value;
            }
        }

        /// <summary>
        /// For each listed ID found on the page, the groups are checked in order: each non-matching
        /// group hides the part, and the first matching group shows it and stops the check. With
        /// groups [A, B] and the user only in B, A hides the part, then B shows it, so it ends
        /// visible. An empty group list leaves visibility unchanged. The changes are made while
        /// this part renders, so they affect only parts rendered after it.
        /// </summary>
        public override void RenderBeginTag(HtmlTextWriter writer)
        {
            Control control = null;

            foreach (string pageWebPartCollectionWebPartId in PageWebPartCollection)
            {
                // IDs that the WebPartManager no longer finds are skipped.
                if ((control = this.WebPartManager.FindControl(pageWebPartCollectionWebPartId)) != null)
                {
                    foreach (string administrationGroup in AdministrationGroupCollection)
                    {
                        if (UserIsInGroup(administrationGroup))
                        {
                            control.Visible = true;
                            break;
                        }
                        control.Visible = false;
                    }
                }
            }
            base.RenderBeginTag(writer);
        }

        /// <summary>
        /// An empty or null group name counts as membership. The group is looked up by name among
        /// the site collection groups of the current web, and any exception during the lookup or
        /// the membership check returns false.
        /// </summary>
        private static bool UserIsInGroup(string administrationGroup)
        {
            if (String.IsNullOrEmpty(administrationGroup))
            {
                return true;
            }
            try
            {
                SPWeb rootWeb = SPContext.Current.Web;
                SPGroup administrationGroupCollection = rootWeb.SiteGroups[administrationGroup];
                return administrationGroupCollection.ContainsCurrentUser;
            }
            catch
            {
                return false;        
            }
        }   

        /// <summary>
        /// Same pattern as ContentRatingReviewBase.GetToolParts, appending
        /// RoleBrokerWebPartToolPart last, but errors are not logged or wrapped.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            ToolPart[] sourceArray = base.GetToolParts();

            ToolPart[] destinationArray = new ToolPart[sourceArray.Length + 1];

            Array.Copy(sourceArray, destinationArray, sourceArray.Length);
            destinationArray[sourceArray.Length] = new RoleBrokerWebPartToolPart();

            return destinationArray;
        }

    }

    /// <summary>
    /// Edit-mode panel for RoleBrokerWebPart with two multi-select list boxes: one for site
    /// collection groups and one for the other open web parts on the page.
    /// </summary>
    internal class RoleBrokerWebPartToolPart : ToolPart
    {

        private RoleBrokerWebPart _roleBrokerWebPart;
        private ListBox _drpPageWebParts;
        private ListBox _drpAdministrationGroup;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            Title = "Custom Settings";

            // get the Web Part instance that's being edited
            _roleBrokerWebPart = ParentToolPane.SelectedWebPart as RoleBrokerWebPart;
        }

        /// <summary>
        /// Clears both lists and refills them with the selected values in list box order, so
        /// deselected entries are dropped.
        /// </summary>
        public override void ApplyChanges()
        {
            base.ApplyChanges();

            _roleBrokerWebPart.PageWebPartCollection.Clear();
            foreach(ListItem listItem in _drpPageWebParts.Items)
            {
                if (listItem.Selected)
                {
                    _roleBrokerWebPart.PageWebPartCollection.Add(listItem.Value);
                }
            }
            _roleBrokerWebPart.AdministrationGroupCollection.Clear();
            foreach (ListItem listItem in _drpAdministrationGroup.Items)
            {
                if (listItem.Selected)
                {
                    _roleBrokerWebPart.AdministrationGroupCollection.Add(listItem.Value);
                }
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            Table rbConfiguration = new Table();
            rbConfiguration.Width = Unit.Percentage(100);

            AddAdministrationGroup(rbConfiguration);
            AddPageWebPartCollectionDropDownList(rbConfiguration);

            Controls.Add(rbConfiguration);
        }

        private void AddAdministrationGroup(Table table)
        {
            TableRow tableRow = new TableRow();
            TableCell tableCell = new TableCell();
            Label lblAdministrationGroupText = new Label();

            lblAdministrationGroupText.Text = @"SharePoint Group Collection<br/><br/>";
            lblAdministrationGroupText.CssClass = "UserSectionHead";
            tableCell.Controls.Add(lblAdministrationGroupText);

            // Lists the groups of the current web's site collection; entries already stored on the
            // part are preselected.
            SPGroupCollection administrationGroupCollection = GetAdministrationGroupCollection();
            _drpAdministrationGroup = new ListBox();
            _drpAdministrationGroup.ID = "drpAdministrationGroup";
            _drpAdministrationGroup.SelectionMode = ListSelectionMode.Multiple;
            ListItem listItem = null;
            foreach (SPGroup administrationGroup in administrationGroupCollection)
            {
                listItem = new ListItem(administrationGroup.Name, administrationGroup.Name);
                if (_roleBrokerWebPart.AdministrationGroupCollection.Contains(administrationGroup.Name))
                {
                    listItem.Selected = true;
                }
                _drpAdministrationGroup.Items.Add(listItem);
            }
            
            tableCell.Controls.Add(_drpAdministrationGroup);

            LiteralControl literalControl = new LiteralControl(@"<br/><br/><Div class=""UserDottedLine""></Div>");
            tableCell.Controls.Add(literalControl);
            tableRow.Cells.Add(tableCell);
            table.Rows.Add(tableRow);
        }

        private SPGroupCollection GetAdministrationGroupCollection()
        {
            SPWeb rootWeb = SPContext.Current.Web;
            return rootWeb.SiteGroups;
        }

        private void AddPageWebPartCollectionDropDownList(Table table)
        {
            TableRow tableRow = new TableRow();
            TableCell tableCell = new TableCell();
            Label lblPageWebPartCollectionText = new Label();

            lblPageWebPartCollectionText.Text = @"Page WebPart Collection<br/><br/>";
            lblPageWebPartCollectionText.CssClass = "UserSectionHead";
            tableCell.Controls.Add(lblPageWebPartCollectionText);

            // The entries come from the current page path, with this part itself excluded by its
            // ID.
            Dictionary<string, string> webPartList = GetPageWebPartList(Page.Request.Url.AbsolutePath,WebPartToEdit.ID);
            _drpPageWebParts = new ListBox();
            _drpPageWebParts.ID = "drpPageWebParts";
            _drpPageWebParts.SelectionMode = ListSelectionMode.Multiple;
            ListItem listItem = null;
            foreach (string key in webPartList.Keys)
            {
                listItem = new ListItem(webPartList[key], key);
                if (_roleBrokerWebPart.PageWebPartCollection.Contains(key))
                {
                    listItem.Selected = true;
                }
                _drpPageWebParts.Items.Add(listItem);
            }

            tableCell.Controls.Add(_drpPageWebParts);

            LiteralControl literalControl = new LiteralControl(@"<br/><br/><Div class=""UserDottedLine""></Div>");
            tableCell.Controls.Add(literalControl);
            tableRow.Cells.Add(tableCell);
            table.Rows.Add(tableRow);
        }

        /// <summary>
        /// Opens the page in user personalization scope and maps the ID of each open web part other
        /// than currentWebPartId to the full name of its type, which becomes the list box text.
        /// </summary>
        private static Dictionary<string, string> GetPageWebPartList(string pageUrl, string currentWebPartId)
        {
            SPLimitedWebPartManager spLimitedWebPartManager = SPContext.Current.Web.GetLimitedWebPartManager(pageUrl, System.Web.UI.WebControls.WebParts.PersonalizationScope.User);
            Dictionary<string, string> result = new Dictionary<string, string>(spLimitedWebPartManager.WebParts.Count);
            for (int i = 0; i < spLimitedWebPartManager.WebParts.Count; i++)
            {
                if (!spLimitedWebPartManager.WebParts[i].IsClosed)
                {
                    if (spLimitedWebPartManager.WebParts[i].ID != currentWebPartId)
                    {
                        result.Add(spLimitedWebPartManager.WebParts[i].ID, spLimitedWebPartManager.WebParts[i].GetType().ToString());
                    }
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Sets _combineControls to false before base.OnInit, so the part uses the stored SkinType and
    /// the tool part offers the skin type dropdown.
    /// </summary>
    [ToolboxData(@"<{0}:RatingsCore runat=server></{0}:RatingsCore>"), XmlRoot(Namespace = "Microsoft.MSIT.RatingsCore.WebParts")]
    public class ContentRatingReview : ContentRatingReviewBase
    {
        protected override void OnInit(System.EventArgs e)
        {
            _combineControls = false;
            base.OnInit(e);
        }

    }

}
