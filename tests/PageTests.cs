/*
 * Drives the site's pages over HTTP through Site and checks their markup. It covers download
 * redirects and counters, the web part page's parts and field controls, content query filtering
 * and paging, tool part settings that carry over to later requests, the moderation pages and a
 * list's ratings configuration. Tests that change shared page settings put them back in a finally
 * block by posting the same form again, because the site keeps those settings for every later
 * request. Submit imitates a browser postback: it fetches the form, gathers its posted fields,
 * applies the overrides and posts it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace Ratings.Tests
{
    /// <summary>The pages of 003, 005 and 006 and the web part page, as the stand-in host serves them.</summary>
    public class PageTests
    {
        /// <summary>
        /// One request serves two parts: List and ID pick the list item for the review part, and
        /// csId and itemId pick the rated item for the results part. Both ids point at item 1, so
        /// the download counters in DownloadRegistersAndCounts show up on this page.
        /// </summary>
        private static readonly string ItemPage = "/default.aspx?List=" + Uri.EscapeDataString("{6f1c9a8e-0c52-4a51-9d5e-2f4b1b3a0002}")
            + "&ID=1&csId=" + Uri.EscapeDataString(Site.ContentSource) + "&itemId=1";

        [Fact]
        public void DownloadRegistersAndCounts()
        {
            // Send turns automatic redirects off, so the 302 that Download.aspx returns can be
            // read here and its Location fetched by hand.
            string download = "/_layouts/Download.aspx?csId=" + Uri.EscapeDataString(Site.ContentSource) + "&itemId=1";
            Site.Answer first = Site.Get("alice", download);
            Assert.Equal(302, first.Status);
            Assert.Equal("/Lists/PKSPodcasts/episode1.txt", first.Location);
            Assert.Equal("Episode 1 of the podcast.\n", Site.Get("alice", first.Location).Body);
            // Item 2's download resolves to its own file, which shows that itemId picks the file
            // and is not just counted.
            Assert.Contains("Episode 2", Site.Get("alice", Site.Get("alice", download.Replace("itemId=1", "itemId=2")).Location).Body);
            // Together with the first request, item 1 now has three downloads from two distinct
            // users: two from the first user and one from a second user asking for
            // TransferMode=stream. The page therefore shows Total 3 and Unique 2.
            Site.Get("alice", download);
            Site.Get("bob", download + "&TransferMode=stream");

            string page = Site.Get("alice", ItemPage).Body;
            Assert.Contains("<strong>Total Downloads:</strong> 3", page);
            Assert.Contains("<strong>Unique Downloads:</strong> 2", page);

            // The item id 99 is not in the list, so the page answers 500 with a message about the
            // item id.
            Site.Answer unknown = Site.Get("alice", "/_layouts/Download.aspx?csId=" + Uri.EscapeDataString(Site.ContentSource) + "&itemId=99");
            Assert.Equal(500, unknown.Status);
            Assert.Contains("The Item Id provided", unknown.Body);
            // The FileName query R%26D%20notes.pdf decodes to "R&D notes.pdf", and the error
            // message echoes it HTML-encoded, which is why the expected text holds &amp;.
            Assert.Contains("The File \"R&amp;D notes.pdf\" does not exist", Site.Get("alice", "/_layouts/Download.aspx?csId="
                + Uri.EscapeDataString("{6f1c9a8e-0c52-4a51-9d5e-2f4b1b3a0001}@{6f1c9a8e-0c52-4a51-9d5e-2f4b1b3a0004}") + "&itemId=1&FileName=R%26D%20notes.pdf").Body);
            // A content source whose list id the site does not have yields the list id message
            // instead of the item or file message.
            Assert.Contains("The List Id provided", Site.Get("alice", "/_layouts/Download.aspx?csId=" + Uri.EscapeDataString("{6f1c9a8e-0c52-4a51-9d5e-2f4b1b3a0001}@{00000000-0000-0000-0000-000000000001}") + "&itemId=1").Body);
        }

        [Fact]
        public void WebPartPageRendersPartsAndFields()
        {
            // AddItem's answer is not checked, so if item 1 is already in the store the duplicate
            // add (500, as StoreErrorsBecomeStatusCodes shows) does not fail the test. The single
            // rating of 5 is what gives the expected '5.00','1'.
            Site.AddItem("carol", 1);
            Site.Rate("carol", 1, 5, "Loved it");
            string page = Site.Get("alice", ItemPage).Body;
            // Review part: the item of ?List=&ID= with the Rating field that the rating wrote back to the list.
            Assert.Contains("','Combined','review','','','" + Site.ContentSource + "','1','5.00','1');", page);
            // Results part: the service's answer for ?csId=&itemId=, encoded for the script.
            Assert.Contains("_xmlXsltTransform['results'].xmlHiddenField = \"%3CRatedItem%3E", page);
            // The ratings part is asserted the same way as the results part: its XML is
            // URL-encoded into a hidden-field string, so only the encoded opening tag is matched.
            Assert.Contains("_xmlXsltTransform['ratings'].xmlHiddenField = \"%3CRatingCollection%3E", page);
            // Content query part and the field controls of the item.
            Assert.Contains("<td>Episode 1</td>", page);
            // The field control gets the average and the count joined as "5.00,1", and the item
            // title URL-encoded, with the space becoming %20.
            Assert.Contains("renderListRatingControl('{6f1c9a8e-0c52-4a51-9d5e-2f4b1b3a0002}','5.00,1','1',\"Episode%201\"", page);
            // The item's url in the script of a list whose name holds a quote.
            Assert.Contains("\",'Lists/Host\\u0027sPicks/1_.000','',", Site.Get("alice", "/default.aspx?List=%7B6f1c9a8e-0c52-4a51-9d5e-2f4b1b3a0004%7D&ID=1").Body);
        }

        [Fact]
        public void ContentQueryFiltersAndSortsTogether()
        {
            // SO1=false sorts Title descending, and the BeginsWith filter keeps the Episode rows.
            // The regex collects the single digit of every row, so all six episodes must be
            // listed, in the order 6 down to 1.
            string page = Site.Get("alice", "/default.aspx?SF1=Title&SO1=false&FO1=BeginsWith&FF1=Title&FT1=Text&FV1=Episode").Body;
            Assert.Equal(new[] { "6", "5", "4", "3", "2", "1" }, Regex.Matches(page, "<td>Episode (\\d)</td>").Cast<Match>().Select(m => m.Groups[1].Value));
            // A query override of several lines with its own Where keeps it beside the filter.
            try
            {
                // The override spans several lines and brings its own Where. The Contains filter
                // on 3 must be combined with it, and the regex reads every td cell, so "Episode 3"
                // must be the only cell on the page.
                Submit("/default.aspx?edit=query", "Apply", "Query_HIDDEN", "<Where>\n<BeginsWith><FieldRef Name='Title' /><Value Type='Text'>Episode</Value></BeginsWith>\n</Where>");
                Assert.Equal(new[] { "Episode 3" }, Regex.Matches(Site.Get("alice", "/default.aspx?FO1=Contains&FF1=Title&FT1=Text&FV1=3").Body, "<td>([^<]*)</td>").Cast<Match>().Select(m => m.Groups[1].Value));
            }
            finally
            {
                // An empty Query_HIDDEN removes the override, so later tests see the unmodified
                // query.
                Submit("/default.aspx?edit=query", "Apply", "Query_HIDDEN", "");
            }
        }

        [Fact]
        public void ToolPartsAppliedAreReadOnLaterRequests()
        {
            // The review tool part's select has a generated name, so the name is read from the
            // edit page rather than written into the test.
            string configuration = Regex.Match(Site.Get("alice", "/default.aspx?edit=review").Body, "<select name=\"([^\"]+)\"").Groups[1].Value;
            try
            {
                Submit("/default.aspx?edit=query", "Apply", "txt_pageSize", "2");
                Submit("/default.aspx?edit=review", "Apply", configuration, "Reviews");
                // Each Submit is a separate postback to its own edit page. All three settings have
                // to persist before the later GETs read them.
                Submit("/default.aspx?edit=roles", "Apply", "drpAdministrationGroup", "Ratings Moderators", "drpPageWebParts", "query");

                // pg=2 asks for the second page under the page size of 2. Because every td cell is
                // collected, the two expected values must be the whole of that page.
                string page = Site.Get("carol", "/default.aspx?pg=2").Body;
                Assert.Equal(new[] { "Carol Editor", "Episode 1" }, Regex.Matches(page, "<td>([^<]*)</td>").Cast<Match>().Select(m => m.Groups[1].Value));
                // The review part's loader now receives the configuration name chosen in the
                // review tool part, not the default.
                Assert.Contains("LoadContentRatingReview('Reviews','Combined','review'", page);
                // The page is requested as a second user after the roles change, and it must carry
                // no element of class cbq.
                Assert.DoesNotContain("class=\"cbq\"", Site.Get("bob", "/default.aspx").Body);
            }
            finally
            {
                // An empty page size, the @DefaultSettings$ configuration and removed role fields
                // (null drops them from the form) return the three parts to the state that other
                // tests expect.
                Submit("/default.aspx?edit=query", "Apply", "txt_pageSize", "");
                Submit("/default.aspx?edit=review", "Apply", configuration, "@DefaultSettings$");
                Submit("/default.aspx?edit=roles", "Apply", "drpAdministrationGroup", null, "drpPageWebParts", null);
            }
        }

        [Fact]
        public void ModifyRatingsSearchesAndProcessRatingSavesTheComment()
        {
            // Item 6 is used only here, so the search below finds only this rating's comment.
            Site.AddItem("alice", 6);
            // Rate puts the comment into the XML as it is, so &amp; arrives as "&". The answer
            // echoes the new rating, and its ratingid is read out.
            string ratingId = Site.Value(Site.Rate("alice", 6, 4, "Searchable podcast words &amp; more").Body, "ratingid");

            // The first GET supplies the page's __VIEWSTATE, which the POST sends back so the
            // request is handled as a postback of that form.
            Site.Answer empty = Site.Get("alice", "/_layouts/ModifyRatings.aspx");
            // hdnSearch set to 1 runs the search, filtering on comment text with the user filter
            // left empty. The result must link to ProcessRating for the new rating id.
            Site.Answer found = Site.Send("alice", "POST", "/_layouts/ModifyRatings.aspx", new Dictionary<string, string>
            {
                { "__VIEWSTATE", Field(empty.Body, "__VIEWSTATE") }, { "hdnSearch", "1" },
                { "txtCommentData", "podcast" }, { "txtUserData", "" },
            });
            Assert.Contains("ProcessRating.aspx?RatingId=" + ratingId, found.Body);
            Assert.Contains("Searchable podcast words", found.Body);

            string process = "/_layouts/ProcessRating.aspx?RatingId=" + ratingId;
            Site.Answer shown = Site.Get("alice", process);
            Assert.Contains("Alice Reader", shown.Body);
            // The stored "&" comes back HTML-encoded inside the textarea.
            Assert.Contains("Searchable podcast words &amp; more</textarea>", shown.Body);
            // Send URL-encodes the value, so the literal "&" in "Edited & approved" reaches the
            // page intact.
            Site.Answer saved = Site.Send("alice", "POST", process, new Dictionary<string, string>
            {
                { "__VIEWSTATE", Field(shown.Body, "__VIEWSTATE") }, { "txtRatingCommentValue", "Edited & approved" }, { "btnSubmit", "Save" },
            });
            Assert.Contains("ClosePopUp('true');", saved.Body);
            // The saved comment is stored HTML-encoded ("&amp;"), and the service's XML then
            // writes its & and ; as numeric references, giving "&#38;amp&#59;".
            Assert.Equal("Edited &#38;amp&#59; approved", Site.Value(Site.Get("alice", Site.Items + "6/user").Body, "comment"));

            // Without a RatingId the page falls back to -1 and reports that no rating exists.
            Assert.Contains("There is no Rating data available for Ratingid -1", Site.Get("alice", "/_layouts/ProcessRating.aspx").Body);
        }

        [Fact]
        public void RatingsConfigEnablesAndDisablesRatingsOfAList()
        {
            // The list id is URL-encoded with its braces, ready to add to both page paths.
            const string list = "List=%7B6f1c9a8e-0c52-4a51-9d5e-2f4b1b3a0003%7D";
            string page = Site.Get("alice", "/_layouts/RatingsConfig.aspx?" + list).Body;
            // Before any change, the list shows Stars.ascx as its selected skin and ratings turned
            // on.
            Assert.Contains("<option selected=\"selected\" value=\"Stars.ascx\">", page);
            Assert.Contains("enableRatings = true;", page);

            // Choosing the Reviews configuration with the box checked adds the three rating
            // columns to the list, which the item's field page then shows by title.
            Submit("/_layouts/RatingsConfig.aspx?" + list, "btnSubmit", "drpConfiguration", "Reviews", "chkEnableRatings", "on");
            string fields = Site.Get("alice", "/default.aspx?" + list + "&ID=1").Body;
            Assert.Contains("title=\"Rating\"", fields);
            Assert.Contains("title=\"AverageRating\"", fields);
            Assert.Contains("title=\"TotalRatings\"", fields);
            // The list's configuration is read back from the service by the -x-@ path with
            // isListId=true. It is no longer the default set, and it has rerating turned off.
            string configuration = Site.Get("alice", Site.Service + "config/-x-@6f1c9a8e-0c52-4a51-9d5e-2f4b1b3a0003/?isListId=true").Body;
            Assert.Equal("False", Site.Value(configuration, "isDefault"));
            Assert.Equal("false", Site.Value(configuration, "EnableRerating"));
            Assert.Contains("<span id=\"lblCurrentConfigurationValue\">Reviews</span>", Site.Get("alice", "/_layouts/RatingsConfig.aspx?" + list).Body);

            // A null drops chkEnableRatings from the form, just as an unchecked box is not posted,
            // and this turns ratings off for the list.
            Submit("/_layouts/RatingsConfig.aspx?" + list, "btnSubmit", "chkEnableRatings", null);
            Assert.DoesNotContain("title=\"Rating\"", Site.Get("alice", "/default.aspx?" + list + "&ID=1").Body);
        }

        /// <summary>Posts the page's form as a browser does, with the named fields changed (null leaves one out), by the named button.</summary>
        private static void Submit(string path, string button, params string[] changes)
        {
            // The form is always fetched and posted as the same user, so the hidden fields match
            // the session that posts them.
            string page = Site.Get("alice", path).Body;
            // The clicked button's name must be in the form for its server event to fire; its
            // value does not matter.
            Dictionary<string, string> form = new Dictionary<string, string> { { button, "x" } };
            foreach (Match input in Regex.Matches(page, "<input [^>]*>"))
            {
                string type = Attribute(input.Value, "type"), name = Attribute(input.Value, "name");
                // As in a browser, only text and hidden inputs and checked boxes or radios are
                // sent. A checked checkbox posts "on", and other values are HTML-decoded because
                // the page writes them encoded.
                if (name != null && (type == "text" || type == "hidden" || input.Value.Contains("checked=")))
                    form[name] = type == "checkbox" ? "on" : HttpUtility.HtmlDecode(Attribute(input.Value, "value") ?? "");
            }
            // Singleline lets the dot span the option lines, and the lazy match stops at the first
            // </select>. A select with no option marked selected adds nothing.
            foreach (Match select in Regex.Matches(page, "<select name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                Match selected = Regex.Match(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (selected.Success) form[select.Groups[1].Value] = HttpUtility.HtmlDecode(selected.Groups[1].Value);
            }
            // The changes are name and value pairs, so an odd count throws. A null value removes
            // the name, and any other value sets or adds it.
            for (int i = 0; i < changes.Length; i += 2)
                if (changes[i + 1] == null) form.Remove(changes[i]); else form[changes[i]] = changes[i + 1];
            // A postback that fails on the server fails the test here.
            Assert.Equal(200, Site.Send("alice", "POST", path, form).Status);
        }

        private static string Attribute(string tag, string name)
        {
            // The leading space makes the name match a whole attribute, so a search for name does
            // not hit data-name. Only double-quoted values are found, and null means the attribute
            // is absent.
            Match m = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static string Field(string html, string name)
        {
            // This matches only when name, id and value appear in that order with the same name,
            // as the hidden form fields are rendered. It returns an empty string when nothing
            // matches.
            return Regex.Match(html, "name=\"" + name + "\" id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value;
        }
    }
}
