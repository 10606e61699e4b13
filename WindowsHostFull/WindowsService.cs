/*
 * Runs as the Topshelf-controlled service, which either collects configuration interactively or
 * starts the integration agent. In configure mode, Start reads two tokens from the console,
 * fetches a configuration from an endpoint and writes it as UserConfig.json in the service
 * directory. Otherwise it reads that file, builds an Agent and starts it. Both file accesses find
 * the directory the same way, so a debugging run uses the working directory while a normal run
 * uses the executable's folder. Stop waits for the agent to finish stopping.
 */
using Newtonsoft.Json;
using SendDataAgent;
using SendDataAgent.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Topshelf;

namespace WindowsHostFull
{
    public class WindowsService : ServiceControl
    {
        public Agent SendAgent { get; private set; }
        public bool _configure { get; set; }

        public WindowsService(bool Configure) {

            _configure = Configure;
        
        }

        /// <summary>
        /// When a debugger is attached or the arguments contain --debug, the current working
        /// directory is used; otherwise the folder holding the running executable is used.
        /// </summary>
        string ServiceDirectory(string[] args = null)
        {
            var path = "";
            args = args ?? Environment.GetCommandLineArgs();
            if (Debugger.IsAttached || (args != null && args.Contains("--debug")))
            {
                path = Directory.GetCurrentDirectory();
            }
            else
            {
                path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            }
            return path;
        }

        AgentConfiguration GetConfiguration()
        {
            // A missing file ends the whole process with exit code 0 instead of throwing, so the
            // catch in Start does not see this case.
            if (!File.Exists(string.Format("{0}/UserConfig.json", ServiceDirectory()))) {

                Console.WriteLine("Nenhum arquivo de configuração encontrado, use a opção -configure para configurar o serviço");    
                System.Environment.Exit(0);
            
            }

            using (StreamReader reader = File.OpenText(string.Format("{0}/UserConfig.json", ServiceDirectory()))) {

                var serializer = new JsonSerializer();
                return (AgentConfiguration)serializer.Deserialize(reader, typeof(AgentConfiguration));
            
            }
            
        }

        void SetConfiguration(AgentConfiguration conf) {

            // File.CreateText overwrites any existing UserConfig.json.
            using (StreamWriter file = File.CreateText(string.Format("{0}/UserConfig.json", ServiceDirectory())))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(file, conf);
            }

        }

        void RequireServiceConfiguration()
        {

            Console.WriteLine("Informe um token de agente, para ser usado para validação");
            string agentToken = Console.ReadLine();

            Console.WriteLine("Informe um token de empresa, para ser usado para validação");
            string companyToken = Console.ReadLine();

            Console.WriteLine("Aguarde enquanto as configurações são validadas");

            // A null result means validation failed, and nothing is written.
            AgentConfiguration userConf = AgentConfiguration.GetAgentConfigurationFronEndpoint(agentToken, companyToken);

            if (userConf != null)
            {
                try
                {
                    SetConfiguration(userConf);
                }catch(Exception e) {

                    Serilog.Log.Logger.Error(e, "Não foi possivel salvar as configurações");
                    // Returning here skips the success message, so a failed save is reported only
                    // through the log.
                    return;
                }
                

                Console.WriteLine("Configurações validadas, reinicie o serviço para usar as novas configurações");
            }
            else {
                Console.WriteLine("Nâo foi possivel validar as configurações");
            }


        }

        public bool Start(HostControl hostControl)
        {


            //CONFIGURAÇÃO DO SERVIÇO.
            if (_configure)
            {
                // Configure mode returns true without creating an agent, which leaves SendAgent
                // null while the service counts as running.
                RequireServiceConfiguration();
            
            }
            else {

                Serilog.Log.Logger.Debug("Nenhuma opção utilizada, iniciando aplicativo");

                try
                {
                    SendAgent = new Agent(GetConfiguration());
                    SendAgent.Start();
                }
                catch (Exception e)
                {
                    Serilog.Log.Logger.Error(e, "Não foi possivel iniciar o agente de integração");
                    // Returning false reports a failed start to Topshelf.
                    return false;
                }
   

            }



            return true;
        }

        public bool Stop(HostControl hostControl)
        {
            try
            {
                // Blocks until the agent finishes stopping. In configure mode SendAgent is null
                // and there is nothing to stop.
                SendAgent?.StopAsync().Wait();
                Serilog.Log.Information("parando serviço");
                return true;
            }
            catch (Exception ex)
            {
                // Task.Wait wraps failures in AggregateException, so this message is the wrapper's
                // message rather than the agent's own.
                Serilog.Log.Error(String.Format("Não foi possivel parar o agente devido o erro: {0}", ex.Message));
                return false;
            }
        }

      
    }
}
