/*
 * Start runs a background loop that connects a websocket with the current access token,
 * reassembles and decodes each message, and queues the event it should raise together with the
 * run's cancellation token. Pump drains that queue on the caller's thread and drops anything from
 * a run that Stop has cancelled. Between attempts the loop waits with exponential backoff. Stop
 * followed by Start begins a fresh run.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;
using QuasaVik.Core;
using GqJson = QuasaVik.Networking.Backend.GqJson;

namespace QuasaVik.Online
{
    /// <summary>Whether the realtime socket is up.</summary>
    public enum OnlineConnectionState
    {
        Disconnected,
        Connected,
    }

    /// <summary>
    /// The backend's push channel (GET /v1/realtime as a websocket, bearer-authenticated): envelopes
    /// {type, seq, at, data} decoded in two steps, reconnecting with backoff until stopped. The
    /// socket runs on the thread pool; every event is raised on the caller's thread from
    /// <see cref="Pump"/>. Close 4003 ends the session (<see cref="SessionRevoked"/>), close 4001
    /// means a newer socket took over; neither reconnects.
    /// </summary>
    public sealed class RealtimeClient
    {
        public const string Path = "/v1/realtime";
        public const double MaxBackoffSeconds = 30.0;
        const string LogCategory = "Online";
        /// <summary>
        /// The limit applies to the reassembled message, not to one frame. Anything over 64 KiB
        /// closes the socket with MessageTooBig and leads to a reconnect.
        /// </summary>
        const int MaxMessageBytes = 64 * 1024;

        /// <summary>
        /// This is resolved once so that ReceiveAsync can build DecodeData&lt;T&gt; for a type
        /// known only at run time.
        /// </summary>
        static readonly MethodInfo s_DecodeData = typeof(RealtimeClient).GetMethod(nameof(DecodeData), BindingFlags.NonPublic | BindingFlags.Static);

        readonly Uri m_Url;
        readonly Func<string> m_AccessToken;
        readonly ConcurrentQueue<Posted> m_Inbox = new ConcurrentQueue<Posted>();
        /// <summary>
        /// This is null while stopped. Each Start makes a new source, and its token tags every item
        /// posted by that run.
        /// </summary>
        CancellationTokenSource m_Run;

        public RealtimeClient(Uri backendUrl, Func<string> accessToken)
        {
            if (backendUrl == null) throw new ArgumentNullException(nameof(backendUrl));
            m_AccessToken = accessToken ?? throw new ArgumentNullException(nameof(accessToken));
            var socketUrl = new UriBuilder(new Uri(backendUrl, Path))
            {
                Scheme = backendUrl.Scheme == Uri.UriSchemeHttps ? "wss" : "ws"
            };
            m_Url = socketUrl.Uri;
        }

        public event Action<OnlineConnectionState> StateChanged;
        /// <summary>Pushes were missed (a gap in seq): the cached state needs a full read.</summary>
        public event Action NeedsStateRefresh;
        public event Action<string, object> EventReceived;
        public event Action<string> SessionRevoked;

        public void Start()
        {
            // A second Start while running is ignored. After Stop, a new loop starts and the old
            // run's leftovers are dropped by Pump.
            if (m_Run != null) return;
            m_Run = new CancellationTokenSource();
            CancellationToken run = m_Run.Token;
            Task.Run(() => RunAsync(run));
        }

        public void Stop()
        {
            if (m_Run == null) return;
            // Cancelling ends the loop at its next await and marks everything still queued from
            // that run as stale.
            m_Run.Cancel();
            m_Run = null;
        }

        /// <summary>Raises what the socket received since the last call, on this thread.</summary>
        public void Pump()
        {
            while (m_Inbox.TryDequeue(out Posted item))
            {
                // Anything a stopped run left behind belongs to an ended session.
                if (!item.Run.IsCancellationRequested) item.Raise();
            }
        }

        void Post(CancellationToken run, Action raise)
        {
            m_Inbox.Enqueue(new Posted(run, raise));
        }

        async Task RunAsync(CancellationToken run)
        {
            // This counts consecutive attempts that never connected. A successful connect resets
            // it, so the wait after a dropped connection starts at 1 s.
            int failures = 0;
            while (!run.IsCancellationRequested)
            {
                bool reconnect = true;
                // The token is read on every attempt so a reconnect uses the latest one. With no
                // token the loop skips connecting but still backs off.
                string token = m_AccessToken();
                if (token != null)
                {
                    using (var socket = new ClientWebSocket())
                    {
                        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                        bool connected = false;
                        try
                        {
                            await socket.ConnectAsync(m_Url, run).ConfigureAwait(false);
                            connected = true;
                            failures = 0;
                            GqLog.Info(LogCategory, "Realtime connected");
                            Post(run, () => StateChanged?.Invoke(OnlineConnectionState.Connected));
                            reconnect = await ReceiveAsync(socket, run).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (run.IsCancellationRequested)
                        {
                            return;
                        }
                        catch (Exception error) when (error is WebSocketException || error is IOException || error is OperationCanceledException)
                        {
                            // A refused upgrade or a dropped connection: try again after the backoff.
                        }
                        // Disconnected is posted only after a Connected, so listeners always see
                        // the two as a pair.
                        if (connected)
                        {
                            GqLog.Info(LogCategory, "Realtime disconnected");
                            Post(run, () => StateChanged?.Invoke(OnlineConnectionState.Disconnected));
                        }
                    }
                }
                if (!reconnect) return;
                failures++;
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(BackoffSeconds(failures)), run).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>1, 2, 4 ... seconds, capped at <see cref="MaxBackoffSeconds"/>.</summary>
        public static double BackoffSeconds(int failures) => Math.Min(MaxBackoffSeconds, Math.Pow(2.0, Math.Max(0, failures - 1)));

        /// <summary>Reads until the socket closes; false when the close says not to reconnect.</summary>
        async Task<bool> ReceiveAsync(ClientWebSocket socket, CancellationToken run)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            // This is per connection. Zero means no envelope yet, so the first one after
            // connecting never signals a gap.
            long lastSeq = 0;
            while (true)
            {
                WebSocketReceiveResult part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), run).ConfigureAwait(false);
                if (part.MessageType == WebSocketMessageType.Close)
                {
                    // A close with no status counts as Empty, which matches neither special code
                    // and so reconnects.
                    int code = (int)(socket.CloseStatus ?? WebSocketCloseStatus.Empty);
                    if (code == WsCloseCodes.SessionRevoked)
                    {
                        string reason = socket.CloseStatusDescription;
                        Post(run, () => SessionRevoked?.Invoke(reason));
                        return false;
                    }
                    // Replaced ends the loop; every other close code reconnects after the backoff.
                    return code != WsCloseCodes.Replaced;
                }
                message.Write(buffer, 0, part.Count);
                // The check runs after appending, so one buffer's worth can exceed the limit
                // before the close. Returning true means reconnect.
                if (message.Length > MaxMessageBytes)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, null, run).ConfigureAwait(false);
                    return true;
                }
                if (!part.EndOfMessage) continue;
                byte[] json = message.ToArray();
                message.SetLength(0);
                // Binary frames, unparseable headers and envelopes without a type are dropped
                // without touching lastSeq.
                if (part.MessageType != WebSocketMessageType.Text || !GqJson.TryDeserialize(json, out WsEnvelopeHeader header)
                    || string.IsNullOrEmpty(header.Type)) continue;
                // For example, with lastSeq at 7, seq 9 requests a refresh and seq 8 does not. An
                // older or repeated seq leaves lastSeq alone, but its event is still raised.
                if (lastSeq != 0 && header.Seq > lastSeq + 1) Post(run, () => NeedsStateRefresh?.Invoke());
                if (header.Seq > lastSeq) lastSeq = header.Seq;
                Type dataType = WsEventTypes.DataTypeOf(header.Type);
                // An unknown type raises its event with null data. A known type parses the bytes
                // again as the typed envelope, giving null if that fails.
                object data = dataType == null ? null : s_DecodeData.MakeGenericMethod(dataType).Invoke(null, new object[] { json });
                string type = header.Type;
                Post(run, () => EventReceived?.Invoke(type, data));
            }
        }

        static object DecodeData<T>(byte[] json) where T : class
            => GqJson.TryDeserialize(json, out WsEnvelope<T> envelope) ? envelope.Data : null;

        /// <summary>
        /// This pairs a raiser with the run it came from, so Pump can tell a live item from a stale
        /// one.
        /// </summary>
        readonly struct Posted
        {
            public Posted(CancellationToken run, Action raise)
            {
                Run = run;
                Raise = raise;
            }

            public CancellationToken Run { get; }
            public Action Raise { get; }
        }
    }
}
