// Stand-in for Unosquare.Swan's Terminal: carries the EmbedIO stand-in's own log lines.
using System;

namespace Unosquare.Swan
{
    public enum LogMessageType
    {
        None,
        Info,
        Debug,
        Trace,
        Error,
        Fatal,
        Warning
    }

    public sealed class LogMessageReceivedEventArgs : EventArgs
    {
        internal LogMessageReceivedEventArgs(LogMessageType messageType, string message)
        {
            MessageType = messageType;
            Message = message;
        }

        public LogMessageType MessageType { get; }

        public string Message { get; }
    }

    public static class Terminal
    {
        public static event EventHandler<LogMessageReceivedEventArgs> OnLogMessageReceived;

        /// <summary>
        /// Only raises the event; Swan's Terminal also writes log lines to the console.
        /// </summary>
        internal static void Log(LogMessageType type, string message)
        {
            OnLogMessageReceived?.Invoke(null, new LogMessageReceivedEventArgs(type, message));
        }
    }
}
