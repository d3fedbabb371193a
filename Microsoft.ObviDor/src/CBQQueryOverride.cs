/*
 * Extends the content-by-query web part so that its CAML query, view fields, lists, filter and
 * sort fields and XSL links come from personalizable string settings and from URL parameters.
 * OnInit reads the page size and requested page and, for a positive size, registers _processData
 * to cut the result rows down to one page. CreateChildControls then builds the query through
 * overWriteQuery and copies every setting onto the base properties before the base class builds
 * its controls. Sort parameters become an OrderBy element and filter parameters are merged into
 * the query's Where element. Every URL parameter name carries the customQueryString prefix.
 */
using System.Data;
using System.Security.Principal;
using System.Text;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using System.Text.RegularExpressions;
using System.Security;

namespace Microsoft.ObviDor
{
    [ToolboxData("<{0}:CBQQueryOverride runat=server></{0}:CBQQueryOverride>"),
        XmlRoot(Namespace = "Microsoft.InformationServices.CBQQueryOverride")]
    public class CBQQueryOverride : ContentByQueryWebPart
    {
        /// <summary>
        /// CAML text placed after the generated OrderBy; it may contain {key} placeholders that are
        /// filled from the URL when useQueryString is set.
        /// </summary>
        private string _customQueryOverride;
        private string _customViewFieldsOverride;
        private string _customDataColumnRenames;
        private string _customListsOverride;
        private string _customAdditionalFilterFields;
        private string _customAdditionalGroupAndSortFields;
        private string _customQueryString;
        private string _customPageSize;
        /// <summary>
        /// Default style sheet paths, returned by the link properties whenever their overrides are
        /// null or empty.
        /// </summary>
        private const string ITEM_XSL_LINK = "/Style Library/XSL Style Sheets/ItemStyle.xsl";
        private const string MAIN_XSL_LINK = "/Style Library/XSL Style Sheets/ContentQueryMain.xsl";
        private string _itemXslLinkOverride;
        private string _mainXslLinkOverride;
        /// <summary>
        /// Turns on {key} placeholder substitution in overWriteQuery.
        /// </summary>
        private bool _useQueryString;
        /// <summary>
        /// Rows per page parsed from customPageSize; zero or less leaves paging off.
        /// </summary>
        private int _pageSize;
        /// <summary>
        /// Zero-based page index taken from the one-based pg URL parameter.
        /// </summary>
        private int _pageNumber;



        [WebBrowsable(true), Personalizable()]
        public string customQueryOverride
        {
            get { return _customQueryOverride; }
            // The setter trims, so the assigned value must not be null.
            set { _customQueryOverride = value.Trim(); }
        }

        [Personalizable(), WebBrowsable(true)]
        public string customViewFieldsOverride
        {
            get { return _customViewFieldsOverride; }
            set { _customViewFieldsOverride = value.Trim(); }
        }

        [Personalizable(), WebBrowsable(true)]
        public string customDataColumnRenames
        {
            get { return _customDataColumnRenames; }
            set { _customDataColumnRenames = value.Trim(); }
        }

        [Personalizable(), WebBrowsable(true)]
        public string customListsOverride
        {
            get { return _customListsOverride; }
            set { _customListsOverride = value.Trim(); }
        }

        [WebBrowsable(true), Personalizable()]
        public string customAdditionalFilterFields
        {
            get { return _customAdditionalFilterFields; }
            set { _customAdditionalFilterFields = value.Trim(); }
        }

        [WebBrowsable(true), Personalizable()]
        public string customAdditionalGroupAndSortFields
        {
            get { return _customAdditionalGroupAndSortFields; }
            set { _customAdditionalGroupAndSortFields = value.Trim(); }
        }


        [WebBrowsable(true), Personalizable()]
        public bool useQueryString
        {
            get { return _useQueryString; }
            set { _useQueryString = value; }
        }


