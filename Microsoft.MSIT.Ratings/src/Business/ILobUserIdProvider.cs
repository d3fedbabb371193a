namespace Microsoft.MSIT.Ratings.Business
{
    /// <summary>
    /// A mechanism that allows for customized algorithm for determining a
    /// user identifier token.
    /// </summary>
    public interface ILobUserIdProvider
    {
        /// <summary>
        /// Gets the account sid.
        /// </summary>
        /// <value>The account sid.</value>
        string LobUserId { get ; }
       
    }
}
