/*
 * Base for the store's data-access classes. Each subclass builds SqlParameter arrays for a named
 * stored procedure. It calls FillTable when the procedure returns rows, or ExecProcedure when it
 * only writes or sets output parameters. Both helpers take a fresh connection from the RatingStore
 * given to the constructor, switch the thread to the application pool identity and run the
 * command. They dispose the adapter, command and connection in finally. SQL errors are logged
 * according to their error number and always rethrown. FillTable loads rows into the table built
 * by the subclass's CreateTable, so each subclass fixes the column names and types its callers
 * read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Runtime.CompilerServices;

using Microsoft.MSIT.Ratings;

namespace Microsoft.MSIT.Ratings.Store
{
    /// <summary>
    /// Base class for all data services.
    /// </summary>
    public abstract class DataService
    {
        // Store which we are executing procedures against
        private RatingStore _store;

        // used for forcing thread to run as particular user
        private WindowsImpersonationContext _cxt;

        #region Accessors and Mutators

        /// <summary>
        /// Subclasses read ContentSourceId from this store and send it as the namespace parameter.
        /// </summary>
        protected RatingStore Store
        {
            get { return _store; }
            set { _store = value; }
        }

        #endregion

        /// <summary>
        /// Creates an instance of <see cref="DataService" />.
        /// </summary>
        private DataService() { }

        /// <summary>
        /// Creates an instance of <see cref="DataService" />.
        /// </summary>
        /// <param name="store">Store that data service operates against.</param>
        public DataService(RatingStore store)
        {
            _store = store;
        }

        /// <summary>
        /// Calls procedure (which only returns table of results) and fills and returns ADO.NET
        /// DataTable with populated rows.
        /// </summary>
        /// <param name="procedure">Stored procedure name.</param>
        /// <param name="parameters">List of parameters which stored procedure accepts.</param>
        /// <returns>DataTable with populated rows.</returns>
        protected virtual DataTable FillTable(string procedure, SqlParameter[] parameters)
        {
            // StoreConnection returns a new SqlConnection each time, so disposing it in finally
            // affects no other call.
            SqlConnection conn = _store.StoreConnection;
            SqlCommand cmd = null;
            SqlDataAdapter adap = null;
            // Built before the try, so an exception from CreateTable escapes without being logged.
            DataTable table = CreateTable();

            try
            {
                // Force app pool identity for this so sure has access to Active Directory to perform
                // permission checks, regardless of the user being impersonated on the thread in the 
                // current request
                Utility.UseAppPoolIdentity(ref _cxt);

                // Setup DB command
                conn.Open();
                cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = procedure;

                cmd.CommandType = CommandType.StoredProcedure;

                // parameters must not be null here, unlike ExecProcedure's arrays, because foreach
                // over null throws before the command runs.
                foreach (SqlParameter param in parameters)
                {
                    cmd.Parameters.Add(param);
                }
                // Execute stored procedure and get result into a DataTable
                // That way can close database connection immediately instead of holding over till whenever 
                // result comes back and don't have to separate data and business layers
                adap = new SqlDataAdapter();
                adap.SelectCommand = cmd;
                // The connection was opened above, so Fill leaves it open, and the Dispose in
                // finally closes it.
                adap.Fill(table);
            }
            catch (SqlException ex)
            {
                // Only SqlException is handled here. Other exceptions skip logging but still pass
                // through finally. Every branch below rethrows the original exception, so error
                // numbers differ only in what gets logged.
                string identity = WindowsIdentity.GetCurrent().Name;
                // These two numbers are audited as connection failures and record the current
                // Windows identity name instead of the SQL message.
                if (ex.Number == 18487 || ex.Number == 18488)
                {
                    Utility.Log(EventLogEntryType.FailureAudit, String.Format(CultureInfo.InvariantCulture,
                        GlobalStrings.DataService_UserConnectionFailure, identity));
                }
                else if (ex.Number == 53)  // Server unreachable
                {
                    Utility.Log(EventLogEntryType.Error, String.Format(CultureInfo.InvariantCulture,
                        GlobalStrings.DataService_ConnectionFailure));
                }
                else if (ex.Number != 50003)
                {
                    // Error 50003 gets no log entry but is still rethrown. Every other number logs
                    // the procedure name, message and stack trace.
                    Utility.Log(EventLogEntryType.Error, String.Format(CultureInfo.InvariantCulture,
                        GlobalStrings.DataService_CustomSqlError,
                        ex.Number, procedure, ex.Message, ex.StackTrace));
                }
                throw;
            }
            finally
            {
                // Disposal runs in reverse order of creation. The null checks cover failures that
                // happen before the adapter or command exists.
                if (adap != null)
                {
                    adap.Dispose();
                }

                if (cmd != null)
                {
                    cmd.Dispose();
                }

                if (conn != null)
                {
                    conn.Dispose();
                }

                // Runs last, after the connection has been disposed.
                Utility.ReturnToOriginalUser(_cxt);
            }

            return table;
        }

        /// <summary>
        /// Runs a procedure that returns no rows. Either array may be null and is then skipped, so
        /// callers pass null or an empty array when there are no outputs. Output parameters go on
        /// the same command, and callers keep references to those SqlParameter objects so they can
        /// read Value after this returns.
        /// </summary>
        protected virtual void ExecProcedure(string procedure, SqlParameter[] input, SqlParameter[] output)
        {
            SqlConnection conn = _store.StoreConnection;
            SqlCommand cmd = null;

            try
            {
                // Force app pool identity for this so it will work regardless of user identity impersonated on the thread in the current request
                Utility.UseAppPoolIdentity(ref _cxt);

                // Setup DB command
                conn.Open();
                cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = procedure;
                cmd.CommandType = CommandType.StoredProcedure;

                if (input != null)
                {
                    foreach (SqlParameter param in input)
                    {
                        cmd.Parameters.Add(param);
                    }
                }

                if (output != null)
                {
                    foreach (SqlParameter param in output)
                    {
                        cmd.Parameters.Add(param);
                    }
                }

                // ExecuteNonQuery fills in the output parameter values when it completes.
                cmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                string identity = WindowsIdentity.GetCurrent().Name;
                if (ex.Number == 18487 || ex.Number == 18488)
                {
                    Utility.Log(EventLogEntryType.FailureAudit, String.Format(CultureInfo.InvariantCulture,
                        GlobalStrings.DataService_UserConnectionFailure, identity));
                }
                else if (ex.Number != 50001)
                {
                    // Here error 50001 is the one left unlogged, and unlike FillTable there is no
                    // separate branch for error 53.
                    Utility.Log(EventLogEntryType.Error, String.Format(CultureInfo.InvariantCulture,
                        GlobalStrings.DataService_CustomSqlError,
                        ex.Number, procedure, ex.Message, ex.StackTrace));
                }
                throw;
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }

                if (conn != null)
                {
                    conn.Dispose();
                }

                Utility.ReturnToOriginalUser(_cxt);
            }
        }

        /// <summary>
        /// Creates empty table.
        /// </summary>
        /// <returns><see cref="DataTable" /></returns>
        protected abstract DataTable CreateTable();                
    }
}
