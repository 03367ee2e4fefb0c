// Replacement for NetworkCommsDotNet's Connection, ConnectionInfo and ConnectionListenerBase: packets
// are a type name and a serialised object; a reply awaited by SendReceiveObject is taken by its type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using NetworkCommsDotNet.Tools;
using NetworkCommsDotNet.Connections.TCP;
using NetworkCommsDotNet.Connections.UDP;

namespace NetworkCommsDotNet.Connections
{
    public enum ConnectionType
    {
        Undefined,
        TCP,
        UDP
    }

    public enum ConnectionState
    {
        Undefined,
        Establishing,
        Established,
        Shutdown
    }

    public abstract class Connection
    {
        internal const string SetupPacket = "ConnectionSetup", ClosePacket = "ConnectionClose";
        private static readonly List<ConnectionListenerBase> listeners = new List<ConnectionListenerBase>();
        private readonly PacketHandlers handlers = new PacketHandlers();
        private readonly Dictionary<string, TaskCompletionSource<byte[]>> expectedReturns = new Dictionary<string, TaskCompletionSource<byte[]>>();

        protected Connection(ConnectionInfo connectionInfo, SendReceiveOptions options)
        {
            ConnectionInfo = connectionInfo;
            Options = options ?? NetworkComms.DefaultSendReceiveOptions;
        }

        public ConnectionInfo ConnectionInfo { get; }
        internal SendReceiveOptions Options { get; }

        // Starts a listener of the given type; a peer that reaches it becomes a connection of its own.
        public static ConnectionListenerBase StartListening(ConnectionType connectionType, EndPoint desiredLocalEndPoint, bool useRandomPortFailOver = false)
        {
            ConnectionListenerBase listener = connectionType == ConnectionType.TCP
                ? new TCPConnectionListener(NetworkComms.DefaultSendReceiveOptions, ApplicationLayerProtocolStatus.Enabled, true)
                : (ConnectionListenerBase)new UDPConnectionListener(NetworkComms.DefaultSendReceiveOptions, ApplicationLayerProtocolStatus.Enabled, true);
            listener.StartListening(desiredLocalEndPoint, useRandomPortFailOver);
            lock (listeners) listeners.Add(listener);
            return listener;
        }

        internal static ConnectionListenerBase[] Listeners
        {
            get { lock (listeners) return listeners.ToArray(); }
        }

        internal static void StopListening()
        {
            foreach (var listener in Listeners)
                listener.StopListening();
            lock (listeners) listeners.Clear();
        }

        public void AppendIncomingPacketHandler<T>(string packetTypeStr, NetworkComms.PacketHandlerCallBackDelegate<T> handler)
            => handlers.Append(packetTypeStr, handler);

        public void SendObject<T>(string sendingPacketType, T objectToSend)
        {
            // This stub drops a packet sent on a connection that is not established and at most
            // logs a warning, whereas NetworkCommsDotNet throws a CommunicationException for a
            // connection that has been shut down; here, SendReceiveObject on such a connection
            // therefore waits out its whole timeout instead.
            if (ConnectionInfo.ConnectionState != ConnectionState.Established)
            {
                if (NetworkComms.LoggingEnabled)
                    NetworkComms.Logger.Warn("Packet " + sendingPacketType + " dropped: connection " + ConnectionInfo + " is " + ConnectionInfo.ConnectionState);
                return;
            }
            WritePacket(Encode(sendingPacketType, Options.DataSerializer.SerialiseDataObject(objectToSend)));
        }

        public TRecv SendReceiveObject<TSend, TRecv>(string sendingPacketTypeStr, string expectedReturnPacketTypeStr, int returnPacketTimeOutMilliSeconds, TSend sendObject)
        {
            var reply = new TaskCompletionSource<byte[]>();
            lock (expectedReturns) expectedReturns[expectedReturnPacketTypeStr] = reply;
            try
            {
                SendObject(sendingPacketTypeStr, sendObject);
                if (!reply.Task.Wait(returnPacketTimeOutMilliSeconds))
                    throw new ConfirmationTimeoutException("No " + expectedReturnPacketTypeStr + " from " + ConnectionInfo + " within " + returnPacketTimeOutMilliSeconds + " ms");
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException;
            }
            finally
            {
                lock (expectedReturns) expectedReturns.Remove(expectedReturnPacketTypeStr);
            }
            return Options.DataSerializer.DeserialiseDataObject<TRecv>(reply.Task.Result);
        }

        /// <summary>
        /// Both arguments are ignored in this stub, so a close for an error takes the same steps as
        /// any other and still tells an established peer; in NetworkCommsDotNet, closeDueToError
        /// can change the steps of the close.
        /// </summary>
        public void CloseConnection(bool closeDueToError, int logLocation = 0) => Close(true);

