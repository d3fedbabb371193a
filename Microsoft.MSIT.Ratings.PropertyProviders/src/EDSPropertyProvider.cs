/*
 * Looks up a user's display name and job role with a SQL query and writes them into the caller's
 * attribute bag. AddUserAttributes calls GetTable, which builds a connection from the
 * "connectionString" entry of Properties. It runs the text in the "query" entry with the user id
 * bound to @LobUserId, switching to the app pool identity held in _cxt and back again afterwards.
 * An empty result rejects the account; otherwise the first row's DisplayName and JobRole columns
 * overwrite or add bag entries. Properties must hold both keys before the first call.
 */
namespace Microsoft.MSIT.Ratings.PropertyProviders {
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Data;
    using System.Globalization;
    using System.Diagnostics;
    using Microsoft.MSIT.Ratings.Store;

    public class EDSPropertyProvider : IDecorateAccount {
        #region Constants
        // query that looks up EDS properties.
        private const string PropertyProvider_Query =
        "select JobTitleName as JobRole, FirstName + ' ' + LastName as DisplayName from HC01Person p inner join HC01PersonPosition pp on p.PersonnelNumber = pp.PersonnelNumber where EmailName = @LobUserId";
        #endregion

        private List<IDecorateAccount> _decorators = new List<IDecorateAccount>();
        private Dictionary<string, string> _properties = new Dictionary<string, string>();
        /// <summary>
        /// Impersonation context handed to Utility.UseAppPoolIdentity before the query runs and to
        /// Utility.ReturnToOriginalUser after it.
        /// </summary>
        System.Security.Principal.WindowsImpersonationContext _cxt;
        #region properties
        public IList<IDecorateAccount> Decorators {
            get { return _decorators; }
        }

        public IDictionary<string, string> Properties {
            get { return _properties; }
        }
        #endregion

        #region methods
        public void AddUserAttributes(IDictionary<string, string> attributeBag, string lobUserId) {
            DataTable table = this.GetTable(lobUserId);
            // No row means the id is unknown to the database, so the account is rejected before
            // any bag entry is written.
            if (table.Rows.Count == 0) {
                throw new RatingServiceException(GlobalStrings.PropertyProvider_InvalidLoginAccount, 
                    (int)RatingServiceException.ErrorType.ReservedKeyInUse);
            }
            // The finally block releases the table even if a column lookup throws.
            try {
                UpdateBag(attributeBag, "DisplayName", table);
                UpdateBag(attributeBag, "JobRole", table);
            }
            finally {
                table.Dispose();
            }
        }
        #endregion

        #region helpers
        /// <summary>
        /// Copies the named column of the first row as a string, overwriting an existing key
        /// instead of letting Add throw on a duplicate; a DBNull value becomes an empty string.
        /// </summary>
        private static void UpdateBag(IDictionary<string, string> attributeBag, string attributeName, DataTable table) {
            if (attributeBag.ContainsKey(attributeName)) {
                attributeBag[attributeName] = table.Rows[0][attributeName].ToString();
            }
            else {
                attributeBag.Add(attributeName, table.Rows[0][attributeName].ToString());
            }

        }

        private DataTable GetTable(string lobUserId) {
            SqlConnection cn = null;
            // Without a connection string the provider logs and throws before any connection
            // object exists.
            if (_properties.ContainsKey("connectionString")) {
                cn = new SqlConnection(_properties["connectionString"]);
            }
            else {
                Utility.Log(EventLogEntryType.Error, "No connection string property for the EDS property provider.");
                throw new RatingServiceException("No connection string property for the EDS property provider.",
                    (int)RatingServiceException.ErrorType.ReservedKeyInUse);
            }
            DataTable table = null;
            // The using block disposes the connection on every path, including after a wrapped
            // SqlException.
            using (cn) {
                try {
                    // The identity is switched before Open, so the connection is opened under that
                    // identity.
                    Utility.UseAppPoolIdentity(ref _cxt);
                    cn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = cn;
                    // A missing "query" key throws KeyNotFoundException, which the SqlException
                    // handler does not catch, though the finally block still restores the user.
                    cmd.CommandText = _properties["query"];
                    cmd.CommandType = CommandType.Text;
                    SqlParameter parm = new SqlParameter("@LobUserId", SqlDbType.VarChar, 50);
                    parm.Value = lobUserId;
                    cmd.Parameters.Add(parm);
                    SqlDataAdapter adapter = new SqlDataAdapter();
                    adapter.SelectCommand = cmd;
                    DataSet set = new DataSet();
                    adapter.Fill(set);
                    // The first result set is kept and returned; only its first row is read later.
                    table = set.Tables[0];
                    // clean up.
                    set.Dispose();
                    adapter.Dispose();
                    cmd.Dispose();
                }
                catch (SqlException e) {
                    // Only SqlException is logged and rewrapped, keeping the original as the inner
                    // exception.
                    Utility.Log(EventLogEntryType.Error, String.Format(CultureInfo.InvariantCulture, "Call to EDS failed.  Errro msg: {0} Statck trace: {1}",
                        e.Message, e.StackTrace));
                    throw new RatingServiceException("Call to EDS failed - no user properties available.", (int)RatingServiceException.ErrorType.ReservedKeyInUse, e);
                }
                finally {
                    // Runs whether the query succeeded or failed, so the original user is always
                    // restored before returning.
                    Utility.ReturnToOriginalUser(_cxt);
                }
            }
            return table;
        }

        #endregion
    }
}
