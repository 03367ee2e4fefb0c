using NetworkCommsDotNet.Tools;
using System;
using System.Net;
using System.Net.Sockets;

namespace NetworkCommsDotNet.Connections.TCP
{
    /// <summary>
    /// A TCP implementation of ConnectionListenerBase.
    /// </summary>
    public class TCPConnectionListener : ConnectionListenerBase
    {
        /// <summary>
        /// The actual listener object
        /// </summary>
        private TcpListener listenerInstance;
        /// <summary>
        /// This is passed to every TCPConnection built from an accepted client. The first
        /// constructor supplies a default instance, and the second stores whatever it is given.
        /// </summary>
        public SSLOptions SSLOptions { get; private set; }

        /// <summary>
        /// Create a new TCPConnectionListener.
        /// </summary>
        /// <param name="sendReceiveOptions">The sendReceiveOptions to use for connections which are accepted by this listener.</param>
        /// <param name="applicationLayerProtocol">Switch to enable or disable the library level application layer communication protocol.</param>
        /// <param name="allowDiscoverable">If <code>true</code> local ConnectionInfo is sent during the EstablishConnection method.  This may be unsafe in some environments.</param>
        public TCPConnectionListener(SendReceiveOptions sendReceiveOptions, ApplicationLayerProtocolStatus applicationLayerProtocol, bool allowDiscoverable = false)
            : base(ConnectionType.TCP, sendReceiveOptions, applicationLayerProtocol, allowDiscoverable)
        {
            SSLOptions = new SSLOptions();
        }

        /// <summary>
        /// Create a new TCPConnectionListener.
        /// </summary>
        /// <param name="sendReceiveOptions">The sendReceiveOptions to use for connections which are accepted by this listener.</param>
        /// <param name="applicationLayerProtocol">Switch to enable or disable the library level application layer communication protocol.</param>
        /// <param name="sslOptions">The SSLOptions to use for connections which are accepted by this listener.</param>
        /// <param name="allowDiscoverable">If <code>true</code> local ConnectionInfo is sent during the EstablishConnection method.  This may be unsafe in some environments.</param>
        public TCPConnectionListener(SendReceiveOptions sendReceiveOptions, ApplicationLayerProtocolStatus applicationLayerProtocol, SSLOptions sslOptions, bool allowDiscoverable = false)
            : base(ConnectionType.TCP, sendReceiveOptions, applicationLayerProtocol, allowDiscoverable)
        {
            SSLOptions = sslOptions;
        }

        /// <summary>
        /// Starts the listener and adds the appropriate EventHandler.
        /// </summary>
        /// <param name="desiredLocalListenEndPoint">An endPoint where we will listener, should not be shared with other applications.</param>
        /// <param name="useRandomPortFailOver">If true the listener will try and find an alternative local port to use if the desiredLocalListenEndPoint is in use.</param>
        internal override void StartListening(EndPoint desiredLocalListenEndPoint, bool useRandomPortFailOver)
        {
            // The exact type check also rejects subclasses of IPEndPoint, and the cast below
            // depends on it. A null end point throws NullReferenceException here rather than
            // ArgumentException.
            if (desiredLocalListenEndPoint.GetType() != typeof(IPEndPoint))
                throw new ArgumentException("Invalid desiredLocalListenEndPoint type provided.", "desiredLocalListenEndPoint");
            // This refuses a second start, which would otherwise replace listenerInstance while
            // the first listener is still accepting.
            if (IsListening) throw new InvalidOperationException("Attempted to call StartListening when already listening.");

            IPEndPoint desiredEndPoint = (IPEndPoint)desiredLocalListenEndPoint;

            try
            {
                //Start listening
                listenerInstance = new TcpListener(desiredEndPoint);
                // Start binds the socket. A port already in use shows up here as a
                // SocketException, which triggers the fallback below.
                listenerInstance.Start();
                // Only one accept is outstanding at a time, and the callback re-arms it in its
                // finally block.
                listenerInstance.BeginAcceptTcpClient(new AsyncCallback(TCPConnectionReceivedAsync), null);
            }
            catch (SocketException ex)
            {
                //If we were unable to open the provided end-point and fail over listening is enabled then we try some random ports
                if (useRandomPortFailOver)
                {
                    try
                    {
                        // Port 0 makes the OS choose a free port on the same address. The chosen
                        // port is read back from LocalEndpoint afterwards.
                        listenerInstance = new TcpListener(desiredEndPoint.Address, 0);
                        listenerInstance.Start();
                        listenerInstance.BeginAcceptTcpClient(new AsyncCallback(TCPConnectionReceivedAsync), null);
                    }
                    catch (SocketException)
                    {
                        if (NetworkComms.LoggingEnabled)
                            NetworkComms.Logger.Warn("It was not possible to open a random port on " + desiredEndPoint.Address + ". This endPoint may not support listening or possibly try again using a different port.");

                        throw new CommsSetupShutdownException("It was not possible to open a random port on " + desiredEndPoint.Address + ". This endPoint may not support listening or possibly try again using a different port.");
                    }
                }
                else
                {
                    if (NetworkComms.LoggingEnabled)
                        NetworkComms.Logger.Warn("It was not possible to open port #" + desiredEndPoint.Port +
                            " on " + desiredEndPoint.Address + ". This endPoint may not support listening or possibly try again using a different port. " + ex.Message);
                    
                    throw new CommsSetupShutdownException("It was not possible to open port #" + desiredEndPoint.Port +
                        " on " + desiredEndPoint.Address + ". This endPoint may not support listening or possibly try again using a different port. " + ex.Message);
                }
            }

            // The port is read from the listener, not the request, so a fallback or a port 0
            // request reports the port actually bound. For example, a request for 10000 that fell
            // back reports the port the OS assigned.
            LocalListenEndPoint = (IPEndPoint)listenerInstance.LocalEndpoint;

            // This is set last so IsListening stays false if both attempts threw.
            IsListening = true;
        }

