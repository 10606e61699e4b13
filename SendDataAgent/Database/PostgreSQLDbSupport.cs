/*
 * Connects to PostgreSQL through Npgsql from the host, port, catalog and credentials; this builder
 * takes the port as an int, so ServicePort passes without a cast.
 */
using Npgsql;
using System.Data.Common;

namespace SendDataAgent.Database
{
    public class PostgreSQLDbSupport : DbProvider
    {
        protected override DbProviderFactory Factory => NpgsqlFactory.Instance;

        protected override string ConnectionString(DbConnectionStringData Data)
        {
            return new NpgsqlConnectionStringBuilder()
            {
                Host = Data.HostName,
                Port = Data.ServicePort,
                Database = Data.InitialCatalog,
                Username = Data.User,
                Password = Data.Password
            }.ConnectionString;
        }
    }
}
