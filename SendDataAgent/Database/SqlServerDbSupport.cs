/*
 * Connects to SQL Server through Microsoft.Data.SqlClient.
 */
using Microsoft.Data.SqlClient;
using System.Data.Common;

namespace SendDataAgent.Database
{
    public class SqlServerDbSupport : DbProvider
    {
        protected override DbProviderFactory Factory => SqlClientFactory.Instance;

        protected override string ConnectionString(DbConnectionStringData Data)
        {
            // SqlClient reads the port after a comma in the data source, so db1 and 1433 give
            // db1,1433; TrustServerCertificate accepts the server's certificate without validating
            // its chain.
            return new SqlConnectionStringBuilder()
            {
                DataSource = $"{Data.HostName},{Data.ServicePort}",
                InitialCatalog = Data.InitialCatalog,
                UserID = Data.User,
                Password = Data.Password,
                TrustServerCertificate = true
            }.ConnectionString;
        }
    }
}
