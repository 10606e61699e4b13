/*
 * Connects to MySQL through MySqlConnector, building the connection string from the host, port,
 * catalog, user and password.
 */
using MySqlConnector;
using System.Data.Common;

namespace SendDataAgent.Database
{
    public class MysqlDbSupport : DbProvider
    {
        protected override DbProviderFactory Factory => MySqlConnectorFactory.Instance;

        protected override string ConnectionString(DbConnectionStringData Data)
        {
            // ServicePort is cast because this builder's Port is unsigned; 3306 passes unchanged.
            return new MySqlConnectionStringBuilder()
            {
                Server = Data.HostName,
                Port = (uint)Data.ServicePort,
                Database = Data.InitialCatalog,
                UserID = Data.User,
                Password = Data.Password
            }.ConnectionString;
        }
    }
}
