/*
 * Checks the extraction step against live MySQL and PostgreSQL servers. CreateItems rebuilds a
 * three-row itens table, Request builds a job selecting the rows with id from 2 up, and
 * ProcessAgentJob.ExecuteJobOnClient must write those rows as ItemsFile. Other tests cover a null
 * parameter, an unreachable server, and ToTextFile on an in-memory table; JobTests reuses
 * CreateItems, Request and ItemsFile.
 */
using SendDataAgent.Database;
using SendDataAgent.Models;
using SendDataAgent.Quartz;
using SendDataAgent.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Xunit;

namespace SendDataAgent.Tests
{
    public class ExtractionTests
    {
        /// <summary>
        /// Expected output for id &gt;= 2: the header, row 2 with its null nome as an empty field,
        /// and row 3 quoted with its inner quotes doubled; row 1 is filtered out, and lines end in
        /// CRLF.
        /// </summary>
        public const string ItemsFile = "id|nome\r\n2|\r\n3|\"a|b \"\"c\"\"\"\r\n";

        /// <summary>
        /// A job on the test table of a database started by the README's test command (others: nothing listens there)
        /// </summary>
        internal static JobExecutionRequest Request(int DbType, int Execution, string Table = "itens")
        {
            var (host, port, user, catalog) = DbType == 3 ? ("127.0.0.1", 3306, "agent", "agent") : ("localhost", DbType == 4 ? 5432 : 1, "postgres", "postgres");
            return new JobExecutionRequest()
            {
                JobId = Execution,
                JobExecution = Execution,
                DbType = DbType,
                DatabaseLocation = host,
                ServicePort = port,
                InitialCatalog = catalog,
                User = user,
                Password = user,
                ExtractionCommnadText = $"select id, nome from {Table} where id >= @minimo order by id",
                Parameters = new Dictionary<string, object>() { ["minimo"] = 2 }
            };
        }

        internal static void CreateItems(int DbType)
        {
            // Type 3 is MySQL and any other type is PostgreSQL; job 0 serves only for its
            // connection data.
            var provider = DbType == 3 ? (DbProvider)new MysqlDbSupport() : new PostgreSQLDbSupport();
            var job = Request(DbType, 0);
            var data = new DbProvider.DbConnectionStringData() { HostName = job.DatabaseLocation, ServicePort = job.ServicePort, InitialCatalog = job.InitialCatalog, User = job.User, Password = job.Password };
            using (var connection = provider.CreateConnection(data))
            {
                connection.Open();
                // Dropping the table first lets each run start from the same three rows, whatever
                // an earlier run left.
                foreach (var sql in new[] { "drop table if exists itens", "create table itens (id int, nome varchar(20))", "insert into itens values (1, 'fora'), (2, null), (3, 'a|b \"c\"')" })
                {
                    using (var command = provider.CreateCommand(sql))
                    {
                        command.Connection = connection;
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        [Theory]
        [InlineData(4)]
        [InlineData(3)]
        public void ExtractsTheSelectedRowsAsPipeSeparatedText(int DbType)
        {
            CreateItems(DbType);
            var file = new ProcessAgentJob(null, null, null).ExecuteJobOnClient(Request(DbType, 1));
            Assert.Equal(ItemsFile, File.ReadAllText(file.FullName));
            file.Delete();
        }

        [Fact]
        public void AParameterWithoutValueIsSentAsNull()
        {
            CreateItems(4);
            var job = Request(4, 1);
            job.ExtractionCommnadText = "select id, nome from itens where id >= coalesce(@minimo, 2) order by id";
            // With minimo null, coalesce(@minimo, 2) yields 2, so the expected file is still
            // ItemsFile.
            job.Parameters["minimo"] = null;
            var file = new ProcessAgentJob(null, null, null).ExecuteJobOnClient(job);
            Assert.Equal(ItemsFile, File.ReadAllText(file.FullName));
            file.Delete();
        }

        [Fact]
        public void ReportsAServerThatCannotBeReached()
        {
            var ex = Assert.Throws<Exception>(() => new ProcessAgentJob(null, null, null).ExecuteJobOnClient(Request(2, 1)));
            Assert.Equal("Erro ao abrir conexão com Servidor de banco de dados", ex.Message);
        }

        [Fact]
        public void ToTextFileQuotesTextsAndReplacesTheSeparatorInTheLastColumn()
        {
            var table = new DataTable();
            table.Columns.Add("nome", typeof(string));
            table.Columns.Add("valor", typeof(decimal));
            table.Columns.Add("obs", typeof(string));
            table.Rows.Add("a|b \"c\"", DBNull.Value, "x|y");
            table.Rows.Add(DBNull.Value, 1.5m, DBNull.Value);
            var path = Path.GetTempFileName();

            table.CreateDataReader().ToTextFile(path, out var rows, true, "|");

            Assert.Equal(2, rows);
            // Nulls give empty fields and 1.5m prints as 1.5; unlike ItemsFile, lines end in
            // Environment.NewLine.
            Assert.Equal($"nome|valor|obs{Environment.NewLine}\"a|b \"\"c\"\"\"||x y{Environment.NewLine}|1.5|{Environment.NewLine}", File.ReadAllText(path));
        }
    }
}
