// Replacement for NetworkCommsDotNet's tools (NetworkCommsDotNet.Tools), written from its callers.
using System;
using System.Threading;

namespace NetworkCommsDotNet.Tools
{
    public interface INetworkCommsDotNetLogger
    {
        void Trace(string message);
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Fatal(string message);
        void Shutdown();
    }

    public class ShortGuid
    {
        private readonly string value;

        private ShortGuid(string value) => this.value = value;

        public static ShortGuid NewGuid() => new ShortGuid(Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('='));

        internal static ShortGuid Parse(string value) => new ShortGuid(value);

        public override string ToString() => value;

        public override bool Equals(object obj) => obj is ShortGuid other && other.value == value;

        public override int GetHashCode() => value.GetHashCode();
    }

    public static class LogTools
    {
        public static void LogException(Exception exception, string fileName, string optionalCommentStr)
        {
            if (NetworkComms.LoggingEnabled)
                NetworkComms.Logger.Error(fileName + ": " + optionalCommentStr + " " + exception);
        }
    }

    public enum QueueItemPriority
    {
        Normal
    }

    public class CommsThreadPool
    {
        /// <summary>
        /// The priority is ignored and the item goes to the .NET thread pool, unlike
        /// NetworkCommsDotNet, whose own comms thread pool runs each item at the given priority.
        /// </summary>
        public void EnqueueItem(QueueItemPriority priority, WaitCallback itemAction) => ThreadPool.QueueUserWorkItem(itemAction);
    }
}
