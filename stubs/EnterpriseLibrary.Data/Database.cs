// Stand-in for Database of Enterprise Library's Data Access Block, which NuGet does not serve here:
// only the calls eBuzz makes, handed on to PostgreSQL through Npgsql.

#region Using Directives

using System;
using System.Data;
using Npgsql;

#endregion

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public class Database
    {
        #region Member Variables

        private readonly string strConnectionString;

        #endregion

        #region Constructor

        public Database(string connectionString)
        {
            strConnectionString = connectionString;
        }

        #endregion

        #region Public Methods

        // Calls the database function of that name with the values in order, null as DBNull.
        public object ExecuteScalar(string storedProcedureName, params object[] parameterValues)
        {
            using (NpgsqlConnection oConnection = new NpgsqlConnection(strConnectionString))
            using (NpgsqlCommand oCommand = new NpgsqlCommand(storedProcedureName, oConnection))
            {
                oCommand.CommandType = CommandType.StoredProcedure;
                foreach (object oValue in parameterValues)
                {
                    oCommand.Parameters.Add(new NpgsqlParameter() { Value = oValue ?? DBNull.Value });
                }
                oConnection.Open();
                return oCommand.ExecuteScalar();
            }
        }

        public DataSet ExecuteDataSet(CommandType commandType, string commandText)
        {
            using (NpgsqlDataAdapter oAdapter = new NpgsqlDataAdapter(commandText, strConnectionString))
            {
                DataSet oDataSet = new DataSet();
                oAdapter.SelectCommand.CommandType = commandType;
                oAdapter.Fill(oDataSet);
                return oDataSet;
            }
        }

        #endregion
    }
}
