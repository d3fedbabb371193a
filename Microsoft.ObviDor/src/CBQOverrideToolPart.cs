/*
 * Two tool panels that let an author edit override settings on the CBQQueryOverride web part
 * selected in the tool pane. Each panel first takes that web part in OnInit. CreateChildControls
 * then builds a one-column table of labels and inputs and fills the inputs from the web part's
 * current values. ApplyChanges writes every input back to the web part. Each input has a button
 * that opens the layouts zoom builder page through a client script call, aimed at the input by its
 * client id. The first panel keeps the custom query in a hidden field, so only the builder can
 * change it. The second panel edits a query string and a page size as plain text.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.ComponentModel;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;


namespace Microsoft.ObviDor
{
    /// <summary>
    /// Edits the query and display overrides through one hidden field, seven text boxes and a
    /// checkbox, each text value paired with a builder button.
    /// </summary>
    public class CBQOverrideToolPart : ToolPart
    {

        #region CBQOverrideToolPart Variables
        /// <summary>
        /// Set in OnInit from the tool pane's selected web part. The as-cast yields null when that
        /// part is not a CBQQueryOverride, and CreateChildControls and ApplyChanges read it without
        /// a check, so this panel must only be attached to that web part type.
        /// </summary>
        CBQQueryOverride contentQryWebpart = null;
        CheckBox chkBox;
        /// <summary>
        /// Holds the custom query. A hidden field renders no visible input, so its value changes
        /// only through the builder dialog. It is posted back with the form for ApplyChanges to
        /// read.
        /// </summary>
        HiddenField retQry;
        TextBox txtViewFields;
        TextBox txtColumnRenames;
        TextBox txtListsOverride;
        TextBox txtAddFilterFields;
        TextBox txtAddGroupSortFields;  
        TextBox txtMainXslLink;
        TextBox txtItemXslLink;
        #endregion

        /// <summary>
        /// Runs before CreateChildControls and ApplyChanges, so the web part reference is in place
        /// before either of them uses it.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.Title = "CBQ Override Properties";
            // The panel reads and writes this web part instance directly; no copy of its values is
            // kept.
            contentQryWebpart = ParentToolPane.SelectedWebPart as CBQQueryOverride;
        }

        /// <summary>
        /// Builds nineteen rows, each a single cell, in a fixed order: query label, hint, hidden
        /// field with Editor button, query-string checkbox, separator, then a label row and an
        /// editor row for each of the seven text overrides. After the table is added, the inputs
        /// are preloaded from the web part.
        /// </summary>
        protected override void CreateChildControls()
        {
            Table topTable = new Table();
            // Stretches the table to the full width of the tool pane so the text boxes and buttons
            // share one line per row.
            topTable.Width = Unit.Percentage(100);

            TableRow tr;
            TableCell tc;

            #region toolpart 1st row - CBQ Override Label
            tr = new TableRow();
            tc = new TableCell();
            Label lbl = new Label();
            lbl.ControlStyle.Font.Bold = true;
            lbl.Text = "Query Override";
            tc.Controls.Add(lbl);
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 2nd row - CBQ Override Editor
            tr = new TableRow();
            tc = new TableCell();
            lbl = new Label();
            lbl.Text = "To Add or Edit,Click Editor";
            tc.Controls.Add(lbl);
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);

            // The hidden field and its Editor button share one cell, so the button sits where the
            // missing text box would be.
            tr = new TableRow();
            tc = new TableCell();
            retQry = new HiddenField();
            // A fixed ID keeps the client id built below predictable; renaming it changes the id
            // the builder button targets.
            retQry.ID = "Query_HIDDEN";
            tc.Controls.Add(retQry);

            // The builder page is addressed from the site's layouts path and gets the current UI
            // culture as a query string. For example, culture en-US gives
            // /_layouts/zoombldr.aspx?culture=en-US.
            string strBuilderPageLink = "/_layouts/zoombldr.aspx";
            // The target id is this panel's ClientID joined by an underscore to the child's ID.
            // For example, ClientID "tp1" gives "tp1_Query_HIDDEN", and the button id becomes
            // "tp1_Query_HIDDEN_QueryOverride_Builder".
            string strTargetControlId = this.ClientID + "_" + retQry.ID;

            // A modal dialog feature string: 430 by 340 pixels, resizable, with no help button or
            // status bar. It is inserted into the script unencoded, so it must not contain quotes.
            string strStyle = "dialogHeight:340px;dialogWidth:430px;help:no;status:no;resizable:yes";

            // Written as raw HTML rather than a server Button. A type="button" input does not
            // submit the form, so clicking only runs the client script and never posts back. The
            // URL and target id are passed through EcmaScriptStringLiteralEncode before they go
            // into the script.
            tc.Controls.Add(new LiteralControl("&nbsp;<input type=\"button\" value=\"Editor...\" id=\"" + strTargetControlId +
                "_QueryOverride_Builder\" title=\" Click to Use Builder \" onclick=\"javascript:" +
                String.Format("MSOPGrid_doBuilder('{0}?culture={1}', {2}, '{3}')",
                SPHttpUtility.EcmaScriptStringLiteralEncode(strBuilderPageLink),
                Thread.CurrentThread.CurrentUICulture,
                SPHttpUtility.EcmaScriptStringLiteralEncode(strTargetControlId),
                strStyle) + ";\" />"));

            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 3rd row - PickParamsFromQueryString
            tr = new TableRow();
            tc = new TableCell();
            tc.ColumnSpan = 2;
            // Mirrors the web part's useQueryString flag; it is read back unconditionally in
            // ApplyChanges.
            chkBox = new CheckBox();
            chkBox.Text = "Pick Values from QueryString";
            tc.Controls.Add(chkBox);
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 4th row - Horizontal Line
            HtmlGenericControl hr;
            tr = new TableRow();
            tc = new TableCell();
            // A plain hr element separates the query settings from the field and stylesheet
            // overrides below it.
            hr = new HtmlGenericControl("hr");
            tc.Controls.Add(hr);
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 5th row - CommonViewFields Label
            tr = new TableRow();
            tc = new TableCell();
            lbl = new Label();
            lbl.ControlStyle.Font.Bold = true;
            lbl.Text = "CommonViewFields";
            tc.Controls.Add(lbl);
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 6th row - CommonViewFields Editor
            tr = new TableRow();
            tc = new TableCell();
            txtViewFields = new TextBox();
            // Preloaded from and saved to customViewFieldsOverride. Like every editor row below,
            // it reuses the three string variables and recomputes the target id for its own text
            // box.
            txtViewFields.ID = "txt_viewFields";
            tc.Controls.Add(txtViewFields);

            strBuilderPageLink = "/_layouts/zoombldr.aspx";
            // For example, ClientID "tp1" gives the target "tp1_txt_viewFields". The builder
            // writes into this text box, while the author can also type in it directly.
            strTargetControlId = this.ClientID + "_" + txtViewFields.ID;

            strStyle = "dialogHeight:340px;dialogWidth:430px;help:no;status:no;resizable:yes";

            tc.Controls.Add(new LiteralControl("&nbsp;<input type=\"button\" value=\"...\" id=\"" + strTargetControlId +
                "_QueryOverride_Builder\" title=\" Click to Use Builder \" onclick=\"javascript:" +
                String.Format("MSOPGrid_doBuilder('{0}?culture={1}', {2}, '{3}')",
                SPHttpUtility.EcmaScriptStringLiteralEncode(strBuilderPageLink),
                Thread.CurrentThread.CurrentUICulture,
                SPHttpUtility.EcmaScriptStringLiteralEncode(strTargetControlId),
                strStyle) + ";\" />"));
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 7th row - DataColumns Label
            tr = new TableRow();
            tc = new TableCell();
            lbl = new Label();
            lbl.ControlStyle.Font.Bold = true;
            lbl.Text = "DataColumnRenames";
            tc.Controls.Add(lbl);
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 8th row - DataColumns Editor
            tr = new TableRow();
            tc = new TableCell();
            txtColumnRenames = new TextBox();
            // Preloaded from and saved to customDataColumnRenames.
            txtColumnRenames.ID = "txt_columnRenames";
            tc.Controls.Add(txtColumnRenames);
            
            strBuilderPageLink = "/_layouts/zoombldr.aspx";
            // Target is this panel's ClientID plus "_txt_columnRenames"; the button id adds
            // "_QueryOverride_Builder".
            strTargetControlId = this.ClientID + "_" + txtColumnRenames.ID;

            strStyle = "dialogHeight:340px;dialogWidth:430px;help:no;status:no;resizable:yes";

            tc.Controls.Add(new LiteralControl("&nbsp;<input type=\"button\" value=\"...\" id=\"" + strTargetControlId +
                "_QueryOverride_Builder\" title=\" Click to Use Builder \" onclick=\"javascript:" +
                String.Format("MSOPGrid_doBuilder('{0}?culture={1}', {2}, '{3}')",
                SPHttpUtility.EcmaScriptStringLiteralEncode(strBuilderPageLink),
                Thread.CurrentThread.CurrentUICulture,
                SPHttpUtility.EcmaScriptStringLiteralEncode(strTargetControlId),
                strStyle) + ";\" />"));
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 9th row - ListsOverride Label
            tr = new TableRow();
            tc = new TableCell();
            lbl = new Label();
            lbl.ControlStyle.Font.Bold = true;
            lbl.Text = "ListsOverride";
            tc.Controls.Add(lbl);
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 10th row - ListsOverrideEditor
            tr = new TableRow();
            tc = new TableCell();
            txtListsOverride = new TextBox();
            // Preloaded from and saved to customListsOverride.
            txtListsOverride.ID = "txt_listsOverride";
            tc.Controls.Add(txtListsOverride);

            strBuilderPageLink = "/_layouts/zoombldr.aspx";
            strTargetControlId = this.ClientID + "_" + txtListsOverride.ID;

            strStyle = "dialogHeight:340px;dialogWidth:430px;help:no;status:no;resizable:yes";

            tc.Controls.Add(new LiteralControl("&nbsp;<input type=\"button\" value=\"...\" id=\"" + strTargetControlId +
                "_QueryOverride_Builder\" title=\" Click to Use Builder \" onclick=\"javascript:" +
                String.Format("MSOPGrid_doBuilder('{0}?culture={1}', {2}, '{3}')",
                SPHttpUtility.EcmaScriptStringLiteralEncode(strBuilderPageLink),
                Thread.CurrentThread.CurrentUICulture,
                SPHttpUtility.EcmaScriptStringLiteralEncode(strTargetControlId),
                strStyle) + ";\" />"));
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 11th row - AdditionalFilterFields Label
            tr = new TableRow();
            tc = new TableCell();
            lbl = new Label();
            lbl.ControlStyle.Font.Bold = true;
            lbl.Text = "AdditionalFilterFields";
            tc.Controls.Add(lbl);
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 12th row - AdditionalFilterFields Editor
            tr = new TableRow();
            tc = new TableCell();
            txtAddFilterFields = new TextBox();
            // Preloaded from and saved to customAdditionalFilterFields.
            txtAddFilterFields.ID = "txt_addFilterFields";
            tc.Controls.Add(txtAddFilterFields);

            strBuilderPageLink = "/_layouts/zoombldr.aspx";
            strTargetControlId = this.ClientID + "_" + txtAddFilterFields.ID;

            strStyle = "dialogHeight:340px;dialogWidth:430px;help:no;status:no;resizable:yes";

            tc.Controls.Add(new LiteralControl("&nbsp;<input type=\"button\" value=\"...\" id=\"" + strTargetControlId +
                "_QueryOverride_Builder\" title=\" Click to Use Builder \" onclick=\"javascript:" +
                String.Format("MSOPGrid_doBuilder('{0}?culture={1}', {2}, '{3}')",
                SPHttpUtility.EcmaScriptStringLiteralEncode(strBuilderPageLink),
                Thread.CurrentThread.CurrentUICulture,
                SPHttpUtility.EcmaScriptStringLiteralEncode(strTargetControlId),
                strStyle) + ";\" />"));
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 13th row - AdditionalGroupAndSortFields Label
            tr = new TableRow();
            tc = new TableCell();
            lbl = new Label();
            lbl.ControlStyle.Font.Bold = true;
            lbl.Text = "AdditionalGroupAndSortFields";
            tc.Controls.Add(lbl);
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 14th row - AdditionalGroupAndSortFields Editor
            tr = new TableRow();
            tc = new TableCell();
            txtAddGroupSortFields = new TextBox();
            // Preloaded from and saved to customAdditionalGroupAndSortFields.
            txtAddGroupSortFields.ID = "txt_addGroupSortFields";
            tc.Controls.Add(txtAddGroupSortFields);

            strBuilderPageLink = "/_layouts/zoombldr.aspx";
            strTargetControlId = this.ClientID + "_" + txtAddGroupSortFields.ID;

            strStyle = "dialogHeight:340px;dialogWidth:430px;help:no;status:no;resizable:yes";

            tc.Controls.Add(new LiteralControl("&nbsp;<input type=\"button\" value=\"...\" id=\"" + strTargetControlId +
                "_QueryOverride_Builder\" title=\" Click to Use Builder \" onclick=\"javascript:" +
                String.Format("MSOPGrid_doBuilder('{0}?culture={1}', {2}, '{3}')",
                SPHttpUtility.EcmaScriptStringLiteralEncode(strBuilderPageLink),
                Thread.CurrentThread.CurrentUICulture,
                SPHttpUtility.EcmaScriptStringLiteralEncode(strTargetControlId),
                strStyle) + ";\" />"));
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 15th row - MainXslLink Label
            tr = new TableRow();
            tc = new TableCell();
            lbl = new Label();
            lbl.ControlStyle.Font.Bold = true;
            lbl.Text = "Content Query Main Xsl";
            tc.Controls.Add(lbl);
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 16th row - MainXslLink Editor
            tr = new TableRow();
            tc = new TableCell();
            txtMainXslLink = new TextBox();
            // Preloaded from and saved to MainXslLinkOverride, the main stylesheet link.
            txtMainXslLink.ID = "txt_mainXslLink";
            tc.Controls.Add(txtMainXslLink);

            strBuilderPageLink = "/_layouts/zoombldr.aspx";
            strTargetControlId = this.ClientID + "_" + txtMainXslLink.ID;

            strStyle = "dialogHeight:340px;dialogWidth:430px;help:no;status:no;resizable:yes";

            tc.Controls.Add(new LiteralControl("&nbsp;<input type=\"button\" value=\"...\" id=\"" + strTargetControlId +
                "_QueryOverride_Builder\" title=\" Click to Use Builder \" onclick=\"javascript:" +
                String.Format("MSOPGrid_doBuilder('{0}?culture={1}', {2}, '{3}')",
                SPHttpUtility.EcmaScriptStringLiteralEncode(strBuilderPageLink),
                Thread.CurrentThread.CurrentUICulture,
                SPHttpUtility.EcmaScriptStringLiteralEncode(strTargetControlId),
                strStyle) + ";\" />"));
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 17th row - ItemXslLTink Label
            tr = new TableRow();
            tc = new TableCell();
            lbl = new Label();
            lbl.ControlStyle.Font.Bold = true;
            lbl.Text = "Item Style Xsl";
            tc.Controls.Add(lbl);
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 18th row - ItemXslLink Editor
            tr = new TableRow();
            tc = new TableCell();
            txtItemXslLink = new TextBox();
            // Preloaded from and saved to ItemXslLinkOverride, the item style stylesheet link.
            txtItemXslLink.ID = "txt_itemXslLink";
            tc.Controls.Add(txtItemXslLink);

            strBuilderPageLink = "/_layouts/zoombldr.aspx";
            strTargetControlId = this.ClientID + "_" + txtItemXslLink.ID;

            strStyle = "dialogHeight:340px;dialogWidth:430px;help:no;status:no;resizable:yes";

            tc.Controls.Add(new LiteralControl("&nbsp;<input type=\"button\" value=\"...\" id=\"" + strTargetControlId +
                "_QueryOverride_Builder\" title=\" Click to Use Builder \" onclick=\"javascript:" +
                String.Format("MSOPGrid_doBuilder('{0}?culture={1}', {2}, '{3}')",
                SPHttpUtility.EcmaScriptStringLiteralEncode(strBuilderPageLink),
                Thread.CurrentThread.CurrentUICulture,
                SPHttpUtility.EcmaScriptStringLiteralEncode(strTargetControlId),
                strStyle) + ";\" />"));
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            // The table is added to the control tree only after all rows exist. The preloading
            // below works on the field references, so it does not depend on this order.
            Controls.Add(topTable);

            #region Display Web Part's Current Custom Query Override Values in ToolPart Fields
            // Each string property is copied in only when it is non-empty. A null or empty
            // property leaves its control at the default empty value, so both show as blank.
            if (!string.IsNullOrEmpty(contentQryWebpart.customQueryOverride))
                retQry.Value = contentQryWebpart.customQueryOverride;

            if (!string.IsNullOrEmpty(contentQryWebpart.customViewFieldsOverride))
                txtViewFields.Text = contentQryWebpart.customViewFieldsOverride;

            if (!string.IsNullOrEmpty(contentQryWebpart.customDataColumnRenames))
                txtColumnRenames.Text = contentQryWebpart.customDataColumnRenames;

            if (!string.IsNullOrEmpty(contentQryWebpart.customListsOverride))
                txtListsOverride.Text = contentQryWebpart.customListsOverride;

            if (!string.IsNullOrEmpty(contentQryWebpart.customAdditionalFilterFields))
                txtAddFilterFields.Text = contentQryWebpart.customAdditionalFilterFields;

            if (!string.IsNullOrEmpty(contentQryWebpart.customAdditionalGroupAndSortFields))
                txtAddGroupSortFields.Text = contentQryWebpart.customAdditionalGroupAndSortFields;

            if (!string.IsNullOrEmpty(contentQryWebpart.MainXslLinkOverride))
                txtMainXslLink.Text = contentQryWebpart.MainXslLinkOverride;

            if (!string.IsNullOrEmpty(contentQryWebpart.ItemXslLinkOverride))
                txtItemXslLink.Text = contentQryWebpart.ItemXslLinkOverride;

            // A bool has no empty state, so the flag is copied without a check.
            chkBox.Checked = contentQryWebpart.useQueryString;
        #endregion
        }

        #region Override ApplyChanges to Save and Publish to Server the ToolPart Properties
        /// <summary>
        /// Calls the base first, then copies every control back to the web part. Empty strings are
        /// copied too, so clearing a box clears that override. The controls must already exist,
        /// which means CreateChildControls has run for this request.
        /// </summary>
        public override void ApplyChanges()
        {
            base.ApplyChanges();
            // Whatever the builder last wrote into the hidden field on the client arrives here
            // through the posted form.
            contentQryWebpart.customQueryOverride = retQry.Value;
            contentQryWebpart.useQueryString = chkBox.Checked;

            // Text boxes are copied verbatim with no trimming or validation, so spaces and
            // malformed markup reach the web part unchanged.
            contentQryWebpart.customViewFieldsOverride = txtViewFields.Text;
            contentQryWebpart.customDataColumnRenames = txtColumnRenames.Text;
            contentQryWebpart.customListsOverride = txtListsOverride.Text;
            contentQryWebpart.customAdditionalFilterFields = txtAddFilterFields.Text;
            contentQryWebpart.customAdditionalGroupAndSortFields = txtAddGroupSortFields.Text;
            contentQryWebpart.MainXslLinkOverride = txtMainXslLink.Text;
            contentQryWebpart.ItemXslLinkOverride = txtItemXslLink.Text;
        }
        #endregion
    }

    /// <summary>
    /// Edits the custom query string and the page size of the same web part, using the same build,
    /// preload and apply pattern as the first panel.
    /// </summary>
    public class CBQOverridePropertiesToolPart : ToolPart
    {
        /// <summary>
        /// Same precondition as the first panel: the selected web part must be a CBQQueryOverride,
        /// because later methods read this without a null check.
        /// </summary>
        CBQQueryOverride contentQryWebpart = null;
        TextBox txtCustomQueryString;
        TextBox txtPageSize;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.Title = "CBQ Override Web Part Properties";
            // The as-cast yields null for any other web part type.
            contentQryWebpart = ParentToolPane.SelectedWebPart as CBQQueryOverride;
        }

        /// <summary>
        /// Builds four single-cell rows, a label and an editor for each setting, then preloads the
        /// two text boxes.
        /// </summary>
        protected override void CreateChildControls()
        {
            Table topTable = new Table();
            topTable.Width = Unit.Percentage(100);

            TableRow tr;
            TableCell tc;

            #region toolpart 1st row - Custom Query String Label
            tr = new TableRow();
            tc = new TableCell();
            Label lbl = new Label();
            lbl.ControlStyle.Font.Bold = true;
            lbl.Text = "Custom Query String";
            tc.Controls.Add(lbl);
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 2nd row - Custom Query String Editor
            tr = new TableRow();
            tc = new TableCell();
            txtCustomQueryString = new TextBox();
            // Preloaded from and saved to customQueryString. Its builder target is this panel's
            // ClientID plus "_txt_queryString".
            txtCustomQueryString.ID = "txt_queryString";
            tc.Controls.Add(txtCustomQueryString);

            string strBuilderPageLink = "/_layouts/zoombldr.aspx";
            string strTargetControlId = this.ClientID + "_" + txtCustomQueryString.ID;

            // The same dialog features as the first panel: 430 by 340 pixels and resizable.
            string strStyle = "dialogHeight:340px;dialogWidth:430px;help:no;status:no;resizable:yes";

            tc.Controls.Add(new LiteralControl("&nbsp;<input type=\"button\" value=\"...\" id=\"" + strTargetControlId +
                "_QueryOverride_Builder\" title=\" Click to Use Builder \" onclick=\"javascript:" +
                String.Format("MSOPGrid_doBuilder('{0}?culture={1}', {2}, '{3}')",
                SPHttpUtility.EcmaScriptStringLiteralEncode(strBuilderPageLink),
                Thread.CurrentThread.CurrentUICulture,
                SPHttpUtility.EcmaScriptStringLiteralEncode(strTargetControlId),
                strStyle) + ";\" />"));
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 3rd row - Page Size Label
            tr = new TableRow();
            tc = new TableCell();
            lbl = new Label();
            lbl.ControlStyle.Font.Bold = true;
            lbl.Text = "Page Size";
            tc.Controls.Add(lbl);
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            #region toolpart 4th row - Page Size Editor
            tr = new TableRow();
            tc = new TableCell();
            txtPageSize = new TextBox();
            // The page size is kept as text. Nothing here parses it as a number, so any entry, for
            // example "abc" or blank, is stored as typed.
            txtPageSize.ID = "txt_pageSize";
            tc.Controls.Add(txtPageSize);

            strBuilderPageLink = "/_layouts/zoombldr.aspx";
            // For example, ClientID "tp2" gives the builder target "tp2_txt_pageSize".
            strTargetControlId = this.ClientID + "_" + txtPageSize.ID;

            strStyle = "dialogHeight:340px;dialogWidth:430px;help:no;status:no;resizable:yes";

            tc.Controls.Add(new LiteralControl("&nbsp;<input type=\"button\" value=\"...\" id=\"" + strTargetControlId +
                "_QueryOverride_Builder\" title=\" Click to Use Builder \" onclick=\"javascript:" +
                String.Format("MSOPGrid_doBuilder('{0}?culture={1}', {2}, '{3}')",
                SPHttpUtility.EcmaScriptStringLiteralEncode(strBuilderPageLink),
                Thread.CurrentThread.CurrentUICulture,
                SPHttpUtility.EcmaScriptStringLiteralEncode(strTargetControlId),
                strStyle) + ";\" />"));
            tr.Cells.Add(tc);
            topTable.Rows.Add(tr);
            #endregion

            Controls.Add(topTable);

            // Only non-empty values are preloaded; otherwise the boxes stay blank.
            if (!string.IsNullOrEmpty(contentQryWebpart.customQueryString))
                txtCustomQueryString.Text = contentQryWebpart.customQueryString;

            if (!string.IsNullOrEmpty(contentQryWebpart.customPageSize))
                txtPageSize.Text = contentQryWebpart.customPageSize;
        }

        #region Override ApplyChanges to Save and Publish to Server the ToolPart Properties
        /// <summary>
        /// Calls the base first, then writes both boxes back even when they are empty. An empty box
        /// therefore clears the stored value, and this depends on CreateChildControls having
        /// created the boxes.
        /// </summary>
        public override void ApplyChanges()
        {
            base.ApplyChanges();
            contentQryWebpart.customQueryString = txtCustomQueryString.Text;
            contentQryWebpart.customPageSize = txtPageSize.Text;
        }
        #endregion
    }

}
