/*
 * Sets up the per-user folders and logging when the application starts. OnStartup creates the log
 * folder and calls ConfigureLogging. ConfigureLogging rotates the previous log files, then builds
 * a logging configuration in code, but only when no nlog.config sits beside the executable. Any
 * exception during this setup is swallowed, so startup continues regardless. The static logger
 * field is assigned only at the end of ConfigureLogging, so it stays null if setup throws first.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime;
using System.Text;
using System.Windows;

using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using NLog.Layouts;
using System.Windows.Threading;

namespace RemoteJoystick
{
    /// <summary>
    /// Interaction logic for App
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Evaluated once, when the type is initialised, from the entry assembly's version.
        /// </summary>
        public static string AppVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();


        public static string ApplicationMainDirectory
            => Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

        public static string ApplicationDataDirectory
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SPAD.neXt/Tools");

        /// <summary>
        /// The documents, configuration and profiles properties all resolve to this same local
        /// application data subfolder.
        /// </summary>
        public static string ApplicationDocumentsDirectory
            => ApplicationDataDirectory;

        public static string ConfigurationDirectory
            => ApplicationDataDirectory;

        public static string ProfilesDirectory
            => ApplicationDataDirectory;

        public static string LogDirectory
            => Path.Combine(ApplicationDataDirectory, "logs");

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // The empty catch keeps a logging failure from blocking startup; base.OnStartup runs
            // in every case.
            try
            {
                Directory.CreateDirectory(LogDirectory);
                ConfigureLogging("RemoteJoystick");
            }
            catch { }

            base.OnStartup(e);
        }

        public static Logger logger = null;

        private static void ConfigureLogging(string logName)
        {
            bool uselocal = false;

            string logDirectory = LogDirectory;
            Directory.CreateDirectory(logDirectory);
            // Rotation: delete .20, then shift .19 down to .0 each up by one, then move the live
            // log to .0. For example, app.log and app.log.0 become app.log.0 and app.log.1.
            // Working from high to low frees each target name before the move into it, because
            // File.Move throws if the destination exists. Each step has its own try, so missing
            // files are skipped, and at most 21 old logs are kept.
            try { File.Delete(Path.Combine(logDirectory, $"{logName}.log.20")); } catch { }
            for (int i = 19; i >= 0; i--)
                try { File.Move(Path.Combine(logDirectory, $"{logName}.log.{i}"), Path.Combine(logDirectory, $"{logName}.log.{i + 1}")); } catch { }
            try { File.Move(Path.Combine(logDirectory, $"{logName}.log"), Path.Combine(logDirectory, $"{logName}.log.0")); } catch { }


            // When the config file exists, nothing is built here and the file's settings apply.
            if (!File.Exists(Path.Combine(ApplicationMainDirectory, "nlog.config")))
            {
                LoggingConfiguration config = new LoggingConfiguration();

                FileTarget ft;

                ft = new FileTarget();
                config.AddTarget("file", ft);
                ft.FileName = Path.Combine(logDirectory, $"{logName}.log");
                ft.Encoding = Encoding.UTF8;
                ft.Layout = "${longdate}|${level:uppercase=true}|${threadid}|${logger}|${message}";

                // The async queue holds up to 10000 entries and discards new ones when full, so
                // logging calls never block.
                AsyncTargetWrapper asftw = new AsyncTargetWrapper(ft, 10000, AsyncTargetWrapperOverflowAction.Discard);
                config.LoggingRules.Add(new LoggingRule("*", LogLevel.Info, asftw));

                ft = new FileTarget();
                ft.FileName = Path.Combine(logDirectory, $"{logName}err.log");
                ft.Encoding = Encoding.UTF8;
                ft.Layout = "${longdate}|${level:uppercase=true}|${threadid}|${logger}|${message}";
                // This Final rule comes before the catch-all error rule, so errors from loggers
                // named Metrics.* stop here and are kept out of the err log.
                config.LoggingRules.Add(new LoggingRule("Metrics.*", LogLevel.Error, new NullTarget()) { Final = true });
                config.LoggingRules.Add(new LoggingRule("*", LogLevel.Error, ft));

                LogManager.Configuration = config;
                // Applies the new configuration to any loggers created before this point.
                LogManager.ReconfigExistingLoggers();
                uselocal = true;
            }

            LogManager.EnableLogging();

            logger = LogManager.GetCurrentClassLogger();

            logger.Info(">>> START {0}", Assembly.GetEntryAssembly().FullName);
            logger.Info("Using {0} configuration {1}", uselocal ? "Builtin" : "Configfile", AppVersion);
        }
    }
}
