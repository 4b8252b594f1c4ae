/*
 * Collects round-trip times per account into two sum-and-count tables, one for the whole match and
 * one for the current reporting window. Add feeds both tables. AverageRttMs reads the match table,
 * while TakeWindow turns the window table into per-account means sorted by account and then
 * empties it. The two Due methods are polled with a time in seconds.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Contracts.Fleet;

namespace QuasaVik.Networking.Allocated
{
    public sealed class RttSampler
    {
        public const double SampleIntervalSeconds = 5;
        public const double ReportIntervalSeconds = 30;
        public const int MaxRttMs = 10000;

        private struct Totals { public long Sum; public int Count; }
        private readonly System.Collections.Generic.Dictionary<Guid, Totals> m_Match = new System.Collections.Generic.Dictionary<Guid, Totals>();
        private readonly System.Collections.Generic.Dictionary<Guid, Totals> m_Window = new System.Collections.Generic.Dictionary<Guid, Totals>();
        private double m_NextSample = double.NaN;
        private double m_NextReport = double.NaN;

        public void Add(Guid accountId, long rttMs)
        {
            if (accountId == Guid.Empty || rttMs < 0) return;
            // Readings are capped at MaxRttMs, so a 25000 ms reading counts as 10000 ms.
            int value = (int)Math.Min(rttMs, MaxRttMs);
            Accumulate(m_Match, accountId, value);
            Accumulate(m_Window, accountId, value);
        }

        public int AverageRttMs(Guid accountId)
        {
            if (!m_Match.TryGetValue(accountId, out Totals totals) || totals.Count <= 0) return 0;
            // Math.Round rounds halves to even by default, so readings of 100 and 101 ms average
            // 100.5 and give 100.
            return (int)Math.Round((double)totals.Sum / totals.Count);
        }

        public System.Collections.Generic.List<RttSample> TakeWindow()
        {
            var samples = new System.Collections.Generic.List<RttSample>(m_Window.Count);
            foreach (System.Collections.Generic.KeyValuePair<Guid, Totals> entry in m_Window)
                if (entry.Value.Count > 0)
                    samples.Add(new RttSample { AccountId = entry.Key, RttMs = (int)Math.Round((double)entry.Value.Sum / entry.Value.Count) });
            m_Window.Clear();
            samples.Sort((a, b) => a.AccountId.CompareTo(b.AccountId));
            return samples;
        }

        public bool IsSampleDue(double now) => IsDue(ref m_NextSample, now, SampleIntervalSeconds);

        public bool IsReportDue(double now)
        {
            // The first report check only arms the timer, so the first window goes out no sooner
            // than 30 seconds later. The first sample check fires at once because its time starts
            // as NaN.
            if (double.IsNaN(m_NextReport)) { m_NextReport = now + ReportIntervalSeconds; return false; }
            return IsDue(ref m_NextReport, now, ReportIntervalSeconds);
        }

        private static bool IsDue(ref double next, double now, double interval)
        {
            if (!double.IsNaN(next) && now < next)return false;
            // The next time is set from the call time, not from the old deadline, so a late poll
            // pushes the schedule back instead of firing repeatedly to catch up.
            next = now + interval;
            return true;
        }

        private static void Accumulate(System.Collections.Generic.Dictionary<Guid, Totals> table, Guid accountId, int value)
        {
            // Totals is a struct, so the changed copy must be written back; an account not yet
            // seen starts from zero.
            table.TryGetValue(accountId, out Totals totals);
            totals.Sum += value; totals.Count++;
            table[accountId] = totals;
        }
    }
}
