// Replacement for NetworkCommsDotNet's static NetworkComms class and its companions, written from
// the calls that this project's files make: connections, handlers, logging and shutdown.
using System;
using System.Collections.Generic;
using System.Linq;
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
        private static readonly Dictionary<string, List<Action<PacketHeader, Connection, byte[]>>> globalHandlers = new Dictionary<string, List<Action<PacketHeader, Connection, byte[]>>>();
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
        {
            lock (syncRoot)
            {
                if (!globalHandlers.TryGetValue(packetTypeStr, out var list))
                    globalHandlers[packetTypeStr] = list = new List<Action<PacketHeader, Connection, byte[]>>();
                list.Add((header, connection, data) => handler(header, connection, connection.Options.DataSerializer.DeserialiseDataObject<T>(data)));
            }
        }

        internal static bool RunGlobalHandlers(PacketHeader header, Connection connection, byte[] data)
        {
            Action<PacketHeader, Connection, byte[]>[] handlers;
            lock (syncRoot)
            {
                if (!globalHandlers.TryGetValue(header.PacketType, out var list))
                    return false;
                handlers = list.ToArray();
            }
            foreach (var handler in handlers)
                handler(header, connection, data);
            return true;
        }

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
        Undefined,
        Enabled,
        Disabled
    }
}
