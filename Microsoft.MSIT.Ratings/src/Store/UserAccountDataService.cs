/*
 * Looks up a ratings account by LOB user id and creates one the first time the user is seen, and
 * lists the accounts tied to an item. GetUserAccount reads the account first. If no row comes
 * back, AddUserAccount asks the supplied IDecorateAccount for the user's display name and job role
 * and runs the add procedure. Its result table is returned in place of the empty one. All calls go
 * through FillTable in DataService and yield tables shaped by CreateTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace Microsoft.MSIT.Ratings.Store
{
    /// <summary>
    /// Manage user account data between an instance of the Ratings <see cref="Microsoft.MSIT.Ratings.Business.RatingStore">RatingStore</see> class and a SQL Ratings data store.
    /// </summary>
    public class UserAccountDataService : DataService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserAccountDataService"/> class.
        /// </summary>
        /// <param name="store">The Ratings Store to assocate with this data service.</param>
        internal UserAccountDataService(RatingStore store) : base(store)
        {
        }
        
        /// <summary>
        /// Gets a lob user Id based on account name.
        /// </summary>
        /// <param name="lobUserId">Identifier for the account to get the ratings account data for.</param>
        /// <param name="userPropertyProvider">Provider holding decorated account information for this user.</param> 
        public DataTable GetUserAccount(string lobUserId, IDecorateAccount userPropertyProvider)
        {
            SqlParameter[] parameters = new SqlParameter[1];

            SqlParameter procParam = new SqlParameter("@LobUserId", SqlDbType.VarChar, 50);
            procParam.Value = lobUserId;
            parameters[0] = procParam;

            DataTable table = FillTable("UserAccount_Get", parameters);

            // An empty result means no account exists yet. The table from the add procedure
            // replaces it, so the caller receives that result instead of an empty table.
            if (table.Rows.Count == 0)
            {
                table = AddUserAccount(lobUserId, userPropertyProvider); 
            }
            
            return table;            
        }

        /// <summary>
        /// Adds a new user account to the Ratings account store.
        /// </summary>
        /// <param name="lobUserId">Identifier for the account to get the ratings account data for.</param>
        /// <param name="userPropProvider">The <see cref="IDecorateAccount">IDecorateAccount</see>.</param> 
        private DataTable AddUserAccount(string lobUserId, IDecorateAccount userPropProvider)
         {
            // The provider fills this bag and must put both DisplayName and JobRole in it, or the
            // indexers below throw KeyNotFoundException.
            Dictionary<string, string> properties = new Dictionary<string, string>();

            // A null provider throws NullReferenceException on the next call, before any database
            // work.
            IDecorateAccount provider = userPropProvider;

            // Retrieve and set identification and role information about this user
            provider.AddUserAttributes(properties, lobUserId);

            SqlParameter[] parameters = new SqlParameter[3];

            SqlParameter procParam = new SqlParameter("@LobUserId", SqlDbType.VarChar, 50);
            procParam.Value = lobUserId;
            parameters[0] = procParam;

            // DisplayName goes as Unicode NVarChar of up to 100 characters; JobRole goes as
            // VarChar of up to 50.
            procParam = new SqlParameter("@DisplayName", SqlDbType.NVarChar, 100);
            procParam.Value = properties["DisplayName"];
            parameters[1] = procParam;
            
            procParam = new SqlParameter("@JobRole", SqlDbType.VarChar, 50);
            procParam.Value = properties["JobRole"];
            parameters[2] = procParam;

            // FillTable runs the add, so whatever rows dbo.UserAccount_Add returns become the
            // table GetUserAccount hands back.
            return FillTable("dbo.UserAccount_Add", parameters);
        }
      
        /// <summary>
        /// Creates a <see cref="DataTable"/> object.
        /// </summary>
        /// <returns>A <see cref="DataTable"/> object containing user account data.</returns>
        protected override DataTable CreateTable()
        {
            DataTable dataTable = new DataTable("Data");
            dataTable.Locale = CultureInfo.InvariantCulture;
            dataTable.Columns.Add("AccountId", System.Type.GetType("System.Int32"));
            dataTable.Columns.Add("LobUserId", System.Type.GetType("System.String"));
            dataTable.Columns.Add("DisplayName", System.Type.GetType("System.String"));
            dataTable.Columns.Add("JobRole", System.Type.GetType("System.String"));
            return dataTable;
        }

        internal DataTable GetUserAccountsByItem(string itemId)
        {
            SqlParameter[] parameters = new SqlParameter[2];

            SqlParameter procParam = new SqlParameter("@Namespace", SqlDbType.VarChar, 50);
            procParam.Value = Store.ContentSourceId;
            parameters[0] = procParam;

            procParam = new SqlParameter("@ItemId", SqlDbType.VarChar, 50);
            procParam.Value = itemId;
            parameters[1] = procParam;

            DataTable table = FillTable("UserAccounts_Get", parameters);            

            return table;
        }
    }
}
