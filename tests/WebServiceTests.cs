/*
 * Drives the REST service at its URL paths. It covers adding items and ratings, paging and
 * sorting, comments and evaluations, store errors turned into statuses with error numbers,
 * malformed paths and verbs, user lookup, configuration sets and skins. Parallel runs are off for
 * the whole assembly because every test shares one running site and store, and some of them change
 * that shared state.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ratings.Tests
{
    /// <summary>The web service at /_layouts/Service.Ratings/ (003's HttpHandler and entities, 004's store,
    /// through SqlClient, the SQL Server stand-in and PostgreSQL). Each test uses its own item.</summary>
    public class WebServiceTests
    {
        [Fact]
        public void RatedItemAddRateAndRead()
        {
            // AddItem's answer echoes the item, including its title.
            Site.Answer item = Site.AddItem("alice", 2);
            Assert.Equal(200, item.Status);
            Assert.Equal("Episode 2", Site.Value(item.Body, "title"));
            Assert.Equal(200, Site.Rate("alice", 2, 4, "Good").Status);
            Assert.Equal(200, Site.Rate("bob", 2, 2, "Fair").Status);

            string read = Site.Get("alice", Site.Items + "2").Body;
            // Two ratings of 4 and 2 average to (4+2)/2 = 3, and the count is 2.
            Assert.Equal("3", Site.Value(read, "averageRating"));
            Assert.Equal("2", Site.Value(read, "totalRatings"));
            // The trailing slash lists every rating of the item; this asserts the order 2 then 4.
            Assert.Equal(new[] { "2", "4" }, Site.Values(Site.Get("alice", Site.Items + "2/").Body, "rating"));
            // The /user path returns the calling user's own rating, so the second user gets 2.
            Assert.Equal("2", Site.Value(Site.Get("bob", Site.Items + "2/user").Body, "rating"));
            // The object and itemids queries select what is returned; the path segment before them
            // is just x.
            Assert.Equal("Episode 2", Site.Value(Site.Get("bob", Site.Items + "x?object=rateditem&itemids=2").Body, "title"));
            Assert.Equal("4", Site.Value(Site.Get("alice", Site.Items + "x?object=rating&itemids=2").Body, "rating"));
        }

        [Fact]
        public void RatingsPageIsSortedAndCut()
        {
            Site.AddItem("alice", 3);
            Site.Rate("alice", 3, 5, "Top");
            Site.Rate("bob", 3, 1, "Low");
            Site.Rate("carol", 3, 3, "Middle");

            // Ratings of 5, 1 and 3 sorted descending in pages of 2 give [5, 3] on page 1 and [1]
            // on page 2, while ascending order starts with [1, 3].
            Assert.Equal(new[] { "5", "3" }, Site.Values(Site.Get("alice", Site.Items + "3/Ratings?page=1&size=2&sort=rating&dir=desc").Body, "rating"));
            Assert.Equal(new[] { "1" }, Site.Values(Site.Get("alice", Site.Items + "3/Ratings?page=2&size=2&sort=rating&dir=desc").Body, "rating"));
            Assert.Equal(new[] { "1", "3" }, Site.Values(Site.Get("alice", Site.Items + "3/Ratings?page=1&size=2&sort=rating&dir=asc").Body, "rating"));
            // An unknown sort falls back to the creation date, newest first.
            Assert.Equal(new[] { "3", "1", "5" }, Site.Values(Site.Get("alice", Site.Items + "3/Ratings?page=1&size=5&sort=x&dir=x").Body, "rating"));
        }

        [Fact]
        public void CommentsAndEvaluationsOfARating()
        {
            Site.AddItem("alice", 4);
            // Rate's answer holds the new rating's id, which becomes the path of its comments and
            // evaluations.
            string ratingId = Site.Value(Site.Rate("alice", 4, 3, "Worth it").Body, "ratingid");
            string rating = Site.Items + "4/" + ratingId;

            Assert.Equal(200, Site.PostXml("bob", rating + "/Comments", "<RatingComment><commentid>0</commentid><comment>Agreed</comment></RatingComment>").Status);
            Site.PostXml("carol", rating + "/Comments", "<RatingComment><commentid>0</commentid><comment>Bah</comment></RatingComment>");
            // The default order is newest first, so the later "Bah" comes before "Agreed".
            Assert.Equal(new[] { "Bah", "Agreed" }, Site.Values(Site.Get("alice", rating + "/Comments").Body, "comment"));
            // Sorted descending by text, "Bah" comes after "Agreed" in the alphabet, so with a
            // page size of 1 it is the only comment returned.
            Assert.Equal(new[] { "Bah" }, Site.Values(Site.Get("alice", rating + "/Comments?page=1&size=1&sort=comment&dir=desc").Body, "comment"));
            // A comment is only added, never updated.
            Assert.Equal(405, Site.PostXml("bob", rating + "/Comments", "<RatingComment><commentid>1</commentid><comment>x</comment></RatingComment>").Status);

            // Each evaluation answer carries the running counts: one positive after the first,
            // then a total of two once a false one is added.
            Site.Answer eval = Site.PostXml("bob", rating + "/Evaluation/true", "<x/>");
            Assert.Equal("1", Site.Value(eval.Body, "positiveevals"));
            Assert.Equal("2", Site.Value(Site.PostXml("carol", rating + "/Evaluation/false", "<x/>").Body, "totalevals"));
            Site.Answer again = Site.PostXml("bob", rating + "/Evaluation/true", "<x/>");
            // A second evaluation by the same user is refused with 1040.
            Assert.Equal(405, again.Status);
            Assert.Equal("1040", again.Number);
            // The rater evaluating their own rating is refused with 1050.
            Assert.Equal("1050", Site.PostXml("alice", rating + "/Evaluation/true", "<x/>").Number);
        }

        [Fact]
        public void StoreErrorsBecomeStatusCodes()
        {
            // An unknown item answers 404 with error number 1020.
            Site.Answer missing = Site.Get("alice", Site.Items + "99");
            Assert.Equal(404, missing.Status);
            Assert.Equal("1020", missing.Number);

            Site.AddItem("alice", 5);
            // Adding an item that already exists answers 500.
            Assert.Equal(500, Site.AddItem("alice", 5).Status);
            string ratingId = Site.Value(Site.Rate("alice", 5, 2, "Mine").Body, "ratingid");
            // A second new rating (ratingid 0) from the same user is refused with 1030.
            Site.Answer twice = Site.Rate("alice", 5, 3, "Again");
            Assert.Equal(405, twice.Status);
            Assert.Equal("1030", twice.Number);
            // Another user posting the existing ratingid is refused, and the rating stays 2.
            Site.Answer others = Site.PostXml("bob", Site.Items + "5/Ratings", "<Rating><ratingid>" + ratingId + "</ratingid><rating>1</rating><comment>Mine now</comment></Rating>");
            Assert.Equal(405, others.Status);
            Assert.Equal("2", Site.Value(Site.Get("alice", Site.Items + "5/user").Body, "rating"));
            // The owner's update passes its ratingid. The comment's &lt;b&gt; decodes to <b> when
            // the XML is parsed, before it is stored.
            Assert.Equal(200, Site.PostXml("alice", Site.Items + "5/Ratings", "<Rating><ratingid>" + ratingId + "</ratingid><rating>1</rating><comment>Changed &lt;b&gt;</comment></Rating>").Status);
            string changed = Site.Get("alice", Site.Items + "5/user").Body;
            Assert.Equal("1", Site.Value(changed, "rating"));
            // An edited comment is stored encoded, as an added one is.
            Assert.Equal("Changed &#38;lt&#59;b&#38;gt&#59;", Site.Value(changed, "comment"));

            // A user missing from the site's user list, and an outside site with no grant to a namespace.
            Assert.Equal("1070", Site.Rate("dave", 5, 4, "Who").Number);
            // Podcasts is used as a namespace that the site has no grant to, so the add is refused
            // with 1010.
            Site.Answer ungranted = Site.PostXml("alice", Site.Service + "rateditems/Podcasts/1", "<RatedItem><itemId>1</itemId><title>t</title><url>u</url></RatedItem>");
            Assert.Equal(405, ungranted.Status);
            Assert.Equal("1010", ungranted.Number);
        }

        [Fact]
        public void MalformedCallsAndVerbs()
        {
            // A GET with one path segment too many answers 400. POST accepts one segment more
            // before it also answers 400.
            Assert.Equal(400, Site.Get("alice", Site.Items + "1/2/3/4/5/6").Status);
            Assert.Equal(400, Site.PostXml("alice", Site.Items + "1/2/3/4/5/6/7", "<x/>").Status);
            // The item path has no PUT, and the users path has no POST, so both answer 405.
            Assert.Equal(405, Site.Send("alice", "PUT", Site.Items + "1", null).Status);
            Assert.Equal(405, Site.PostXml("alice", Site.Service + "users/Podcasts", "<x/>").Status);
        }

        [Fact]
        public void UsersComeFromTheConfiguredProvider()
        {
            // The feature receiver names DefaultLobUserIdProvider and UserInfoListPropertyProvider.
            string me = Site.Get("bob", Site.Service + "users/Podcasts").Body;
            // &#92; is the backslash between the domain and the account, written as a numeric
            // reference.
            Assert.Equal("CONTOSO&#92;bob", Site.Value(me, "lobUserId"));
            Assert.Equal("Bob Writer", Site.Value(me, "displayName"));
            Assert.Equal("Writer", Site.Value(me, "jobRole"));
        }

        [Fact]
        public void ConfigurationDefaultsAndNamedSets()
        {
            // With no named set for Shows, the answer reports the default set and includes rater
            // skin markup.
            string defaults = Site.Get("alice", Site.Service + "config/Shows/?isListId=false").Body;
            Assert.Equal("True", Site.Value(defaults, "isDefault"));
            Assert.Contains("class=\"rater\"", defaults);

            string posted = "<Config><EnableRerating>false</EnableRerating><EnableUsefulness>true</EnableUsefulness><RatingDisplayTotalRatings>true</RatingDisplayTotalRatings><RatingDisplayAverageRating>true</RatingDisplayAverageRating><RatingDisplayMyRating>false</RatingDisplayMyRating><RatingDisplayPopupCommentControl>false</RatingDisplayPopupCommentControl><CommentDisplayTotalRatings>true</CommentDisplayTotalRatings><CommentDisplayAverageRating>true</CommentDisplayAverageRating><CommentDisplayMyRating>true</CommentDisplayMyRating><RaterSkin>Stars.ascx</RaterSkin><CommentSkin>Comments.ascx</CommentSkin><Namespace>Shows</Namespace></Config>";
            // Posting the full set with ?url=Shows stores it, so the same GET now reports a named
            // set that has rerating turned off.
            Assert.Equal(200, Site.PostXml("alice", Site.Service + "config/?url=Shows", posted).Status);
            string named = Site.Get("alice", Site.Service + "config/Shows/?isListId=false").Body;
            Assert.Equal("False", Site.Value(named, "isDefault"));
            Assert.Equal("false", Site.Value(named, "EnableRerating"));

            string list = Site.Get("alice", Site.Service + "config/-x-@" + Uri.EscapeDataString("6f1c9a8e-0c52-4a51-9d5e-2f4b1b3a0002") + "/?isListId=true").Body;
            // A list lookup uses -x-@ and the list id with isListId=true. The answer's webId is
            // the web's GUID without its braces, which Trim removes on the expected side.
            Assert.Equal("{6f1c9a8e-0c52-4a51-9d5e-2f4b1b3a0001}".Trim('{', '}'), Site.Value(list, "webId"));
            // Leaving out the isListId query answers 405.
            Assert.Equal(405, Site.Get("alice", Site.Service + "config/Shows/").Status);
        }

        [Fact]
        public void SkinsAreServedAsMarkup()
        {
            string skin = Site.Get("alice", Site.Service + "skins/Comments/Comments.ascx").Body;
            // The skin's markup comes wrapped in CDATA inside Skin/html, so the control markup
            // passes through the XML unescaped.
            Assert.StartsWith("<Skin><html><![CDATA[", skin);
            Assert.Contains("class=\"comment\"", skin);
        }
    }
}
