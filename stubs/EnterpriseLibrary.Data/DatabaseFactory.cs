// Stand-in for DatabaseFactory of Enterprise Library's Data Access Block, which NuGet does not serve here:
// it makes a Database on the connection string of that name in the program's App.config.

#region Using Directives

using System.Configuration;

#endregion

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        #region Public Methods

        public static Database CreateDatabase(string name)
        {
            return new Database(ConfigurationManager.ConnectionStrings[name].ConnectionString);
        }

        #endregion
    }
}
