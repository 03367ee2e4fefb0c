/*
 * Tests the NetworkCommsDotNet replacement directly: a TCP listener passing a packet to a global
 * handler, a UDP request that gets no reply, and peer discovery against a RemoteService.exe child
 * process. xUnit makes a new instance for each test, so Dispose shuts NetworkComms down after
 * every test.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetworkCommsDotNet;
using NetworkCommsDotNet.Connections;
using NetworkCommsDotNet.Connections.TCP;
using NetworkCommsDotNet.Connections.UDP;
using NetworkCommsDotNet.Tools;
using NetworkingDataContracts;
using Plugins.Tests;
using Xunit;

namespace RailworksProvider.Tests
{
    public class NetworkCommsTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; the tests read the real one from
        /// LocalListenEndPoint.
        /// </summary>
        private static readonly IPEndPoint AnyLoopbackPort = new IPEndPoint(IPAddress.Loopback, 0);

        public void Dispose() => NetworkComms.Shutdown(1000);

        [Fact]
        public void TcpListenerHandsAPacketOfAnAcceptedConnectionToItsHandler()
        {
            var received = new Lines();
            NetworkComms.AppendGlobalIncomingPacketHandler<NetworkEvent>("Test.Tcp", (header, connection, e) => received.Add(e.EventKey + " " + e.GetData<ulong>("SEQ")));
            var listener = Connection.StartListening(ConnectionType.TCP, AnyLoopbackPort);
            Assert.IsType<TCPConnectionListener>(listener);

            var client = new TcpClient();
            client.Connect((IPEndPoint)listener.LocalListenEndPoint);
            // Wraps the already connected TcpClient as a connection to the listener and sends one
            // event on it.
            TCPConnection.GetConnection(new ConnectionInfo(listener.LocalListenEndPoint), NetworkComms.DefaultSendReceiveOptions, client, true)
                .SendObject("Test.Tcp", NetworkEvent.Create("hello").WithData("SEQ", 7UL));

            // The handler writes EventKey and then SEQ, so 'hello' with SEQ 7 gives 'hello 7'.
            Assert.Equal("hello 7", received.WaitFor("hello"));
        }

        [Fact]
        public void SendReceiveObjectThrowsWhenNoReplyComesInTime()
        {
            var listener = Connection.StartListening(ConnectionType.UDP, AnyLoopbackPort);
            var connection = UDPConnection.GetConnection(new ConnectionInfo(listener.LocalListenEndPoint), UDPOptions.Handshake, true, true);
            Assert.Equal(ConnectionState.Established, connection.ConnectionInfo.ConnectionState);

            // No handler answers 'Test.Unanswered', so no 'Test.Reply' comes back within the 300
            // ms allowed.
            Assert.Throws<ConfirmationTimeoutException>(() =>
                connection.SendReceiveObject<NetworkEvent, NetworkEvent>("Test.Unanswered", "Test.Reply", 300, NetworkEvent.Create("question")));
        }

        [Fact]
        public void DiscoveryFindsTheListenerOfAnotherProcessAndSkipsItself()
        {
            var found = new List<Tuple<ShortGuid, Dictionary<ConnectionType, List<EndPoint>>>>();
            PeerDiscovery.OnPeerDiscovered += (id, endPoints) => { lock (found) found.Add(Tuple.Create(id, endPoints)); };
            PeerDiscovery.DiscoveryPacketName = "SPAD.Next.Discover";
            Connection.StartListening(ConnectionType.UDP, AnyLoopbackPort);
            PeerDiscovery.EnableDiscoverable(PeerDiscovery.DiscoveryMethod.UDPBroadcast);

            using (var host = new ChildProcess("RemoteService.exe", "0"))
            {
                var hostEndPoint = host.WaitFor("Remote service stand-in on ").Split(' ')[4];
                PeerDiscovery.DiscoverPeersAsync(PeerDiscovery.DiscoveryMethod.UDPBroadcast);
                Thread.Sleep(3000);

                // This process is discoverable under the same packet name, yet only the host may
                // be found.
                var peer = Assert.Single(found);
                Assert.Equal(hostEndPoint, Assert.Single(peer.Item2[ConnectionType.UDP]).ToString());
            }
        }
    }
}