        /// <summary>
        /// Gets or sets the Item XSL Link.
        /// </summary>
        /// <value>The Item XSL Link</value>
        /// <returns>The Item XSL Link.</returns>
        [Personalizable(), WebBrowsable(true)]
        public string ItemXslLinkOverride
        {
            get
            {
                // Setting the override to an empty string brings back the default path.
                if (!String.IsNullOrEmpty(_itemXslLinkOverride))
                    return (_itemXslLinkOverride);
                else
                    return ITEM_XSL_LINK;
            }
            set { _itemXslLinkOverride = value.Trim(); }
        }

        /// <summary>
        /// Gets or sets the Main XSL Link.
        /// </summary>
        /// <value>The Main XSL Link</value>
        /// <returns>The Main XSL Link.</returns>
        [Personalizable(), WebBrowsable(true)]
        public string MainXslLinkOverride
        {
            get
            {
                if (!String.IsNullOrEmpty(_mainXslLinkOverride))
                    return (_mainXslLinkOverride);
                else
                    return MAIN_XSL_LINK;
            }
            set { _mainXslLinkOverride = value.Trim(); }
        }

        [WebBrowsable(true), Personalizable()]
        public string customQueryString
        {
            get { return _customQueryString; }
            set { _customQueryString = value.Trim(); }
        }

        [WebBrowsable(true), Personalizable()]
        public string customPageSize
        {
            get { return _customPageSize; }
            set { _customPageSize = value.Trim(); }
        }



        protected override void CreateChildControls()
        {
            // Must run before base.CreateChildControls, because the base class reads QueryOverride
            // when it builds its controls.
            overWriteQuery();
            this.CommonViewFields = customViewFieldsOverride;
            this.DataColumnRenames = customDataColumnRenames;
            this.ListsOverride = customListsOverride;
            this.AdditionalFilterFields = customAdditionalFilterFields;
            this.AdditionalGroupAndSortFields = customAdditionalGroupAndSortFields;

            this.ItemXslLink = ItemXslLinkOverride;
            this.MainXslLink = MainXslLinkOverride;
            base.CreateChildControls();

            // Reset only after the base class has built its controls from these values.
            this.QueryOverride = String.Empty;
            this.CommonViewFields = String.Empty;
        }



        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // An empty or non-numeric page size parses to 0, so no paging delegate is registered.
            _pageSize = _intParse(customPageSize);
            if (_pageSize > 0)
                this.ProcessDataDelegate += _processData;
            // With prefix "list1_" the page is read from "list1_pg".
            String pageNumber = this.Page.Request.QueryString[_getQueryString("pg")];

            if (pageNumber == null)
                _pageNumber = 0;
            else
            {
                // The URL page is one-based: pg=3 gives index 2, while pg=0 or a non-numeric value
                // gives -1 and is clamped to 0.
                _pageNumber = _intParse(pageNumber) - 1;
                if (_pageNumber < 0)
                    _pageNumber = 0;
            }
        }


        public override ToolPart[] GetToolParts()
        {
            // The base class must return at least two tool parts; only its first two are kept,
            // after the two custom ones.
            ToolPart[] baseToolParts = base.GetToolParts();
            ToolPart[] wpToolParts = new ToolPart[4];
            wpToolParts[0] = new CBQOverridePropertiesToolPart();
            wpToolParts[1] = new CBQOverrideToolPart();
            wpToolParts[2] = baseToolParts[0];
            wpToolParts[3] = baseToolParts[1];
            return wpToolParts;
        }



        public void overWriteQuery()
        {
            // String.Format treats a null customQueryOverride as empty, so the sort and filter
            // parts are still produced without a custom query.
            string queryString = String.Format("{0}{1}", _getSortingData(), customQueryOverride);
            queryString = _getFilteringData(queryString);
            if (customQueryOverride != null)
            {
                if (useQueryString)
                {
                    foreach (string key in this.Context.Request.QueryString.Keys)
                    {
                        // Substitution runs over the whole query, including the generated sort and
                        // filter text. A query holding {ID} with ?ID=5 in the URL becomes 5, with
                        // the value HTML-encoded first.
                        queryString = queryString.Replace("{" + key + "}", HttpUtility.HtmlEncode(this.Context.Request.QueryString[key]));
                    }
                }
            }
            this.QueryOverride = queryString;
        }




