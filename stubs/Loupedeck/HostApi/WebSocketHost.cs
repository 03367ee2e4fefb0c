// Stand-in for the host application's WebSocket API: not the host, a plain WebSocket server on this
// machine that lets the Loupedeck plug-in run. It accepts the plug-in's path, prints every message
// that it gets, answers a page query with the pages in a JSON file, and on typed commands sends an
// image, an error or a message of another type, or drops the connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Loupedeck;
using Newtonsoft.Json;
using SPAD.Interfaces.Remote;

namespace HostApi
{
    public sealed class WebSocketHost
    {
        public const string Usage = "Commands: image <tag> <file>, error <code> <message>, unknown <type>, drop, quit";
        private readonly HttpListener listener = new HttpListener();
        private readonly string pagesFile;
        private readonly Action<string> print;
        private WebSocket socket;
        private HttpListenerResponse connection;

        public WebSocketHost(int port, string pagesFile, Action<string> print)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/serialapi/");
            this.pagesFile = pagesFile;
            this.print = print;
        }

        public void Start()
        {
            listener.Start();
            _ = AcceptLoop();
        }

        public void Stop()
        {
            listener.Stop();
            Drop();
        }

        private void Drop()
        {
            socket?.Abort();
            connection?.Abort();
        }

        private async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }
                var accepted = (await context.AcceptWebSocketAsync(null)).WebSocket;
                print("Connected " + context.Request.Url.AbsolutePath);
                socket = accepted;
                connection = context.Response;
                _ = ReceiveLoop(accepted);
            }
        }

        private async Task ReceiveLoop(WebSocket client)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    var text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    print("Received " + text);
                    if (JsonConvert.DeserializeObject<RemoteAction>(text)?.Type == nameof(RemoteQueryPages))
                    {
                        var query = JsonConvert.DeserializeObject<RemoteQueryPages>(text);
                        query.QueryResults = JsonConvert.DeserializeObject<List<RemotePage>>(File.ReadAllText(pagesFile));
                        Send(query);
                    }
                }
            }
            catch (Exception ex)
            {
                print("Connection error: " + ex.Message);
            }
            print("Disconnected");
        }

        // Runs one typed command; false once the host is to end.
        public bool Execute(string command)
        {
            var words = command.Trim().Split(new[] { ' ' }, 3);
            try
            {
                switch (words[0])
                {
                    case "image":
                        var image = File.ReadAllBytes(words[2]);
                        BitmapImage.TryCreateFromArray(image, out var bitmap);
                        Send(new RemoteImage(words[1], bitmap?.Width ?? 0, bitmap?.Height ?? 0, image));
                        break;
                    case "error":
                        Send(new RemoteAction().WithError(int.Parse(words[1]), words[2]));
                        break;
                    case "unknown":
                        Send(new RemoteAction(null, words[1]));
                        break;
                    case "drop":
                        Drop();
                        break;
                    case "quit":
                        return false;
                    default:
                        print(Usage);
                        break;
                }
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is IOException)
            {
                print(ex is IOException ? ex.Message : Usage);
            }
            return true;
        }

        private void Send(RemoteAction action)
        {
            if (socket?.State != WebSocketState.Open)
            {
                print("Not connected");
                return;
            }
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(action))), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            print("Sent " + action.Type + " " + action.Tag + " " + action.Id);
        }
    }
}
