/*
 * Starts a built program under mono with all three standard streams redirected, feeds its output
 * and error lines into one Lines, and lets a test write input lines, wait for output and check the
 * exit; Dispose kills a process that is still running and waits for it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Plugins.Tests;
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
        /// <summary>
        /// The native build lies under stubs/native/build of the first folder, going upward from
        /// the test binaries, that holds Plugins.slnx.
        /// </summary>
        internal static readonly string NativeBuild = Path.Combine(FindRoot(BinDirectory), "stubs", "native", "build");
        private readonly Process process;
        private readonly Lines output = new Lines();

        public ChildProcess(string program, string arguments, string pluginsFolder = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDirectory, program) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The loader finds native libraries in the native build and in the given plugins
            // folder; with no plugins folder the path just ends in a colon.
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = NativeBuild + ":" + pluginsFolder;
            process = new Process { StartInfo = info };
            process.OutputDataReceived += (sender, e) => output.Add(e.Data);
            process.ErrorDataReceived += (sender, e) => output.Add(e.Data);
            process.Start();
            // Without these calls the two data-received events are never raised.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public int Id => process.Id;

        public void Send(string line) => process.StandardInput.WriteLine(line);

        public string WaitFor(string text) => output.WaitFor(text);

        public bool Saw(string text) => output.Matching(text).Length > 0;

        public bool Exited(int timeoutMilliseconds = 10000) => process.WaitForExit(timeoutMilliseconds);

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }

        private static string FindRoot(string directory)
        {
            // Reaching the root without finding the file gives null here, and Path.Combine then
            // throws.
            while (!File.Exists(Path.Combine(directory, "Plugins.slnx")))
                directory = Path.GetDirectoryName(directory);
            return directory;
        }
    }
}