        /// <summary>
        /// Called with the full result table and returns a table with the same schema (Clone copies
        /// no rows) holding only the current page. Example: page size 10 and index 2 give rows 20
        /// to 29, and with 25 rows endRow is clamped to 25, so rows 20 to 24 are returned.
        /// </summary>
        protected DataTable _processData(DataTable dt)
        {
            DataTable clonedDt = dt.Clone();

            int startRow = _pageNumber * _pageSize;
            int endRow = startRow + _pageSize;
            if (endRow >= dt.Rows.Count)
            {
                endRow = dt.Rows.Count;
            }
            // A page past the last row returns the empty cloned table.
            if (startRow < dt.Rows.Count)
            {
                for (int i = startRow; i < endRow; i++)
                {
                    clonedDt.ImportRow(dt.Rows[i]);
                }
            }
            return clonedDt;
        }


        private string _getQueryString(string key)
        {
            // Joins the configurable prefix to a parameter name so several web parts on one page
            // can read separate URL parameters.
            return String.Format("{0}{1}", customQueryString, key);
        }


        private int _intParse(String val)
        {
            int number;
            // Null, empty or non-numeric input gives 0.
            if (Int32.TryParse(val, out number))
            {
                return number;
            }
            else
            {
                return 0;
            }
        }

        private string _getSortingData()
        {
            return _getQueryStringSortingData();
        }

        /// <summary>
        /// Reads SF1/SO1, SF2/SO2 and so on until the first missing SFn, so a gap in the numbering
        /// ends the list. A missing SOn yields Ascending=''. Example: ?SF1=Title&amp;SO1=TRUE gives
        /// &lt;OrderBy&gt;&lt;FieldRef Name='Title' Ascending='TRUE'/&gt;&lt;/OrderBy&gt;.
        /// </summary>
        private string _getQueryStringSortingData()
        {
            StringBuilder sb = new StringBuilder();
            int i = 1;
            String field = this.Page.Request.QueryString[_getQueryString("SF1")];
            String order = this.Page.Request.QueryString[_getQueryString("SO1")];
            while (field != null)
            {
                sb.AppendFormat("<FieldRef Name='{0}' Ascending='{1}'/>", HttpUtility.HtmlEncode(field), HttpUtility.HtmlEncode(order));
                field = this.Page.Request.QueryString[_getQueryString(String.Format("SF{0}", ++i))];
                order = this.Page.Request.QueryString[_getQueryString(String.Format("SO{0}", i))];
            }

            // SA1, SA2 and so on hold Base64 UTF-8 CAML fragments that are appended unencoded
            // after the SF entries.
            field = this.Page.Request.QueryString[_getQueryString("SA1")];
            i = 1;
            while (field != null)
            {
                try
                {
                    String raw = Encoding.UTF8.GetString(Convert.FromBase64String(field));
                    sb.Append(raw);
                }
                catch
                {
                }
                field = this.Page.Request.QueryString[_getQueryString(String.Format("SA{0}", ++i))];
            }

            if (sb.Length > 0)
            {
                return (String.Format("<OrderBy>{0}</OrderBy>", sb.ToString()));
            }
            else
            {
                return String.Empty;
            }
        }


