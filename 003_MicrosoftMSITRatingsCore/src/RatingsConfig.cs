using Microsoft.MSIT.Ratings.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.MSIT.RatingsCore
{
    public enum RequestOrigin
    {
        /// <summary>
        /// Default configuration for the list.
        /// </summary>
        ListConfiguration,
        /// <summary>
        /// Default configuration for a given page (using the arg property)
        /// </summary>
        PageConfiguration,
        /// <summary>
        /// The request is coming from a rating item.
        /// </summary>
        PageRequest,
        /// <summary>
        /// The request is coming from a rating item in a list.
        /// </summary>
        ListRequest
    }

    public class RatingsConfig : LayoutsPageBase
    {
    }
}
