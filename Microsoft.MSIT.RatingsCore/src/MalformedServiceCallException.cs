/*
 * A serializable RatingServiceException subtype with no members of its own; each constructor
 * forwards its message, rating error number and inner exception to the base class unchanged.
 */
using System;

using System.Runtime.Serialization;

using System.Security.Permissions;

using Microsoft.MSIT.Ratings;

namespace Microsoft.MSIT.RatingsCore
{
    [Serializable]
    public class MalformedServiceCallException : RatingServiceException
    {
        public MalformedServiceCallException() {}

        public MalformedServiceCallException(string msg, int ratingErrorNumber)
            : base(msg, ratingErrorNumber) {}

        public MalformedServiceCallException(string msg, int ratingErrorNumber, Exception innerException)
            : base(msg, ratingErrorNumber, innerException) {}

        /// <summary>
        /// Deserialization constructor, which a [Serializable] exception needs so it can be rebuilt
        /// from serialized data.
        /// </summary>
        protected MalformedServiceCallException(SerializationInfo info, StreamingContext context) : base(info, context)
        {}
    }
}
