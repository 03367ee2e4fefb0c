// Replacement for NetworkCommsDotNet's UDP connections: one datagram a packet. With a handshake the
// connection is established only once the other side has answered it.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetworkCommsDotNet.Connections.UDP
{
    public enum UDPOptions
    {
        None,
        Handshake
    }

    public class UDPConnection : Connection
    {
        private const int HandshakeTimeoutMS = 5000;
        private readonly UdpClient client;
        private readonly UDPConnectionListener listener;
        private readonly ManualResetEventSlim handshakeAnswered = new ManualResetEventSlim();

        internal UDPConnection(ConnectionInfo connectionInfo, UdpClient client, UDPConnectionListener listener)
            : base(connectionInfo, listener?.ListenerDefaultSendReceiveOptions)
        {
            this.client = client;
            this.listener = listener;
        }

        /// <summary>
        /// establishIfRequired is ignored in this stub, which always establishes the connection
        /// before returning it; NetworkCommsDotNet can hand back a connection that is not yet
        /// established when it is false.
        /// </summary>
        public static UDPConnection GetConnection(ConnectionInfo connectionInfo, UDPOptions level, bool listenForReturnPackets = true, bool establishIfRequired = true)
        {
            var remote = (IPEndPoint)connectionInfo.RemoteEndPoint;
            var client = new UdpClient(remote.AddressFamily);
            client.Connect(remote);
            connectionInfo.ConnectionType = ConnectionType.UDP;
            connectionInfo.LocalEndPoint = client.Client.LocalEndPoint;
            connectionInfo.ConnectionState = ConnectionState.Establishing;

            var connection = new UDPConnection(connectionInfo, client, null);
            if (listenForReturnPackets)
                new Thread(connection.ReceiveLoop) { IsBackground = true, Name = "UDP " + remote }.Start();
            if (level == UDPOptions.Handshake)
            {
                connection.WritePacket(Encode(SetupPacket, new byte[0]));
                if (!connection.handshakeAnswered.Wait(HandshakeTimeoutMS))
                {
                    connection.Close(false);
                    throw new ConnectionSetupException("No handshake answer from " + remote);
                }
            }
            connection.Establish();
            return connection;
        }

        internal static UDPConnection Accept(ConnectionInfo connectionInfo, UDPConnectionListener listener)
        {
            var connection = new UDPConnection(connectionInfo, null, listener);
            connection.Establish();
            return connection;
        }

        private void ReceiveLoop()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    Receive(client.Receive(ref from));
                }
            }
            catch (Exception)
            {
                // The socket was closed, or the other side is no longer there.
            }
            Close(false);
        }

        protected override void OnSetupPacket()
        {
            if (listener != null)
                WritePacket(Encode(SetupPacket, new byte[0]));
            else
                handshakeAnswered.Set();
        }

        protected override void WritePacket(byte[] packet)
        {
            if (listener != null)
                listener.Send(packet, (IPEndPoint)ConnectionInfo.RemoteEndPoint);
            else
                client.Send(packet, packet.Length);
        }

        protected override void CloseSocket() => client?.Close();
    }

    public class UDPConnectionListener : ConnectionListenerBase
    {
        private readonly Dictionary<EndPoint, UDPConnection> peers = new Dictionary<EndPoint, UDPConnection>();
        private UdpClient socket;

        public UDPConnectionListener(SendReceiveOptions sendReceiveOptions, ApplicationLayerProtocolStatus applicationLayerProtocol, bool allowDiscoverable = false)
            : base(ConnectionType.UDP, sendReceiveOptions, applicationLayerProtocol, allowDiscoverable)
        {
        }

        internal override void StartListening(EndPoint desiredLocalListenEndPoint, bool useRandomPortFailOver)
        {
            var desired = (IPEndPoint)desiredLocalListenEndPoint;
            try
            {
                socket = new UdpClient(desired);
            }
            catch (SocketException ex)
            {
                if (!useRandomPortFailOver)
                    throw new CommsSetupShutdownException("It was not possible to open port #" + desired.Port + " on " + desired.Address + ". " + ex.Message);
                socket = new UdpClient(new IPEndPoint(desired.Address, 0));
            }
            LocalListenEndPoint = socket.Client.LocalEndPoint;
            IsListening = true;
            new Thread(ReceiveLoop) { IsBackground = true, Name = "UDP listener " + LocalListenEndPoint }.Start();
        }

        internal override void StopListening()
        {
            IsListening = false;
            socket?.Close();
        }

        internal void Send(byte[] packet, IPEndPoint remoteEndPoint) => socket.Send(packet, packet.Length, remoteEndPoint);

        private void ReceiveLoop()
        {
            while (IsListening)
            {
                IPEndPoint from = null;
                byte[] datagram;
                try
                {
                    datagram = socket.Receive(ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                UDPConnection connection;
                lock (peers)
                {
                    if (!peers.TryGetValue(from, out connection) || connection.ConnectionInfo.ConnectionState == ConnectionState.Shutdown)
                        peers[from] = connection = UDPConnection.Accept(new ConnectionInfo(ConnectionType.UDP, from, (IPEndPoint)LocalListenEndPoint, ApplicationLayerProtocol, this), this);
                }
                try
                {
                    connection.Receive(datagram);
                }
                catch (Exception ex)
                {
                    Tools.LogTools.LogException(ex, "UDPReceiveError", "from " + from);
                }
            }
        }
    }
}
