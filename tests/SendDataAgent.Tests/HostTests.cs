/*
 * Runs the built host as a child process in its own temporary folder and checks it from outside:
 * through its output, its exit code, the local RabbitMQ broker and the files it writes. Queues are
 * named pool#<AgentPoolId>. The configure test types two tokens into standard input and checks
 * them against the Portal program on port 5080.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using SendDataAgent.Models;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SendDataAgent.Tests
{
    public class HostTests
    {
        [Fact]
        public void WithoutConfigurationItAsksForConfigureAndEnds()
        {
            using (var host = new TestProcess("WindowsHostFull", "--debug"))
            {
                Assert.Equal(0, host.Exit());
                Assert.Contains("Nenhum arquivo de configuração encontrado, use a opção -configure", host.Output);
            }
        }

        [Fact]
        public void StartsConsumingItsPoolAndEndsOnStop()
        {
            using (var host = new TestProcess("WindowsHostFull", "--debug", "{\"Name\":\"Teste\",\"AgentPoolId\":901}"))
            {
                host.WaitFor("Iniciando Agente");
                using (var connection = new ConnectionFactory().CreateConnection())
                using (var channel = connection.CreateModel())
                    Assert.Equal(1u, channel.QueueDeclarePassive("pool#901").ConsumerCount);

                host.Stop();
                Assert.Equal(0, host.Exit());
                Assert.Contains("parando serviço", host.Output);
            }
        }

        [Fact]
        public void AJobWhoseAttemptCannotBeOpenedDoesNotHoldUpTheNext()
        {
            // No portal listens, so opening the attempt fails for each job
            using (var connection = new ConnectionFactory().CreateConnection())
            using (var channel = connection.CreateModel())
            {
                // Deleting the queue drops jobs left by earlier runs, which would otherwise add to
                // the failure count.
                channel.QueueDelete("pool#903");
                using (var host = new TestProcess("WindowsHostFull", "--debug", "{\"Name\":\"Teste\",\"AgentPoolId\":903}"))
                {
                    host.WaitFor("Iniciando Agente");
                    foreach (var execution in new[] { 1, 2 })
                        channel.BasicPublish("", "pool#903", null, Encoding.UTF8.GetBytes($"{{\"JobExecution\":{execution}}}"));

                    // Polls for up to 10 seconds (100 rounds of 100 ms) until both failures are
                    // logged.
                    for (var i = 0; i < 100 && Regex.Matches(host.Output, "Não foi possivel marcar essa tentativa").Count < 2; i++)
                        Thread.Sleep(100);
                    Assert.Equal(2, Regex.Matches(host.Output, "Não foi possivel marcar essa tentativa").Count);
                }
            }
        }

        [Fact]
        public void ConfigureSavesOnlyWhatThePortalValidates()
        {
            using (var portal = new TestProcess("Portal", ""))
            using (var wrong = new TestProcess("WindowsHostFull", "-configure --debug"))
            using (var right = new TestProcess("WindowsHostFull", "-configure --debug"))
            {
                portal.WaitFor("Portal ouvindo");
                // Two tokens, one per line; the Portal program is expected to refuse this pair, so
                // no UserConfig.json may appear.
                wrong.Process.StandardInput.Write("agente-local\nerrado\n");
                wrong.WaitFor("Nâo foi possivel validar as configurações");
                Assert.False(File.Exists(Path.Combine(wrong.Directory, "UserConfig.json")));

                right.Process.StandardInput.Write("agente-local\nempresa-local\n");
                right.WaitFor("Configurações validadas");
                var saved = JsonConvert.DeserializeObject<AgentConfiguration>(File.ReadAllText(Path.Combine(right.Directory, "UserConfig.json")));
                // The saved file holds what the Portal answered for the accepted pair, not the
                // text that was typed.
                Assert.Equal(("Agente Local", 1), (saved.Name, saved.AgentPoolId));

                // Nothing to stop after a configure run: the stop ends it without an error
                right.Stop();
                Assert.Equal(0, right.Exit());
                Assert.DoesNotContain("Não foi possivel parar", right.Output);
            }
        }
    }
}
