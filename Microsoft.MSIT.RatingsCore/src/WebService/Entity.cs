namespace Microsoft.MSIT.RatingsCore.WebService
{
    using System;
    using System.Web;
    using System.Globalization;
    using Microsoft.MSIT.Ratings;
    using Microsoft.MSIT.Ratings.Business;

    /// <summary>
    /// Base file class is used to exame the request and provide the intial dispatch 
    /// into secondard processing methods.
    /// </summary>
    public abstract partial class Entity : IEntity
    {
        protected string _verb;
        protected string _extension;
        protected string _xml;
        protected HttpContext _context;

        #region Constructors

        private Entity()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Entity"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        protected Entity(HttpContext context)
        {

            _context = context;
            Uri uri = _context.Request.Url;
            int offSet = uri.Segments[3].Length - 1;
            int segmentPosition = uri.ToString().IndexOf(uri.Segments[3]) + offSet;

            _verb = context.Request.RequestType;
            _extension = uri.ToString().Substring(segmentPosition, uri.ToString().Length - segmentPosition);

            if (HttpContext.Current.Request.Form["xml"] != null)
            {
                _xml = System.Web.HttpContext.Current.Request.Form["xml"];
            }
        }
        #endregion

        /// <summary>
        /// Determines where to send the request now taht it is guaranteed
        /// to be autentic and properly formed
        /// </summary>
        /// <returns></returns>
        public string Process()
        {
            switch (_verb.ToLower(CultureInfo.InvariantCulture))
            {
                case "put":
                case "delete":
                    break;
                case "get":
                    return ProcessGetRequest();
                case "post":
                    return ProcessPostRequest();
            }
            throw new MethodNotAllowedException(GlobalConstants.MethodNotAllowedExceptionMsg, 2000);
        }

        /// <summary>
        /// Processes the delete request.
        /// </summary>
        /// <returns></returns>
        protected virtual string ProcessDeleteRequest()
        {
            throw new MethodNotAllowedException(GlobalConstants.MethodNotAllowedExceptionMsg, 2000);
        }

        /// <summary>
        /// Processes the put request.
        /// </summary>
        /// <returns></returns>
        protected virtual string ProcessPutRequest()
        {
            throw new MethodNotAllowedException(GlobalConstants.MethodNotAllowedExceptionMsg, 2000);
        }

        /// <summary>
        /// Processes the post request.
        /// </summary>
        /// <returns></returns>
        protected virtual string ProcessPostRequest()
        {
            throw new MethodNotAllowedException(GlobalConstants.MethodNotAllowedExceptionMsg, 2000);
        }

        /// <summary>
        /// Processes the get request.
        /// </summary>
        /// <returns></returns>
        protected virtual string ProcessGetRequest()
        {
            throw new MethodNotAllowedException(GlobalConstants.MethodNotAllowedExceptionMsg, 2000);
        }
    }
}
