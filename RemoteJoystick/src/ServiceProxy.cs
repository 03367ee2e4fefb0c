/*
 * Connects to the remote service over UDP with a handshake. TryToConnect resolves the configured
 * host, attaches the event handler, then sends a NetworkConnect and waits for the
 * NetworkConnectResponse. A null reply or any result other than CONNECTION_OK closes the
 * connection and throws CommsException; only an accepted connection is kept for Close.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NetworkCommsDotNet;
using NetworkCommsDotNet.Connections;
using NetworkCommsDotNet.Connections.UDP;
using NetworkingDataContracts;

namespace RemoteJoystick
{
    /// <summary>
    /// The connection to the host's remote service; its "RS.EVENT" events arrive as RemoteEventReceived.
    /// </summary>
    public class ServiceProxy
    {
        private readonly ClientSettings settings;
        private Connection connection;

        public event EventHandler<string> RemoteEventReceived;

        public ServiceProxy(ClientSettings settings)
        {
            this.settings = settings;
        }

        public void TryToConnect()
        {
            // First throws InvalidOperationException when the name has no IPv4 address, as for an
            // IPv6-only host.
            var address = Dns.GetHostAddresses(settings.ServerAddress).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            var udpConnection = UDPConnection.GetConnection(new ConnectionInfo(new IPEndPoint(address, settings.ServerPort)), UDPOptions.Handshake, true, true);
            // The handler is attached before the handshake, so an event sent as soon as the
            // service accepts is already handled.
            udpConnection.AppendIncomingPacketHandler<NetworkEvent>("RS.EVENT", (header, con, e) => RemoteEventReceived?.Invoke(this, e.EventKey));

            var resp = udpConnection.SendReceiveObject<NetworkConnect, NetworkConnectResponse>(
                new NetworkConnect { ClientName = "RemoteJoystick", RemoteApiVersion = ContractConstants.RemoteApiVersion });
            if (resp == null || resp.Result != RemoteServiceResult.CONNECTION_OK)
            {
                udpConnection.CloseConnection(false);
                throw new CommsException("Connection refused by " + udpConnection.ConnectionInfo.RemoteEndPoint + ": " + resp?.Result);
            }
            connection = udpConnection;
        }

        public void Close()
        {
            connection?.CloseConnection(false);
            connection = null;
        }
    }
}
