/*
 * Base for websocket RPC servers built on EmbedIO. The nested SoWebsocketsServer receives socket
 * events and hands them to the owning SoWsRpcServer, which greets clients, routes binary and text
 * messages to its handlers, and cleans up uploads and database registration on disconnect.
 * Outgoing data goes through a per-connection queue: SafeSendAsync appends a payload with a
 * completion source, and SendNextForContext sends queued payloads one at a time, in order, on the
 * thread pool, so a socket never has two writes running at once. Queue state lives in
 * contextDataMap from connect until disconnect, when any sends still queued fail with
 * "ContextInvalid".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Timers;
using System.Collections.Concurrent;
using System.Net;

using Serilog;
using Newtonsoft.Json;
using Unosquare.Labs.EmbedIO;
using Unosquare.Labs.EmbedIO.Modules;
using System.Threading.Tasks;

namespace SoDbLib
{
    /// <summary>
    /// Derived classes supply the RPC name and the message handlers. The constructor creates the
    /// websocket server bound to this instance.
    /// </summary>
    abstract class SoWsRpcServer : WebsocketRpc
    {
        internal SoWebsocketsServer Ws { get; private set; }
        protected readonly string Version;
        /// <summary>
        /// When true, a disconnect also unregisters the client from the shared SoDbManager.
        /// </summary>
        private readonly bool InteractDb;
        internal SoWsRpcServer(string version, bool interactDb = true)
        {
            Version = version;
            InteractDb = interactDb;
            Ws = new SoWebsocketsServer(this);
        }

        /// <summary>
        /// Wraps event, targetId and payload in one JSON object. With a context, only that client
        /// gets it; otherwise every connected socket does. The send is not awaited, so this returns
        /// before delivery and send errors are only logged.
        /// </summary>
        public void BroadcastEvent(string evt, string targetId, object payload,
            IWebSocketContext context = null)
        {
            var json = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                {"event", evt},
                {"targetId", targetId},
                {"payload", payload}
            });
            if (context != null)
                Ws.SafeSendAsync(context, json);
            else
                Ws.SafeBroadcast(json);
        }

        protected virtual void OnFrameReceived(IWebSocketContext context, byte[] rxBuffer, IWebSocketReceiveResult rxResult)
        {}

        /// <summary>
        /// Logs the connection by the context's hash code and sends a Connected event carrying
        /// Version.
        /// </summary>
        protected virtual void OnClientConnected(
            IWebSocketContext context, System.Net.IPEndPoint localEndPoint, System.Net.IPEndPoint remoteEndPoint)
        {
            Log.Information("[{0}] Connect: {1}", RpcName, context.GetHashCode());
            SendTextAsync(context, JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                {"event", "Connected"},
                {"version", Version}
            }));
        }

        protected virtual void OnClientDisconnected(IWebSocketContext context)
        {
            Log.Information("[{0}] Disconnect: {1}", RpcName, context.GetHashCode());

            // dispose leftover uploads
            foreach (var pair in UploadInfos.ToList())
            {
                if (pair.Value.Context != context)
                    continue;
                Log.Debug("Disposing leftover uploads: {0}", pair.Value.Id);
                UploadInfos.Remove(pair.Key);
                pair.Value.Dispose();
            }
            
            if (InteractDb)
                SoDbManager.SharedInstance.UnRegisterUser(context);
        }

        protected virtual void OnMessageReceived(IWebSocketContext context,
            byte[] rxBuffer, IWebSocketReceiveResult rxResult)
        {
            // Binary frames go to the binary handler unchanged; everything else is decoded as
            // UTF-8 text.
            if (rxResult.MessageType == (int)System.Net.WebSockets.WebSocketMessageType.Binary)
                HandleBinaryMessage(rxBuffer, context);
            else
            {
                var message = Encoding.UTF8.GetString(rxBuffer);
                HandleTextMessage(message, context);
            }
        }

        /// <summary>
        /// The base class passes the context as object, so it is cast back here; both send paths go
        /// through the per-connection queue.
        /// </summary>
        protected override async Task SendTextAsync(object context, string message)
        {
            await Ws.SafeSendAsync((IWebSocketContext)context, message);
        }

        protected override async Task SendBinaryAsync(object context, byte[] message)
        {
            await Ws.SafeSendAsync((IWebSocketContext)context, message, false);
        }

        /// <summary>
        /// Ws is cleared after disposal, so a second Dispose call skips it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (Ws != null)
            {
                Ws.Dispose();
                Ws = null;
            }
        }

        #region WebsocketServer

        // recreate private class WebsocketServer<TServer> : WebSocketsServer from EmbedIO.Labs
        // They are inheritable but not buffer, we don't want do deserialize buffer on every client
        // so we use SafeSendAsync and ensure the buffer deserialize only once and multi-thread-save

        internal class SoWebsocketsServer : WebSocketsServer
        {
            /// <summary>
            /// Keeps the owning RPC server so it can forward events to it and read its name.
            /// </summary>
            private SoWsRpcServer rpc;
            internal SoWebsocketsServer(SoWsRpcServer rpc) : base(true)
            {
                this.rpc = rpc;
            }

            // one context one send
            // in fact must upgrade EmbedIO library
            // because dotnet WebSocketsServer has async deadlock
            private class AdditionalContextData
            {
                // true => sending is processing, false => mutex not locked
                internal bool sending = false;
                // might cycle-excute with mutex when sending is processing
                internal List<Tuple<TaskCompletionSource<bool>, byte[], bool>> schedulePayload
                    = new List<Tuple<TaskCompletionSource<bool>, byte[], bool>>();
                public AdditionalContextData() {}
            }

            // IWebSocketContext is reference type and it's lifetime are bound to its WebSocket,
            // see: Unosquare.Labs.EmbedIO/WebSocket/RfcWebSocket.cs  
            //
            // By the observation (based on .net framework websocket based circumstance),
            // on every websocket successfully connected, system will alloc a new context to it,
            // if we figure it as a key, we can store our additional object let OnClose decide their cycle.
            private ConcurrentDictionary<IWebSocketContext, AdditionalContextData>
                contextDataMap = new ConcurrentDictionary<IWebSocketContext, AdditionalContextData>();

            public override string ServerName
            {
                get { return rpc.RpcName; }
            }

            protected override void OnClientConnected(IWebSocketContext context,
                IPEndPoint localEndPoint, IPEndPoint remoteEndPoint)
            {
                // Queue state is added before the RPC handler runs, because that handler sends the
                // greeting through SafeSendAsync, which fails for contexts missing from the map.
                contextDataMap.TryAdd(context, new AdditionalContextData());
                rpc.OnClientConnected(context, localEndPoint, remoteEndPoint);
            }

            protected override void OnClientDisconnected(IWebSocketContext context)
            {
                // Queue data is dropped after the RPC cleanup, so sends made during cleanup still
                // find their context; the sends still queued then fail.
                rpc.OnClientDisconnected(context);
                // Under the lock, queued sends fail so awaiting callers do not hang. A send
                // already on the wire finishes, and the loop then stops because the context is
                // gone from the map.
                if (contextDataMap.TryRemove(context, out var data))
                    lock (data)
                        data.schedulePayload.ForEach(p => p.Item1.TrySetException(new Exception("ContextInvalid")));
            }

            protected override void OnFrameReceived(
                IWebSocketContext context, byte[] buffer, IWebSocketReceiveResult result)
            {
                rpc.OnFrameReceived(context, buffer, result);
            }

            protected override void OnMessageReceived(
                IWebSocketContext context, byte[] buffer, IWebSocketReceiveResult result)
            {
                rpc.OnMessageReceived(context, buffer, result);
            }

            // raw data send async
            // 1. WebSocket.Send is BlockingSend
            // 2. NetworkStream doesn't guarantee thread-safe
            // 3. SendAsync will CRASH QT unexpectly
            internal Task SafeSendAsync(IWebSocketContext webSocket, string payload)
            {
                // Text is encoded with the server's Encoding, and null becomes an empty message.
                // An encoding failure comes back as a faulted task rather than an exception.
                byte[] bytePayload;
                try {
                    bytePayload = this.Encoding.GetBytes(payload ?? string.Empty);
                } catch (Exception e) {
                    Log.Error(e, "[SafeSendAsync] Getbytes Err");
                    return Task.FromException(e);
                }
                return SafeSendAsync(webSocket, bytePayload, true);
            }

            internal Task SafeSendAsync(IWebSocketContext webSocket, byte[] payload, bool isText = false)
            {
                // An unknown or disconnected context gives a faulted task rather than an
                // exception.
                if (!contextDataMap.TryGetValue(webSocket, out var data))
                {
                    Log.Error("[SafeSendAsync] ContextInvalid Error");
                    return Task.FromException(new Exception("ContextInvalid"));
                }

                // Appending and checking sending share one lock with the dequeue in
                // SendNextForContext, so each context has at most one send loop. If the loop has
                // just gone idle, this call starts a new one; otherwise the running loop picks the
                // payload up.
                lock (data)
                {
                    var schedulePayload = 
                        new TaskCompletionSource<bool>();
                    data.schedulePayload.Add(new Tuple<TaskCompletionSource<bool>, byte[], bool>
                        (schedulePayload, payload, isText));

                    if (!data.sending)
                    {
                        data.sending = true;
                        // This runs while data's lock is held. Monitor locks are reentrant, so the
                        // nested lock in SendNextForContext does not block, and the network write
                        // itself moves to Task.Run outside the lock.
                        SendNextForContext(webSocket);
                    }

                    return schedulePayload.Task;
                }
            }

            /// <summary>
            /// One step of the send loop: takes the oldest payload, or marks the context idle when
            /// the queue is empty.
            /// </summary>
            private void SendNextForContext(IWebSocketContext context)
            {
                // you never know when client closed and disposed
                if (!contextDataMap.TryGetValue(context, out var data))
                    return;

                Tuple<TaskCompletionSource<bool>, byte[], bool> payloadTuple = null;
                lock (data)
                {
                    if (data.schedulePayload.Count > 0)
                    {
                        // Taking the front of the list keeps payloads in the order SafeSendAsync
                        // queued them.
                        payloadTuple = data.schedulePayload[0];
                        data.schedulePayload.RemoveAt(0);
                    }
                    else
                    {
                        data.sending = false;
                        return;
                    }
                }
                Task.Run(async () =>
                {
                    try
                    {
                        // A null payload goes out as an empty frame. Item3 picks a text or binary
                        // frame, and the server's CancellationToken can cancel the write.
                        await context.WebSocket.SendAsync(
                            payloadTuple.Item2 ?? Array.Empty<byte>(),
                            payloadTuple.Item3, this.CancellationToken)
                            .ConfigureAwait(false);
                        payloadTuple.Item1.TrySetResult(true);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "[SafeSendAsync] Err");
                        payloadTuple.Item1.TrySetException(e);
                    }
                    // Runs after success and after failure, so one failed send does not stall the
                    // payloads behind it.
                    SendNextForContext(context);
                });
            }

            /// <summary>
            /// Fire-and-forget: the returned tasks are ignored, and a failing socket does not stop
            /// the others. Byte payloads go out as binary frames.
            /// </summary>
            internal void SafeBroadcast(byte[] payload)
            {
                foreach (IWebSocketContext session in this.WebSockets)
                    SafeSendAsync(session, payload);
            }

            /// <summary>
            /// Sends text frames; each session gets its own encoded copy of the string.
            /// </summary>
            internal void SafeBroadcast(string payload)
            {
                foreach (IWebSocketContext session in this.WebSockets)
                    SafeSendAsync(session, payload);
            }
        }

        #endregion
    }
}
