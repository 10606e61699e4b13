/*
 * Calls the portal over HTTP. Each call is a blocking POST to a path resolved against the
 * PortalEndPoint setting, with a JSON body except for file uploads, which send the zip's raw
 * bytes. The reply body is parsed as JSON into the type each method wants, such as the attempt
 * number, the should-run flag, or the upload token that ConfirmFile later puts in its path.
 */
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Text;

namespace SendDataAgent.Portal
{
    /// <summary>
    /// Cliente HTTP do portal; o endereço vem da configuração PortalEndPoint. Uma chamada recusada gera exceção
    /// </summary>
    public class EndPointOperations
    {
        /// <summary>
        /// Static, so every instance shares one client and its connections.
        /// </summary>
        private static readonly HttpClient _Client = new HttpClient();

        public int BeginSendAgentProcess(int JobExecution, string AgentName)
        {
            return Post<int>("attempts", new { JobExecution, AgentName });
        }

        public void SendStatusToEndPoint(int JobExectutionAttempt, string Message, int Step)
        {
            Post<object>($"attempts/{JobExectutionAttempt}/status", new { Message, Step });
        }

        public bool CheckIfJobShouldRun(int JobExecution)
        {
            return Post<bool>($"executions/{JobExecution}/shouldrun", null);
        }

        public string TransmitFile(FileInfo ZipFile)
        {
            return Send<string>("files", new ByteArrayContent(File.ReadAllBytes(ZipFile.FullName)));
        }

        public void ConfirmFile(string Token, string FileName, int JobExectutionAttempt)
        {
            Post<object>($"files/{Uri.EscapeDataString(Token)}/confirm", new { FileName, JobExectutionAttempt });
        }

        public void CloseSendAgentProcess(int JobExectutionAttempt)
        {
            Post<object>($"attempts/{JobExectutionAttempt}/close", null);
        }

        internal T Post<T>(string Path, object Body)
        {
            // A null Body serializes to the JSON text null, which is what CheckIfJobShouldRun and
            // CloseSendAgentProcess post.
            return Send<T>(Path, new StringContent(JsonConvert.SerializeObject(Body), Encoding.UTF8, "application/json"));
        }

        private T Send<T>(string Path, HttpContent Content)
        {
            var response = _Client.PostAsync(new Uri(new Uri(ConfigurationManager.AppSettings["PortalEndPoint"]), Path), Content).Result;
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result);
        }
    }
}
