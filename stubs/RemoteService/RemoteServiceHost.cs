// Stand-in for the host application's remote service: not the host, a plain service on the
// NetworkCommsDotNet and NetworkingDataContracts replacements that lets RailworksProvider and
// RemoteJoystick run. It is discoverable, listens on UDP and TCP, answers the handshake and
// NetworkConnect, prints every packet that it gets, answers the two requests that expect a reply,
// and sends what typed commands ask for to every connected client.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using NetworkCommsDotNet;
using NetworkCommsDotNet.Connections;
using NetworkingDataContracts;
using NetworkingDataContracts.GamePlugin;

namespace RemoteService
{
    public class RemoteServiceHost
    {
        public const int DefaultPort = 28002;
        public const string Usage = "Commands: set <dataref> <value>, aircrafts, attention <text>, shutdown, event <name>, quit";
        private readonly Action<string> print;
        private readonly int acceptedApiVersion;
        private readonly List<Connection> clients = new List<Connection>();

        public RemoteServiceHost(Action<string> print, int acceptedApiVersion = ContractConstants.RemoteApiVersion)
        {
            this.print = print;
            this.acceptedApiVersion = acceptedApiVersion;
        }

        public IPEndPoint Start(int port)
        {
            var endPoints = new List<EndPoint>();
            NetworkComms.AppendGlobalConnectionEstablishHandler(connection =>
            {
                if (endPoints.Contains(connection.ConnectionInfo.LocalEndPoint))
                    AppendHandlers(connection);
            }, true);
            NetworkComms.AppendGlobalConnectionCloseHandler(connection =>
            {
                if (!endPoints.Contains(connection.ConnectionInfo.LocalEndPoint))
                    return;
                lock (clients) clients.Remove(connection);
                print("Closed " + connection.ConnectionInfo.RemoteEndPoint);
            });

            var udp = Connection.StartListening(ConnectionType.UDP, new IPEndPoint(IPAddress.Loopback, port));
            endPoints.Add(udp.LocalListenEndPoint);
            endPoints.Add(Connection.StartListening(ConnectionType.TCP, udp.LocalListenEndPoint, true).LocalListenEndPoint);
            PeerDiscovery.DiscoveryPacketName = "SPAD.Next.Discover";
            PeerDiscovery.EnableDiscoverable(PeerDiscovery.DiscoveryMethod.UDPBroadcast);
            return (IPEndPoint)udp.LocalListenEndPoint;
        }

        private void AppendHandlers(Connection connection)
        {
            connection.AppendIncomingPacketHandler<NetworkConnect>("NetworkConnect", OnConnect);
            foreach (var packetType in new[] { "GP.Message", "GP.UpdateData" })
                connection.AppendIncomingPacketHandler<NetworkEvent>(packetType, (header, con, e) => print(header.PacketType + " " + e));
            connection.AppendIncomingPacketHandler<NetworkEvent>("GP.RemoveDataRefs", (header, con, e) =>
            {
                print(header.PacketType + " " + e);
                con.SendObject("GP.RemoveDataRefsResponse", NetworkEvent.Create(e.EventKey));
            });
            connection.AppendIncomingPacketHandler<XAircraftEntry>("GP.AddAircraft", (header, con, aircraft) =>
                print(header.PacketType + " " + aircraft.Simulation + " '" + aircraft.Name + "'"));
            connection.AppendIncomingPacketHandler<XAircraftEntry>("GP.AircraftChanged", (header, con, aircraft) =>
            {
                print(header.PacketType + " '" + aircraft.Name + "' by " + aircraft.CreatedBy + string.Concat(aircraft.Datarefs.Select(d => " " + d.Name + "=" + d.CurrentValue)));
                con.SendObject("GP.AircraftChangedResponse", NetworkEvent.Create(aircraft.Name));
            });
        }

        private void OnConnect(PacketHeader header, Connection connection, NetworkConnect request)
        {
            print(header.PacketType + " " + request.ClientName + " API " + request.RemoteApiVersion + " " + request.ContractName + " " + request.ContractVersion + request);
            var accepted = request.RemoteApiVersion == acceptedApiVersion;
            connection.SendObject("NetworkConnectResponse", new NetworkConnectResponse
            {
                Result = accepted ? RemoteServiceResult.CONNECTION_OK : RemoteServiceResult.CONNECTION_VERSION_MISMATCH,
                RemoteVersion = GetType().Assembly.GetName().Version.ToString()
            });
            if (!accepted)
                return;
            lock (clients) clients.Add(connection);
            // The client reads the connect reply before it takes further packets.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(500);
                connection.SendObject("NetworkEvent", NetworkEvent.Create("SN_CONNECTION_ESTABLISHED"));
            });
        }

        // Runs one typed command; false once the service is to end.
        public bool Execute(string command)
        {
            var words = command.Trim().Split(new[] { ' ' }, 2);
            var rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "set":
                    var dataref = rest.Split(' ');
                    if (dataref.Length == 2 && double.TryParse(dataref[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                        Send("GP.SetValue", NetworkEvent.Create(dataref[0]).WithData("DATA", value));
                    else
                        print(Usage);
                    break;
                case "aircrafts":
                    Send("GP.GetAircrafts", NetworkEvent.Create("GetAircrafts"));
                    break;
                case "attention":
                    Send("GP.RequestAttention", NetworkEvent.Create(rest));
                    break;
                case "shutdown":
                    Send("GP.Shutdown", NetworkEvent.Create("Shutdown"));
                    break;
                case "event":
                    Send("RS.EVENT", NetworkEvent.Create(rest));
                    break;
                case "quit":
                    return false;
                default:
                    print(Usage);
                    break;
            }
            return true;
        }

        private void Send(string packetType, NetworkEvent networkEvent)
        {
            Connection[] all;
            lock (clients) all = clients.ToArray();
            foreach (var client in all)
                client.SendObject(packetType, networkEvent);
            print("Sent " + packetType + " " + networkEvent + " to " + all.Length + " client(s)");
        }
    }
}
