/*
 * Keeps the most recent Capacity frame times in a ring buffer and reports their 95th percentile,
 * with each new sample overwriting the oldest once the buffer is full.
 */
using System;
namespace QuasaVik.Networking.Allocated
{
    public sealed class TickTimer
    {
        public const int DefaultCapacity = 120;
        private readonly double[] m_Samples;
        private readonly double[] m_Sorted;
        private int m_Count;
        private int m_Next;

        public TickTimer(int capacity = DefaultCapacity)
        {
            int size = Math.Max(1, capacity);
            m_Samples = new double[size];
            m_Sorted = new double[size];
        }

        public int Count => m_Count;
        public int Capacity => m_Samples.Length;

        public void Add(double frameMs)
        {
            // NaN, infinite and negative times are dropped and not counted.
            if (double.IsNaN(frameMs) || double.IsInfinity(frameMs) || frameMs < 0)
                return;
            m_Samples[m_Next] = frameMs;
            m_Next = (m_Next + 1) % m_Samples.Length;
            if (m_Count < m_Samples.Length)
                m_Count++;
        }

        public double P95()
        {
            if (m_Count == 0)
                return 0;
            // Sorting happens in a reused scratch array, so the ring order is kept and P95 does
            // not allocate. Before the buffer fills, the samples sit in slots 0 to Count-1 because
            // writing starts at slot 0.
            Array.Copy(m_Samples, m_Sorted, m_Count);
            Array.Sort(m_Sorted, 0, m_Count);
            // This is a nearest-rank index: with 10 samples, ceil(9.5) - 1 = 9 picks the largest.
            int index = (int)Math.Ceiling(0.95 * m_Count) - 1;
            return m_Sorted[Math.Max(0, Math.Min(m_Count - 1, index))];
        }

        public void Clear()
        {
            m_Count = 0;
            m_Next = 0;
        }
    }
}
