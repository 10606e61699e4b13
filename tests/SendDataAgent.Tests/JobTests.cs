/*
 * Runs jobs end to end. The RunningAgent fixture starts the Portal program and a host for pool 902
 * once for the whole class. Each job is posted to the Portal's jobs path, which publishes it to
 * the broker, and the tests follow attempts, status steps and confirmed uploads in the Portal's
 * console output. The expected step sequences are 0 to 5 for a full run, 0,1,1 for a cancelled
 * execution, and 0,1,2 for a failing query.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SendDataAgent.Tests
{
    /// <summary>
    /// The portal stand-in and the agent, configured for pool 902, running against the broker and PostgreSQL
    /// </summary>
    public sealed class RunningAgent : IDisposable
    {
        public readonly TestProcess Portal = new TestProcess("Portal", "");
        public readonly TestProcess Agent;
        private readonly HttpClient _Client = new HttpClient() { BaseAddress = new Uri("http://localhost:5080/") };

        public RunningAgent()
        {
            // Jobs left unacknowledged by an earlier run would come back first
            using (var connection = new ConnectionFactory().CreateConnection())
            using (var channel = connection.CreateModel())
                channel.QueueDelete("pool#902");
            ExtractionTests.CreateItems(4);
            // The host starts last, once the queue is emptied, the table exists and the Portal
            // listens, so the first job it receives can open its attempt.
            Portal.WaitFor("Portal ouvindo");
            Agent = new TestProcess("WindowsHostFull", "--debug", "{\"Name\":\"Agente E2E\",\"AgentPoolId\":902}");
            Agent.WaitFor("Iniciando Agente");
        }

        public void Post(string path, object body)
        {
            _Client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Sends the job through the portal and returns the attempt that the agent opened for it
        /// </summary>
        public string Send(int Execution, string Table = "itens")
        {
            Post("jobs", ExtractionTests.Request(4, Execution, Table));
            Portal.WaitFor($"aberta: execução {Execution}, agente Agente E2E");
            // The execution number picks this job's line: 'tentativa 3 aberta: execução 202,
            // agente Agente E2E' gives attempt 3.
            return Regex.Match(Portal.Output, $"tentativa (\\d+) aberta: execução {Execution}, agente Agente E2E").Groups[1].Value;
        }

        /// <summary>
        /// The jobs of pool#902 delivered to the agent and not yet acknowledged
        /// </summary>
        public static string Unacknowledged()
        {
            // rabbitmqctl must be on the PATH; -q leaves only name and count pairs to match.
            var ctl = Process.Start(new ProcessStartInfo("rabbitmqctl", "-q list_queues name messages_unacknowledged") { RedirectStandardOutput = true });
            return Regex.Match(ctl.StandardOutput.ReadToEnd(), @"pool#902\s+(\d+)").Groups[1].Value;
        }

        public string Statuses(string Attempt)
        {
            return string.Join(",", Regex.Matches(Portal.Output, $"tentativa {Attempt} status (\\d+)").Select(m => m.Groups[1].Value));
        }

        public void Dispose()
        {
            Agent.Dispose();
            Portal.Dispose();
        }
    }

    public class JobTests : IClassFixture<RunningAgent>
    {
        private readonly RunningAgent _Running;

        public JobTests(RunningAgent Running)
        {
            _Running = Running;
        }

        [Fact]
        public void TwoJobsInARowAreExtractedUploadedConfirmedAndClosed()
        {
            foreach (var execution in new[] { 201, 202 })
            {
                var attempt = _Running.Send(execution);
                _Running.Portal.WaitFor($"tentativa {attempt} status 5:");
                Assert.Equal("0,1,2,3,4,5", _Running.Statuses(attempt));
                Assert.Contains($"tentativa {attempt} fechada", _Running.Portal.Output);

                // Group 1 is the file name, which starts with the execution number and ends in
                // .txt; group 2 is the path where the Portal saved the zip.
                var confirmed = Regex.Match(_Running.Portal.Output, $@"confirmado: ({execution}-\S+\.txt), tentativa {attempt}, (\S+)");
                using (var zip = ZipFile.OpenRead(confirmed.Groups[2].Value))
                using (var text = new StreamReader(zip.Entries.Single().Open()))
                {
                    Assert.Equal(confirmed.Groups[1].Value, zip.Entries.Single().Name);
                    Assert.Equal(ExtractionTests.ItemsFile, text.ReadToEnd());
                }
            }
        }

        [Fact]
        public void AJobCancelledAtThePortalStopsAfterStepOne()
        {
            // Pending deliveries before the job, compared again at the end.
            var unacknowledged = RunningAgent.Unacknowledged();
            // Cancelled before sending, so the Portal's should-run check already answers false.
            _Running.Post("executions/203/cancel", null);
            var attempt = _Running.Send(203);
            _Running.Agent.WaitFor("A execução da tarefa 203 foi cancelada no portal");
            Assert.Equal("0,1,1", _Running.Statuses(attempt));
            Assert.DoesNotContain($"tentativa {attempt} fechada", _Running.Portal.Output);
            // Taken off the queue, so it does not come back
            Assert.Equal(unacknowledged, RunningAgent.Unacknowledged());
        }

        [Fact]
        public void AFailingJobReportsStepTwoAndTheNextJobRuns()
        {
            // The table does not exist, so the query fails and step 2 is reported.
            var failed = _Running.Send(204, "tabela_inexistente");
            _Running.Portal.WaitFor($"tentativa {failed} status 2: Não foi possivel executar a tarefa requisitada");

            // The next job must still reach step 5 after the failure.
            var next = _Running.Send(205);
            _Running.Portal.WaitFor($"tentativa {next} status 5:");
            Assert.Equal("0,1,2", _Running.Statuses(failed));
        }
    }
}