        internal void Close(bool notifyRemote)
        {
            lock (ConnectionInfo)
            {
                if (ConnectionInfo.ConnectionState == ConnectionState.Shutdown)
                    return;
                notifyRemote &= ConnectionInfo.ConnectionState == ConnectionState.Established;
                ConnectionInfo.ConnectionState = ConnectionState.Shutdown;
            }
            try
            {
                if (notifyRemote)
                    WritePacket(Encode(ClosePacket, new byte[0]));
                CloseSocket();
            }
            catch (Exception)
            {
            }
            lock (expectedReturns)
            {
                foreach (var reply in expectedReturns.Values)
                    reply.TrySetException(new CommunicationException("Connection " + ConnectionInfo + " closed"));
            }
            NetworkComms.ConnectionClosed(this);
        }

        protected void Establish()
        {
            ConnectionInfo.ConnectionState = ConnectionState.Established;
            NetworkComms.ConnectionEstablished(this);
        }

        protected abstract void WritePacket(byte[] packet);

        protected abstract void CloseSocket();

        protected virtual void OnSetupPacket()
        {
        }

        internal static byte[] Encode(string packetType, byte[] payload)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(packetType);
                writer.Write(payload.Length);
                writer.Write(payload);
                return stream.ToArray();
            }
        }

        internal void Receive(byte[] packet)
        {
            string packetType;
            byte[] data;
            using (var reader = new BinaryReader(new MemoryStream(packet)))
            {
                packetType = reader.ReadString();
                data = reader.ReadBytes(reader.ReadInt32());
            }

            if (packetType == SetupPacket)
            {
                OnSetupPacket();
                return;
            }
            if (packetType == ClosePacket)
            {
                Close(false);
                return;
            }

            TaskCompletionSource<byte[]> reply;
            lock (expectedReturns) expectedReturns.TryGetValue(packetType, out reply);
            if (reply != null)
            {
                reply.TrySetResult(data);
                return;
            }

            var header = new PacketHeader(packetType);
            try
            {
                if (!handlers.Run(header, this, data) && !NetworkComms.RunGlobalHandlers(header, this, data)
                    && !NetworkComms.IgnoreUnknownPacketTypes && NetworkComms.LoggingEnabled)
                {
                    NetworkComms.Logger.Warn("No handler for packet type " + packetType + " from " + ConnectionInfo);
                }
            }
            catch (Exception ex)
            {
                LogTools.LogException(ex, "PacketHandlerError", packetType);
                if (NetworkComms.ShutdownOnException)
                    Close(true);
            }
        }
    }

    public abstract class ConnectionListenerBase
    {
        protected ConnectionListenerBase(ConnectionType connectionType, SendReceiveOptions sendReceiveOptions, ApplicationLayerProtocolStatus applicationLayerProtocol, bool allowDiscoverable)
        {
            ConnectionType = connectionType;
            ListenerDefaultSendReceiveOptions = sendReceiveOptions;
            ApplicationLayerProtocol = applicationLayerProtocol;
            IsDiscoverable = allowDiscoverable;
        }

        public ConnectionType ConnectionType { get; }
        public SendReceiveOptions ListenerDefaultSendReceiveOptions { get; }
        public ApplicationLayerProtocolStatus ApplicationLayerProtocol { get; }
        public bool IsDiscoverable { get; }
        public bool IsListening { get; protected set; }
        public EndPoint LocalListenEndPoint { get; protected set; }

        internal abstract void StartListening(EndPoint desiredLocalListenEndPoint, bool useRandomPortFailOver);

        internal abstract void StopListening();
    }
}

namespace NetworkCommsDotNet
{
    using NetworkCommsDotNet.Connections;

    public class ConnectionInfo
    {
        public ConnectionInfo(EndPoint remoteEndPoint)
        {
            RemoteEndPoint = remoteEndPoint;
        }

        /// <summary>
        /// This stub keeps neither applicationLayerProtocol nor connectionListener, unlike
        /// NetworkCommsDotNet's ConnectionInfo, which keeps the application layer protocol status.
        /// </summary>
        public ConnectionInfo(ConnectionType connectionType, IPEndPoint remoteEndPoint, IPEndPoint localEndPoint, ApplicationLayerProtocolStatus applicationLayerProtocol, ConnectionListenerBase connectionListener)
        {
            ConnectionType = connectionType;
            RemoteEndPoint = remoteEndPoint;
            LocalEndPoint = localEndPoint;
            ConnectionState = ConnectionState.Establishing;
        }

        public ConnectionType ConnectionType { get; internal set; }
        public EndPoint RemoteEndPoint { get; internal set; }
        public EndPoint LocalEndPoint { get; internal set; }
        public ConnectionState ConnectionState { get; internal set; }

        public override string ToString() => "[" + ConnectionType + "] " + LocalEndPoint + " -> " + RemoteEndPoint;
    }
}
