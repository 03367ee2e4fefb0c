using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RailworksProvider.Tests
{
    /// <summary>
    /// One of the built programs run under Mono as the README starts it, its output kept line by line.
    /// </summary>
    sealed class ChildProcess : IDisposable
    {
        internal static readonly string BinDirectory = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string NativeBuild = Path.Combine(FindRoot(BinDirectory), "stubs", "native", "build");
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public ChildProcess(string program, string arguments, string pluginsFolder = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDirectory, program) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = NativeBuild + ":" + pluginsFolder;
            process = new Process { StartInfo = info };
            process.OutputDataReceived += OnLine;
            process.ErrorDataReceived += OnLine;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public int Id => process.Id;

        public void Send(string line) => process.StandardInput.WriteLine(line);

        public string WaitFor(string text, int timeoutMilliseconds = 20000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            lock (lines)
            {
                while (true)
                {
                    var line = lines.FirstOrDefault(l => l.Contains(text));
                    if (line != null)
                        return line;
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        Assert.Fail("'" + text + "' not seen in:\n" + string.Join("\n", lines));
                    Monitor.Wait(lines, left);
                }
            }
        }

        public bool Saw(string text)
        {
            lock (lines) return lines.Any(l => l.Contains(text));
        }

        public bool Exited(int timeoutMilliseconds = 10000) => process.WaitForExit(timeoutMilliseconds);

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }

        private void OnLine(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
                return;
            lock (lines)
            {
                lines.Add(e.Data);
                Monitor.PulseAll(lines);
            }
        }

        private static string FindRoot(string directory)
        {
            while (!File.Exists(Path.Combine(directory, "Plugins.slnx")))
                directory = Path.GetDirectoryName(directory);
            return directory;
        }
    }
}
