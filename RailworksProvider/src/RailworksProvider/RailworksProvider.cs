/*
 * Bridges the simulator controllers to a server found by UDP broadcast discovery. The constructor
 * registers NetworkComms handlers and starts discovery and a background worker; a discovered peer
 * gets a UDP handshake, request handlers are attached and Process is set. The worker polls
 * RailDriver, announces each new loco with its datarefs and sends changed values, retrying
 * discovery every 60 seconds while no established session exists. serverConnection, Process and
 * RailDriver.Data are used by both the worker thread and the network handler threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetworkingDataContracts;
using NetworkCommsDotNet;
using NetworkCommsDotNet.Connections;
using NetworkCommsDotNet.Connections.UDP;
using NetworkCommsDotNet.DPSBase;
using NetworkCommsDotNet.Tools;
using System.Net;
using NetworkingDataContracts.GamePlugin;
using NLog;
using System.Threading;
using System.Net.Sockets;

#pragma warning disable RCS1142
namespace RailworksProvider
{
    class RailworksProvider
    {
        static NWLogger logger = Program.logger;
        string remoteVersion;
        /// <summary>
        /// Set by Stop; the worker's timed wait on it also serves as the poll delay.
        /// </summary>
        AutoResetEvent stopEvent = new AutoResetEvent(false);
        Thread workerThread;
        Connection serverConnection;
        /// <summary>
        /// Poll delay in milliseconds: 100 while syncing, 1000 after the simulator appears without
        /// a session, 15000 while the simulator is absent.
        /// </summary>
        int WaitInterval = 100;
        /// <summary>
        /// Starts a minute ahead because the constructor already launches one discovery.
        /// </summary>
        DateTime NextDiscoverAttempt = DateTime.Now.AddSeconds(60);
        /// <summary>
        /// Set once a handshake succeeds and never cleared, so after a server shutdown only
        /// CheckConnection keeps the worker idle.
        /// </summary>
        bool Process;
        UInt64 sequence;
        /// <summary>
        /// Whether the simulator was reachable on the previous poll, so each transition is reported
        /// once.
        /// </summary>
        bool IsConnected;
        public RailworksProvider()
        {
            NetworkComms.EnableLogging(NLog.LogManager.GetLogger("NetworkComms", typeof(NWLogger)) as NWLogger);
            NetworkComms.AppendGlobalConnectionEstablishHandler(OnConnectionEstablished, true);
            NetworkComms.AppendGlobalConnectionCloseHandler(OnConnectionClosed);
            NetworkCommesExtensions.AppendGlobalIncomingPacketHandler<NetworkEvent>(OnNetworkEvent);
            NetworkComms.IgnoreUnknownPacketTypes = false;
            NetworkComms.ShutdownOnException = true;

#pragma warning disable RCS1186 // Use constant instead of field.
            PeerDiscovery.DiscoveryPacketName = "SPAD.Next.Discover";
#pragma warning restore RCS1186 // Use constant instead of field.
            PeerDiscovery.OnPeerDiscovered += PeerDiscovery_OnPeerDiscovered;
            // The process becomes discoverable and searches for peers at once; results arrive in
            // PeerDiscovery_OnPeerDiscovered.
            PeerDiscovery.EnableDiscoverable(PeerDiscovery.DiscoveryMethod.UDPBroadcast);
            PeerDiscovery.DiscoverPeersAsync(PeerDiscovery.DiscoveryMethod.UDPBroadcast);

            workerThread = new Thread(new ThreadStart(ThreadWorker));
            workerThread.IsBackground = true;
            workerThread.Start();
        }

        private void OnConnectionEstablished(Connection connection)
        {
            logger.Info(String.Format("New {0} Connection To {1} ", connection.ConnectionInfo.ConnectionType, connection.ConnectionInfo.RemoteEndPoint));
        }

        private void PeerDiscovery_OnPeerDiscovered(ShortGuid peerIdentifier, Dictionary<ConnectionType, List<EndPoint>> discoveredListenerEndPoints)
        {
            logger.Info(String.Format("Peer Discovered {0}", peerIdentifier));
            foreach (var key in discoveredListenerEndPoints.Keys)
            {
                foreach (var ep in discoveredListenerEndPoints[key])
                {
                    logger.Info(String.Format("{0} Peer {1}", key, ep));
                }
            }

            //Start the UDP connection
            UDPConnection udpConnection = UDPConnection.GetConnection(new ConnectionInfo(discoveredListenerEndPoints[ConnectionType.UDP].First()), UDPOptions.Handshake, true, true);
            udpConnection.AppendIncomingPacketHandler<NetworkEvent>("RS.EVENT", OnNetworkEvent);

            // Identifies this client with its contract name and version plus SIMTYPE and
            // SIMVERSION data, then blocks until the response arrives.
            var resp = udpConnection.SendReceiveObject<NetworkConnect, NetworkConnectResponse>(
                new NetworkConnect { ClientName = "Railworks", RemoteApiVersion = ContractConstants.RemoteApiVersion, ContractName = "DTRW", ContractVersion = new Version(4, 0, 0, 0) }
                .WithData("SIMTYPE", "RAILWORKS").WithData("SIMVERSION", "0.0.0.0"));

            // On a null or non-OK result the connection is closed and none of the request handlers
            // are attached.
            if (resp == null || resp.Result != RemoteServiceResult.CONNECTION_OK)
            {
                logger.Error("Problem!");
                udpConnection.CloseConnection(false);
                return;
            }

            remoteVersion = resp.RemoteVersion;

            udpConnection.AppendIncomingPacketHandler<NetworkEvent>("GP.GetAircrafts",
                (header, con, e) =>
                {
                    logger.Info("GetAircrafts");
                    con.SendObject("GP.AddAircraft", new XAircraftEntry { Simulation = XSimulationType.UNKNOWN });
                });
            // EventKey names the data key, matched case-insensitively in RailDriver.Data, and the
            // double in DATA is range-checked and queued for the next RailDriver.Update; unknown
            // keys are ignored.
            udpConnection.AppendIncomingPacketHandler<NetworkEvent>("GP.SetValue",
                    (header, con, e) =>
                    {
                        if (RailDriver.Data.TryGetValue(e.EventKey, out var dr))
                        {
                            dr.SetValue((float)e.GetData<double>("DATA"));
                        }
                    });

            udpConnection.AppendIncomingPacketHandler<NetworkEvent>("GP.Shutdown",
                (header, con, e) =>
                {
                    // Clearing serverConnection makes CheckConnection false, so the worker stops
                    // sending and falls back to periodic discovery.
                    serverConnection?.CloseConnection(false);
                    serverConnection = null;
                });

            udpConnection.AppendIncomingPacketHandler<NetworkEvent>("GP.RequestAttention",
                (header, con, e) =>
                {
                    logger.Warn(e.EventKey);
                });
            // Published only after all handlers are attached, just before Process enables the
            // worker's sync path.
            serverConnection = udpConnection;
            
            Process = true;
        }

        internal void Stop()
        {
            stopEvent.Set();
            // Gives the worker, whose wait returns as soon as the event is set, a short time to
            // leave its loop.
            Thread.Sleep(200);
        }

        private void OnNetworkEvent(PacketHeader packetHeader, Connection connection, NetworkEvent incomingObject)
        {
            logger.Info(incomingObject);
            if (incomingObject.EventKey == "SN_CONNECTION_ESTABLISHED")
            {
                logger.Info("Connection to SPAD.neXt " + remoteVersion + " established");
            }
        }

        private void OnConnectionClosed(Connection connection)
        {
            logger.Info(String.Format("Closed Connection To {0}", connection.ConnectionInfo.RemoteEndPoint));
        }

        void ThreadWorker()
        {

            // WaitOne returns true once stopEvent is set, which ends the loop; otherwise it times
            // out after WaitInterval.
            while (!stopEvent.WaitOne(WaitInterval))
            {
                // Simulator not reachable: the loss is reported once, then polling slows to every
                // 15 seconds.
                if (!RailDriver.IsConnected)
                {
                    if (IsConnected)
                    {
                        logger.Warn("Connection to Train Simulator lost");
                        IsConnected = false;
                        SendStatus("Connection to Train Simulator lost");
                    }
                    WaitInterval = 15000;
                    continue;
                }
                // First poll after the simulator appears; polling is faster if a session was
                // already handshaked.
                if (!IsConnected)
                {
                    WaitInterval = Process ? 100 : 1000;

                    IsConnected = true;
                    SendStatus("Train Simulator: Synchronizing");
                    logger.Info("Connection to Train Simulator established");
                }

                // Without an established session nothing is read from the simulator, and discovery
                // is retried at most once per 60 seconds.
                if (!Process || !CheckConnection())
                {
                    if (NextDiscoverAttempt < DateTime.Now)
                    {
                        NextDiscoverAttempt = DateTime.Now.AddSeconds(60);
                        PeerDiscovery.DiscoverPeersAsync(PeerDiscovery.DiscoveryMethod.UDPBroadcast);
                    }
                    continue;
                }

                RailDriver.Update();
                if (RailDriver.LocoChanged)
                {
                    SendStatus("Train Simulator: Synchronizing");
                    // The new loco is announced only if the server acknowledged removal of the
                    // previous disposable datarefs within 2 seconds.
                    if (RemoveDisposableDataRefs())
                    {
                        var aircraft = new XAircraftEntry
                        {
                            Name = RailDriver.CurrentLoco,
                            CreatedBy = "DTRW",
                            DatarefCategory = "REALCHANGE"
                        };
                        // Each controller yields three datarefs, such as "dtrw/regulator"
                        // (writable), "dtrw/regulator__min" and "dtrw/regulator__max" (read-only).
                        // Reading Current here clears the dirty flag set by UpdateControllers, so
                        // initial values travel in the entry and not as separate updates.
                        foreach (var dt in RailDriver.Data.Values)
                        {
                            aircraft.Datarefs.Add(new XDataRefModel { Name = dt.DataName, CurrentValue = dt.Current, DefaultUnit = "NUMBER", Disposable = true, ReadOnly = false });
                            aircraft.Datarefs.Add(new XDataRefModel { Name = dt.DataName + "__min", CurrentValue = dt.Min, DefaultUnit = "NUMBER", Disposable = true, ReadOnly = true });
                            aircraft.Datarefs.Add(new XDataRefModel { Name = dt.DataName + "__max", CurrentValue = dt.Max, DefaultUnit = "NUMBER", Disposable = true, ReadOnly = true });
                        }
                        logger.Info("New loco: '" + RailDriver.CurrentLoco + "'");
                        AircraftChanged(aircraft);
                    }
                }
                // Sends only values whose change exceeded 0.001; reading Current for the call
                // clears the flag.
                foreach (var dt in RailDriver.Data.Values)
                {
                    if (dt.IsDirty)
                    {
                        logger.Debug(dt.DataName + " Dirty");
                        UpdateDataDouble(dt.DataName, dt.Current);
                    }
                }

                WaitInterval = 100;
            }
        }

        private void SendStatus(string message)
        {
            serverConnection?.SendObject("GP.Message", NetworkEvent.Create("GP.Message").WithData("MSG", message));
        }

        /// <summary>
        /// Returns false without sending when no session is established; otherwise sends the value
        /// with the current sequence number and then increments it.
        /// </summary>
        public bool UpdateDataDouble(string dataRef, double newValue)
        {
            if (!CheckConnection())
                return false;
            logger.Debug(String.Format("UpdateDataDouble {0} {1} Seq: {2}", dataRef, newValue, sequence));
            serverConnection?.SendObject("GP.UpdateData", NetworkEvent.Create(dataRef).WithData("VALUE", newValue).WithData("SEQ", sequence++));
            return true;
        }

        public bool RemoveDisposableDataRefs()
        {
            try
            {
                if (!CheckConnection())
                    return false;
#pragma warning disable RCS1181 // Convert comment to documentation.
                // Waits up to 2000 ms for GP.RemoveDataRefsResponse; any exception is logged and
                // reported as false.
                serverConnection?.SendReceiveObject<NetworkEvent, NetworkEvent>("GP.RemoveDataRefs", "GP.RemoveDataRefsResponse", 2000, NetworkEvent.Create("RemoveDataRefs"));
#pragma warning restore RCS1181 // Convert comment to documentation.
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("RemoveDisposableDataRefs: " + ex.ToString());
                return false;
            }
        }

        public void AircraftChanged(XAircraftEntry aircraft)
        {
            try
            {
                if (!CheckConnection())
                    return;
                // Blocks the worker thread for up to 60 seconds waiting for
                // GP.AircraftChangedResponse; exceptions are only logged.
                serverConnection?.SendReceiveObject<XAircraftEntry, NetworkEvent>("GP.AircraftChanged", "GP.AircraftChangedResponse", 60000, aircraft);
            }
            catch (Exception ex)
            {
                logger.Error("AircraftChanged: " + ex.ToString());
            }
        }

        bool CheckConnection()
        {
            // A null serverConnection makes the lifted comparison false, so a missing connection
            // counts as not established.
            return serverConnection?.ConnectionInfo.ConnectionState == ConnectionState.Established;
        }
    }
}
