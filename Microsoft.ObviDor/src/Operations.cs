/*
 * Comparison operators for query conditions: equality, ordering, substring and prefix matches,
 * date range overlap, and null checks.
 */
using System.Xml.Serialization;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.ObviDor
{
    public enum Operations
    {
        Eq,
        Neq,
        Gt,
        Lt,
        Geq,
        Leq,
        Contains,
        BeginsWith,
        DataRangesOverlap,
        IsNull,
        IsNotNull
    }

}
