using System;

namespace TalmeNex.Raya.Core.Api
{
    /// <summary>A Raya+ answer other than success; the message is the server's "error" text.</summary>
    public sealed class ApiException : Exception
    {
        public int StatusCode { get; }

        public ApiException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
