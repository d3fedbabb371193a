/*
 * Serves ratings web service requests. The fourth URL segment picks an entity from EntityFactory,
 * and that entity's Process result is written as uncached XML. SetErrorStatus turns exceptions
 * into HTTP status codes and a RatingServiceError XML body, and unexpected exceptions are also
 * logged.
 */
using Microsoft.MSIT.Ratings;
using Microsoft.Security.Application;
using System;
using System.Globalization;
using System.Web;

namespace Microsoft.MSIT.RatingsCore.WebService
{
    public class HttpHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            Uri url = context.Request.Url;

            // For /_layouts/Service.Ratings/User/src1, Uri.Segments is "/", "_layouts/",
            // "Service.Ratings/", "User/", "src1", so index 3 becomes "user" after trimming and
            // lowering. A shorter path throws here, outside the try.
            var entityName = url.Segments[3].Replace("/", String.Empty).ToLower(CultureInfo.InvariantCulture);
            var entity = EntityFactory.GetEntity(entityName, context);

            context.Response.Clear();
            context.Response.ContentType = "text/xml";
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            string responseText = String.Empty;
            try
            {
                responseText = entity.Process();
                context.Response.StatusCode = 200;
            }
            catch (MalformedServiceCallException ex)
            {
                SetErrorStatus(context, ex, 400);
            }
            catch (MethodNotAllowedException ex)
            {
                SetErrorStatus(context, ex, 405);
            }
            catch (UnauthorizedAccessException ex)
            {
                SetErrorStatus(context, ex, 401);
            }
            catch (RatingWebServiceException ex)
            {
                SetErrorStatus(context, ex, 405);
            }
            catch (RatingServiceException ex)
            {

                int code;
                // Rating error 1020 maps to 404, and every other rating service error maps to 405.
                if (ex.RatingErrorNumber == 1020)
                    code = 404;
                else
                    code = 405;
                SetErrorStatus(context, ex, code);
            }
            catch (Exception ex)
            {
                Microsoft.MSIT.Ratings.Utility.Log(System.Diagnostics.EventLogEntryType.Error,String.Format(CultureInfo.InvariantCulture, GlobalConstants.GenericError, ex.Message, ex.StackTrace));
                SetErrorStatus(context, ex, 500);
            }

            // On error, responseText is still empty, so only the XML written by SetErrorStatus
            // reaches the client.
            context.Response.Write(responseText);
        }

        private static void SetErrorStatus(HttpContext context, Exception e, int status)
        {
            string message = String.Empty;
            if (e is RatingServiceException)
            {
                RatingServiceException ratingE = e as RatingServiceException;
                // Error 10000 and non-rating exceptions get the generic service message in the
                // body, while StatusDescription still carries e.Message.
                if (ratingE.RatingErrorNumber == 10000)
                {
                    message = JSError(ratingE.RatingErrorNumber, GlobalConstants.GenericServiceError, context.Request.Url.ToString());
                }
                else
                {
                    message = JSError(ratingE.RatingErrorNumber, ratingE.Message, context.Request.Url.ToString());
                }
            }
            else
            {
                message = JSError(10000, GlobalConstants.GenericServiceError, context.Request.Url.ToString());
            }
            context.Response.StatusCode = status;
            context.Response.StatusDescription = e.Message;
            context.Response.Write(message);
        }

        private static string JSError(int errorNumber, string errorMsg, string url)
        {
            // AntiXss XML-encodes the message and URL before they are placed inside the elements,
            // and the number is formatted with the invariant culture.
            return String.Format(CultureInfo.InvariantCulture, 
                "<RatingServiceError><number>{0}</number><message>{1}</message><url>{2}</url></RatingServiceError>",
                errorNumber, AntiXss.XmlEncode(errorMsg), AntiXss.XmlEncode(url));
        }

        public bool IsReusable
        {
            // Returning false tells ASP.NET not to reuse one handler instance across requests.
            get { return false; }
        }
    }
}
