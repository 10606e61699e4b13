// Stand-in for the portal that the agent reports to, a server we do not have here. It listens on
// http://localhost:5080/ (App.config's PortalEndPoint), knows the agents of agents.json, keeps and
// prints what the agent reports, stores the files it receives in Recebidos/ and publishes jobs to
// the SendDataAgent exchange as the portal does.
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Portal
{
    class Program
    {
        static void Main(string[] args)
        {
            var agents = JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "agents.json")));
            var attempts = new Dictionary<string, List<string>>();
            var cancelled = new HashSet<string>();
            var files = new Dictionary<string, string>();
            Directory.CreateDirectory("Recebidos");

            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:5080/");
            listener.Start();
            Console.WriteLine("Portal ouvindo em http://localhost:5080/");

            while (true)
            {
                var context = listener.GetContext();
                if (context.Request.Headers["Content-Length"] == null)
                {
                    // Every call is a POST with a body; HttpListener has already answered 411 to one without its length
                    context.Response.Abort();
                    continue;
                }
                var parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                var id = parts.Length == 3 ? parts[1] : null;
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                object answer = null;

                try
                {
                    var json = context.Request.ContentType?.StartsWith("application/json") == true ? JToken.Parse(Encoding.UTF8.GetString(body.ToArray())) : null;
                    switch (id == null ? string.Join("/", parts) : $"{parts[0]}/{parts[2]}")
                    {
                        case "agents/validate":
                            var agent = agents.Single(a => (string)a["AgentToken"] == (string)json["AgentToken"] && (string)a["CompanyToken"] == (string)json["CompanyToken"])["Agent"];
                            Console.WriteLine($"agente validado: {agent["Name"]}");
                            answer = agent;
                            break;
                        case "attempts":
                            answer = attempts.Count + 1;
                            attempts[answer.ToString()] = new List<string>();
                            Console.WriteLine($"tentativa {answer} aberta: execução {json["JobExecution"]}, agente {json["AgentName"]}");
                            break;
                        case "attempts/status":
                            attempts[id].Add($"{json["Step"]}: {json["Message"]}");
                            Console.WriteLine($"tentativa {id} status {attempts[id].Last()}");
                            break;
                        case "attempts/close":
                            Console.WriteLine($"tentativa {id} fechada após {attempts[id].Count} status");
                            break;
                        case "executions/shouldrun":
                            answer = !cancelled.Contains(id);
                            break;
                        case "executions/cancel":
                            cancelled.Add(id);
                            Console.WriteLine($"execução {id} cancelada");
                            break;
                        case "files":
                            var token = Guid.NewGuid().ToString("N");
                            files[token] = Path.GetFullPath($"Recebidos/{token}.zip");
                            File.WriteAllBytes(files[token], body.ToArray());
                            Console.WriteLine($"arquivo {token} recebido: {files[token]}");
                            answer = token;
                            break;
                        case "files/confirm":
                            Console.WriteLine($"arquivo {id} confirmado: {json["FileName"]}, tentativa {json["JobExectutionAttempt"]}, {files[id]}");
                            break;
                        case "jobs":
                            using (var connection = new ConnectionFactory() { HostName = "localhost" }.CreateConnection())
                            using (var channel = connection.CreateModel())
                            {
                                channel.ExchangeDeclare("SendDataAgent", ExchangeType.Fanout, durable: true);
                                channel.BasicPublish("SendDataAgent", "", null, body.ToArray());
                            }
                            Console.WriteLine($"tarefa {json["JobId"]} publicada: execução {json["JobExecution"]}");
                            break;
                        default:
                            throw new KeyNotFoundException();
                    }
                }
                catch (Exception ex)
                {
                    // Unknown tokens, attempts, files or calls, and bodies that are not JSON, are refused
                    Console.WriteLine($"recusado {context.Request.Url.AbsolutePath}: {ex.Message}");
                    answer = null;
                    context.Response.StatusCode = 404;
                }

                var output = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(answer));
                context.Response.Close(output, false);
            }
        }
    }
}
