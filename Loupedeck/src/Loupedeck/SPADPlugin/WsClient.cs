/*
 * Keeps one text WebSocket to the host at a time. ConnectAsync disposes any earlier socket,
 * connects a new one, reports true and starts a background receive loop bound to that socket. The
 * loop reports false when it ends. Received frames are gathered until EndOfMessage and raised as
 * UTF-8 text, and SendMessage writes to the current socket under a lock.
 */
namespace Loupedeck.SPADPlugin
{
    using System;
    using System.IO;
    using System.Net.WebSockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Text WebSocket to the host application. Each ConnectAsync opens a new socket, so a lost connection can be
    /// made again; a message split over frames is raised whole.
    /// </summary>
    public class WsClient : IDisposable
    {
        /// <summary>
        /// Held across the whole send, since a ClientWebSocket allows only one send in progress at
        /// a time.
        /// </summary>
        private readonly object sendLock = new object();
        private ClientWebSocket socket;

        public event EventHandler<WsClient, string> TextMessageReceived;
        public event EventHandler<WsClient, bool> ConnectionstatusChanged;

        public bool IsConnected => this.socket?.State == WebSocketState.Open;

        public async Task ConnectAsync(string url, CancellationToken cancellationToken)
        {
            this.socket?.Dispose();
            var newSocket = new ClientWebSocket();
            await newSocket.ConnectAsync(new Uri(url), cancellationToken);
            this.socket = newSocket;
            this.ConnectionstatusChanged?.Invoke(this, true);
            // The loop reads its own socket, not the field, so a loop from an earlier connection
            // never reads from a newer one.
            _ = Task.Run(() => this.ReceiveLoop(newSocket));
        }

        private async Task ReceiveLoop(ClientWebSocket receiveSocket)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await receiveSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    // A 20000-byte message takes at least three reads of at most 8192 bytes, yet
                    // it is raised once; SetLength(0) then empties the buffer for the next
                    // message.
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        this.TextMessageReceived?.Invoke(this, Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception)
            {
                // The connection was lost or the socket disposed.
            }
            receiveSocket.Abort();
            this.ConnectionstatusChanged?.Invoke(this, false);
        }

        public void SendMessage(string message)
        {
            try
            {
                lock (this.sendLock)
                    this.socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            catch (Exception)
            {
                // The connection went away since IsConnected was checked; the message is dropped.
            }
        }

        public void Dispose()
        {
            try
            {
                // Wait(1000) gives up after one second without throwing, so Dispose does not block
                // on a peer that never answers; the socket is disposed either way.
                this.socket?.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
            }
            catch (Exception)
            {
            }
            this.socket?.Dispose();
        }
    }
}
