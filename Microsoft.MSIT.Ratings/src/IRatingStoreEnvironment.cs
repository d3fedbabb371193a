using Microsoft.MSIT.Ratings.Store;

namespace Microsoft.MSIT.Ratings
{
    /// <summary>
    /// Contract for customizable implementations required of all Rating Repositories.
    /// </summary>
    public interface IRatingStoreEnvironment
    {
        /// <summary>
        /// Gets the class declaration for LOB User Id provider.
        /// </summary>        
        string LobUserProviderClass { get; }

        /// <summary>
        /// Gets the assembly name for a class supporting the LOB User Id provider.
        /// </summary>
        string LobUserProviderAssemblyName { get; }
       
        /// <summary>
        /// Gets the User Property Provider object for this installation.
        /// </summary>
        IDecorateAccount UserPropertyProvider { get; }

        /// <summary>
        /// Gets a Rating Store object configured for this deployed environment.
        /// </summary>
        /// <param name="contentSourceId">Content source identifier.</param>
        /// <returns>A <see cref="RatingStore"/> object.</returns>
        RatingStore GetRatingStore(string contentSourceId);
        
        /// <summary>
        /// Gets the value of content source identifier.
        /// </summary>
        string SitePath { get; }        
    }
}
