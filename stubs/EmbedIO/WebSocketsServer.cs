// Stand-in for EmbedIO 2's WebSocketsServer: the handshake is made by hand and the framing by
// System.Net.WebSockets.WebSocketProtocol; each connection calls the server's overridden callbacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unosquare.Swan;

namespace Unosquare.Labs.EmbedIO
{
    public interface IWebSocket
    {
        Task SendAsync(byte[] buffer, bool isText, CancellationToken ct = default(CancellationToken));
    }

    public interface IWebSocketContext
    {
        IWebSocket WebSocket { get; }
    }

    public interface IWebSocketReceiveResult
    {
        /// <summary>
        /// The value of System.Net.WebSockets.WebSocketMessageType.
        /// </summary>
        int MessageType { get; }
    }

    internal sealed class WebSocketConnection : IWebSocket, IWebSocketContext
    {
        internal WebSocketConnection(WebSocket socket)
        {
            Socket = socket;
        }

        internal WebSocket Socket { get; }

        public IWebSocket WebSocket => this;

        public Task SendAsync(byte[] buffer, bool isText, CancellationToken ct = default(CancellationToken))
        {
            return Socket.SendAsync(new ArraySegment<byte>(buffer), isText ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, ct);
        }
    }

    internal sealed class ReceiveResult : IWebSocketReceiveResult
    {
        internal ReceiveResult(WebSocketReceiveResult result)
        {
            MessageType = (int)result.MessageType;
        }

        public int MessageType { get; }
    }
}

namespace Unosquare.Labs.EmbedIO.Modules
{
    public abstract class WebSocketsServer : IDisposable
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly List<WebSocketConnection> _connections = new List<WebSocketConnection>();

        /// <summary>
        /// The argument is ignored here; in EmbedIO it turns on a watchdog that removes closed
        /// connections.
        /// </summary>
        protected WebSocketsServer(bool enableConnectionWatchdog)
        {
        }

        public abstract string ServerName { get; }

        public Encoding Encoding { get; } = new UTF8Encoding(false);

        public CancellationToken CancellationToken => _cts.Token;

        public IReadOnlyList<IWebSocketContext> WebSockets
        {
            get
            {
                lock (_connections) return _connections.Cast<IWebSocketContext>().ToList();
            }
        }

        protected abstract void OnClientConnected(IWebSocketContext context, IPEndPoint localEndPoint, IPEndPoint remoteEndPoint);

        protected abstract void OnClientDisconnected(IWebSocketContext context);

        protected abstract void OnFrameReceived(IWebSocketContext context, byte[] buffer, IWebSocketReceiveResult result);

        protected abstract void OnMessageReceived(IWebSocketContext context, byte[] buffer, IWebSocketReceiveResult result);

        /// <summary>
        /// Answers the upgrade request, then receives until the client closes or the server stops.
        /// </summary>
        internal async Task AcceptAsync(Stream stream, string key, IPEndPoint local, IPEndPoint remote)
        {
            string accept;
            using (var sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptGuid)));
            }
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                $"Connection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
            await stream.WriteAsync(head, 0, head.Length);
            await stream.FlushAsync();

            var connection = new WebSocketConnection(WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30)));
            lock (_connections) _connections.Add(connection);
            Terminal.Log(LogMessageType.Debug, $"[{ServerName}] WebSocket connected from {remote}");
            try
            {
                OnClientConnected(connection, local, remote);
                var buffer = new byte[64 * 1024];
                var message = new MemoryStream();
                while (connection.Socket.State == WebSocketState.Open)
                {
                    var received = await connection.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    var result = new ReceiveResult(received);
                    OnFrameReceived(connection, buffer.Take(received.Count).ToArray(), result);
                    message.Write(buffer, 0, received.Count);
                    if (!received.EndOfMessage) continue;
                    var data = message.ToArray();
                    message.SetLength(0);
                    OnMessageReceived(connection, data, result);
                }
            }
            catch (Exception e)
            {
                Terminal.Log(LogMessageType.Debug, $"[{ServerName}] WebSocket closed: {e.Message}");
            }
            finally
            {
                lock (_connections) _connections.Remove(connection);
                OnClientDisconnected(connection);
                connection.Socket.Dispose();
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
        }
    }
}
