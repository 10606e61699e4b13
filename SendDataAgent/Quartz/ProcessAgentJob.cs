/*
 * Runs one data-extraction request end to end inside Quartz. It asks the endpoint whether the job
 * should still run, executes the request's SQL against the client database into a pipe-delimited
 * text file, zips that file, uploads and confirms it, and closes the attempt. Each stage reports
 * to the endpoint with a stage code from 1 to 5, or 999 on cancellation. A failing stage logs,
 * reports and rethrows as JobExecutionException. The triggering delivery is acked only when the
 * endpoint says not to run, or once the closing stage has been reached, whether it succeeds or
 * fails.
 */
using Newtonsoft.Json;
using Quartz;
using Serilog;
using SendDataAgent.Database;
using SendDataAgent.Models;
using SendDataAgent.Portal;
using SendDataAgent.Rabbit;
using SendDataAgent.Utils;
using System;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace SendDataAgent.Quartz
{
    /// <summary>
    /// Quartz never runs two instances of this job key at the same time, so a trigger that fires
    /// while one is running waits for it to finish.
    /// </summary>
    [DisallowConcurrentExecution]
    public class ProcessAgentJob : IJob
    {
        /// <summary>
        /// Per-execution state, set at the start of Execute and read by the helper methods. Each
        /// firing gets a new instance because the job is registered as transient.
        /// </summary>
        public string _JobExecutionJson;
        public int _JobExectutionAttempt;
        public ulong _DeliveryTag;
        private readonly RabbitConnection _Connection;
        private readonly AgentConfiguration _Config;
        private CancellationToken _CancelToken;
        private EndPointOperations _Operations;
        public ProcessAgentJob(AgentConfiguration Config, RabbitConnection Connection, EndPointOperations Operations)
        {
            _Operations = Operations;
            _Config = Config;
            _Connection = Connection;
        }

        public Task Execute(IJobExecutionContext context)
        {

            //Recuperar dados passados na trigger
            _JobExecutionJson = context.MergedJobDataMap.GetString("JobExecution");
            // These keys match the ones TriggerProcessJob writes on the trigger. The delivery tag
            // comes back from a double and is cast to ulong.
            _JobExectutionAttempt = context.MergedJobDataMap.GetInt("JobExectutionAttempt");
            _DeliveryTag = (ulong)context.MergedJobDataMap.GetDouble("DeliveryTag");
            _CancelToken = context.CancellationToken;
            // The same JSON string that RabbitListener received is deserialized again here into
            // the request.
            var Conf = JsonConvert.DeserializeObject<JobExecutionRequest>(_JobExecutionJson);

            FileInfo File = null;
            FileInfo ZipFile = null;

            try
            {

                //Antes de começar realmente
                //Consultar status continue da tarefa juinto ao endpoint
                var ShouldRun = _Operations.CheckIfJobShouldRun(Conf.JobExecution);

                //Enviar Evendo de consulta do beat deste agente
                _Operations.SendStatusToEndPoint(_JobExectutionAttempt, $"Consulta de status da tarefa {Conf.JobId} - execução {Conf.JobExecution} finalizado", 1);

                // When the endpoint reports that the job should not run, the delivery is acked so
                // the broker drops it, and Execute returns without starting any other stage.
                if (!ShouldRun)
                {
                    var logMessage = $"A execução da tarefa {Conf.JobId} foi cancelada no portal - execução {_JobExectutionAttempt}";
                    _Operations.SendStatusToEndPoint(_JobExectutionAttempt,
                        logMessage,
                        1);

                    _Connection.Chanel.BasicAck(_DeliveryTag, false);
                    Log.Logger.Information(logMessage);

                    return Task.CompletedTask;
                }

            }
            catch (Exception ex)
            {
                var errorMessage = $"Não foi possivel obter os dados de status da tarefa agendada -tarefa {Conf.JobId} - execução {Conf.JobExecution}";

                Log.Logger.Error(ex, errorMessage);

                _Operations.SendStatusToEndPoint(_JobExectutionAttempt,
                    errorMessage,
                    1);

                // A failure here, or in any later stage before the closing one, rethrows without
                // acking the delivery. Only the not-run branch above and the finally block of the
                // closing stage ack it.
                throw new JobExecutionException(ex);                
            }

            //Validar Cancelamento
            CheckAndLogCancelation();

            //Executar Tarefa no Cliente/Obter dados para enviar
            try
            {
                // If cancellation was requested during the row loop, the returned file is partial.
                // The following CheckAndLogCancelation then throws before the file is compressed.
                File = ExecuteJobOnClient(Conf);

                _Operations.SendStatusToEndPoint(_JobExectutionAttempt, $"Execução dos comandos finalizada no cliente", 2);

            }
            catch (Exception ex)
            {
                var errorMessage = $"Não foi possivel executar a tarefa requisitada - tarefa {Conf.JobId} - execução {Conf.JobExecution}";

                Log.Logger.Error(ex, errorMessage);

                _Operations.SendStatusToEndPoint(_JobExectutionAttempt,
                    errorMessage,
                    2);

                throw new JobExecutionException(ex);
            }

            //Validar Cancelamento
            CheckAndLogCancelation();

            //Gerar Arquivo Compactado
            try
            {
                // CompressResultSet deletes the text file whether or not zipping succeeds, so from
                // here on File is used only for its Name.
                ZipFile = CompressResultSet(File);
                _Operations.SendStatusToEndPoint(_JobExectutionAttempt, $"Compressão do arquivo finalizada", 3);
            }
            catch (Exception ex)
            {
                var errorMessage = $"Não foi possivel gerar o arquivo compactado - tarefa {Conf.JobId} - execução {Conf.JobExecution}";

                Log.Logger.Error(ex, errorMessage);

                _Operations.SendStatusToEndPoint(_JobExectutionAttempt,
                    errorMessage,
                    3);

                throw new JobExecutionException(ex);
                
                
            }

            //Validar Cancelamento
            CheckAndLogCancelation();

            //Enviar Arquuivo Compactado
            try
            {
                SendFileToEndPoint(_JobExectutionAttempt, ZipFile, File);
                _Operations.SendStatusToEndPoint(_JobExectutionAttempt, $"Finalizado envio do arquivo pra a api", 4);
            }
            catch (Exception ex)
            {
                var errorMessage = $"Não foi possivel enviar o arquivo para o servidor - tarefa {Conf.JobId} - execução {Conf.JobExecution}";

                Log.Logger.Error(ex, errorMessage);

                _Operations.SendStatusToEndPoint(_JobExectutionAttempt,
                    errorMessage,
                    4);

                throw new JobExecutionException(ex);
            }

            //Validar Cancelamento
            CheckAndLogCancelation();

            //Finalziar Execução
            try
            {
                _Operations.CloseSendAgentProcess(_JobExectutionAttempt);
                _Operations.SendStatusToEndPoint(_JobExectutionAttempt, "Sinal de finalização foi enviado com sucesso", 5);
            }
            catch (Exception ex)
            {
                var errorMessage = $"Não foi possivel enviar o sinal de fechamento para o servidor - tarefa {Conf.JobId} - execução {Conf.JobExecution}";

                Log.Logger.Error(ex, errorMessage);

                _Operations.SendStatusToEndPoint(_JobExectutionAttempt,
                    errorMessage,
                    5);

                throw new JobExecutionException(ex);
            }
            finally
            {
                // This finally block runs whether closing succeeded or threw, so a delivery that
                // reaches this stage is acked exactly once here.
                _Connection.Chanel.BasicAck(_DeliveryTag, false);
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called between stages. If the Quartz context's token has been cancelled, it reports
        /// status 999 and throws OperationCanceledException, which ends Execute without acking the
        /// delivery.
        /// </summary>
        public void CheckAndLogCancelation()
        {
            if (_CancelToken.IsCancellationRequested)
            {
                Log.Logger.Information("Requisitado o cancelamento da tarefa");
                _Operations.SendStatusToEndPoint(_JobExectutionAttempt, "Requisição de parada do serviço executado pelo sistema operacional", 999);
                _CancelToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Executar a tarefa infomada no banco de dados remoto e retorna o caminho para o arquivo de dados resultante
        /// </summary>
        /// <param name="Conf"></param>
        /// <returns></returns>
        public FileInfo ExecuteJobOnClient(JobExecutionRequest Conf)
        {
            // Example: JobExecution 42 with the storage setting "out" gives <current
            // dir>/out/42-<new guid>.txt. The guid makes two runs of the same execution write to
            // different files.
            var path = $"{GetFileStorageDirectory()}/{Conf.JobExecution}-{Guid.NewGuid()}.txt";

            DbProvider _Provider;

            // DbType maps 1 to SQL Server, 2 to Oracle, 3 to MySQL and 4 to PostgreSQL. Any other
            // value, including 0, falls back to SQL Server.
            switch (Conf.DbType)
            {
                case 1:
                    _Provider = new SqlServerDbSupport();
                    break;
                case 2:
                    _Provider = new OracleDbSuport();
                    break;
                case 3:
                    _Provider = new MysqlDbSupport();
                    break;
                case 4:
                    _Provider = new PostgreSQLDbSupport();
                    break;
                default :
                    _Provider = new SqlServerDbSupport();
                    break;
            }

            DbProvider.DbConnectionStringData Data = new DbProvider.DbConnectionStringData()
            {
                HostName = Conf.DatabaseLocation,
                InitialCatalog = Conf.InitialCatalog,
                Password = Conf.Password,
                ServicePort = Conf.ServicePort,
                User = Conf.User     
            };

            using (var conexao = _Provider.CreateConnection(Data))
            using (var command = _Provider.CreateCommand(Conf.ExtractionCommnadText))
            {

                command.Connection = conexao;
                // A timeout of 0 lets the extraction query run with no time limit.
                command.CommandTimeout = 0;


                if(Conf.Parameters != null)
                {
                    foreach (var parameter in Conf.Parameters)
                    {
                        var param = command.CreateParameter();

                        param.ParameterName = parameter.Key;
                        // A null parameter value is sent as DBNull, so the provider passes SQL
                        // NULL.
                        param.Value = parameter.Value ?? DBNull.Value;

                        command.Parameters.Add(param);

                        Log.Logger.Debug(String.Format("Adicionado Variável de nome {0} de tipo:{1} com Valor:{2}.", param.ParameterName, param.DbType.ToString(), param.Value.ToString()));
                    }
                }


                try
                {
                    conexao.Open();
                    Log.Logger.Information("Conexão com Servidor de banco de dados efetuada com Sucesso.");
                }
                catch (Exception ex)
                {
                    // Failures to open the connection are wrapped here. This exception is thrown
                    // outside the extraction try below, so it keeps its own message and is not
                    // wrapped a second time.
                    throw new Exception("Erro ao abrir conexão com Servidor de banco de dados", ex);
                }

                try
                {
                    Log.Logger.Information("Inicio de Execução do Script.");

                    int linhas = 0;

                    using (var reader = command.ExecuteReader())
                    {

                        Log.Logger.Information("Inicio processo de Geração arquivo de Dados com retorno da Query.");

                        using (var sw = System.IO.File.CreateText(path))
                        {
                            var Config = new CsvHelper.Configuration.Configuration()
                            {
                                Delimiter = "|"
                            };

                            var csv = new CsvHelper.CsvWriter(sw, Config);

                            // Headers are written from the first row that is read. A query that
                            // returns no rows therefore produces an empty file with no header
                            // line.
                            var HasHeaders = false;

                            while (reader.Read())
                            {

                                if (!HasHeaders)
                                {
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        csv.WriteField(reader.GetName(i));
                                    }

                                    csv.NextRecord();
                                    HasHeaders = true;
                                }

                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    csv.WriteField<object>(reader[i]);
                                }

                                csv.NextRecord();

                                linhas++;

                                // Cancellation is checked after each row. Breaking out keeps the
                                // rows already written and still returns the file, leaving the
                                // caller's next check to throw.
                                if (_CancelToken.IsCancellationRequested)
                                {
                                    break;
                                }
                            }

                        }

                        reader.Close();

                        // The StreamWriter has been disposed by this point, so the text is flushed
                        // and Length reflects the whole file.
                        FileInfo resultado = new FileInfo(path);

                        // Size is reported in decimal megabytes: 2,500,000 bytes gives 2.50MB.
                        decimal tamMB = (decimal)resultado.Length / 1000 / 1000;

                        Log.Logger.Information($"Arquivo de Dados Gerado com Sucesso ({tamMB.ToString("0.00")}MB com {linhas} linha(s)).");

                        return resultado;
                    }

                }
                catch (DbException ex)
                {
                    // Database errors and any other failure while reading or writing get different
                    // wrapping messages. Both keep the original exception as the inner exception.
                    throw new Exception("Erro ao Executar o Script no servidor de Dados.", ex);
                }
                catch (Exception ex)
                {
                    throw new Exception("Erro ao Extrair dados do Servidor de Banco de Dados", ex);
                }
            }
        }

        /// <summary>
        /// Compacta o arquivo de Dados
        /// </summary>
        /// <param name="File"></param>
        /// <returns></returns>
        public FileInfo CompressResultSet(FileInfo File)
        {
            Log.Logger.Information("Inicio processo de Compactação do Arquivo de Dados.");

            try
            {
                // The zip path replaces every ".txt" in the full path with ".zip", so
                // 42-<guid>.txt becomes 42-<guid>.zip in the same folder. The entry inside the
                // archive keeps the text file's name.
                using (ZipArchive archive = ZipFile.Open(File.FullName.Replace(".txt",".zip"), ZipArchiveMode.Create))
                {
                    archive.CreateEntryFromFile(File.FullName, File.Name);
                }

                FileInfo arquivo_compactado = new FileInfo(File.FullName.Replace(".txt", ".zip"));

                decimal tamMB = (decimal)arquivo_compactado.Length / 1000 / 1000;

                Log.Logger.Information("Arquivo de Dados Compactado gerado com Sucesso (" + tamMB.ToString("0.00") + "MB).");

                return arquivo_compactado;
            }
            catch (Exception ex)
            {
                throw new Exception("Erro ao Compactar dados a serem enviados ao Portal.", ex);
            }
            finally
            {
                // The text file is deleted in every case, both after a successful zip and after a
                // failure.
                File.Delete();
            }
        }

        /// <summary>
        /// Envia o arquivo compactado e confimara sua chegada
        /// </summary>
        /// <param name="JobExectutionAttempt"></param>
        /// <param name="ZippedFile"></param>
        /// <param name="TextFile"></param>
        public void SendFileToEndPoint(int JobExectutionAttempt, FileInfo ZippedFile, FileInfo TextFile)
        {
            // TransmitFile returns a token that ConfirmFile needs together with the text file's
            // name. The name is still available from the FileInfo even though the file itself was
            // deleted during compression.
            var token = _Operations.TransmitFile(ZippedFile);

            _Operations.ConfirmFile(token, TextFile.Name, JobExectutionAttempt);
        }

        private string GetFileStorageDirectory()
        {
            // If the ArmazenamentoDeArquivos setting is missing, the null value concatenates as
            // empty, and files go directly under the current directory.
            return Directory.GetCurrentDirectory() + "/" + ConfigurationManager.AppSettings["ArmazenamentoDeArquivos"];
        }
    }
}
