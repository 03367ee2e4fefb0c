// Replacement for NetworkCommsDotNet's peer discovery. Requests go to a few fixed UDP ports on this
// machine's loopback only, never to a LAN broadcast address; a discoverable process answers with
// its identifier and its listeners' end points, and a process skips its own answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetworkCommsDotNet.Connections;
using NetworkCommsDotNet.Tools;

namespace NetworkCommsDotNet
{
    public static class PeerDiscovery
    {
        public enum DiscoveryMethod
        {
            UDPBroadcast
        }

        public delegate void PeerDiscoveredHandler(ShortGuid peerIdentifier, Dictionary<ConnectionType, List<EndPoint>> discoveredListenerEndPoints);

        private const int DiscoveryPort = 28010, DiscoveryPortCount = 4, DiscoverTimeoutMS = 2000;
        private const byte Request = 0, Answer = 1;
        private static readonly ShortGuid localIdentifier = ShortGuid.NewGuid();
        private static UdpClient discoverableSocket;

        public static event PeerDiscoveredHandler OnPeerDiscovered;

        public static string DiscoveryPacketName { get; set; } = "PeerDiscovery";

        /// <summary>
        /// This stub ignores discoveryMethod and always uses the loopback ports, whereas the
        /// library acts on the method it is given.
        /// </summary>
        public static void EnableDiscoverable(DiscoveryMethod discoveryMethod)
        {
            for (int port = DiscoveryPort; port < DiscoveryPort + DiscoveryPortCount && discoverableSocket == null; port++)
            {
                var socket = new UdpClient(AddressFamily.InterNetwork);
                try
                {
                    // Each discoverable process holds a port of its own, so that a request reaches every one.
                    socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                    socket.Client.Bind(new IPEndPoint(IPAddress.Loopback, port));
                    discoverableSocket = socket;
                }
                catch (SocketException)
                {
                    socket.Close();
                }
            }
            if (discoverableSocket == null)
                throw new CommsSetupShutdownException("No free discovery port on the loopback from " + DiscoveryPort);

            var discoverable = discoverableSocket;
            new Thread(() => AnswerRequests(discoverable)) { IsBackground = true, Name = "Discoverable" }.Start();
        }

        internal static void DisableDiscoverable()
        {
            var socket = discoverableSocket;
            discoverableSocket = null;
            socket?.Close();
        }

        /// <summary>
        /// As in EnableDiscoverable, discoveryMethod is ignored here.
        /// </summary>
        public static void DiscoverPeersAsync(DiscoveryMethod discoveryMethod)
        {
            new Thread(DiscoverPeers) { IsBackground = true, Name = "Discover" }.Start();
        }

        private static void AnswerRequests(UdpClient socket)
        {
            while (true)
            {
                IPEndPoint from = null;
                try
                {
                    var request = new BinaryReader(new MemoryStream(socket.Receive(ref from)));
                    if (request.ReadString() != DiscoveryPacketName || request.ReadByte() != Request)
                        continue;

                    var listeners = Connection.Listeners.Where(l => l.IsDiscoverable && l.IsListening).ToList();
                    var answer = new MemoryStream();
                    var writer = new BinaryWriter(answer);
                    writer.Write(DiscoveryPacketName);
                    writer.Write(Answer);
                    writer.Write(localIdentifier.ToString());
                    writer.Write(listeners.Count);
                    foreach (var listener in listeners)
                    {
                        var endPoint = (IPEndPoint)listener.LocalListenEndPoint;
                        writer.Write((int)listener.ConnectionType);
                        writer.Write((endPoint.Address.Equals(IPAddress.Any) ? IPAddress.Loopback : endPoint.Address).ToString());
                        writer.Write(endPoint.Port);
                    }
                    socket.Send(answer.ToArray(), (int)answer.Length, from);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    if (discoverableSocket != socket)
                        return;
                    LogTools.LogException(ex, "PeerDiscoveryError", "request from " + from);
                }
            }
        }

        private static void DiscoverPeers()
        {
            using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var request = new MemoryStream();
                var writer = new BinaryWriter(request);
                writer.Write(DiscoveryPacketName);
                writer.Write(Request);
                for (int port = DiscoveryPort; port < DiscoveryPort + DiscoveryPortCount; port++)
                    socket.Send(request.ToArray(), (int)request.Length, new IPEndPoint(IPAddress.Loopback, port));

                var found = new HashSet<ShortGuid> { localIdentifier };
                var until = DateTime.UtcNow.AddMilliseconds(DiscoverTimeoutMS);
                while (DateTime.UtcNow < until)
                {
                    socket.Client.ReceiveTimeout = Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds);
                    IPEndPoint from = null;
                    try
                    {
                        var answer = new BinaryReader(new MemoryStream(socket.Receive(ref from)));
                        if (answer.ReadString() != DiscoveryPacketName || answer.ReadByte() != Answer)
                            continue;
                        var identifier = ShortGuid.Parse(answer.ReadString());
                        if (!found.Add(identifier))
                            continue;

                        var endPoints = new Dictionary<ConnectionType, List<EndPoint>>();
                        for (int count = answer.ReadInt32(); count > 0; count--)
                        {
                            var type = (ConnectionType)answer.ReadInt32();
                            if (!endPoints.ContainsKey(type))
                                endPoints[type] = new List<EndPoint>();
                            endPoints[type].Add(new IPEndPoint(IPAddress.Parse(answer.ReadString()), answer.ReadInt32()));
                        }
                        OnPeerDiscovered?.Invoke(identifier, endPoints);
                    }
                    catch (SocketException)
                    {
                        // A timeout, or a discovery port that no process holds.
                    }
                    catch (Exception ex)
                    {
                        LogTools.LogException(ex, "PeerDiscoveryError", "answer from " + from);
                    }
                }
            }
        }
    }
}
