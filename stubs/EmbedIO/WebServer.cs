// Stand-in for EmbedIO 2 (Unosquare.Labs.EmbedIO): a small web server on a TcpListener that answers
// plain HTTP GETs through registered modules and upgrades WebSocket requests on the paths that a
// WebSocketsModule holds (Mono's HttpListener has no server WebSockets).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unosquare.Labs.EmbedIO.Constants;
using Unosquare.Labs.EmbedIO.Modules;
using Unosquare.Swan;

namespace Unosquare.Labs.EmbedIO.Constants
{
    public enum RoutingStrategy
    {
        Wildcard,
        Regex
    }

    public enum HttpVerbs
    {
        Any,
        Get,
        Post
    }
}

namespace Unosquare.Labs.EmbedIO
{
    public enum HttpListenerMode
    {
        EmbedIO,
        Microsoft
    }

    public interface IWebModule
    {
        string Name { get; }
    }

    public interface IHttpContext
    {
        string HttpMethod { get; }

        string RequestPath { get; }
    }

    public static class HttpContextExtensions
    {
        public static async Task<bool> HtmlResponseAsync(this IHttpContext context, string html)
        {
            await ((HttpContext)context).RespondAsync(200, "OK", "text/html; charset=utf-8", html);
            return true;
        }
    }

    internal sealed class HttpContext : IHttpContext
    {
        private readonly Stream _stream;

        internal HttpContext(string method, string path, Stream stream)
        {
            HttpMethod = method;
            RequestPath = path;
            _stream = stream;
        }

        public string HttpMethod { get; }

        public string RequestPath { get; }

        internal async Task RespondAsync(int status, string reason, string contentType, string body)
        {
            var content = Encoding.UTF8.GetBytes(body);
            // Every response closes the connection, so one connection serves one request; EmbedIO
            // can keep connections alive between requests.
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: {contentType}\r\n" +
                $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n");
            await _stream.WriteAsync(head, 0, head.Length);
            await _stream.WriteAsync(content, 0, content.Length);
            await _stream.FlushAsync();
        }
    }

    public sealed class ListenerState
    {
        public bool IsListening { get; internal set; }
    }

    public class WebServer : IDisposable
    {
        private readonly List<IWebModule> _modules = new List<IWebModule>();
        private readonly IPAddress _address;
        private readonly int _port;
        private TcpListener _listener;

        public WebServer(string[] urlPrefixes, RoutingStrategy routingStrategy, HttpListenerMode mode)
        {
            // Only the first prefix is used, and its host must parse as an IP address; the routing
            // strategy and listener mode are ignored, whereas EmbedIO listens on every prefix
            // given.
            var uri = new Uri(urlPrefixes[0]);
            _address = IPAddress.Parse(uri.Host);
            _port = uri.Port;
        }

        public ListenerState Listener { get; } = new ListenerState();

        public void RegisterModule(IWebModule module)
        {
            lock (_modules) _modules.Add(module);
        }

        public T Module<T>() where T : class, IWebModule
        {
            lock (_modules) return _modules.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Binds before it returns: when the port is taken, Listener.IsListening stays false and the
        /// task is already complete. Otherwise the task ends when the token is cancelled.
        /// </summary>
        public Task RunAsync(CancellationToken ct = default(CancellationToken))
        {
            try
            {
                _listener = new TcpListener(_address, _port);
                _listener.Start();
            }
            catch (SocketException e)
            {
                Terminal.Log(LogMessageType.Info, $"Cannot listen on {_address}:{_port}: {e.Message}");
                _listener = null;
                return Task.FromResult(0);
            }
            Listener.IsListening = true;
            var done = new TaskCompletionSource<bool>();
            ct.Register(() =>
            {
                Stop();
                done.TrySetResult(true);
            });
            Task.Run(() => AcceptLoop(_listener));
            return done.Task;
        }

        private async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var head = ReadHead(stream);
                    if (head == null) return;
                    var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var request = lines[0].Split(' ');
                    if (request.Length < 2) return;
                    var path = request[1].Split('?')[0];
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in lines.Skip(1))
                    {
                        var colon = line.IndexOf(':');
                        if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }

                    List<IWebModule> modules;
                    lock (_modules) modules = _modules.ToList();
                    if (headers.TryGetValue("Upgrade", out var upgrade) && upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase))
                    {
                        var server = modules.OfType<WebSocketsModule>().Select(m => m.Find(path)).FirstOrDefault(s => s != null);
                        if (server != null && headers.TryGetValue("Sec-WebSocket-Key", out var key))
                        {
                            await server.AcceptAsync(stream, key, (IPEndPoint)client.Client.LocalEndPoint, (IPEndPoint)client.Client.RemoteEndPoint);
                            return;
                        }
                    }

                    var context = new HttpContext(request[0], path, stream);
                    foreach (var module in modules.OfType<WebModuleBase>())
                    {
                        if (await module.TryHandleAsync(context, CancellationToken.None)) return;
                    }
                    await context.RespondAsync(404, "Not Found", "text/plain", "Not Found");
                }
                catch (Exception e)
                {
                    Terminal.Log(LogMessageType.Debug, "Connection ended: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Reads only up to the blank line after the headers, so a request body is never read,
        /// unlike EmbedIO, which gives handlers the request body; a head longer than 65536 bytes or
        /// cut off early yields null.
        /// </summary>
        private static string ReadHead(Stream stream)
        {
            var head = new List<byte>();
            while (head.Count < 65536)
            {
                var b = stream.ReadByte();
                if (b < 0) return null;
                head.Add((byte)b);
                var n = head.Count;
                if (n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n')
                    return Encoding.ASCII.GetString(head.ToArray(), 0, n - 4);
            }
            return null;
        }

        private void Stop()
        {
            try
            {
                _listener?.Stop();
            }
            catch (Exception)
            {
                // ignored
            }
            Listener.IsListening = false;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}

namespace Unosquare.Labs.EmbedIO.Modules
{
    public abstract class WebModuleBase : IWebModule
    {
        private readonly List<Tuple<string, HttpVerbs, Func<IHttpContext, CancellationToken, Task<bool>>>> _handlers =
            new List<Tuple<string, HttpVerbs, Func<IHttpContext, CancellationToken, Task<bool>>>>();

        public abstract string Name { get; }

        public void AddHandler(string path, HttpVerbs verb, Func<IHttpContext, CancellationToken, Task<bool>> handler)
        {
            _handlers.Add(Tuple.Create(path, verb, handler));
        }

        internal async Task<bool> TryHandleAsync(IHttpContext context, CancellationToken ct)
        {
            foreach (var h in _handlers)
            {
                // Paths must match exactly, whatever routing strategy the server was given;
                // EmbedIO's Wildcard strategy also matches paths ending in an asterisk.
                if (h.Item1 != context.RequestPath) continue;
                if (h.Item2 != HttpVerbs.Any && !h.Item2.ToString().Equals(context.HttpMethod, StringComparison.OrdinalIgnoreCase)) continue;
                if (await h.Item3(context, ct)) return true;
            }
            return false;
        }
    }

    public class WebSocketsModule : IWebModule
    {
        private readonly Dictionary<string, WebSocketsServer> _servers = new Dictionary<string, WebSocketsServer>();

        public string Name => "WebSockets Module";

        public void RegisterWebSocketsServer(string path, WebSocketsServer server)
        {
            lock (_servers) _servers[path] = server;
        }

        internal WebSocketsServer Find(string path)
        {
            lock (_servers) return _servers.TryGetValue(path, out var s) ? s : null;
        }
    }
}
