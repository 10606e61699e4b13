// Stand-in for Topshelf, which NuGet does not serve here: only the members that WindowsHostFull calls.
// It runs the service in the console, as Topshelf does from a terminal. Installing as a Windows
// service cannot be done here: those settings are accepted and kept, nothing more.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Topshelf
{
    public interface ServiceControl
    {
        bool Start(HostControl hostControl);
        bool Stop(HostControl hostControl);
    }

    /// <summary>
    /// Empty in this stub; Topshelf's HostControl offers calls such as Stop and
    /// RequestAdditionalTime.
    /// </summary>
    public interface HostControl
    {
    }

    public class HostSettings
    {
        public string ServiceName { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
    }

    public class InstallHostSettings : HostSettings
    {
    }

    public static class HostFactory
    {
        /// <summary>
        /// Configures the host and runs its service; the process exit code tells whether it started and stopped
        /// </summary>
        public static void Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            // Topshelf's HostFactory.Run returns a TopshelfExitCode; this stub returns nothing and
            // sets the process exit code instead, 0 after a clean start and stop and 1 otherwise.
            Environment.ExitCode = host.Run(Environment.GetCommandLineArgs().Skip(1));
        }
    }

    public class HostConfigurator
    {
        private readonly Dictionary<string, Action<string>> _Definitions = new Dictionary<string, Action<string>>();
        private readonly List<object> _InstallSettings = new List<object>();
        private readonly InstallHostSettings _Settings = new InstallHostSettings();
        private Func<HostSettings, int> _Service;
        private Action<Exception> _OnException = ex => { };

        public void AddCommandLineDefinition(string name, Action<string> action) => _Definitions[name] = action;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            _Service = service.Run;
        }

        public void SetServiceName(string name) => _Settings.ServiceName = name;
        public void SetDisplayName(string name) => _Settings.DisplayName = name;
        public void SetDescription(string description) => _Settings.Description = description;
        /// <summary>
        /// These install and recovery settings are only added to a list that nothing reads, unlike
        /// Topshelf, which applies them when it installs the service.
        /// </summary>
        public void StartAutomatically() => _InstallSettings.Add("StartAutomatically");
        public void RunAsLocalSystem() => _InstallSettings.Add("RunAsLocalSystem");
        public void DependsOnEventLog() => _InstallSettings.Add("DependsOnEventLog");
        public void BeforeInstall(Action<InstallHostSettings> action) => _InstallSettings.Add(action);
        public void AfterInstall(Action<InstallHostSettings> action) => _InstallSettings.Add(action);
        public void BeforeUninstall(Action action) => _InstallSettings.Add(action);
        public void AfterRollback(Action<InstallHostSettings> action) => _InstallSettings.Add(action);
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(new ServiceRecoveryConfigurator(_InstallSettings));
        public void OnException(Action<Exception> action) => _OnException = action;

        internal int Run(IEnumerable<string> args)
        {
            // "-name" and "-name:value" reach their command-line definition before the service is built
            foreach (var arg in args.Where(a => a.StartsWith("-")))
            {
                // Only dash-prefixed arguments get here, so Topshelf verbs such as install,
                // uninstall or start are ignored, unlike Topshelf, which acts on them.
                var parts = arg.TrimStart('-').Split(':', 2);
                if (_Definitions.TryGetValue(parts[0], out var action))
                    action(parts.Length > 1 ? parts[1] : null);
            }

            try
            {
                return _Service(_Settings);
            }
            catch (Exception ex)
            {
                _OnException(ex);
                return 1;
            }
        }
    }

    public class ServiceConfigurator<T> : HostControl where T : class
    {
        private Func<HostSettings, T> _Construct;
        private Func<T, HostControl, bool> _Start;
        private Func<T, HostControl, bool> _Stop;

        public void ConstructUsing(Func<HostSettings, T> construct) => _Construct = construct;
        public void WhenStarted(Func<T, HostControl, bool> start) => _Start = start;
        public void WhenStopped(Func<T, HostControl, bool> stop) => _Stop = stop;

        internal int Run(HostSettings settings)
        {
            var service = _Construct(settings);
            if (!_Start(service, this))
                return 1;

            // Waits for Ctrl+C or SIGTERM, then stops the service
            using (var stopped = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopped.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopped.Set(); }))
                stopped.Wait();

            return _Stop(service, this) ? 0 : 1;
        }
    }

    public class ServiceRecoveryConfigurator
    {
        private readonly List<object> _InstallSettings;

        internal ServiceRecoveryConfigurator(List<object> installSettings) => _InstallSettings = installSettings;

        public void OnCrashOnly() => _InstallSettings.Add("OnCrashOnly");
        public void RestartService(int delayInMinutes) => _InstallSettings.Add(delayInMinutes);
        public void SetResetPeriod(int days) => _InstallSettings.Add(days);
    }
}
