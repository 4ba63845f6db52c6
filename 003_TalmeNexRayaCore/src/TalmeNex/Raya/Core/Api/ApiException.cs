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

        /// <summary>From a failed answer: its "error" text, else the status.</summary>
        internal static ApiException From(int statusCode, string body) =>
            new ApiException(statusCode, RayaHttp.Field(body, "error") ?? "HTTP " + statusCode);
    }
}
