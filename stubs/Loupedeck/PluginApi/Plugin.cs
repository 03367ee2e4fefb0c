// Replacement for the Loupedeck plug-in API's Plugin and ClientApplication, written from what the
// plug-in calls. The service reaches the plug-in through Load, Unload and StatusChanged.
using System;
using System.IO;
using System.Reflection;

namespace Loupedeck
{
    /// <summary>
    /// Only Normal and Warning exist here; the Loupedeck enum also has an error status.
    /// </summary>
    public enum PluginStatus
    {
        Normal,
        Warning
    }

    public abstract class Plugin
    {
        protected Plugin()
        {
            Assembly = GetType().Assembly;
            AssemblyFilePath = Assembly.Location;
            Log = new PluginLogFile(Path.ChangeExtension(AssemblyFilePath, ".log"));
        }

        public Assembly Assembly { get; }
        public string AssemblyFilePath { get; }
        public PluginLogFile Log { get; }

        public virtual bool UsesApplicationApiOnly => false;
        public virtual bool HasNoApplication => false;

        public event Action<PluginStatus, string> StatusChanged;

        public virtual void Load()
        {
        }

        public virtual void Unload()
        {
        }

        protected void OnPluginStatusChanged(PluginStatus status, string message) => StatusChanged?.Invoke(status, message);
    }

    public enum ClientApplicationStatus
    {
        Unknown
    }

    public abstract class ClientApplication
    {
        protected abstract string GetProcessName();

        protected abstract string GetBundleName();

        public abstract ClientApplicationStatus GetApplicationStatus();
    }

    /// <summary>
    /// Writes each line to the plug-in's log file.
    /// </summary>
    public class PluginLogFile
    {
        private readonly string path;

        public PluginLogFile(string path) => this.path = path;

        public void Verbose(string text) => Write("VERBOSE", text, null);
        public void Verbose(Exception ex, string text) => Write("VERBOSE", text, ex);
        public void Info(string text) => Write("INFO", text, null);
        public void Info(Exception ex, string text) => Write("INFO", text, ex);
        public void Warning(string text) => Write("WARNING", text, null);
        public void Warning(Exception ex, string text) => Write("WARNING", text, ex);
        public void Error(string text) => Write("ERROR", text, null);
        public void Error(Exception ex, string text) => Write("ERROR", text, ex);

        private void Write(string level, string text, Exception ex)
        {
            lock (this)
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {text}{(ex == null ? "" : " " + ex)}{Environment.NewLine}");
        }
    }
}
