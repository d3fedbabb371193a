/*
 * Tests the directory property provider against the running store's user table. It seeds a row
 * over SqlClient, configures the provider through its Properties with a connection string and a
 * parameterised query, and calls AddUserAttributes. Each column alias becomes a key of the bag,
 * and an existing entry is overwritten. An unknown user and an unconfigured provider both end in
 * RatingServiceException.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.MSIT.Ratings;
using Microsoft.MSIT.Ratings.PropertyProviders;
using Xunit;

namespace Ratings.Tests
{
    /// <summary>001's EDS provider against the enterprise directory table of the started store (through
    /// SqlClient and the SQL Server stand-in). UserInfoListPropertyProvider is the configured provider of
    /// the site (WebServiceTests.UsersComeFromTheConfiguredProvider); SPProfilePropertyProvider reads
    /// Request.LogonUserIdentity, which Mono does not implement, so it has no test here.</summary>
    public class ProviderTests
    {
        /// <summary>
        /// This is the store that the site uses, so the seeded row is the same data the service
        /// reads.
        /// </summary>
        private const string Store = "Data Source=127.0.0.1,14330;Initial Catalog=RatingStore;User ID=sa;Password=standin";
        private const string Query = "SELECT displayname AS \"DisplayName\", jobrole AS \"JobRole\" FROM edsuser WHERE lobuserid = @LobUserId";

        [Fact]
        public void EdsProviderFillsTheBagFromTheDirectory()
        {
            using (SqlConnection connection = new SqlConnection(Store))
            {
                connection.Open();
                // ON CONFLICT DO NOTHING lets the seed run again against a store that already
                // holds the row.
                SqlCommand insert = new SqlCommand("INSERT INTO edsuser VALUES (@Id, @Name, @Role) ON CONFLICT DO NOTHING", connection);
                insert.Parameters.AddWithValue("@Id", "CONTOSO\\erin");
                insert.Parameters.AddWithValue("@Name", "Erin Directory");
                insert.Parameters.AddWithValue("@Role", "Architect");
                insert.ExecuteNonQuery();
            }
            EDSPropertyProvider provider = new EDSPropertyProvider();
            provider.Properties.Add("connectionString", Store);
            provider.Properties.Add("query", Query);

            // The bag already holds a DisplayName, so the assertion below shows that the
            // provider's value replaces it.
            Dictionary<string, string> bag = new Dictionary<string, string> { { "DisplayName", "from another provider" } };
            provider.AddUserAttributes(bag, "CONTOSO\\erin");
            Assert.Equal("Erin Directory", bag["DisplayName"]);
            Assert.Equal("Architect", bag["JobRole"]);

            // The number 1070 is the same one the service returns in StoreErrorsBecomeStatusCodes
            // for a user it cannot find.
            RatingServiceException unknown = Assert.Throws<RatingServiceException>(() => provider.AddUserAttributes(new Dictionary<string, string>(), "CONTOSO\\nobody"));
            Assert.Equal(1070, unknown.RatingErrorNumber);
            // A provider with no connectionString or query throws, even for a user who exists.
            Assert.Throws<RatingServiceException>(() => new EDSPropertyProvider().AddUserAttributes(new Dictionary<string, string>(), "CONTOSO\\erin"));
        }
    }
}