        /// <summary>
        /// Stops this TCPConnectionListener.
        /// </summary>
        internal override void StopListening()
        {
            // The flag is cleared before Stop so that the accept callback completing on close
            // returns early and does not re-arm.
            IsListening = false;

            try
            {
                // Any exception from Stop is swallowed, so stopping never throws.
                listenerInstance.Stop();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Event to run when a new incoming connection is established.
        /// </summary>
        /// <param name="ar">The aSync result object</param>
        private void TCPConnectionReceivedAsync(IAsyncResult ar)
        {
            // After StopListening, the callback for the cancelled accept exits here without
            // calling EndAcceptTcpClient.
            if (!IsListening) return;

            try
            {
                //Accept the connection
                var newTCPClient = listenerInstance.EndAcceptTcpClient(ar);

                //Create a new conenctionInfo
                ConnectionInfo newConnectionInfo = new ConnectionInfo(ConnectionType.TCP, (IPEndPoint)newTCPClient.Client.RemoteEndPoint, (IPEndPoint)newTCPClient.Client.LocalEndPoint, ApplicationLayerProtocol, this);

                if (NetworkComms.LoggingEnabled) NetworkComms.Logger.Info("New incoming TCP connection from " + newConnectionInfo.ToString());

                //Pass off creation of the new TCPConnection object to another thread to minimise the message queue thread dormant periods
                NetworkComms.IncomingConnectionEstablishThreadPool.EnqueueItem(QueueItemPriority.Normal, (obj) =>
                {
                    // This runs on the establish pool, so the outer catch blocks never see its
                    // exceptions. Expected setup failures are dropped silently, and only other
                    // exceptions are logged.
                    try
                    {
                        //Create the new TCPConnection
                        //Connection establishment within this constructor. This means we can be sure the connection is established regardless of the use case
                        //The alternative is to start the listen event within the TCPConnection constructor. This is undesirable as there can be a race condition
                        //as to which event fires first, the listen event within the TCPConnection creation, or the initial packet handler within NetworkComms.
                        TCPConnection.GetConnection(newConnectionInfo, ListenerDefaultSendReceiveOptions, newTCPClient, true, SSLOptions);
                    }
                    catch (ConfirmationTimeoutException)
                    {
                        //If the remote end did not confirm the connection in time we drop the connection       
                    }
                    catch (CommunicationException)
                    {
                        //Any communication exceptions we also catch here and don't log as errors.
                    }
                    catch (ConnectionSetupException)
                    {
                        //Same with connection setup
                    }
                    catch (SocketException)
                    {
                        //And socket exceptions
                    }
                    catch (Exception ex)
                    {
                        // A SocketException found as the base of a wrapped exception is not
                        // logged. Other exceptions are tagged ConnectionSetupError_SE when their
                        // text starts with the SocketException type name, otherwise
                        // ConnectionSetupError.
                        if (ex.GetBaseException().GetType() != typeof(SocketException))
                        {
                            if (ex.ToString().StartsWith("System.Net.Sockets.SocketException"))
                                LogTools.LogException(ex, "ConnectionSetupError_SE", "");
                            else
                                LogTools.LogException(ex, "ConnectionSetupError", "");
                        }
                    }
                });
            }
            catch (SocketException)
            {
                //If we get a socket exception here then the listener is likely shutting down and we can insta-kill the thread
            }
            catch (Exception ex)
            {
                // This uses the same filtering and tagging as the queued work above.
                if (ex.GetBaseException().GetType() != typeof(SocketException))
                {
                    //Log any errors
                    if (ex.ToString().StartsWith("System.Net.Sockets.SocketException"))
                        LogTools.LogException(ex, "ConnectionSetupError_SE", "");
                    else
                        LogTools.LogException(ex, "ConnectionSetupError", "");
                }
            }
            finally
            {
                //Regardless of what happens we open up the listener again for another connection, unless it has been stopped
                if (IsListening) listenerInstance.BeginAcceptTcpClient(new AsyncCallback(TCPConnectionReceivedAsync), null);
            }
        }
    }
}
