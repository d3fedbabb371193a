/*
 * Renders a web part that shows rating results by transforming XML in the browser. During
 * CreateChildControls it fills the tokens in the configured service address, downloads the XML on
 * the server, and takes the XSLT either from the inline property or from a URL. Both are
 * URI-encoded into a page-wide JavaScript object keyed by this part's ClientID. A label then emits
 * an inline script that passes that entry to XmlXsltTransform and document.writes the result. A
 * style sheet is either linked in the page header or inlined, and the same ClientID is exposed to
 * connected parts through IWebPartConnection.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;

namespace Microsoft.MSIT.RatingsCore.WebParts
{
    /// <summary>
    /// Provides placement of calling JavaScript on site page.
    /// </summary>
    [XmlRoot(Namespace = "Microsoft.MSIT.RatingsCore.WebParts")]
    [ToolboxData("<{0}:RatingsCore runat=server></{0}:RatingsCore>")]
    public class ContentRatingResults : Microsoft.SharePoint.WebPartPages.WebPart, IWebPartConnection
    {
        /// <summary>
        /// Backing fields for the properties below. Every property uses Storage.Shared, so its
        /// value applies to all users viewing this web part instance.
        /// </summary>
        bool _rateCurrentPage;
        string _xmlWebServiceAddress;
        string _xsltForXml;
        bool _overrideXslt;
        string _xsltLocation;
        string _cssForXml;
        bool _overrideCss;
        string _cssLocation;

        /// <summary>
        /// Emits the client ID of the web part
        /// </summary>
        /// <returns></returns>
        [ConnectionProvider("webPartId")]
        public IWebPartConnection GetConnectionInterface()
        {
            // The part is its own connection provider, so consumers receive this instance and read
            // WebPartId from it.
            return this;
        }

        string IWebPartConnection.WebPartId
        {
            // Returns the same ClientID that keys this part's entry in the client-side
            // _xmlXsltTransform object, so a connected part can find that entry.
            get { return ClientID; }
        }

        /// <summary>
        /// Used to mark webpages as being subject to rating.
        /// </summary>
        [WebPartStorageAttribute(Storage.Shared)]
        [Browsable(true)]
        [FriendlyNameAttribute("Rate Current Page")]
        public bool RateCurrentPage
        {
            get { return _rateCurrentPage; }
            set { _rateCurrentPage = value; }
        }

        /// <summary>
        /// Gets or sets the XML web service address.
        /// </summary>
        /// <value>The XML web service address.</value>
        [Browsable(true)]
        [WebPartStorageAttribute(Storage.Shared)]
        [FriendlyNameAttribute("Xml WebService Address")]
        public string XmlWebServiceAddress
        {
            get { return _xmlWebServiceAddress; }
            set { _xmlWebServiceAddress = value; }
        }

        /// <summary>
        /// Gets or sets the XSLT to be used to transform the specified Xml.
        /// </summary>
        /// <value>The XSLT for XML.</value>
        [WebPartStorageAttribute(Storage.Shared)]
        [FriendlyNameAttribute("Xslt Transformation")]
        [Browsable(true)]
        public string XsltForXml
        {
            get { return _xsltForXml; }
            set { _xsltForXml = value; }
        }

        /// <value>
        /// 	<c>true</c> if [override XSLT]; otherwise, <c>false</c>.
        /// </value>
        [Browsable(true)]
        [FriendlyNameAttribute("Override Current Xslt")]
        [WebPartStorageAttribute(Storage.Shared)]
        public bool OverrideXslt
        {
            get { return _overrideXslt; }
            set { _overrideXslt = value; }
        }

        /// <summary>
        /// Gets or sets the XSLT location.
        /// </summary>
        /// <value>The XSLT location.</value>
        [Browsable(true)]
        [WebPartStorageAttribute(Storage.Shared)]
        [FriendlyNameAttribute("Xslt Override Location")]
        public string XsltLocation
        {
            get { return _xsltLocation; }
            set { _xsltLocation = value; }
        }

        /// <summary>
        /// Gets or sets the CSS for XML.
        /// </summary>
        /// <value>The CSS for XML.</value>
        [Browsable(true)]
        [FriendlyNameAttribute("Style Sheet")]
        [WebPartStorageAttribute(Storage.Shared)]
        public string CssForXml
        {
            get { return _cssForXml; }
            set { _cssForXml = value; }
        }

        /// <value><c>true</c> if [override CSS]; otherwise, <c>false</c>.</value>
        [FriendlyNameAttribute("Override Current Style Sheet")]
        [Browsable(true)]
        [WebPartStorageAttribute(Storage.Shared)]
        public bool OverrideCss
        {
            get { return _overrideCss; }
            set { _overrideCss = value; }
        }

        /// <summary>
        /// Gets or sets the CSS location.
        /// </summary>
        /// <value>The CSS location.</value>
        [Browsable(true)]
        [WebPartStorageAttribute(Storage.Shared)]
        [FriendlyNameAttribute("Style Sheet Override Location")]
        public string CssLocation
        {
            get { return _cssLocation; }
            set { _cssLocation = value; }
        }

        /// <summary>
        /// Establishes web part framework and passes the xsltHelper reponse to javascrtipt function
        /// </summary>
        /// <remarks>
        /// This method is called when a web part is being rendered
        /// and also when it is shifting into "edit" mode.
        /// </remarks>
        override protected void CreateChildControls()
        {
            try
            {
                // A null result means ReplaceURLTokens has already added a message label (designer
                // mode or a missing query-string key), and nothing else is rendered.
                string replacedUrl = ReplaceURLTokens(XmlWebServiceAddress);
                if (replacedUrl != null)
                {
                    string xslt = null;
                    // When OverrideXslt is false the inline XsltForXml text is used; when it is
                    // true the XSLT is downloaded from XsltLocation on every render.
                    if (!OverrideXslt)
                        xslt = XsltForXml;
                    else
                        xslt = RatingsFieldHelper.GetWebResponse(XsltLocation);
                    Label label = new Label();
                    // The label is added before the script block is registered.
                    // RegisterClientScriptBlock emits its script near the start of the form, so
                    // _xmlXsltTransform[ClientID] already exists when this inline call runs.
                    label.Text =
                        "<script>document.write(XmlXsltTransform" +
                        "(_xmlXsltTransform['" + ClientID + "'].xmlHiddenField,_xmlXsltTransform['" + ClientID + "'].xsltHiddenField))</script>";
                    Controls.Add(label);
                    string xmlHiddenField = string.Empty;
                    // A failed download or encoding is swallowed, and xmlHiddenField stays empty,
                    // so the client still receives the XSLT with an empty XML string.
                    try
                    {
                        xmlHiddenField = RatingsFieldHelper.GetWebResponse(replacedUrl);
                        // encodeURIComponent turns double quotes, backslashes and line breaks into
                        // %XX sequences, so the XML cannot end the double-quoted JavaScript string
                        // literal it is placed in below.
                        xmlHiddenField = Microsoft.JScript.GlobalObject.encodeURIComponent(xmlHiddenField);
                    }
                    catch (Exception)
                    {
                    }

                    // The null test together with var lets several instances share one object: the
                    // first block creates it, and later blocks only add their own ClientID entry
                    // without clearing the others.
                    string strJavaScript =
                    "if (_xmlXsltTransform==null) var _xmlXsltTransform = {};" +
                    "_xmlXsltTransform['" + ClientID + "']= new Object;" +
                    "_xmlXsltTransform['" + ClientID + "'].xmlHiddenField = \"" + xmlHiddenField + "\";" +
                    "_xmlXsltTransform['" + ClientID + "'].xsltHiddenField = \"" +
                     Microsoft.JScript.GlobalObject.encodeURIComponent(xslt) + "\";";
                    // The key includes ClientID, so each instance on the page registers its own
                    // block. A second registration with the same type and key would be ignored.
                    Page.ClientScript.RegisterClientScriptBlock(GetType(), "strJavaScript" + ClientID, strJavaScript, true);
                    // A linked file wins only when OverrideCss is set and CssLocation is
                    // non-empty. With OverrideCss set but no location, the inline CssForXml is
                    // still used if present.
                    if (OverrideCss && !String.IsNullOrEmpty(CssLocation))
                    {
                        HtmlLink link = new HtmlLink();
                        link.Href = CssLocation;
                        link.Attributes.Add("type", "text/css");
                        link.Attributes.Add("rel", "stylesheet");
                        Page.Header.Controls.Add(link);
                    }
                    else if (!String.IsNullOrEmpty(CssForXml))
                        Page.ClientScript.RegisterClientScriptBlock(GetType(), "StyleSheet" + ClientID, "<style type=\"text/css\">" + CssForXml + "</style>");
                }
            }
            catch (Exception ex)
            {
                // Any failure while building the controls is logged with its stack trace, then
                // rethrown as an SPException that keeps the original exception as its inner
                // exception.
                Microsoft.MSIT.Ratings.Utility.Log(EventLogEntryType.Error, string.Format("Message: {0}  Stack trace: {1}", ex.Message, ex.StackTrace));
                throw new SPException(string.Format(GlobalConstants.GenericCodeBehindError, "XMLTransformer"), ex);
            }
        }
        /// <summary>
        /// Replaces the URL tokens.
        /// </summary>
        /// <param name="xmlWebServiceAddress">The XML web service address.</param>
        /// <returns></returns>
        private string ReplaceURLTokens(string xmlWebServiceAddress)
        {
            // There are three cases: page rating outside the designer fills {csId} and {itemId}
            // from the current list item; designer mode shows a notice; otherwise every {token} is
            // filled from the query string.
            if (RateCurrentPage && !SPContext.Current.IsDesignTime)
            {
                // The current request URL must resolve to a list item in the current web, because
                // its IDs are read immediately.
                SPListItem item = SPContext.Current.Web.GetListItem(Context.Request.Url.AbsoluteUri);
                // Guids print in their default hyphenated form, so csId looks like "{web
                // guid}@{list guid}".
                string csId = "{" + item.ParentList.ParentWeb.ID + "}@{" + item.ParentList.ID + "}";
                int itemId = item.ID;
                // Only {csId} and {itemId} are replaced in this case; any other tokens stay in the
                // address as written.
                xmlWebServiceAddress = xmlWebServiceAddress.Replace("{csId}", csId).Replace("{itemId}", itemId.ToString());
            }
            else if (SPContext.Current.IsDesignTime)
            {
                Label label = new Label();
                label.Text = Title + " is in SharePoint Designer Mode";
                Controls.Add(label);
                // Returning null tells CreateChildControls to render only this notice.
                return null;
            }
            else
            {
                // Matches braces around two or more letters, digits or commas, ignoring case.
                // "{page}" and "{a1}" match, but "{x}" does not.
                string parameterizablePartPattern = @"{[a-z,0-9]+[a-z,0-9]}";
                System.Text.RegularExpressions.MatchCollection matches =
                    System.Text.RegularExpressions.Regex.Matches(
                        _xmlWebServiceAddress,
                        parameterizablePartPattern,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                string matchedPart = string.Empty;
                string queryStringValue = string.Empty;

                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    matchedPart = TrimStartEndCharacter(match.Value);
                    // The braces are stripped, and the inner name is looked up as a query-string
                    // key. For "{page}" the key is "page".
                    queryStringValue = Context.Request.QueryString[matchedPart];

                    if (queryStringValue != null)
                        xmlWebServiceAddress = xmlWebServiceAddress.Replace(match.Value,
                                                    Uri.EscapeDataString(queryStringValue));
                    else
                    {
                        // One missing key stops the whole substitution: a message naming the key
                        // is shown and null is returned, discarding earlier replacements.
                        Label label = new Label();
                        label.Text = "QueryString of key \"" + matchedPart + "\" not found";
                        Controls.Add(label);
                        return null;
                    }
                }

            }
            return xmlWebServiceAddress;
        }

        /// <summary>
        /// Trims the start end character.
        /// </summary>
        /// <param name="trimString">The trim string.</param>
        /// <returns></returns>
        private static string TrimStartEndCharacter(string trimString)
        {
            // This drops the first and last characters. For "{page}" (length 6), Substring(1)
            // gives "page}", and Remove(4) leaves "page". The input must be at least two
            // characters long.
            return trimString.Substring(1).Remove(trimString.Length - 2);
        }
    }
}
