/*
 * Describes one content source: its id, sent to procedures as the namespace, and the connection
 * string of the ratings database. Every property hands out a new object: either a new
 * SqlConnection or a new data service bound to this store. Callers therefore own what they get,
 * and nothing is shared between calls. The data-service properties are virtual so MossRatingStore
 * can substitute list-aware services.
 */
using System.Data.SqlClient;

namespace Microsoft.MSIT.Ratings.Store
{
    /// <summary>
    /// A generic rating store that is not associated with a specific
    /// container.
    /// </summary>
    public class RatingStore
    {
        private readonly string _contentSourceId;
        private readonly string _connectionString;
        
        public RatingStore(string contentSourceId, string connectionString)
        {
            _contentSourceId = contentSourceId;
            _connectionString = connectionString;
        }

        #region Accessors and mutators

        public string ContentSourceId
        {
            get { return _contentSourceId; }
        }
        
        /// <value>Only accessor. New connection each time.</value>
        public SqlConnection StoreConnection
        {
            // DataService disposes each of these connections after a single procedure call.
            get { return new SqlConnection(_connectionString); }
        }

        internal virtual ItemDataService ItemDataService
        {
            get { return new ItemDataService(this); }
        }
        
        internal virtual ItemCollectionDataService ItemsDataService
        {
            get { return new ItemCollectionDataService(this); }
        }
        
        internal virtual RatingCollectionDataService RatingCollectionDataService
        {
            get { return new RatingCollectionDataService(this); }
        }
        
        public virtual RatingDataService RatingDataService
        {
            get { return new RatingDataService(this); }
        }
        
        internal virtual RatingCommentCollectionDataService RatingCommentCollectionDataService
        {
            get { return new RatingCommentCollectionDataService(this); }
        }
        
        internal virtual RatingCommentDataService RatingCommentDataService
        {
            get { return new RatingCommentDataService(this); }
        }
        
        internal virtual UserAccountDataService UserAccountDataService
        {
            get { return new UserAccountDataService(this); }
        }

        #endregion
    }
}
