namespace Microsoft.MSIT.RatingsCore.WebService
{
    using System.Web;
    using Microsoft.MSIT.Ratings.Business;

    /// <summary>
    /// Supplies the logon name of the current request's user.
    /// </summary>
    public class DefaultLobUserIdProvider : ILobUserIdProvider
    {
        /// <summary>
        /// Gets the LOB user id.
        /// </summary>
        /// <value>The LOB user id.</value>
        public string LobUserId
        {
            get { return HttpContext.Current.Request.ServerVariables["LOGON_USER"].ToString(); }
        }
    }
}
