/*
 * Provides plugin-wide logging and access to embedded resources. PluginLog queues messages in a
 * bounded BlockingCollection, and a background task started by Init writes them to the Loupedeck
 * log file, so callers never write the file themselves. Deinit closes the queue and lets that task
 * finish. PluginResources keeps the assembly given to Init and resolves every resource through it,
 * so Init must run before any other member.
 */
namespace Loupedeck.SPADPlugin
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Diagnostics.Contracts;
    using System.IO;
    using System.Reflection;
    using System.Threading.Tasks;

    internal static class PluginLog
    {
        private static PluginLogFile _pluginLogFile = null;

        /// <summary>
        /// Stores the target log file and starts the task that drains dataItems.
        /// </summary>
        public static void Init(PluginLogFile pluginLogFile)
        {
            ObjectExtensions.CheckNullArgument(pluginLogFile, "pluginLogFile");
            _pluginLogFile = pluginLogFile;
            // In this consumer loop, Take blocks until a message arrives. After Deinit calls
            // CompleteAdding, Take on an empty queue throws InvalidOperationException, which is
            // swallowed, and IsCompleted then ends the loop.
            Task.Run(() =>
            {
                while (!dataItems.IsCompleted)
                {
                    LogData message = null;
                    try
                    {
                        message = dataItems.Take();
                    }
                    catch (InvalidOperationException)
                    {
                    }

                    if (message != null)
                    {
                        ProcessLog(message);
                    }
                }
            });
        }

        public static void Deinit()
        {
            // After this call any further Add throws InvalidOperationException, but messages
            // already queued are still written.
            dataItems.CompleteAdding();
        }

        /// <summary>
        /// Debug has no level of its own in the file and is written as Verbose. Any exception from
        /// the log file is swallowed, so the consumer loop keeps running.
        /// </summary>
        private static void ProcessLog(LogData data)
        {
            try
            {
                switch (data.LogLevel)
                {
                    case LogLevels.Info:
                        if (data.Exception == null)
                            _pluginLogFile?.Info(data.Message);
                        else
                            _pluginLogFile?.Info(data.Exception, data.Message);
                        break;

                    case LogLevels.Verbose:
                        if (data.Exception == null)
                            _pluginLogFile?.Verbose(data.Message);
                        else
                            _pluginLogFile?.Verbose(data.Exception, data.Message);
                        break;

                    case LogLevels.Debug:
                        if (data.Exception == null)
                            _pluginLogFile?.Verbose(data.Message);
                        else
                            _pluginLogFile?.Verbose(data.Exception, data.Message);
                        break;

                    case LogLevels.Error:
                        if (data.Exception == null)
                            _pluginLogFile?.Error(data.Message);
                        else
                            _pluginLogFile?.Error(data.Exception, data.Message);
                        break;

                    case LogLevels.Warning:
                        if (data.Exception == null)
                            _pluginLogFile?.Warning(data.Message);
                        else
                            _pluginLogFile?.Warning(data.Exception, data.Message);
                        break;
                }
            }
            catch
            {
            }
        }

        private class LogData
        {
            public LogLevels LogLevel { get; set; }

            public string Message { get; set; }
            public Exception Exception { get; set; }

            public LogData(LogLevels logLevel, string message, Exception exception)
            {
                LogLevel = logLevel;
                // Every message gets the "SPAD: " prefix here, before it reaches the log file.
                Message = $"SPAD: {message}";
                Exception = exception;
            }
        }

        /// <summary>
        /// Holds at most 100 messages. When the queue is full, Add blocks the logging thread until
        /// the consumer takes one, and before Init no consumer runs at all.
        /// </summary>
        private static BlockingCollection<LogData> dataItems = new BlockingCollection<LogData>(100);

        /// <summary>
        /// This is the threshold Log reads, and SPADPlugin.Load sets it from the config's Loglevel.
        /// </summary>
        public static LogLevels LogLevel = LogLevels.Info;

        private static void Log(LogLevels logLevel, string message, System.Exception ex = null)
        {
            // Levels that compare greater than LogLevel are dropped before queuing, so the enum
            // order of LogLevels decides which levels pass.
            if (logLevel > LogLevel)
            {
                return;
            }

            dataItems.Add(new LogData(logLevel, message, ex));
        }

        public static void Verbose(string text)
        {
            Log(LogLevels.Verbose, text, null);
        }
        public static void Verbose(Exception ex, string text)
        {
            Log(LogLevels.Verbose, text, ex);
        }
        public static void Info(string text)
        {
            Log(LogLevels.Info, text, null);
        }
        public static void Info(Exception ex, string text)
        {
            Log(LogLevels.Info, text, ex);
        }
        public static void Warning(string text)
        {
            Log(LogLevels.Warning, text, null);
        }
        public static void Warning(Exception ex, string text)
        {
            Log(LogLevels.Warning, text, ex);
        }
        public static void Error(string text)
        {
            Log(LogLevels.Error, text, null);
        }
        public static void Error(Exception ex, string text)
        {
            Log(LogLevels.Error, text, ex);
        }
        public static void Debug(string text)
        {
            Log(LogLevels.Debug, text, null);
        }
        public static void Debug(Exception ex, string text)
        {
            Log(LogLevels.Debug, text, ex);
        }
    }

    /// <summary>
    /// Thin wrappers over assembly extension methods. The stream, read and extract members first
    /// pass the given name through FindFile and then use its result.
    /// </summary>
    internal static class PluginResources
    {
        private static Assembly _assembly = null;

        public static void Init(Assembly assembly)
        {
            ObjectExtensions.CheckNullArgument(assembly, "assembly");
            _assembly = assembly;
        }

        /// <summary>
        /// GetFilesInFolder and FindFiles pass their argument straight to the assembly without
        /// going through FindFile.
        /// </summary>
        public static String[] GetFilesInFolder(String folderName) => _assembly.GetFilesInFolder(folderName);

        public static String FindFile(String fileName) => _assembly.FindFileOrThrow(fileName);

        /// <summary>
        /// Find files whose names match specified pattern
        /// </summary>
        /// <param name="regexPattern">regex pattern to match resource names</param>
        /// <returns>file names or null if nothing found</returns>
        public static string[] FindFiles(string regexPattern) => _assembly.FindFiles(regexPattern);

        public static Stream GetStream(String resourceName) => _assembly.GetStream(FindFile(resourceName));

        public static String ReadTextFile(String resourceName) => _assembly.ReadTextFile(FindFile(resourceName));
        public static Byte[] ReadBinaryFile(String resourceName) => _assembly.ReadBinaryFile(FindFile(resourceName));

        public static BitmapImage ReadImage(String resourceName) => _assembly.ReadImage(FindFile(resourceName));

        /// <summary>
        /// Reads specified resourceName into a file defined by filePathName
        /// </summary>
        /// <param name="resourceName">Resource name</param>
        /// <param name="filePathName">File name and path</param>
        public static void ExtractFile(string resourceName, string filePathName) => _assembly.ExtractFile(FindFile(resourceName), filePathName);
    }
}
