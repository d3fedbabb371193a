/*
 * Takes the LOB user id from the Windows logon name, keeping only the part after the first
 * backslash.
 */
using System;
using System.Web;
using Microsoft.MSIT.Ratings.Business;

namespace Microsoft.MSIT.RatingsCore.WebService
{
    public class WindowsAuthLobUserIdProvider : ILobUserIdProvider
    {
        #region ILobUserIdProvider Members

        public string LobUserId
        {
            get
            {
                string userName = HttpContext.Current.Request.LogonUserIdentity.Name;
                return userName.Split(new Char[] { '\\' })[1];
            }
        }

        #endregion
    }
}
