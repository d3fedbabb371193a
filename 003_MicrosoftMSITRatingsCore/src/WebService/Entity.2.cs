using Microsoft.MSIT.Ratings.Business;
using System;
using System.Web;

namespace Microsoft.MSIT.RatingsCore.WebService
{
    abstract class Entity : IEntity
    {
        public const int MaximumMsgSize = 1024;

        protected HttpContext _context;
        protected HttpRequest _request;
        protected HttpResponse _response;
        protected readonly string _extension;
        protected readonly string[] _segments;

        public Entity(HttpContext context)
        {
            this._context = context;
            this._request = context.Request;
            this._response = context.Response;
            this._extension = _request.Url.Query.Trim('/').TrimStart('?');

            string[] segments = _request.RawUrl.Split('/');

            // Drop the first entry, and one more when a query value is present.
            if (!String.IsNullOrEmpty(_extension))
                _segments = new string[segments.Length - 2];
            else
                _segments = new string[segments.Length - 1];

            Array.Copy(segments, segments.Length - _segments.Length, _segments, 0, _segments.Length);
        }

        #region IEntity Members

        public string Process()
        {
            string result = String.Empty;
            if (_context.Request.HttpMethod == "GET")
            {
                result = ProcessGetRequest();
            }

            else if (_context.Request.HttpMethod == "POST")
            {
                result = ProcessPostRequest();
            }

            else if (_context.Request.HttpMethod == "DELETE")
            {
                result = ProcessDeleteRequest();
            }

            return result;
        }

        protected virtual string ProcessGetRequest()
        {
            throw new MethodNotAllowedException();
        }

        protected virtual string ProcessPostRequest()
        {
            throw new MethodNotAllowedException();
        }

        protected virtual string ProcessDeleteRequest()
        {
            throw new MethodNotAllowedException();
        }

        #endregion
    }

}
