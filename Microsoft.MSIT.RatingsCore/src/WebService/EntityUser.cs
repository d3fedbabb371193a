/*
 * Answers a GET for a user account by reading a content source id and an optional user id from the
 * path extension, then returning the account's XML.
 */
using System;
using System.Web;
using Microsoft.MSIT.Ratings.Business;
using Microsoft.MSIT.Ratings;

namespace Microsoft.MSIT.RatingsCore.WebService
{
    class EntityUser : Entity
    {
        private string _lobUserId;
        private string _contentSourceId;

        public EntityUser(HttpContext context)
            : base(context)
        {
            _lobUserId = Utility.LobUserIdProvider.LobUserId;
        }

        protected override string ProcessGetRequest()
        {
            // For example, "src1/u7" gives source src1 and user u7, while "src1" keeps the
            // provider's id. An empty extension makes results[0] throw.
            string[] results = _extension.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            _contentSourceId = results[0];
            if (results.Length == 2)
                _lobUserId = results[1];

            if (String.IsNullOrEmpty(_lobUserId))
                _lobUserId = Utility.LobUserIdProvider.LobUserId;

            UserAccount user = new UserAccount(_contentSourceId, _lobUserId);
            return user.Xml;
        }

    }

}
