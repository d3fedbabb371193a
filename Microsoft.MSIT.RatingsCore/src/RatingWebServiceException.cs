/*
 * A serializable RatingServiceException subtype with no behavior of its own; every constructor
 * passes its arguments straight to the matching base constructor.
 */
using System;
using System.Runtime.Serialization;

using System.Security.Permissions;

using Microsoft.MSIT.Ratings;

namespace Microsoft.MSIT.RatingsCore
{
    [Serializable]
    public class RatingWebServiceException : RatingServiceException
    {
        public RatingWebServiceException()
        {
        }

        public RatingWebServiceException(string msg, int ratingErrorNumber) : base(msg, ratingErrorNumber)
        {
        }

        public RatingWebServiceException(string msg, int ratingErrorNumber, Exception innerException) : base(msg, ratingErrorNumber, innerException)
        {
        }

        /// <summary>
        /// Needed by the serialization runtime to reconstruct the exception; all state is restored
        /// by the base class.
        /// </summary>
        protected RatingWebServiceException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
