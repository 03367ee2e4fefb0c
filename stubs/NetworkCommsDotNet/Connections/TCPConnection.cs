// Replacement for NetworkCommsDotNet's TCP connections: each packet goes over the stream behind its
// length.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace NetworkCommsDotNet.Connections.TCP
{
    // The replacement has no SSL: these options only travel with the listener.
    public class SSLOptions
    {
    }

    public class TCPConnection : Connection
    {
        private readonly TcpClient client;
        private readonly BinaryWriter writer;

        private TCPConnection(ConnectionInfo connectionInfo, SendReceiveOptions options, TcpClient client)
            : base(connectionInfo, options)
        {
            this.client = client;
            writer = new BinaryWriter(client.GetStream());
        }

        // Wraps a connected socket, accepted by a listener or opened by the caller.
        public static TCPConnection GetConnection(ConnectionInfo connectionInfo, SendReceiveOptions defaultSendReceiveOptions, TcpClient tcpClient, bool establishIfRequired, SSLOptions sslOptions = null)
        {
            connectionInfo.ConnectionType = ConnectionType.TCP;
            connectionInfo.RemoteEndPoint = tcpClient.Client.RemoteEndPoint;
            connectionInfo.LocalEndPoint = tcpClient.Client.LocalEndPoint;
            var connection = new TCPConnection(connectionInfo, defaultSendReceiveOptions, tcpClient);
            connection.Establish();
            new Thread(connection.ReceiveLoop) { IsBackground = true, Name = "TCP " + connectionInfo.RemoteEndPoint }.Start();
            return connection;
        }

        private void ReceiveLoop()
        {
            try
            {
                var reader = new BinaryReader(client.GetStream());
                while (true)
                    Receive(reader.ReadBytes(reader.ReadInt32()));
            }
            catch (Exception)
            {
                // The stream ended or the socket was closed.
            }
            Close(false);
        }

        protected override void WritePacket(byte[] packet)
        {
            lock (writer)
            {
                writer.Write(packet.Length);
                writer.Write(packet);
                writer.Flush();
            }
        }

        protected override void CloseSocket() => client.Close();
    }
}
