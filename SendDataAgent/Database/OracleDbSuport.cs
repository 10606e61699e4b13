/*
 * Connects to Oracle through the managed client, joining host, port and catalog into one data
 * source: db1, 1521 and ORCL give db1:1521/ORCL, with the catalog acting as the service name.
 */
using Oracle.ManagedDataAccess.Client;
using System.Data.Common;

namespace SendDataAgent.Database
{
    public class OracleDbSuport : DbProvider
    {
        protected override DbProviderFactory Factory => OracleClientFactory.Instance;

        protected override string ConnectionString(DbConnectionStringData Data)
        {
            return new OracleConnectionStringBuilder()
            {
                DataSource = $"{Data.HostName}:{Data.ServicePort}/{Data.InitialCatalog}",
                UserID = Data.User,
                Password = Data.Password
            }.ConnectionString;
        }
    }
}
