/*
 * Starts the service under mono in a temporary folder for each run, and talks to it over its
 * WebSocket the way a UI client would. TestService owns the one service process that all tests
 * share: Ensure starts it and waits until the port record exists and /ping answers, and Kill ends
 * it so that the next Ensure starts a fresh one. RpcClient connects to that port and sends JSON
 * calls numbered per client. Its background loop passes each reply to the call waiting on it by
 * id, and stores events for WaitEvent. OpenLibrary pairs a client with a newly created and opened
 * library, and closes the library on Dispose. The assembly attribute runs tests one at a time,
 * because they share the one process and some of them kill it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoDbLib.Tests
{
    /// <summary>
    /// The service started as a user starts it, in a temporary work dir shared by the tests.
    /// </summary>
    internal static class TestService
    {
        /// <summary>
        /// A new GUID per test run keeps each run in its own folder. WorkDir, the folder passed to
        /// the service, sits inside it.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "sodbtests-" + Guid.NewGuid().ToString("N"));
        internal static readonly string WorkDir = Path.Combine(Root, "work");

        /// <summary>
        /// Runs on first use. The hooks for process exit and domain unload kill any running service
        /// and delete the folder when the test host ends.
        /// </summary>
        static TestService()
        {
            Directory.CreateDirectory(Root);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Cleanup();
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Cleanup();
        }
        /// <summary>
        /// Null until the first Ensure. After Kill or a quit it still points at the exited process
        /// until the next Ensure replaces it.
        /// </summary>
        private static Process _process;

        private static void Cleanup()
        {
            // The service is stopped first, since a running service may still hold files under
            // Root and block the delete.
            Kill();
            try
            {
                Directory.Delete(Root, true);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        internal static string NewFolder(string name)
        {
            // The first six hex digits of a GUID make each name unique, for example "lib-"
            // followed by six digits.
            var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static Process Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SoDbService.exe");
            // Each argument, including the exe path, is wrapped in double quotes and joined with
            // spaces, so a path with spaces stays one argument. Run() with no args passes the
            // service no work dir.
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Root,
            };
            return Process.Start(info);
        }

        /// <summary>
        /// Read again on each use from the record the service writes. The port is the text before
        /// the first '|'. Throws if the record is missing, so it is only valid after Ensure.
        /// </summary>
        internal static int Port => int.Parse(File.ReadAllText(Path.Combine(WorkDir, "sosvc", "uisvc")).Split('|')[0]);

        /// <summary>
        /// Starts the service unless it runs, and waits until it answers.
        /// </summary>
        internal static Process Ensure()
        {
            // A live process is reused, so most tests share one service.
            if (_process != null && !_process.HasExited) return _process;
            var portFile = Path.Combine(WorkDir, "sosvc", "uisvc");
            // A record left by an earlier, killed service would give the loop below an old port,
            // so it is removed before the start.
            if (File.Exists(portFile)) File.Delete(portFile);
            _process = Run(WorkDir);
            var deadline = DateTime.Now.AddSeconds(30);
            while (DateTime.Now < deadline)
            {
                // Both checks are needed: the record can appear before the server listens, and
                // Ping returns false rather than throwing until it does.
                if (File.Exists(portFile) && Ping(Port)) return _process;
                // Fails the test at once if the service dies during start-up, instead of waiting
                // out the 30 seconds.
                Assert.False(_process.HasExited, "service exited");
                Thread.Sleep(100);
            }
            throw new TimeoutException("service did not start");
        }

        internal static bool Ping(int port)
        {
            try
            {
                using (var wc = new System.Net.WebClient())
                {
                    return wc.DownloadString($"http://127.0.0.1:{port}/ping") == "pong";
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void Kill()
        {
            if (_process == null || _process.HasExited) return;
            // Waiting ensures the process is gone before a caller starts another service on the
            // same work dir.
            _process.Kill();
            _process.WaitForExit();
        }

        /// <summary>
        /// A new library folder, created and opened by the client; returns its uuid.
        /// </summary>
        internal static string CreateAndOpen(RpcClient client, out string path)
        {
            path = NewFolder("lib");
            client.Call("createLibrary", null, path);
            return (string)client.Call("openLibrary", null, path)["uuid"];
        }
    }

    /// <summary>
    /// A client with a new library open.
    /// </summary>
    internal sealed class OpenLibrary : IDisposable
    {
        internal OpenLibrary()
        {
            Client = new RpcClient();
            Uuid = TestService.CreateAndOpen(Client, out var path);
            Path = path;
        }

        internal RpcClient Client { get; }
        internal string Uuid { get; }
        internal string Path { get; }

        internal JToken Call(string method, params object[] args) => Client.Call(method, Uuid, args);

        internal string AddItem(object props) => (string)Call("addDoc", "I", JObject.FromObject(props));

        public void Dispose()
        {
            try
            {
                // The finally block disposes the client even if closeLibrary throws, for example
                // after the service was killed.
                Client.Call("closeLibrary", Uuid);
            }
            finally
            {
                Client.Dispose();
            }
        }
    }

    internal class RpcException : Exception
    {
        internal RpcException(int code, string message) : base(message)
        {
            Code = code;
        }

        internal int Code { get; }
    }

    /// <summary>
    /// A UI client on the service's WebSocket.
    /// </summary>
    internal sealed class RpcClient : IDisposable
    {
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        /// <summary>
        /// Calls awaiting their reply, keyed by request id. The receive loop removes each entry
        /// when its reply arrives.
        /// </summary>
        private readonly ConcurrentDictionary<long, TaskCompletionSource<JObject>> _pending = new ConcurrentDictionary<long, TaskCompletionSource<JObject>>();
        /// <summary>
        /// All event messages in arrival order. The list itself is the lock, since the receive loop
        /// adds to it while tests read it.
        /// </summary>
        private readonly List<JObject> _events = new List<JObject>();
        /// <summary>
        /// One permit: ClientWebSocket allows only one send at a time, so concurrent SendAsync
        /// callers wait their turn here.
        /// </summary>
        private readonly SemaphoreSlim _send = new SemaphoreSlim(1);
        private long _nextId;

        internal RpcClient()
        {
            TestService.Ensure();
            // Connects synchronously to /ui on the recorded port, then starts receiving in the
            // background.
            _ws.ConnectAsync(new Uri($"ws://127.0.0.1:{TestService.Port}/ui"), CancellationToken.None).Wait();
            Task.Run(ReceiveLoop);
        }

        internal List<JObject> Events
        {
            get
            {
                // Returns a copy, so callers can index and enumerate it while new events keep
                // arriving.
                lock (_events) return _events.ToList();
            }
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (_ws.State == WebSocketState.Open)
                {
                    var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, r.Count);
                    // A message is handled only once its last fragment is in. A 100 KiB message,
                    // for example, takes two 64 KiB receives, and the first is only appended.
                    if (!r.EndOfMessage) continue;
                    var data = message.ToArray();
                    message.SetLength(0);
                    // Binary messages are read in full and then dropped; only text messages are
                    // parsed as JSON.
                    if (r.MessageType == WebSocketMessageType.Binary) continue;
                    var msg = JObject.Parse(Encoding.UTF8.GetString(data));
                    // A message with an "event" field is stored. Any other message is a reply,
                    // matched to a pending call by id, and a reply that no call is waiting for is
                    // dropped.
                    if (msg["event"] != null)
                    {
                        lock (_events) _events.Add(msg);
                    }
                    else if (_pending.TryRemove((long)msg["id"], out var tcs))
                    {
                        tcs.SetResult(msg);
                    }
                }
            }
            catch (Exception)
            {
                // closed
            }
        }

        internal Task SendAsync(byte[] data, bool text)
        {
            return Task.Run(async () =>
            {
                await _send.WaitAsync();
                try
                {
                    await _ws.SendAsync(new ArraySegment<byte>(data), text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, CancellationToken.None);
                }
                finally
                {
                    // Released in finally, so a failed send does not block all later sends.
                    _send.Release();
                }
            });
        }

        internal JToken Call(string method, string targetId, params object[] args)
        {
            var id = Interlocked.Increment(ref _nextId);
            var tcs = new TaskCompletionSource<JObject>();
            // The waiter is registered before the send, so a fast reply still finds it.
            _pending[id] = tcs;
            var json = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "id", id }, { "targetId", targetId }, { "method", method }, { "args", args }
            });
            // args is sent as a JSON array, so Call("getDocs", uuid, "I") sends "args":["I"]. A
            // null targetId goes out as JSON null.
            SendAsync(Encoding.UTF8.GetBytes(json), true).Wait();
            Assert.True(tcs.Task.Wait(TimeSpan.FromSeconds(60)), "no reply to " + method);
            var reply = tcs.Task.Result;
            // An error object in the reply becomes an RpcException with its code and message.
            // Otherwise the result token is returned, and it is null when the reply has no result.
            if (reply["error"] != null)
                throw new RpcException((int)reply["error"]["code"], (string)reply["error"]["message"]);
            return reply["result"];
        }

        internal int CallError(string method, string targetId, params object[] args)
        {
            return Assert.Throws<RpcException>(() => Call(method, targetId, args)).Code;
        }

        /// <summary>
        /// Waits for an event received after the given count of events.
        /// </summary>
        internal JObject WaitEvent(string name, Func<JObject, bool> match = null, int after = 0, int seconds = 30)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < deadline)
            {
                // Skip(after) ignores events that were already there when the caller took the
                // count, so an older event of the same name cannot match. The first match in
                // arrival order wins.
                var found = Events.Skip(after).FirstOrDefault(e => (string)e["event"] == name && (match == null || match(e)));
                if (found != null) return found;
                Thread.Sleep(50);
            }
            throw new TimeoutException("no event " + name);
        }

        public void Dispose()
        {
            try
            {
                // Waits at most 5 seconds, since the service may already be gone. Errors are
                // ignored so the socket is always disposed.
                _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(5000);
            }
            catch (Exception)
            {
                // ignored
            }
            _ws.Dispose();
        }
    }
}
