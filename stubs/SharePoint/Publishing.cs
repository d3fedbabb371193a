// Stand-in for the SharePoint Publishing content query web part (Microsoft.SharePoint.Publishing):
// not SharePoint itself, and no XSL renderer. It runs the query over the current web's lists and
// shows the rows as a plain table; only the members this project calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Xml;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint.Publishing.WebControls
{
    public class ContentByQueryWebPart : WebPart
    {
        public string QueryOverride { get; set; }
        public string CommonViewFields { get; set; }
        public string DataColumnRenames { get; set; }
        public string ListsOverride { get; set; }
        public string AdditionalFilterFields { get; set; }
        public string AdditionalGroupAndSortFields { get; set; }
        public string ItemXslLink { get; set; }
        public string MainXslLink { get; set; }
        public Microsoft.SharePoint.Publishing.ProcessData ProcessDataDelegate { get; set; }

        /// <summary>Runs the query and adds the table of results.</summary>
        protected override void CreateChildControls()
        {
            DataTable table = RunQuery();
            if (ProcessDataDelegate != null) table = ProcessDataDelegate(table);
            System.Text.StringBuilder html = new System.Text.StringBuilder("<table class=\"cbq\">");
            foreach (DataRow row in table.Rows)
                html.Append("<tr>" + String.Concat(row.ItemArray.Select(v => "<td>" + HttpUtility.HtmlEncode(Convert.ToString(v)) + "</td>")) + "</tr>");
            Controls.Add(new LiteralControl(html.Append("</table>").ToString()));
        }

        /// <summary>One row per matching item, with the Title and the common view fields ("Name,Type;…"), in the query's order.</summary>
        private DataTable RunQuery()
        {
            List<string> fields = new List<string> { "Title" };
            foreach (string f in (CommonViewFields ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                fields.Add(f.Split(',')[0].Trim());
            DataTable table = new DataTable();
            foreach (string f in fields.Distinct()) table.Columns.Add(f);

            XmlDocument query = new XmlDocument();
            query.LoadXml("<Query>" + (QueryOverride ?? "") + "</Query>");
            XmlElement where = (XmlElement)query.DocumentElement.SelectSingleNode("Where");
            SPQuery spQuery = new SPQuery { Query = where == null ? "" : where.OuterXml };
            IEnumerable<SPListItem> items = SPContext.Current.Web.Lists.Cast<SPList>().SelectMany(l => l.GetItems(spQuery).Cast<SPListItem>());
            foreach (XmlElement order in query.DocumentElement.SelectNodes("OrderBy/FieldRef").Cast<XmlElement>().Reverse())
            {
                string name = order.GetAttribute("Name");
                items = String.Equals(order.GetAttribute("Ascending"), "false", StringComparison.OrdinalIgnoreCase)
                    ? items.OrderByDescending(i => Convert.ToString(i[name]), StringComparer.Ordinal)
                    : items.OrderBy(i => Convert.ToString(i[name]), StringComparer.Ordinal);
            }
            foreach (SPListItem item in items)
                table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => (object)Convert.ToString(item[c.ColumnName])).ToArray());
            return table;
        }
    }
}

namespace Microsoft.SharePoint.Publishing
{
    /// <summary>Reworks the rows of a content query before they are shown.</summary>
    public delegate DataTable ProcessData(DataTable dt);
}
