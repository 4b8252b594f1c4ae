using System;

namespace QuasaVik.Online
{
    /// <summary>Why the hub summary is asked for.</summary>
    public enum HubReadReason
    {
        /// <summary>The realtime socket (re)connected: content may have changed while it was down.</summary>
        Hello,
        /// <summary>The server said news, notices or the catalog changed.</summary>
        ContentChanged,
    }

    /// <summary>
    /// The rate-limited reads of GET /v1/hub/summary: one read in flight at a time, content-change
    /// hints coalesced, an idle hub refreshed now and then, and a throttled or failed read backed off
    /// (honouring the server's Retry-After). Pure timing over the caller's clock in seconds.
    /// </summary>
    public sealed class HubSummaryPoll
    {
        /// <summary>Content-change hints closer together than this share one read.</summary>
        public const double MinIntervalSeconds = 5.0;
        /// <summary>A hint waits this long for the rest of its burst.</summary>
        public const double CoalesceSeconds = 1.0;
        /// <summary>An idle hub reads again after this long.</summary>
        public const double StandbySeconds = 60.0;
        public const double MaxBackoffSeconds = 60.0;

        int m_Ticket;
        bool m_InFlight;
        bool m_Pending;
        double m_DueAt;
        double m_LastReadAt = double.NegativeInfinity;
        double m_BlockedUntil = double.NegativeInfinity;
        int m_Failures;

        /// <summary>A new sign-in (or none): forget everything; a read still in flight completes unheard.</summary>
        public void Reset(int signIn)
        {
            m_Ticket++;
            m_InFlight = false;
            m_Pending = false;
            m_LastReadAt = double.NegativeInfinity;
            m_BlockedUntil = double.NegativeInfinity;
            m_Failures = 0;
        }

        /// <summary>The hub came into view: read at once when there is nothing to show yet.</summary>
        public void OnEnterHub(double now, bool hasSummary)
        {
            if (!hasSummary) Request(now, HubReadReason.Hello);
        }

        public void Request(double now, HubReadReason reason)
        {
            double due = reason == HubReadReason.Hello
                ? now
                : Math.Max(now + CoalesceSeconds, m_LastReadAt + MinIntervalSeconds);
            // A pending read keeps the earlier of the two times.
            m_DueAt = m_Pending ? Math.Min(m_DueAt, due) : due;
            m_Pending = true;
        }

        /// <summary>True when a read should start now; its ticket goes back to <see cref="Complete"/>.</summary>
        public bool TryBegin(double now, bool standby, out int ticket)
        {
            ticket = 0;
            if (m_InFlight) return false;
            if (!m_Pending && standby && now - m_LastReadAt >= StandbySeconds)
            {
                m_Pending = true;
                m_DueAt = now;
            }
            if (!m_Pending || now < m_DueAt || now < m_BlockedUntil) return false;
            m_Pending = false;
            m_InFlight = true;
            ticket = ++m_Ticket;
            return true;
        }

        /// <summary>
        /// The read's outcome: a 2xx clears the backoff; status 0, 429 or 5xx backs off (at least
        /// retryAfterSeconds) and reads again after it; any other refusal waits for the next request.
        /// </summary>
        public void Complete(int ticket, double now, int status, int retryAfterSeconds)
        {
            if (!m_InFlight || ticket != m_Ticket) return;
            m_InFlight = false;
            m_LastReadAt = now;
            if (status >= 200 && status <= 299)
            {
                m_Failures = 0;
                return;
            }
            if (!BackendClient.IsRetryableStatus(status))
            {
                m_Failures = 0;
                return;
            }
            m_Failures++;
            double wait = Math.Max(retryAfterSeconds, Math.Min(MaxBackoffSeconds, 2.0 * Math.Pow(2.0, m_Failures - 1)));
            m_BlockedUntil = now + wait;
            m_Pending = true;
            m_DueAt = m_BlockedUntil;
        }
    }
}
