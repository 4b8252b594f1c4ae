// Stand-in for Netcode's time keeping (NetworkTime, NetworkTickSystem): network time advances with the
// frames' unscaled time from 0 at start, and the tick system raises Tick once per elapsed tick at the
// configured tick rate, with the time set to that tick while Tick runs. A client starts from the server's
// time when it is approved.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public struct NetworkTime
    {
        private readonly uint m_TickRate;
        private readonly int m_Tick;
        private readonly double m_TickOffset;

        internal NetworkTime(uint tickRate, int tick, double tickOffset)
        {
            m_TickRate = tickRate;
            m_Tick = tick;
            m_TickOffset = tickOffset;
        }

        public uint TickRate => m_TickRate;
        public int Tick => m_Tick;

        /// <summary> Seconds elapsed since the start of the current tick. </summary>
        public double TickOffset => m_TickOffset;

        public double FixedDeltaTimeAsDouble => m_TickRate == 0 ? 0.0 : 1.0 / m_TickRate;
        public double Time => m_Tick * FixedDeltaTimeAsDouble + m_TickOffset;
    }

    public class NetworkTickSystem
    {
        private uint m_TickRate;
        private int m_Tick;
        private double m_Offset;

        public event Action Tick;

        internal NetworkTickSystem(uint tickRate)
        {
            m_TickRate = Math.Max(1u, tickRate);
        }

        internal NetworkTime Now => new NetworkTime(m_TickRate, m_Tick, m_Offset);

        internal void Set(int tick, double offset)
        {
            m_Tick = tick;
            m_Offset = offset;
        }

        /// <summary> Advances by `deltaSeconds`, raising Tick for every tick boundary crossed. </summary>
        internal void Advance(double deltaSeconds)
        {
            double tickLength = 1.0 / m_TickRate;
            m_Offset += Math.Max(0.0, deltaSeconds);
            while (m_Offset >= tickLength)
            {
                m_Offset -= tickLength;
                m_Tick++;
                double rest = m_Offset;
                m_Offset = 0.0;
                NetworkManager.InvokeEach(Tick);
                m_Offset = rest;
            }
        }
    }
}
