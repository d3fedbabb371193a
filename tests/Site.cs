/*
 * Sends HTTP requests to the running site as a named user with basic authentication, and returns
 * the status, body and Location header as an Answer. Root comes from RATINGS_URL or falls back to
 * port 8080 on the local host. The other helpers build the service's XML posts for items and
 * ratings and read element text out of answers with regexes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Ratings.Tests
{
    /// <summary>Requests to the started site (tests/run.sh), as a named user of the stand-in sign-in.</summary>
    public static class Site
    {
        /// <summary>
        /// A web id and a list id joined by @. Tests use it both as csId and inside service paths.
        /// </summary>
        public const string ContentSource = "{6f1c9a8e-0c52-4a51-9d5e-2f4b1b3a0001}@{6f1c9a8e-0c52-4a51-9d5e-2f4b1b3a0002}";
        public const string Service = "/_layouts/Service.Ratings/";
        /// <summary>
        /// The content source is escaped once, so its braces and @ stay within one path segment.
        /// Item ids and subpaths are appended after the trailing slash.
        /// </summary>
        public static readonly string Items = Service + "rateditems/" + Uri.EscapeDataString(ContentSource) + "/";
        private static readonly string Root = Environment.GetEnvironmentVariable("RATINGS_URL") ?? "http://127.0.0.1:8080";

        public class Answer
        {
            public int Status;
            public string Body;
            public string Location;
            /// <summary>
            /// This is the error number from the service's error body, or null when the answer
            /// carries none.
            /// </summary>
            public string Number { get { Match m = Regex.Match(Body, "<number>(\\d+)</number>"); return m.Success ? m.Groups[1].Value : null; } }
        }

        public static Answer Get(string user, string path) { return Send(user, "GET", path, null); }

        public static Answer PostXml(string user, string path, string xml)
        {
            // The XML travels as the URL-encoded form field "xml", not as a raw request body.
            return Send(user, "POST", path, new Dictionary<string, string> { { "xml", xml } });
        }

        public static Answer Send(string user, string verb, string path, IDictionary<string, string> form)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Root + path);
            request.Method = verb;
            // With redirects off, a 302 comes back as it is, and tests follow Location themselves.
            request.AllowAutoRedirect = false;
            // The user name is prefixed with a fixed domain, and the password is the constant "x".
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("CONTOSO\\" + user + ":x"));
            // A non-GET request without a form is sent with an explicit zero Content-Length.
            if (form == null && verb != "GET") request.ContentLength = 0;
            if (form != null)
            {
                // Only the values are URL-encoded, so keys must already be safe in a form body.
                byte[] body = Encoding.UTF8.GetBytes(String.Join("&", form.Select(p => p.Key + "=" + HttpUtility.UrlEncode(p.Value))));
                request.ContentType = "application/x-www-form-urlencoded";
                using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            // A 4xx or 5xx status raises WebException, and its response is kept so the test still
            // gets an Answer. Failures with no response, such as a refused connection, propagate.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return new Answer { Status = (int)response.StatusCode, Body = reader.ReadToEnd(), Location = response.Headers["Location"] };
        }

        /// <summary>Adds the item (by its list item id) to the store as the given user.</summary>
        public static Answer AddItem(string user, int id)
        {
            // The item's title and url are built from its id. Posting an id that is already stored
            // answers 500.
            return PostXml(user, Items + id, "<RatedItem><itemId>" + id + "</itemId><title>Episode " + id + "</title><url>/Lists/PKSPodcasts/" + id + "</url></RatedItem>");
        }

        public static Answer Rate(string user, int id, int rating, string comment)
        {
            // A ratingid of 0 asks for a new rating. The comment is inserted as it is, so callers
            // must XML-escape it, for example writing &amp; for "&".
            return PostXml(user, Items + id + "/Ratings", "<Rating><ratingid>0</ratingid><rating>" + rating + "</rating><comment>" + comment + "</comment></Rating>");
        }

        public static string Value(string xml, string element)
        {
            // Only the first element whose content has no markup matches. Nested or self-closing
            // elements give null, and Values returns every match in document order.
            Match m = Regex.Match(xml, "<" + element + ">([^<]*)</" + element + ">");
            return m.Success ? m.Groups[1].Value : null;
        }

        public static string[] Values(string xml, string element)
        {
            return Regex.Matches(xml, "<" + element + ">([^<]*)</" + element + ">").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }
    }
}
