// Replacement for NetworkCommsDotNet's static NetworkComms class and its companions, written from
// the calls that this project's files make: connections, handlers, logging and shutdown.
using System;
using System.Collections.Generic;
using System.Threading;
using NetworkCommsDotNet.Connections;
using NetworkCommsDotNet.DPSBase;
using NetworkCommsDotNet.Tools;

namespace NetworkCommsDotNet
{
    public static class NetworkComms
    {
        public delegate void PacketHandlerCallBackDelegate<T>(PacketHeader packetHeader, Connection connection, T incomingObject);
        public delegate void ConnectionEstablishShutdownDelegate(Connection connection);

        private static readonly object syncRoot = new object();
        private static readonly List<Connection> connections = new List<Connection>();
        private static readonly PacketHandlers globalHandlers = new PacketHandlers();
        private static ConnectionEstablishShutdownDelegate establishHandlers, establishHandlersSync, closeHandlers;

        public static INetworkCommsDotNetLogger Logger { get; private set; }
        public static bool LoggingEnabled => Logger != null;
        public static bool IgnoreUnknownPacketTypes { get; set; }
        public static bool ShutdownOnException { get; set; }
        public static SendReceiveOptions DefaultSendReceiveOptions { get; set; } = new SendReceiveOptions();
        public static CommsThreadPool IncomingConnectionEstablishThreadPool { get; } = new CommsThreadPool();

        public static void EnableLogging(INetworkCommsDotNetLogger logger) => Logger = logger;

        public static void AppendGlobalConnectionEstablishHandler(ConnectionEstablishShutdownDelegate handler, bool runSynchronously = false)
        {
            lock (syncRoot)
            {
                if (runSynchronously)
                    establishHandlersSync += handler;
                else
                    establishHandlers += handler;
            }
        }

        public static void AppendGlobalConnectionCloseHandler(ConnectionEstablishShutdownDelegate handler)
        {
            lock (syncRoot) closeHandlers += handler;
        }

        public static void AppendGlobalIncomingPacketHandler<T>(string packetTypeStr, PacketHandlerCallBackDelegate<T> handler)
            => globalHandlers.Append(packetTypeStr, handler);

        internal static bool RunGlobalHandlers(PacketHeader header, Connection connection, byte[] data)
            => globalHandlers.Run(header, connection, data);

        internal static void ConnectionEstablished(Connection connection)
        {
            ConnectionEstablishShutdownDelegate handlers;
            lock (syncRoot)
            {
                connections.Add(connection);
                handlers = establishHandlers;
            }
            establishHandlersSync?.Invoke(connection);
            if (handlers != null)
                ThreadPool.QueueUserWorkItem(_ => handlers(connection));
        }

        internal static void ConnectionClosed(Connection connection)
        {
            lock (syncRoot)
            {
                if (!connections.Remove(connection))
                    return;
            }
            closeHandlers?.Invoke(connection);
        }

        public static void CloseAllConnections()
        {
            Connection[] all;
            lock (syncRoot) all = connections.ToArray();
            foreach (var connection in all)
                connection.CloseConnection(false);
        }

        /// <summary>
        /// threadShutdownTimeoutMS is ignored in this stub, which waits for no thread, unlike
        /// NetworkCommsDotNet, which gives its worker threads that long to end.
        /// </summary>
        public static void Shutdown(int threadShutdownTimeoutMS = 1000)
        {
            PeerDiscovery.DisableDiscoverable();
            Connection.StopListening();
            CloseAllConnections();
            Logger?.Shutdown();
        }
    }

    public static class NetworkCommesExtensions
    {
        // The packet type of each object is its type's name.
        public static void AppendGlobalIncomingPacketHandler<T>(NetworkComms.PacketHandlerCallBackDelegate<T> handler)
            => NetworkComms.AppendGlobalIncomingPacketHandler(typeof(T).Name, handler);

        public static TRecv SendReceiveObject<TSend, TRecv>(this Connection connection, TSend sendObject)
            => connection.SendReceiveObject<TSend, TRecv>(typeof(TSend).Name, typeof(TRecv).Name, 10000, sendObject);
    }

    // Handlers by packet type; each reads the packet's object as the type that it was appended with.
    internal class PacketHandlers
    {
        private readonly Dictionary<string, List<Action<PacketHeader, Connection, byte[]>>> handlers = new Dictionary<string, List<Action<PacketHeader, Connection, byte[]>>>();

        public void Append<T>(string packetType, NetworkComms.PacketHandlerCallBackDelegate<T> handler)
        {
            lock (handlers)
            {
                if (!handlers.TryGetValue(packetType, out var list))
                    handlers[packetType] = list = new List<Action<PacketHeader, Connection, byte[]>>();
                list.Add((header, connection, data) => handler(header, connection, connection.Options.DataSerializer.DeserialiseDataObject<T>(data)));
            }
        }

        // False when no handler takes the packet's type.
        public bool Run(PacketHeader header, Connection connection, byte[] data)
        {
            Action<PacketHeader, Connection, byte[]>[] matching;
            lock (handlers)
            {
                if (!handlers.TryGetValue(header.PacketType, out var list))
                    return false;
                matching = list.ToArray();
            }
            foreach (var handler in matching)
                handler(header, connection, data);
            return true;
        }
    }

    public class PacketHeader
    {
        public PacketHeader(string packetType) => PacketType = packetType;

        public string PacketType { get; }
    }

    public class SendReceiveOptions
    {
        public DataSerializer DataSerializer { get; } = new DataSerializer();
    }

    public enum ApplicationLayerProtocolStatus
    {
        Enabled
    }
}
