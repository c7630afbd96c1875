/*
 * Runs a plain SQL query against the WebAdmin database and hands back the rows of the first result
 * table.
 */
#region Using Directives

using System.Data;

using Microsoft.Practices.EnterpriseLibrary.Data;

#endregion

namespace eBuzz.Common
{
    public static class DataManager
    {
        #region Member Variables

        // The name of the WebAdmin database's connection string in App.config.
        public const string WEBADMIN_CONN_STRING = "WebAdmin";

        #endregion

        #region Internal Methods

        internal static DataRowCollection GetRows(string strQuery)
        {
            // A new Database on each call, built from the connection string named WebAdmin in
            // App.config.
            Database oDataBase = DatabaseFactory.CreateDatabase(WEBADMIN_CONN_STRING);
            return oDataBase.ExecuteDataSet(CommandType.Text, strQuery).Tables[0].Rows;
        }

        #endregion
    }
}
