// Stands in for the game's realtime push service: a websocket per signed-in client (GET
// /v1/realtime, bearer-authenticated), envelopes {type, seq, at, data} starting with hello, and the
// session-ending closes (4003 with the reason, 4001 for a socket a newer one replaced).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using QuasaVik.Contracts.Api;

namespace QuasaVik.Backend.Online;

public sealed class RealtimeHub
{
    readonly ConcurrentDictionary<Guid, Connection> m_Connections = new();

    sealed class Connection(Guid accountId, Guid sessionId, WebSocket socket)
    {
        public Guid AccountId { get; } = accountId;
        public Guid SessionId { get; } = sessionId;
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim Sending { get; } = new(1, 1);
        public long Seq;
    }

    public bool IsOnline(Guid accountId) => m_Connections.Values.Any(c => c.AccountId == accountId);

    /// <summary>Called with an account whose presence may have changed: its sockets, queue or match.</summary>
    public Action<Guid> PresenceChanged { get; set; } = _ => { };

    /// <summary>Serves one accepted socket until it closes.</summary>
    public async Task RunAsync(WebSocket socket, Guid accountId, Guid sessionId, CancellationToken aborted)
    {
        foreach (var older in m_Connections.Values.Where(c => c.SessionId == sessionId).ToList())
        {
            _ = CloseAsync(older, WsCloseCodes.Replaced, "replaced");
        }
        var connection = new Connection(accountId, sessionId, socket);
        m_Connections[Guid.NewGuid()] = connection;
        PresenceChanged(accountId);
        try
        {
            await SendAsync(connection, WsEventTypes.Hello, new HelloEvent { ServerTime = DateTime.UtcNow });
            var buffer = new byte[1024];
            while (socket.State == WebSocketState.Open)
            {
                // Client frames (keepalive pings) need no answer; reading notices the close.
                var frame = await socket.ReceiveAsync(buffer, aborted);
                if (frame.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            foreach (var entry in m_Connections.Where(e => ReferenceEquals(e.Value, connection)).ToList())
            {
                m_Connections.TryRemove(entry.Key, out _);
            }
            PresenceChanged(accountId);
        }
    }

    public void Push<T>(Guid accountId, string type, T data) where T : class
    {
        foreach (var connection in m_Connections.Values.Where(c => c.AccountId == accountId))
        {
            _ = SendAsync(connection, type, data);
        }
    }

    /// <summary>Ends the session's sockets with 4003 and the revocation reason.</summary>
    public void CloseSession(Guid sessionId, string reason)
    {
        foreach (var connection in m_Connections.Values.Where(c => c.SessionId == sessionId))
        {
            _ = CloseAsync(connection, WsCloseCodes.SessionRevoked, reason);
        }
    }

    static async Task SendAsync<T>(Connection connection, string type, T data) where T : class
    {
        await connection.Sending.WaitAsync();
        try
        {
            var envelope = new WsEnvelope<T> { Type = type, Seq = ++connection.Seq, At = DateTime.UtcNow, Data = data };
            var json = JsonSerializer.SerializeToUtf8Bytes(envelope, OnlineApi.Json);
            await connection.Socket.SendAsync(json, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
        }
        finally
        {
            connection.Sending.Release();
        }
    }

    static async Task CloseAsync(Connection connection, int code, string reason)
    {
        await connection.Sending.WaitAsync();
        try
        {
            await connection.Socket.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None);
        }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
        }
        finally
        {
            connection.Sending.Release();
        }
    }
}
