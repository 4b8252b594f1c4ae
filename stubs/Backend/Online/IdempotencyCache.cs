// Stands in for the game's online services' idempotent writes: a POST or DELETE carrying an
// Idempotency-Key is answered once; a retry with the same key, caller and body gets the first
// success again instead of acting twice, and the same key with another body is refused.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using QuasaVik.Contracts.Api;

namespace QuasaVik.Backend.Online;

public sealed class IdempotencyCache
{
    public static readonly TimeSpan Keep = TimeSpan.FromMinutes(10);
    readonly ConcurrentDictionary<string, Entry> m_Entries = new(StringComparer.Ordinal);

    sealed record Entry(DateTime At, string Fingerprint, int Status, string? ContentType, byte[]? Body);

    public async Task InvokeAsync(HttpContext http, Func<Task> next)
    {
        var key = http.Request.Headers["Idempotency-Key"].ToString();
        if (key.Length == 0 || !(HttpMethods.IsPost(http.Request.Method) || HttpMethods.IsDelete(http.Request.Method)))
        {
            await next();
            return;
        }
        http.Request.EnableBuffering();
        using var body = new MemoryStream();
        await http.Request.Body.CopyToAsync(body, http.RequestAborted);
        http.Request.Body.Position = 0;
        var fingerprint = Convert.ToHexString(SHA256.HashData([.. System.Text.Encoding.UTF8.GetBytes(http.Request.Method + " " + http.Request.Path), .. body.ToArray()]));
        var scope = OnlineStore.Digest(http.Request.Headers.Authorization.ToString()) + "|" + key;
        foreach (var old in m_Entries.Where(e => DateTime.UtcNow - e.Value.At > Keep).ToList())
        {
            m_Entries.TryRemove(old.Key, out _);
        }
        if (!m_Entries.TryAdd(scope, new Entry(DateTime.UtcNow, fingerprint, 0, null, null)))
        {
            var held = m_Entries[scope];
            var answer = held.Fingerprint != fingerprint
                ? OnlineApi.Error(422, ErrorCodes.IdempotencyMismatch, "This key was used for another request.")
                : held.Body is null
                    ? OnlineApi.Error(409, ErrorCodes.IdempotencyInProgress, "The first request with this key is still running.", retryAfterSeconds: 1)
                    : null;
            if (answer != null)
            {
                await answer.ExecuteAsync(http);
                return;
            }
            http.Response.StatusCode = held.Status;
            http.Response.ContentType = held.ContentType;
            await http.Response.Body.WriteAsync(held.Body!, http.RequestAborted);
            return;
        }
        var original = http.Response.Body;
        using var buffer = new MemoryStream();
        http.Response.Body = buffer;
        try
        {
            await next();
        }
        finally
        {
            http.Response.Body = original;
        }
        // Only a success is replayed; anything else is worked out afresh on the retry.
        if (http.Response.StatusCode is >= 200 and <= 299)
        {
            m_Entries[scope] = new Entry(DateTime.UtcNow, fingerprint, http.Response.StatusCode, http.Response.ContentType, buffer.ToArray());
        }
        else
        {
            m_Entries.TryRemove(scope, out _);
        }
        buffer.Position = 0;
        await buffer.CopyToAsync(original, http.RequestAborted);
    }
}
