/*
 * Hosts the integration agent as a Windows service through Topshelf, with Serilog writing
 * debug-level output to the console. A configure command-line option sets a static flag. The
 * service factory passes that flag into WindowsService and keeps the instance in a static field,
 * and start and stop requests go to that instance.
 */
using Newtonsoft.Json;
using SendDataAgent;
using SendDataAgent.Models;
using Serilog;
using System;
using Topshelf;

namespace WindowsHostFull
{
    class Program
    {
        public static String ServiceDisplayName = "NorteRel Integration Service";
        public static String ServiceName = "NorteRelIntegrationService";
        public static String ServiceDescription = "Serviço responsavel por importar dados para o portal corporativo NorteRel";
        public static bool configure = false;

        public static WindowsService CurrentRunningService;

        public Program() { }

        static void Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();

            HostFactory.Run(x =>
            {
                // The flag is read only when the factory below constructs the service, so it
                // changes behaviour only if it is set before that point.
                x.AddCommandLineDefinition("configure", f => {
                    
                    configure = true;
                    
                });

                x.Service<WindowsService>(s =>
                {
                    s.ConstructUsing(settings => {
                        var svc = new WindowsService(configure);
                        CurrentRunningService = svc;
                        return svc;
                    });
                    s.WhenStarted((cs, hostControl) => cs.Start(hostControl));
                    s.WhenStopped((cs, hostControl) => cs.Stop(hostControl));
                 
                });
               
                x.StartAutomatically();

                x.RunAsLocalSystem();

                x.SetDescription(ServiceDescription);
                x.SetDisplayName(ServiceDisplayName);
                x.SetServiceName(ServiceName);

                x.DependsOnEventLog();

                x.BeforeInstall(settings =>
                {

                });

                x.AfterInstall(settings => {

                });

                x.BeforeUninstall(() =>
                {

                });

                x.AfterRollback(settings => {
                   
                });

                // Only crashes trigger recovery: the first and second failures each restart the
                // service after one minute, and the failure count resets after one day.
                x.EnableServiceRecovery(r =>{

                   r.OnCrashOnly();
                   r.RestartService(1);
                   r.RestartService(1);
                   r.SetResetPeriod(1);
                });

                x.OnException(ex =>
                {
                    // The {0} placeholder is reused to put a line break before both the message
                    // part and the inner exception part.
                    Serilog.Log.Error("Erro fatal e Inesperado:{0}Message:{1}{0}Inner Exception:{2}", System.Environment.NewLine, ex.Message, ex.InnerException);
                });

                
            });
        }

       
    }
}
