/*
 * Starts a built program as a child process in a fresh temporary folder and collects its standard
 * output line by line, so tests can poll that output, stop the program with SIGTERM and read its
 * exit code. The assembly attribute runs all tests of this assembly one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SendDataAgent.Tests
{
    /// <summary>
    /// A built program of the solution (the host or the portal stand-in) run in a new folder, its output kept
    /// </summary>
    public sealed class TestProcess : IDisposable
    {
        public readonly Process Process;
        public readonly string Directory = System.IO.Directory.CreateTempSubdirectory().FullName;
        private readonly StringBuilder _Output = new StringBuilder();

        public TestProcess(string program, string args, string userConfig = null)
        {
            if (userConfig != null)
                File.WriteAllText(Path.Combine(Directory, "UserConfig.json"), userConfig);
            var project = program == "Portal" ? "stubs/Portal" : "WindowsHostFull";
            // The program path is this test's output folder with the test project's path swapped
            // for the program's. Both must therefore share the build configuration and framework,
            // and the match needs forward slashes.
            var start = new ProcessStartInfo(AppContext.BaseDirectory.Replace("tests/SendDataAgent.Tests", project) + program, args)
            {
                WorkingDirectory = Directory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            Process = Process.Start(start);
            Process.OutputDataReceived += (sender, e) => { lock (_Output) _Output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (_Output) return _Output.ToString(); }
        }

        public string WaitFor(string text)
        {
            // Polls every 100 ms for up to 60 seconds; if the text never shows, Assert.Contains
            // fails the test.
            for (var i = 0; i < 600 && !Output.Contains(text); i++)
                Thread.Sleep(100);
            Assert.Contains(text, Output);
            return Output;
        }

        /// <summary>
        /// SIGTERM, handled as Ctrl+C is; a shell may start a background program with SIGINT ignored
        /// </summary>
        public void Stop()
        {
            Process.Start("kill", $"-TERM {Process.Id}").WaitForExit();
        }

        public int Exit()
        {
            Assert.True(Process.WaitForExit(60000));
            // The untimed wait also waits until the asynchronous output has been read to its end,
            // which the timed one does not.
            Process.WaitForExit();
            return Process.ExitCode;
        }

        public void Dispose()
        {
            Process.Kill();
        }
    }
}
