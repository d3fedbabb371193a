/*
 * Adds a user's display name and job role to an attribute bag by querying a SQL database, using
 * the query and connection string held in its own Properties dictionary. AddUserAttributes calls
 * GetTable, which opens the connection, runs the query with the user id as @LobUserId and returns
 * the first result table. The DisplayName and JobRole columns of the first row are then copied
 * into the bag. Both "connectionString" and "query" must be in Properties before the first call.
 */
namespace Microsoft.MSIT.Ratings.Store
{
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Globalization;
    using System.Security.Principal;
    using static Microsoft.MSIT.Ratings.Utility;

    /// <summary>
    /// A user decorator that reads user properties from the EDS database.
    /// </summary>
    public class EDSPropertyProvider : IDecorateAccount
    {
        /// <summary>
        /// List of decorators used to for user attributes
        /// </summary>
        private List<IDecorateAccount> _decorators = new List<IDecorateAccount>();

        /// <summary>
        /// User attributes are contained in this dictionary
        /// </summary>
        private Dictionary<string, string> _properties = new Dictionary<string, string>();

        /// <summary>
        /// A fake security context in case we don't have one.
        /// </summary>
        private WindowsImpersonationContext _cxt;
        
        #region IDecorateAccount Members
        /// <summary>
        /// List of decorator objects, these are embedded decorators, don't mess with it.
        /// </summary>
        /// <value></value>
        public IList<IDecorateAccount> Decorators
        {
            get { return _decorators; }
        }

        /// <summary>
        /// Property values, write to these yourself.
        /// </summary>
        /// <value></value>
        public IDictionary<string, string> Properties
        {
            // GetTable reads its "connectionString" and "query" entries from this dictionary.
            get { return _properties; }
        }

        /// <summary>
        /// Add properties to bag using underlying datastore.
        /// </summary>
        /// <param name="attributeBag">The attribute bag.</param>
        /// <param name="lobUserId">The lob user id.</param>
        public void AddUserAttributes(IDictionary<string, string> attributeBag, string lobUserId)
        {
            // query the EDS property database
            DataTable props = GetTable(lobUserId);

            // If no data, throw an exception - user isn't authorized.
            if (props.Rows.Count == 0)
            {
                // An empty result means the user was not found, so the caller gets a
                // RatingServiceException with code 1000 instead of blank attributes.
                throw new RatingServiceException(GlobalStrings.PropertyProvider_InvalidLoginAccount, 1000);
            }

            // The table is disposed even when a column is missing from the result.
            try
            {
                // take the values and move them to the bag
                UpdateBag(attributeBag, "DisplayName", props);
                UpdateBag(attributeBag, "JobRole", props);
            }
            finally
            {
                props.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Updates the bag.  If the bag contains the value, the value is updated.  If it doesn't, a new item is added.
        /// </summary>
        /// <param name="attributeBag">The attribute bag.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="table">The table.</param>
        private static void UpdateBag(IDictionary<string, string> attributeBag, string attributeName, DataTable table)
        {
            // Overwrites an existing key or adds a new one, so repeated calls leave one entry per
            // attribute; only row 0 is read, and further rows are ignored.
            if (attributeBag.ContainsKey(attributeName))
            {
                attributeBag[attributeName] = table.Rows[0][attributeName].ToString();
            }
            else
            {
                attributeBag.Add(attributeName, table.Rows[0][attributeName].ToString());
            }
        }

        /// <summary>
        /// Gets the table.
        /// </summary>
        /// <param name="lobUserId">The lob user id.</param>
        /// <returns></returns>
        private DataTable GetTable(string lobUserId)
        {
            SqlConnection cn;
            // Without a connection string, the error is logged and thrown as a
            // RatingServiceException with code 1000 before any connection is created.
            if (_properties.ContainsKey("connectionString"))
            {
                cn = new SqlConnection(_properties["connectionString"]);
            }
            else
            {
                Utility.Log(EventLogEntryType.Error, "No connection string property for the EDS property provider.");
                throw new RatingServiceException("No connection string property for the EDS property provider.", 1000);
            }

            DataTable table = null;

            try
            {
                Utility.UseAppPoolIdentity(ref _cxt);

                // let's do the query
                cn.Open();
                SqlCommand cm = new SqlCommand();
                cm.Connection = cn;
                // The configured query must accept a @LobUserId parameter, sent as VarChar of
                // length 50, and must return DisplayName and JobRole columns.
                cm.CommandText = _properties["query"];
                cm.CommandType = CommandType.Text;
                SqlParameter p1 = new SqlParameter("@LobUserId", SqlDbType.VarChar, 50);
                p1.Value = lobUserId;
                cm.Parameters.Add(p1);
                SqlDataAdapter da = new SqlDataAdapter();
                da.SelectCommand = cm;
                DataSet ds = new DataSet();
                // Fill uses the connection that is already open; the first table of the result is
                // kept, and the helper objects are then disposed.
                da.Fill(ds);
                table = ds.Tables[0];
                ds.Dispose();
                da.Dispose();
                cm.Dispose();
            }
            catch (SqlException e)
            {
                // Only SqlException is caught. It is logged with its message and stack trace, then
                // rethrown wrapped with the original as inner exception; other exceptions, such as
                // a missing "query" key, pass through unchanged.
                Utility.Log(EventLogEntryType.Error, string.Format(CultureInfo.InvariantCulture, "Call to EDS failed.  Errro msg: {0} Statck trace: {1}", e.Message, e.StackTrace));
                throw new RatingServiceException("Call to EDS failed - no user properties available.", 1000, e);
            }
            finally
            {
                // Runs on every path: the identity is switched back, and disposing the connection
                // also closes it.
                Utility.ReturnToOriginalUser(_cxt);

                // close up shop
                if (cn != null)
                {
                    cn.Dispose();
                }
            }

            return table;
        }
    }
}
