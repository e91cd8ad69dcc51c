/*
 * An exception that carries an integer status code with its message, 500 when only a message is
 * given. The overloads that take only a code leave the message empty, and uint codes are cast to
 * int. ToString shows the code and message on one line.
 */
using System;
using System.Linq.Expressions;

using Serilog;
using Unosquare.Labs.EmbedIO;


namespace SoDbLib
{
    public class WsRpcException : Exception
    {
        public int StatusCode { get; }
        public WsRpcException(string message, int statusCode = 500) : base(message)
        {
            this.StatusCode = statusCode;
        }
        public WsRpcException(string message, uint statusCode) : base(message)
        {
            this.StatusCode = (int)statusCode;
        }
        public WsRpcException(int statusCode) : base("")
        {
            this.StatusCode = statusCode;
        }
        public WsRpcException(uint statusCode) : base("")
        {
            this.StatusCode = (int)statusCode;
        }

        public override string ToString()
        {
            return $"WsRpcException: {this.StatusCode}, {this.Message}";
        }
    }
}
