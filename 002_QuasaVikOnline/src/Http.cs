using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuasaVik.Online
{
    /// <summary>The request seam under <see cref="BackendClient"/>: one exchange, never throwing for a network failure.</summary>
    public interface IHttpTransport
    {
        Task<HttpResult> SendAsync(HttpRequest request);
    }

    /// <summary>One outgoing exchange as BackendClient assembled it. The body is JSON or null.</summary>
    public sealed class HttpRequest
    {
        public HttpRequest(string method, Uri url, string logPath, byte[] body, List<KeyValuePair<string, string>> headers)
        {
            Method = method;
            Url = url;
            LogPath = logPath;
            Body = body;
            Headers = headers ?? new List<KeyValuePair<string, string>>();
        }

        public string Method { get; }
        public Uri Url { get; }
        /// <summary>The path without its query, the only form that may reach a log.</summary>
        public string LogPath { get; }
        public byte[] Body { get; }
        public List<KeyValuePair<string, string>> Headers { get; }
    }

    /// <summary>The raw answer: an HTTP status and body, or status 0 with the transport's own code.</summary>
    public sealed class HttpResult
    {
        public HttpResult(int status, byte[] body, string transportError = null)
        {
            Status = status;
            Body = body;
            TransportError = transportError;
        }

        /// <summary>HTTP status, or 0 when no response arrived.</summary>
        public int Status { get; }
        public byte[] Body { get; }
        /// <summary>"network_error" or "timeout" when Status is 0; null otherwise.</summary>
        public string TransportError { get; }

        public static HttpResult Failure(string code) => new HttpResult(0, null, code);
    }
}
