/*
 * Exception raised by the ratings code. Besides the message it can carry a numeric
 * RatingErrorNumber, for example 1060 from InternalRatingDataService when a list item is checked
 * out.
 */
using System;

namespace Microsoft.MSIT.Ratings
{
    /// <summary>
    /// An exception that denotes an error in the Rating Store.
    /// </summary>
    [Serializable]
    public class RatingServiceException : Exception
    {
        /// <summary>
        /// Stays zero unless the setter or a constructor that takes ratingErrorNumber sets it.
        /// </summary>
        private int _ratingErrorNumber;

        /// <summary>
        /// Error numbers of the property providers: the user's account is not one the store may
        /// rate with, or the store that maps users to their LOB system id is not set up.
        /// </summary>
        public enum ErrorType
        {
            ReservedKeyInUse = 1070,
            LobSystemIdNotFound = 1080
        }

        public int RatingErrorNumber
        {
            get { return _ratingErrorNumber; }
            set { _ratingErrorNumber = value; }
        }

        #region Constructor

        public RatingServiceException()
        {
        }

        public RatingServiceException(string message)
            : base(message)
        {
        }

        public RatingServiceException(string message, int ratingErrorNumber)
            : base(message)
        {
            _ratingErrorNumber = ratingErrorNumber;
        }

        public RatingServiceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public RatingServiceException(string message, int ratingErrorNumber, Exception innerException)
            : base(message, innerException)
        {
            _ratingErrorNumber = ratingErrorNumber;
        }

        /// <summary>
        /// Serialization constructor used when a serialized exception is rebuilt; it passes
        /// everything to the base class.
        /// </summary>
        protected RatingServiceException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }
}