        private string _getFilteringData(String queryString)
        {
            string returnValue = queryString;

            // Case-insensitive and Singleline so a Where element spread over several lines
            // matches. The greedy start group makes the last opening where tag the split point.
            Match orgWhereStatement = Regex.Match(queryString, @"(?<start>.*)<where>(?<content>.*)</where>(?<end>.*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            string filterQueryStatement = String.Empty;
            if (orgWhereStatement.Success)
            {
                filterQueryStatement = _getQueryStringFilteringData();
                if (filterQueryStatement.Length > 0)
                {
                    // The existing Where content goes second inside an And with the URL filter,
                    // and the tags are rewritten as <Where> whatever their original casing.
                    returnValue = String.Format("{0}<Where><And>{1}{2}</And></Where>{3}", orgWhereStatement.Groups["start"], _getQueryStringFilteringData(), orgWhereStatement.Groups["content"], orgWhereStatement.Groups["end"]);

                }
            }
            else
            {
                filterQueryStatement = _getQueryStringFilteringData();
                if (filterQueryStatement.Length > 0)
                {
                    // With no Where in the query, the filter is appended as a new Where element at
                    // the end.
                    returnValue = String.Format("{0}<Where>{1}</Where>", queryString, filterQueryStatement);
                }
            }

            return returnValue;
        }

        private string _getQueryStringFilteringData()
        {
            StringBuilder sb = new StringBuilder();
            int i = 1;
            // Conditions come from FO/FF/FT/FVn groups read in order until the first missing FOn.
            String operation = this.Page.Request.QueryString[_getQueryString("FO1")];
            String field = this.Page.Request.QueryString[_getQueryString("FF1")];
            String type = this.Page.Request.QueryString[_getQueryString("FT1")];
            String value = this.Page.Request.QueryString[_getQueryString("FV1")];
            while (operation != null )
            {

                try
                {
                    // Normalizes the operation to the casing of its Operations member; a name that
                    // does not parse is kept exactly as given.
                    operation = Enum.Parse(typeof(Operations), operation, true).ToString();
                }
                catch
                {
                    //Do Nothing
                }
                try
                {
                    // A type that does not parse as an SPFieldType, including a missing one, is
                    // left unchanged.
                    type = Enum.Parse(typeof(SPFieldType), type, true).ToString();
                }
                catch
                {
                    //Do Nothing
                }
                // Each later condition is wrapped with everything built so far, newest first:
                // three conditions give <And>C3<And>C2 C1</And></And>.
                if (i > 1)
                {
                    String combined = String.Format("<And><{0}><FieldRef Name='{1}' /><Value Type='{2}'>{3}</Value></{0}>{4}</And>", HttpUtility.HtmlEncode(operation), HttpUtility.HtmlEncode(field), HttpUtility.HtmlEncode(type), HttpUtility.HtmlEncode(value), sb.ToString());
                    sb.Length = 0;
                    sb.Append(combined);
                }
                else
                {
                    sb.AppendFormat("<{0}><FieldRef Name='{1}' /><Value Type='{2}'>{3}</Value></{0}>", HttpUtility.HtmlEncode(operation), HttpUtility.HtmlEncode(field), HttpUtility.HtmlEncode(type), HttpUtility.HtmlEncode(value));
                }
                operation = this.Page.Request.QueryString[_getQueryString(String.Format("FO{0}", ++i))];
                field = this.Page.Request.QueryString[_getQueryString(String.Format("FF{0}", i))];
                type = this.Page.Request.QueryString[_getQueryString(String.Format("FT{0}", i))];
                value = this.Page.Request.QueryString[_getQueryString(String.Format("FV{0}", i))];
            }
            // FA1, FA2 and so on carry Base64 UTF-8 CAML conditions, inserted unencoded and joined
            // to the earlier conditions with And in the same newest-first way.
            value = this.Page.Request.QueryString[_getQueryString("FA1")];
            i = 1;
            while (value != null)
            {
                try
                {

                    String raw = Encoding.UTF8.GetString(Convert.FromBase64String(value));
                    if (sb.Length > 0)
                    {
                        String combined = String.Format("<And>{0}{1}</And>", raw, sb.ToString());
                        sb.Length = 0;
                        sb.Append(combined);
                    }
                    else
                    {
                        sb.Append(raw);
                    }
                }
                catch
                {
                }
                value = this.Page.Request.QueryString[_getQueryString(String.Format("FA{0}", ++i))];
            }

            if (sb.Length > 0)
            {
                return (sb.ToString());
            }
            else
            {
                return String.Empty;
            }
        }

    }
}
