/*
 * Console process that sets up NLog, loads the simulator driver DLL, starts a RailworksProvider
 * and then blocks on console input. ShutDown runs after Enter is pressed, or from the console
 * control handler, and stops the provider, closes NetworkComms and unloads the DLL. The static
 * logger is built by ConfigureLogging during type initialization, before Main runs.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NLog;
using NLog.Common;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using NetworkCommsDotNet;
using NetworkCommsDotNet.Connections;
using NetworkCommsDotNet.Connections.TCP;
using NetworkCommsDotNet.Tools;

namespace RailworksProvider
{
    class Program
    {
        internal static NWLogger logger = ConfigureLogging();
        private static RailworksProvider provider = null;

        public static string ApplicationDataDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SPAD.neXt/Railworks");
            }
        }


        /// <summary>
        /// Writes logfile.txt in ApplicationDataDirectory through an async wrapper whose queue
        /// grows past 10000 entries instead of dropping them; the previous file is archived at
        /// startup and ten archives are kept.
        /// </summary>
        private static NWLogger ConfigureLogging()
        {
            // Step 1. Create configuration object
            LoggingConfiguration config = new LoggingConfiguration();

            AsyncTargetWrapper logFileWrapper = new AsyncTargetWrapper()
            {
                WrappedTarget = new FileTarget
                {
                    FileName = Path.Combine(ApplicationDataDirectory, "logfile.txt"),
                    ArchiveOldFileOnStartup = true,
                    MaxArchiveFiles = 10
                },
                OverflowAction = AsyncTargetWrapperOverflowAction.Grow,
                QueueLimit = 10000
            };

            // Step 2. Create targets and add them to the configuration 
            config.LoggingRules.Add(new LoggingRule("*", LogLevel.Info, new ColoredConsoleTarget()));

            // Rules are checked in order, and the console rule above has no Final flag, so
            // NetworkComms messages at Info and above reach both console and file. Its Trace and
            // Debug messages stop at the NullTarget, while every other logger writes Trace and
            // above to the file.
            config.LoggingRules.Add(new LoggingRule("NetworkComms", LogLevel.Info, logFileWrapper) { Final = true });
            config.LoggingRules.Add(new LoggingRule("NetworkComms", LogLevel.Trace, new NullTarget()) { Final = true });

            config.LoggingRules.Add(new LoggingRule("*", LogLevel.Trace, logFileWrapper));

            // Step 4. Activate the configuration
            LogManager.Configuration = config;
            LogManager.EnableLogging();

            // Passing the NWLogger type makes NLog create that logger class; the cast yields null
            // if it did not.
            return LogManager.GetLogger("RailworksProvider", typeof(NWLogger)) as NWLogger;
        }

        #region Ctrl handler

        [DllImport("Kernel32")]
        private static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);

        private delegate bool EventHandler(CtrlType sig);

        enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays reachable.
        /// </summary>
        private static EventHandler _handler;

        private static bool Handler(CtrlType sig)
        {
            switch (sig)
            {
                case CtrlType.CTRL_C_EVENT:
                case CtrlType.CTRL_LOGOFF_EVENT:
                case CtrlType.CTRL_SHUTDOWN_EVENT:
                case CtrlType.CTRL_CLOSE_EVENT:
                    ShutDown();
                    // Returning false lets the next handler run, so the default one still ends the
                    // process after ShutDown.
                    return false;

                default:
                    return false;
            }
        }
        #endregion

        /// <summary>
        /// Errors from stopping the provider and NetworkComms are swallowed so the DLL is still
        /// unloaded; provider stays null when its constructor failed.
        /// </summary>
        private static void ShutDown()
        {
            try
            {
                provider?.Stop();
                NetworkComms.CloseAllConnections();
                NetworkComms.Shutdown(1000);
            }
            catch {
            }

            RailDriver.Deinitialize();
        }

        private static void Main(string[] args)
        {
            try
            {
                // An optional first argument replaces the registry lookup of the install
                // directory; on failure Main returns without waiting or shutting down.
                if (!RailDriver.Initialize(args.Length>0 ? args[0] : ""))
                    return;

                // Some boilerplate to react to close window event, CTRL-C, kill, etc
                _handler += new EventHandler(Handler);
                SetConsoleCtrlHandler(_handler, true);

                provider = new RailworksProvider();
            }
            catch (Exception ex)
            {
                logger.Error("Startup failed: " + ex.ToString());
            }
            Console.ReadLine();
            ShutDown();

        }
    }
}
