/*
 * Runs RailworksProvider.exe as a child process against a new temporary install folder that holds
 * the native RailDriver64.dll and a loco.txt. ProviderStartTests checks how the folder is found,
 * from the registry key or the argument, what is printed when a part is missing, and that Enter or
 * SIGINT unloads the simulator and ends the process. ProviderWithHostTests starts
 * RemoteService.exe first and then the provider, and checks what the host receives and how the
 * provider handles its commands.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace RailworksProvider.Tests
{
    public class ProviderStartTests
    {
        const string SteamInstallLocation = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Steam App 24010";
        /// <summary>
        /// Sample loco file: a name line with parts split by '.:.', then one line per control
        /// giving name, value, minimum and maximum; 'Regulator,0,0,1' is published as
        /// dtrw/regulator=0 with __min=0 and __max=1.
        /// </summary>
        internal const string Loco = "Stand-in.:.Test Route.:.Class 1\nRegulator,0,0,1\nTrainBrakeControl,0.5,0,1\n";

        internal static string InstallFolder(bool withDll = true)
        {
            // Each call makes its own folder, so tests never share files.
            var folder = Path.Combine(Path.GetTempPath(), "railworks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "plugins"));
            if (withDll)
                File.Copy(Path.Combine(ChildProcess.NativeBuild, "Railworks", "plugins", "RailDriver64.dll"), Path.Combine(folder, "plugins", "RailDriver64.dll"));
            File.WriteAllText(Path.Combine(folder, "plugins", "loco.txt"), Loco);
            return folder;
        }

        /// <summary>
        /// The argument is quoted so that it stays a single argument.
        /// </summary>
        internal static ChildProcess StartProvider(string argument, string installFolder)
            => new ChildProcess("RailworksProvider.exe", "\"" + argument + "\"", Path.Combine(installFolder, "plugins"));

        [Fact]
        public void InstallFolderFromRegistryLoadsTheSimulatorAndEnterUnloadsIt()
        {
            var folder = InstallFolder();
            using (var key = Registry.LocalMachine.CreateSubKey(SteamInstallLocation))
                key.SetValue("InstallLocation", folder);
            try
            {
                using (var provider = StartProvider("", folder))
                {
                    provider.WaitFor("RailDriver64 loaded");
                    provider.WaitFor("Connection to Train Simulator established");
                    // An empty input line is the Enter that ends the provider.
                    provider.Send("");
                    provider.WaitFor("RailDriver64 unloaded");
                    Assert.True(provider.Exited());
                }
            }
            finally
            {
                // The key is removed even when the test fails; false means no error when the key
                // is already gone.
                Registry.LocalMachine.DeleteSubKeyTree(SteamInstallLocation, false);
            }
        }

        [Theory]
        [InlineData("registry", "Couldn't get RailWorks Install Directory (Steam APP 24010) from Registry")]
        [InlineData("folder", "does not exist or not accessible")]
        [InlineData("dll", "RailWorks RailDriver64 DLL not found")]
        public void MissingSimulatorPartsWarnAndEnd(string missing, string warning)
        {
            Registry.LocalMachine.DeleteSubKeyTree(SteamInstallLocation, false);
            var folder = InstallFolder(withDll: missing != "dll");
            // 'registry' passes no folder while the key is deleted above, 'folder' names a folder
            // that does not exist, and 'dll' passes a real folder without the DLL.
            var argument = missing == "registry" ? "" : missing == "folder" ? folder + "-missing" : folder;
            using (var provider = StartProvider(argument, folder))
            {
                provider.WaitFor(warning);
                Assert.True(provider.Exited());
                Assert.False(provider.Saw("RailDriver64 loaded"));
            }
        }

        [Fact]
        public void CtrlCStopsTheProviderAndUnloadsTheSimulator()
        {
            var folder = InstallFolder();
            using (var provider = StartProvider(folder, folder))
            {
                provider.WaitFor("Connection to Train Simulator established");
                // SIGINT is the signal that Ctrl+C sends.
                Process.Start("kill", "-INT " + provider.Id).WaitForExit();
                provider.WaitFor("RailDriver64 unloaded");
                Assert.True(provider.Exited());
            }
        }
    }

    public class ProviderWithHostTests : IDisposable
    {
        private readonly string locoFile;
        private readonly ChildProcess host = new ChildProcess("RemoteService.exe", "0");
        private readonly ChildProcess provider;

        public ProviderWithHostTests()
        {
            var folder = ProviderStartTests.InstallFolder();
            locoFile = Path.Combine(folder, "plugins", "loco.txt");
            // The provider is given no host address, so it is started only once the host listens
            // and can be discovered.
            host.WaitFor("Remote service stand-in on");
            provider = ProviderStartTests.StartProvider(folder, folder);
            // Each test then begins after the loco was published to the host.
            host.WaitFor("GP.AircraftChanged");
        }

        public void Dispose()
        {
            provider.Dispose();
            host.Dispose();
        }

        private void WriteLoco(string text)
        {
            File.WriteAllText(locoFile + ".new", text);
            // The new text is written beside the file and swapped in whole, so loco.txt is not
            // rewritten in place.
            File.Replace(locoFile + ".new", locoFile, null);
        }

        [Fact]
        public void DiscoversTheHostAndPublishesTheLoco()
        {
            // Built by the host's OnConnect print: client name, API version, contract name and
            // version, then the event's own data as key=value pairs.
            host.WaitFor("NetworkConnect Railworks API 1 DTRW 4.0.0.0 SIMTYPE=RAILWORKS SIMVERSION=0.0.0.0");
            provider.WaitFor(" 1.0.0.0 established");
            host.WaitFor("MSG=Train Simulator: Synchronizing");
            host.WaitFor("GP.RemoveDataRefs");
            host.WaitFor("GP.AircraftChanged 'Stand-in Class 1' by DTRW dtrw/regulator=0 dtrw/regulator__min=0 dtrw/regulator__max=1"
                + " dtrw/trainbrakecontrol=0.5 dtrw/trainbrakecontrol__min=0 dtrw/trainbrakecontrol__max=1");
        }

        [Fact]
        public void ChangedValuesAreSentWithARisingSequence()
        {
            // Going from 0 to 0.25 is the first change after publishing, so SEQ=0; the next change
            // gives SEQ=1.
            WriteLoco(ProviderStartTests.Loco.Replace("Regulator,0,", "Regulator,0.25,"));
            host.WaitFor("GP.UpdateData dtrw/regulator VALUE=0.25 SEQ=0");
            WriteLoco(ProviderStartTests.Loco.Replace("Regulator,0,", "Regulator,0.5,"));
            host.WaitFor("GP.UpdateData dtrw/regulator VALUE=0.5 SEQ=1");
        }

        [Fact]
        public void SetValueWithinTheRangeReachesTheSimulatorAndOutsideIsRefused()
        {
            host.Send("set dtrw/regulator 0.75");
            host.WaitFor("GP.UpdateData dtrw/regulator VALUE=0.75 SEQ=0");
            host.Send("set dtrw/trainbrakecontrol 1.5");
            provider.WaitFor("Value for dtrw/trainbrakecontrol out of Range. (0 .. 1) [1.5]");
            // Gives a refused value time to reach the host before checking that it never did.
            System.Threading.Thread.Sleep(1000);
            Assert.False(host.Saw("dtrw/trainbrakecontrol VALUE="));
        }

        [Fact]
        public void HostRequestsAreAnswered()
        {
            host.Send("aircrafts");
            host.WaitFor("GP.AddAircraft UNKNOWN");
            host.Send("attention look here");
            provider.WaitFor("|WARN|RailworksProvider|look here");
            host.Send("event BUTTON.3.PRESS");
            provider.WaitFor("|INFO|RailworksProvider|BUTTON.3.PRESS");
            host.Send("shutdown");
            // The host's shutdown request makes the provider close its connection, which both
            // sides print.
            provider.WaitFor("Closed Connection To 127.0.0.1");
            host.WaitFor("Closed 127.0.0.1");
        }

        [Fact]
        public void LosingTheSimulatorIsReported()
        {
            // With loco.txt gone, the provider reports the simulator lost, both to its own output
            // and to the host.
            File.Delete(locoFile);
            provider.WaitFor("Connection to Train Simulator lost");
            host.WaitFor("MSG=Connection to Train Simulator lost");
        }
    }
}
