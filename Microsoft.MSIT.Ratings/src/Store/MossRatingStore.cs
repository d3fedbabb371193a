/*
 * A RatingStore that also names a list and the web containing it, each by a GUID string. It swaps
 * in InternalRatingDataService and InternalItemDataService. Ratings written through it therefore
 * also update the matching list item, and items are added as internal.
 */
using System.Web;

namespace Microsoft.MSIT.Ratings.Store
{
    /// <summary>
    /// A rating store that is associated with either a SharePoint Portal Site or a Moss web 
    /// application.  Requires container and list guid requests for item queries (since item IDs
    /// are based upon a container's IDs.
    /// </summary>
    public class MossRatingStore : RatingStore
    {
        private string _listGuid;
        private string _webGuid;

        /// <summary>
        /// InternalRatingDataService parses this as a Guid to find the list. No format is checked
        /// here.
        /// </summary>
        public string ListGuid
        {
            get { return _listGuid; }
        }

        public string WebGuid
        {
            get { return _webGuid; }
        }

        public MossRatingStore(string contentSourceId, string connectionString, string listGuid, string webGuid) :
            base(contentSourceId, connectionString)
        {
            _listGuid = listGuid;
            _webGuid = webGuid;
        }

        public override RatingDataService RatingDataService
        {
            get { return new InternalRatingDataService(this); }
        }

        internal override ItemDataService ItemDataService
        {
            get { return new InternalItemDataService(this); }
        }
    }
}
