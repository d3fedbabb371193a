/*
 * A serializable RatingServiceException subtype that adds no state; its constructors only forward
 * the message, rating error number and optional inner exception to the base constructors.
 */
using System;

using System.Runtime.Serialization;

using System.Security.Permissions;

using Microsoft.MSIT.Ratings;

namespace Microsoft.MSIT.RatingsCore
{
    [Serializable]
    public class MethodNotAllowedException : RatingServiceException
    {
        public MethodNotAllowedException() {}

        public MethodNotAllowedException(string msg, int ratingErrorNumber)
            : base(msg, ratingErrorNumber) {}

        public MethodNotAllowedException(string msg, int ratingErrorNumber, Exception innerException)
            : base(msg, ratingErrorNumber, innerException) {}

        /// <summary>
        /// This protected constructor lets the runtime rebuild the exception from a
        /// SerializationInfo.
        /// </summary>
        protected MethodNotAllowedException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }
}
