/*
 * Holds events bound for the Agent in a locked list, stamping each with a rising sequence number
 * and a time from the injected clock. Senders peek a batch from the front, post it, then
 * acknowledge up to that batch's last sequence; this removes the sent prefix and advances
 * Delivered. At capacity, the oldest "rtt_sample" event is evicted to make room, and if none is
 * queued the new event is dropped. Each eviction or drop adds to Dropped, which triggers warnings
 * at set counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Core;

namespace QuasaVik.Networking.Allocated
{
    // AgentEventQueue holds events awaiting delivery to the Agent, stamping each with its sequence and time. It is
    // bounded: when full, the oldest RTT sample makes room, and failing that the new event is dropped.
    public sealed class AgentEventQueue
    {
        public const int Capacity = 1000;
        public const int WarnEveryDrops = 100;
        private const string LogCategory = "Agent";
        private const string RttSampleKind = "rtt_sample";

        private readonly object m_Gate = new object();
        private readonly List<LocalEvent> m_Pending = new List<LocalEvent>();
        private readonly Func<DateTime> m_UtcNow;
        private readonly int m_Capacity;
        private long m_LastSeq;
        private long m_Delivered;
        private int m_Dropped;

        public AgentEventQueue(Func<DateTime> utcNow = null, int capacity = Capacity)
        {
            m_UtcNow = utcNow ?? (() => DateTime.UtcNow);
            // Clamped so that a zero or negative capacity still holds one event.
            m_Capacity = Math.Max(1, capacity);
        }

        public int Count
        {
            get
            {
                lock (m_Gate)
                {
                    return m_Pending.Count;
                }
            }
        }

        public long LastSeq
        {
            get
            {
                lock (m_Gate)
                {
                    return m_LastSeq;
                }
            }
        }

        public long Delivered
        {
            get
            {
                lock (m_Gate)
                {
                    return m_Delivered;
                }
            }
        }

        public int Dropped
        {
            get
            {
                lock (m_Gate)
                {
                    return m_Dropped;
                }
            }
        }

        // Enqueue returns the queued event, or null when it was dropped.
        public LocalEvent Enqueue(string kind, EventData data)
        {
            if (string.IsNullOrEmpty(kind))
            {
                throw new ArgumentException("An event needs a kind.", nameof(kind));
            }

            lock (m_Gate)
            {
                if (m_Pending.Count >= m_Capacity)
                {
                    // FindIndex scans from the front, so the oldest RTT sample is the one evicted.
                    // The eviction is counted as a drop too, so Dropped counts lost events rather
                    // than refused calls.
                    int index = m_Pending.FindIndex(e => e.Kind == RttSampleKind);
                    if (index < 0)
                    {
                        CountDrop();
                        return null;
                    }

                    m_Pending.RemoveAt(index);
                    CountDrop();
                }

                var ev = new LocalEvent
                {
                    EventId = Guid.NewGuid(),
                    Seq = ++m_LastSeq,
                    Kind = kind,
                    At = m_UtcNow(),
                    Data = data ?? new EventData(),
                };
                m_Pending.Add(ev);
                return ev;
            }
        }

        // PeekBatch copies up to max of the oldest pending events into batch without removing them.
        public int PeekBatch(List<LocalEvent> batch, int max)
        {
            if (batch == null)
            {
                throw new ArgumentNullException(nameof(batch));
            }

            batch.Clear();
            lock (m_Gate)
            {
                // A negative max yields zero. For example, max 50 with 3 pending copies 3 and
                // returns 3.
                int n = Math.Min(Math.Max(0, max), m_Pending.Count);
                for (int i = 0; i < n; i++)
                {
                    batch.Add(m_Pending[i]);
                }

                return n;
            }
        }

        // Acknowledge removes every pending event up to and including seq.
        public void Acknowledge(long seq)
        {
            lock (m_Gate)
            {
                int n = 0;
                // Stops at the first event with a larger Seq. Because sequences ascend, this
                // removes exactly the acknowledged prefix, and gaps left by evictions do no harm.
                while (n < m_Pending.Count && m_Pending[n].Seq <= seq)
                {
                    n++;
                }

                m_Pending.RemoveRange(0, n);
                // Delivered only moves forward and never past LastSeq. For example,
                // Acknowledge(500) with LastSeq 120 sets it to 120, while a smaller or repeated
                // seq leaves it unchanged.
                if (seq > m_Delivered)
                {
                    m_Delivered = Math.Min(seq, m_LastSeq);
                }
            }
        }

        private void CountDrop()
        {
            m_Dropped++;
            // Runs under the caller's lock and warns on drop 1, 100, 200 and so on, rather than
            // once per lost event.
            if (m_Dropped == 1 || m_Dropped % WarnEveryDrops == 0)
            {
                GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Event queue full ({0}); {1} events dropped so far", m_Capacity, m_Dropped));
            }
        }
    }
}
