/*
 * Declares the request, response and path-segment fields, plus a size constant, shared by Entity
 * subclasses.
 */
using Microsoft.MSIT.Ratings.Business;
using System;
using System.Web;

namespace Microsoft.MSIT.RatingsCore.WebService
{
    abstract partial class Entity : IEntity
    {
        public const int MaximumMsgSize = 1024;

        protected HttpRequest _request;
        protected HttpResponse _response;
        protected readonly string[] _segments;
    }

}
