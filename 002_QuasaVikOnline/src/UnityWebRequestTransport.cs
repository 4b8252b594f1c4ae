using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaVik.Online
{
    /// <summary>
    /// The game's HTTP transport: a JSON body gets its Content-Type, every exchange has its own
    /// timeout, and a failure with no response becomes status 0 with a transport code instead of
    /// an exception. The body is copied before it is sent, because the caller wipes its buffer
    /// once the call returns.
    /// </summary>
    public sealed class UnityWebRequestTransport : IHttpTransport
    {
        public const int TimeoutSeconds = 15;

        // One connection pool for the process; redirects are never followed, so a bearer token
        // cannot be carried to another origin.
        static readonly HttpClient s_Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        public async Task<HttpResult> SendAsync(HttpRequest request)
        {
            using (var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Url))
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(TimeoutSeconds)))
            {
                if (request.Body != null)
                {
                    message.Content = new ByteArrayContent((byte[])request.Body.Clone());
                    message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                }
                foreach (var header in request.Headers)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                try
                {
                    using (HttpResponseMessage response = await s_Http.SendAsync(message, timeout.Token))
                    {
                        byte[] body = await response.Content.ReadAsByteArrayAsync(timeout.Token);
                        return new HttpResult((int)response.StatusCode, body);
                    }
                }
                catch (OperationCanceledException)
                {
                    return HttpResult.Failure("timeout");
                }
                catch (HttpRequestException)
                {
                    return HttpResult.Failure("network_error");
                }
            }
        }
    }
}
