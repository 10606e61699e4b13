/*
 * Builds and runs the agent's generic host. It registers the scheduler, RabbitMQ and endpoint
 * services in the container, wires Quartz to that container, and then starts listening on the pool
 * queue. Start must run before StopAsync, because StopAsync reads Host and the scheduler that
 * Start created.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using SendDataAgent.Models;
using SendDataAgent.Rabbit;
using System;
using System.Threading.Tasks;
using SendDataAgent.Quartz;
using SendDataAgent.Portal;

namespace SendDataAgent
{
    public class Agent
    {
        private readonly AgentConfiguration _Config;
        public IHost Host {get; private set; }

        public Agent(AgentConfiguration Config)
        {
            _Config = Config;
        }

        public void Start()
        {
            //Configuration
            var builder = new HostBuilder().ConfigureAppConfiguration(Configuration)
            .ConfigureServices(ConfigureServices);

            // Configure runs after Build because it needs the built service provider. It must also
            // run before the listener binds, so the scheduler is already started with the
            // container-backed job factory before any trigger is scheduled.
            Host = builder.Build();
            Configure(Host.Services);

            Host.Start();

            Log.Logger.Information("Iniciando Agente");

            
            // Resolving the singleton listener also constructs the shared RabbitConnection, which
            // opens the connection and declares the exchange and queue.
            var Listener = Host.Services.GetService<RabbitListener>();

            Listener.BindToRabbit();
        }

        public async Task StopAsync()
        {
            Host.Services.GetService<AgentScheduler>().Stop();
            await Host.StopAsync(); 
            Host.Dispose();
        }

        private bool ValidateConfiguration()
        {
            return true;
        }

        private void ConfigureServices(HostBuilderContext HostContext, IServiceCollection ServiceCollection)
        {
            ServiceCollection.AddLogging();
            // Registered as transient, so each Quartz firing, resolved through IoCJobFactory, gets
            // a new ProcessAgentJob with its own per-execution fields.
            ServiceCollection.AddTransient<ProcessAgentJob>();
            ServiceCollection.AddSingleton<AgentScheduler>();
            ServiceCollection.AddSingleton<AgentConfiguration>(_Config);
            ServiceCollection.AddTransient<EndPointOperations>();
            ServiceCollection.AddSingleton<RabbitListener>();
            ServiceCollection.AddSingleton<QueuSystemConfiguration>();
            // There is one RabbitConnection, and so one channel, shared by the listener, the job
            // listener and every job that acks deliveries.
            ServiceCollection.AddSingleton<RabbitConnection>();
            ServiceCollection.AddSingleton<JobListener>();
            ServiceCollection.AddQuartz();
        }

        private void Configuration(HostBuilderContext hostBuilderContext, IConfigurationBuilder configurationBuilder)
        {

        }

        private void Configure(IServiceProvider Provider)
        {
            
            // Adds a console log provider at Debug level to the Microsoft logging factory.
            Provider.GetService<ILoggerFactory>()
                .AddConsole(LogLevel.Debug);

            Provider.UseQuartz();
        }
    }
}
