/*
 * Turns incoming text and binary frames from a transport into calls on abstract handlers and sends
 * their replies back. A subclass supplies the sending methods and the handlers, and feeds each
 * received frame to HandleTextMessage or HandleBinaryMessage. Binary requests may come in several
 * parts, which are gathered in UploadInfos, keyed by context and request id, until the last part
 * arrives. Every request then runs on a pool task, so replies can go out in any order. InvokeAsync
 * is a helper a handler can use to dispatch a request to an object's method by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace SoDbLib
{
    /// <summary>
    /// The payload of a binary request or reply.
    /// </summary>
    public class BinaryMessage
    {
        public BinaryMessage(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    /// <summary>
    /// The RPC layer over a message transport. Text frames carry JSON requests, replies and events;
    /// binary frames carry a 4-byte request id, a 4-byte method, a byte telling that more parts
    /// follow, then the payload.
    /// </summary>
    abstract class WebsocketRpc : IDisposable
    {
        /// <summary>
        /// The parts of one binary request gathered so far.
        /// </summary>
        protected class UploadInfo : IDisposable
        {
            internal UploadInfo(object context, uint id, uint method)
            {
                Context = context;
                Id = id;
                Method = method;
            }

            internal object Context { get; }
            internal uint Id { get; }
            internal uint Method { get; }
            /// <summary>
            /// After Dispose this is null, so an UploadInfo must not be written to once it is
            /// disposed.
            /// </summary>
            internal MemoryStream Buffer { get; private set; } = new MemoryStream();

            public void Dispose()
            {
                Buffer?.Dispose();
                Buffer = null;
            }
        }

        /// <summary>
        /// The header is 4 bytes of request id, then 4 bytes of method, then 1 flag byte: 4 + 4 + 1
        /// = 9.
        /// </summary>
        private const int BinaryHeaderSize = 9;

        /// <summary>
        /// The key pairs the context with the request id, so the same id used on two connections
        /// gives two separate uploads.
        /// </summary>
        protected IDictionary<Tuple<object, uint>, UploadInfo> UploadInfos { get; } =
            new ConcurrentDictionary<Tuple<object, uint>, UploadInfo>();

        public abstract string RpcName { get; }

        protected abstract Task SendTextAsync(object context, string message);

        protected abstract Task SendBinaryAsync(object context, byte[] message);

        protected abstract Task<object> OnRpcRequest(object context, string targetId, string method, List<object> arguments);

        protected abstract Task OnRpcEvent(object context, string targetId, string evt, object payload);

        protected abstract Task<BinaryMessage> OnBinaryRpcRequest(object context, uint method, BinaryMessage message);

        /// <summary>
        /// Each request runs on its own task; its reply carries the request's id.
        /// </summary>
        protected void HandleTextMessage(string message, object context)
        {
            JObject msg;
            try
            {
                msg = JObject.Parse(message);
            }
            catch (Exception e)
            {
                Log.Warning("[{0}] Bad message: {1}", RpcName, e.Message);
                return;
            }
            // A missing targetId casts to null rather than throwing.
            var targetId = (string)msg["targetId"];
            // Events get no reply: the handler runs on a task that nothing waits on.
            if (msg["event"] != null)
            {
                Task.Run(() => OnRpcEvent(context, targetId, (string)msg["event"], ToArgument(msg["payload"])));
                return;
            }

            // The id is kept as a JToken and echoed back unchanged, so a client may use a number
            // or a string to match the reply.
            var id = msg["id"];
            var method = (string)msg["method"];
            // Missing or non-array args give an empty argument list.
            var args = (msg["args"] as JArray)?.Select(ToArgument).ToList() ?? new List<object>();
            Task.Run(async () =>
            {
                Dictionary<string, object> reply;
                try
                {
                    var result = await OnRpcRequest(context, targetId, method, args);
                    reply = new Dictionary<string, object> { { "id", id }, { "result", result } };
                }
                catch (Exception e)
                {
                    // An AggregateException is unwrapped to its first inner exception. The code
                    // comes from a WsRpcException, otherwise 500. For example, an unknown method
                    // thrown by InvokeAsync replies {"id":…,"error":{"code":404,"message":"Unknown
                    // method: x"}}.
                    var error = e is AggregateException ae ? ae.InnerException : e;
                    var code = (error as WsRpcException)?.StatusCode ?? 500;
                    Log.Warning("[{0}] {1} failed: {2}", RpcName, method, error);
                    reply = new Dictionary<string, object>
                    {
                        { "id", id },
                        { "error", new Dictionary<string, object> { { "code", code }, { "message", error.Message } } }
                    };
                }
                await SendTextAsync(context, JsonConvert.SerializeObject(reply));
            });
        }

        /// <summary>
        /// Plain JSON values become CLR values; objects and arrays stay JTokens.
        /// </summary>
        private static object ToArgument(JToken token)
        {
            // For example, JSON 5 becomes the value Newtonsoft holds (a long), and JSON null
            // becomes null. {"a":1} stays a JObject, which ConvertArgument later turns into the
            // parameter type with ToObject.
            return token is JValue value ? value.Value : token;
        }

        protected void HandleBinaryMessage(byte[] buffer, object context)
        {
            // A frame shorter than the header is dropped, and no reply is sent.
            if (buffer.Length < BinaryHeaderSize)
            {
                Log.Warning("[{0}] Binary message too short: {1}", RpcName, buffer.Length);
                return;
            }
            // BitConverter reads in the machine's byte order, so the peer must write the id and
            // method the same way.
            var id = BitConverter.ToUInt32(buffer, 0);
            var method = BitConverter.ToUInt32(buffer, 4);
            var more = buffer[8] != 0;
            var key = Tuple.Create(context, id);
            // Only the first part creates the entry and fixes the method. The method bytes of
            // later parts with the same id are ignored.
            if (!UploadInfos.TryGetValue(key, out var upload))
            {
                upload = new UploadInfo(context, id, method);
                UploadInfos[key] = upload;
            }
            // Parts are appended in arrival order. For example, payloads of 3 bytes (flag 1) and
            // then 2 bytes (flag 0) give one 5-byte message. A frame of exactly 9 bytes adds
            // nothing.
            upload.Buffer.Write(buffer, BinaryHeaderSize, buffer.Length - BinaryHeaderSize);
            if (more) return;

            // The entry is removed before dispatch, so a later frame with the same id starts a new
            // upload.
            UploadInfos.Remove(key);
            var message = new BinaryMessage(upload.Buffer.ToArray());
            // ToArray has already copied the bytes, so the buffer can be freed here. Id and Method
            // are still readable afterwards for the reply.
            upload.Dispose();
            Task.Run(async () =>
            {
                try
                {
                    var reply = await OnBinaryRpcRequest(context, upload.Method, message);
                    // A null reply sends nothing back.
                    if (reply == null) return;
                    // The new array starts zeroed, so the reply's flag byte is 0 and it is a
                    // single part. For example, a 4-byte reply becomes a 13-byte frame.
                    var frame = new byte[BinaryHeaderSize + reply.Data.Length];
                    BitConverter.GetBytes(id).CopyTo(frame, 0);
                    BitConverter.GetBytes(upload.Method).CopyTo(frame, 4);
                    reply.Data.CopyTo(frame, BinaryHeaderSize);
                    await SendBinaryAsync(context, frame);
                }
                catch (Exception e)
                {
                    Log.Error(e, "[{0}] Binary request {1} failed", RpcName, id);
                }
            });
        }

        /// <summary>
        /// Calls the public method of the target whose name is the camel-cased method, converting
        /// each argument to its parameter's type. Missing trailing arguments take their defaults.
        /// </summary>
        protected async Task<object> InvokeAsync(object target, string method, List<object> arguments)
        {
            // Only public instance methods declared on the target's own runtime type are searched,
            // not inherited ones. Property accessors and other special-name methods are skipped.
            // With overloads, whichever one GetMethods lists first is used.
            var info = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => !m.IsSpecialName && string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase));
            if (info == null)
            {
                throw new WsRpcException("Unknown method: " + method, 404);
            }
            var parameters = info.GetParameters();
            // For Foo(int a, string b = "x"): [1] passes and b takes "x"; [] fails because a is
            // not optional; [1, "y", "z"] fails because there are too many arguments.
            if (arguments.Count > parameters.Length || parameters.Skip(arguments.Count).Any(p => !p.IsOptional))
            {
                throw new WsRpcException("Wrong argument count: " + method, 406);
            }
            var values = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                values[i] = i < arguments.Count ? ConvertArgument(arguments[i], parameters[i].ParameterType) : parameters[i].DefaultValue;
            }

            object result;
            try
            {
                result = info.Invoke(target, values);
            }
            catch (TargetInvocationException e)
            {
                // The inner exception is rethrown, so a WsRpcException's status code reaches the
                // caller's error reply instead of becoming 500.
                throw e.InnerException ?? e;
            }
            if (result is Task task)
            {
                await task;
                // After the await, Result is read through reflection on the task's runtime type,
                // so it does not block. A task whose runtime type is not generic gives null.
                return task.GetType().IsGenericType ? task.GetType().GetProperty("Result")?.GetValue(task) : null;
            }
            return result;
        }

        private static object ConvertArgument(object value, Type type)
        {
            try
            {
                // A null for a value type becomes its default, for example 0 for int.
                if (value == null)
                    return type.IsValueType ? Activator.CreateInstance(type) : null;
                if (type.IsInstanceOfType(value))
                    return value;
                // JObject and JArray arguments are deserialized into the parameter type.
                if (value is JToken token)
                    return token.ToObject(type);
                // Nullable targets convert to their underlying type. For example, a long 5 for an
                // int? parameter becomes int 5, and "5" for an int becomes 5.
                return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type);
            }
            catch (Exception e)
            {
                // Any conversion failure is reported as 406, the same code as a wrong argument
                // count.
                throw new WsRpcException("Bad argument: " + e.Message, 406);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The loop iterates over a snapshot taken with ToList, so entries can be removed from
            // the dictionary during it.
            foreach (var pair in UploadInfos.ToList())
            {
                UploadInfos.Remove(pair.Key);
                pair.Value.Dispose();
            }
        }
    }
}
