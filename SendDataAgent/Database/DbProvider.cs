/*
 * Opens client databases of several engines behind one interface: each subclass names its ADO.NET
 * DbProviderFactory and turns host, port, catalog and credentials into that engine's connection
 * string, and the two methods here build connections and commands from them.
 */
using System.Data.Common;

namespace SendDataAgent.Database
{
    /// <summary>
    /// Cria conexões e comandos para o banco de dados do cliente
    /// </summary>
    public abstract class DbProvider
    {
        public class DbConnectionStringData
        {
            public string HostName { get; set; }
            public string InitialCatalog { get; set; }
            public string Password { get; set; }
            public int ServicePort { get; set; }
            public string User { get; set; }
        }

        protected abstract DbProviderFactory Factory { get; }

        protected abstract string ConnectionString(DbConnectionStringData Data);

        public DbConnection CreateConnection(DbConnectionStringData Data)
        {
            var connection = Factory.CreateConnection();
            connection.ConnectionString = ConnectionString(Data);
            return connection;
        }

        public DbCommand CreateCommand(string Text)
        {
            // The command has no connection yet; the caller assigns one, as CreateItems in the
            // tests does before executing it.
            var command = Factory.CreateCommand();
            command.CommandText = Text;
            return command;
        }
    }
}
