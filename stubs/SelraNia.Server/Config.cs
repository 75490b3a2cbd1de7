// Stands in for the SelraNia server (SelraNia.Common.Config): the database connection from the connection string "SelraNia".
using System.Configuration;
using System.Data.Common;

namespace SelraNia.Common.Config
{
    public static class GlobalSettings
    {
        public static class DBS
        {
            public static DbConnection SelraNia
            {
                get
                {
                    var setting = ConfigurationManager.ConnectionStrings["SelraNia"];
                    var connection = DbProviderFactories.GetFactory(setting.ProviderName).CreateConnection();
                    connection.ConnectionString = setting.ConnectionString;
                    return connection;
                }
            }
        }
    }
}
