/*
 * Handles rated-item requests by splitting the path extension on '/'. The number of parts selects
 * the operation, and fixed positions carry the IDs: 1 is the content source, 2 the rated item, 3 a
 * rating ID or user selector, and 5 an evaluation flag. For GET, 3 parts return an item or a
 * batch, 4 return ratings and 5 return comments; any query string switches to the batch or paged
 * variant. For POST, the form digest is checked first, then 3 parts add an item, 4 insert or
 * update a rating, 5 add a comment and 6 record an evaluation. Each handler returns the affected
 * object's XML and disposes the objects it opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.MSIT.Ratings;
using Microsoft.MSIT.Ratings.Business;
using Microsoft.SharePoint;
namespace Microsoft.MSIT.RatingsCore.WebService
{
    class EntityRatedItems : Entity
    {
        #region Private Members
        /// <summary>
        /// Set from part 1 of the extension by each handler before it calls into the business
        /// layer.
        /// </summary>
        string _contentSourceId;
        #endregion

        #region Constructors
        public EntityRatedItems(HttpContext context)
            : base(context)
        {
        }
        /// <summary>
        /// Processes the get request.
        /// </summary>
        /// <returns></returns>
        protected override string ProcessGetRequest()
        {
            // Only the count of parts is checked here; the handlers read parts by fixed index.
            string[] extentionSplits = _extension.Split(new char[] { '/' });
            switch (extentionSplits.Length)
            {
                case 5: //http://localhost/ContentRatings/_layouts/ratingsws/RatedItems/00010002-0001-0000-c000-000000000046/38073c69-c4f1-466c-9422-b0578d3e5ecb/Comments
                    // Any query-string parameter at all, even an unrelated one, selects the paged
                    // variant.
                    if (_context.Request.QueryString.Count == 0)
                        return GetComments(extentionSplits);
                    return GetCommentsPage(extentionSplits);
                case 4: //http://localhost/ContentRatings/_layouts/ratingsws/RatedItems/00010002-0001-0000-c000-000000000046/38073c69-c4f1-466c-9422-b0578d3e5ecb/Ratings
                    if (_context.Request.QueryString.Count == 0)
                        return GetRatings(extentionSplits);
                    return GetRatingsPage(extentionSplits);

                case 3: //http://localhost/ContentRatings/_layouts/ratingsws/RatedItems/00010002-0001-0000-c000-000000000046/38073c69-c4f1-466c-9422-b0578d3e5ecb
                    if (_context.Request.QueryString.Count == 0)
                        return GetItem(extentionSplits);
                    else
                        return GetObjects(extentionSplits);
                default:
                    // Any other number of parts is rejected with error 3000.
                    throw new MalformedServiceCallException(
                        GlobalConstants.BadAddressError,
                        3000);

            }

        }

        /// <summary>
        /// Processes the post request.
        /// </summary>
        /// <returns></returns>
        protected override string ProcessPostRequest()
		{
            
			SPWeb webSite = SPContext.Current.Web;
			// The form digest is validated before any data is changed; a failed check throws
			// UnauthorizedAccessException.
			if (!webSite.ValidateFormDigest())
 		            throw new UnauthorizedAccessException();
        
            // The posted body is re-read from this request's form field "xml", which the rating,
            // comment and item handlers below parse.
            _xml = _context.Request.Form["xml"];
            string[] extentionSplits = _extension.Split(new char[] { '/' });
            switch (extentionSplits.Length)
            {
                case 6:
                    return PostEval(extentionSplits);

                case 5:
                    return PostComment(extentionSplits);
                case 4:
                    return PostRating(extentionSplits);
                case 3:
                    return PostItem(extentionSplits);
                default:
                    throw new MalformedServiceCallException(
                        GlobalConstants.BadAddressError,
                        3000);
            }
            
        }
        /// <summary>
        /// Part 3 is the rating ID and part 5 the evaluation flag. bool.Parse accepts "true" or
        /// "false" in any case and throws on anything else.
        /// </summary>
        private string PostEval(string[] extentionSplits)
        {
            _contentSourceId = extentionSplits[1];

            int ratingId = Convert.ToInt32(extentionSplits[3], CultureInfo.InvariantCulture);

            bool evaluationBoolean = bool.Parse(extentionSplits[5]);

            string lobUserId = Utility.LobUserIdProvider.LobUserId;

            using (Rating rtg = RatingContentSource.GetRating(_contentSourceId, ratingId))
            {
                // The evaluation is recorded for the calling user, and the rating's XML is
                // returned after the change.
                rtg.AddEvaluation(evaluationBoolean, lobUserId);
                return rtg.Xml;
            }
        }

        /// <summary>
        /// Creates a rated item from the posted XML, persists it with Update, then returns its XML.
        /// </summary>
        private string PostItem(string[] extentionSplits)
        {
            _contentSourceId = extentionSplits[1];
            using (RatingContentSource ratingCs = new RatingContentSource(_contentSourceId))
            {
                using (RatedItem itm = ratingCs.AddItem(_xml))
                {
                    itm.Update();
                    return itm.Xml;
                }
            }
        }

        /// <summary>
        /// Posts the rating.
        /// </summary>
        /// <param name="extentionSplits">The extention splits.</param>
        /// <returns></returns>
        private string PostRating(string[] extentionSplits)
        {
            _contentSourceId = extentionSplits[1];
            string rateditemId = extentionSplits[2];
            string lobUserId = Utility.LobUserIdProvider.LobUserId;
            string updatedRatingNode;
            XmlDocument inputDocument = new XmlDocument();
            inputDocument.XmlResolver = null;
            inputDocument.LoadXml(_xml);
            // The posted <Rating> must contain a numeric ratingid. A value above zero updates that
            // rating; zero or less inserts a new one for the caller.
            int ratingId = int.Parse(inputDocument.SelectSingleNode("/Rating/ratingid").InnerText, CultureInfo.InvariantCulture);
            if (ratingId > 0)
            {
                // this is an update
                using (Rating rtg = RatingContentSource.GetRating(_contentSourceId, ratingId))
                {
                    // Only the rating's owner may update it. The user IDs are compared ignoring
                    // case, and a mismatch throws error 4001.
                    if (string.Compare(rtg.Account.LobUserId, lobUserId, true, CultureInfo.InvariantCulture) != 0)
                    {
                        throw new RatingWebServiceException(
                            GlobalConstants.EntityRatedItem_RatingAccessError,
                            4001);
                    }

                    rtg.Xml = _xml;
                    rtg.Update();
                    updatedRatingNode = rtg.Xml;
                }
            }
            else
            {
                // this is an insert
                using (RatedItem rtdItm = RatingContentSource.GetItem(_contentSourceId, rateditemId))
                {
                    // The new rating is created under the calling user's ID, then filled from the
                    // posted XML.
                    using (Rating rtg = rtdItm.Ratings.Add(Utility.LobUserIdProvider.LobUserId))
                    {
                        rtg.Xml = _xml;
                        try
                        {
                            rtg.Update();
                        }
                        catch (System.Data.SqlClient.SqlException ex)
                        {
                            // SQL error number 50003 is reported as RatingServiceException 1030
                            // (IndexViolationError); any other SQL error is rethrown with its
                            // original stack.
                            if (ex.Number == 50003)
                            {
                                throw new RatingServiceException(GlobalConstants.IndexViolationError, 1030);
                            }
                            throw;
                        }
                        updatedRatingNode = rtg.Xml;
                    }
                }
            }

            return updatedRatingNode;
        }

        /// <summary>
        /// Posts the comment.
        /// </summary>
        /// <param name="extentionSplits">The extention splits.</param>
        /// <returns></returns>
        private string PostComment(string[] extentionSplits)
        {
            _contentSourceId = extentionSplits[1];
            int ratingId = System.Convert.ToInt32(extentionSplits[3], CultureInfo.InvariantCulture);

            string lobUserId = Utility.LobUserIdProvider.LobUserId;
            XmlDocument inputDocument = new XmlDocument();
            inputDocument.XmlResolver = null;
            inputDocument.LoadXml(_xml);
            int commentId = int.Parse(inputDocument.SelectSingleNode("/RatingComment/commentid").InnerText, CultureInfo.InvariantCulture);
            // Comments can only be added: a posted commentid above zero is refused with error
            // 2000.
            if (commentId > 0)
            {
                throw new MethodNotAllowedException(GlobalConstants.EntityRatedItem_UpdateNotAllowed, 2000);
            }

            using (Rating rtg = RatingContentSource.GetRating(_contentSourceId, ratingId))
            {
                // The comment is created under the caller's ID on the rating named by part 3,
                // filled from the posted XML and saved.
                RatingComment rtgCmt = rtg.RatingComments.Add(lobUserId);
                rtgCmt.Xml = _xml;
                rtgCmt.Update();
                return rtgCmt.Xml;
            }
        }
        #endregion

        #region Private Get Methods

        /// <summary>
        /// Gets the item.
        /// </summary>
        /// <param name="extentionSplits">The extention splits.</param>
        /// <returns></returns>
        private string GetItem(string[] extentionSplits)
        {
            // Part 2 is passed through as the item identifier, and the item's full XML is
            // returned.
            _contentSourceId = extentionSplits[1];
            string contentItemId = extentionSplits[2];

            // Returns an individual item (Element id in list)
            using (RatedItem rtdItm = RatingContentSource.GetItem(_contentSourceId, contentItemId))
            {
                return rtdItm.Xml;
            }
        }

        /// <summary>
        /// Gets the comments.
        /// </summary>
        /// <param name="extentionSplits">The extention splits.</param>
        /// <returns></returns>
        private string GetComments(string[] extentionSplits)
        {
            //http://localhost/ContentRatings/_layouts/ratingsws/RatedItem/00000001-0001-0000-c000-000000000046/38073c69-c4f1-466c-9422-b0578d3e5ecb/Ratings/13/Comments
            _contentSourceId = extentionSplits[1];
            // Part 3 must be an integer rating ID; a non-numeric value throws FormatException.
            int ratingId = System.Convert.ToInt32(extentionSplits[3], CultureInfo.InvariantCulture);
            using (Rating rtg = RatingContentSource.GetRating(_contentSourceId, ratingId))
            {
                return rtg.RatingComments.Xml;
            }
        }

        /// <summary>
        /// Gets the comments page.
        /// </summary>
        /// <param name="extentionSplits">The extention splits.</param>
        /// <returns></returns>
        private string GetCommentsPage(string[] extentionSplits)
        {
            //.../_layouts/ratingsws/RatedItems/{guid ratingcs}/{guid ratedItem}/Ratings/{int ratingid}/Comments/?page=1&size=10&sort=createddate&dir=desc';
            _contentSourceId = extentionSplits[1];
            string page = _context.Request.QueryString["page"];
            string size = _context.Request.QueryString["size"];
            string sort = _context.Request.QueryString["sort"];
            string dir = _context.Request.QueryString["dir"];

            // Convert.ToInt32 returns 0 for a missing page or size and throws for non-numeric
            // text. Sort and dir are passed on as given.
            int pageInt = System.Convert.ToInt32(page, CultureInfo.InvariantCulture);
            int sizeInt = System.Convert.ToInt32(size, CultureInfo.InvariantCulture);

            int ratingId = System.Convert.ToInt32(extentionSplits[3], CultureInfo.InvariantCulture);

            using (Rating rtg = RatingContentSource.GetRating(_contentSourceId, ratingId, pageInt, sizeInt, sort, dir))
            {
                return rtg.RatingComments.Xml;
            }
        }

        /// <summary>
        /// Gets the objects.
        /// </summary>
        /// <param name="extentionSplits">The extention splits.</param>
        /// <returns></returns>
        private string GetObjects(string[] extentionSplits)
        {
            // object=rateditem returns the rated items named in itemids. Any other or missing
            // value returns the caller's ratings for those IDs, wrapped by Serialize.
            string objectType = _context.Request.QueryString["object"];

            _contentSourceId = extentionSplits[1];
            string stringOfRateditemsIds = _context.Request.QueryString["itemids"];

            switch (objectType)
            {
                case "rateditem":
                    using (RatingContentSource ratingCs = new RatingContentSource(_contentSourceId))
                    {
                        return ratingCs.GetRatedItemCollectionXml(stringOfRateditemsIds);
                    }
                default:
                    return Serialize(RatingCollection.GetRatingsByIdList(stringOfRateditemsIds, _contentSourceId, Utility.LobUserIdProvider.LobUserId));
            }
        }

        /// <summary>
        /// Gets the ratings.
        /// </summary>
        /// <param name="extentionSplits">The extention splits.</param>
        /// <returns></returns>
        /// /// <remarks>
        ///URI = "http://localhost/ContentRatings/_layouts/ratingsws/
        ///ContentSource/00000001-0001-0000-c000-000000000046/38073c69-c4f1-466c-9422-b0578d3e5ecb
        ///
        ///URI = http://localhost/ContentRatings/_layouts/ratingsws/RatedItems/
        ///00000001-0001-0000-c000-000000000046/38073c69-c4f1-466c-9422-b0578d3e5ecb/Ratings
        /// </remarks>
        private string GetRatings(string[] extentionSplits)
        {
            string contentItemId = extentionSplits[2];
            string filterLobUserId = Utility.LobUserIdProvider.LobUserId;
            _contentSourceId = extentionSplits[1];
            // An empty part 3, as in a trailing slash, returns every rating on the item.
            if (string.IsNullOrEmpty(extentionSplits[3]))
            {
                using (RatedItem rtdItm = RatingContentSource.GetItem(_contentSourceId, contentItemId))
                {
                    return rtdItm.Ratings.Xml;
                }
            }
            // The comparison is case-sensitive: exactly "user" keeps the caller's own ID, while
            // any other text, "User" included, is used as the user ID whose rating is returned.
            if (string.Compare(extentionSplits[3], "user", false, CultureInfo.InvariantCulture) != 0)
            {
                filterLobUserId = extentionSplits[3];
            }

            using (RatedItem rtdItm = RatingContentSource.GetItem(_contentSourceId, contentItemId))
            {
                // The ratings collection is indexed by user ID, and that user's single rating is
                // returned.
                using (Rating rtg = rtdItm.Ratings[filterLobUserId])
                {
                    return rtg.Xml;
                }
            }

        }
        /// <summary>
        /// Gets the ratings page.
        /// </summary>
        /// <param name="extentionSplits">The extention splits.</param>
        /// <returns></returns>
        private string GetRatingsPage(string[] extentionSplits)
        {
            string contentItemId = extentionSplits[2];

            string filterUserId = Utility.LobUserIdProvider.LobUserId;
            _contentSourceId = extentionSplits[1];
            string page = _context.Request.QueryString["page"];
            string size = _context.Request.QueryString["size"];
            string sort = _context.Request.QueryString["sort"];
            string dir = _context.Request.QueryString["dir"];
            int pageNumber = System.Convert.ToInt32(page, CultureInfo.InvariantCulture);
            int pageSize = System.Convert.ToInt32(size, CultureInfo.InvariantCulture);

            // Page number and size default to 0 when missing, because Convert.ToInt32 returns 0
            // for a null string.
            using (RatedItem rtdItm = RatingContentSource.GetItem(_contentSourceId,
                contentItemId, pageNumber, pageSize, sort, dir))
            {
                return rtdItm.Ratings.Xml;
            }
        }

        #endregion

        /// <summary>
        /// Serializes the specified ratings.
        /// </summary>
        /// <param name="ratings">The ratings.</param>
        /// <returns></returns>
        private string Serialize(IList<Rating> ratings)
        {
            // Concatenates each rating's XML inside <RatingCollection><ratings>; an empty list
            // yields only the two wrapper elements.
            StringBuilder sb = new StringBuilder();
            sb.Append("<RatingCollection><ratings>");
            foreach (Rating ratingInstance in ratings)
            {
                sb.Append(ratingInstance.Xml);
            }
            sb.Append("</ratings></RatingCollection>");
            return sb.ToString();
        }
    }
}
