/*
 * Accumulates frame timings from the times passed to Update and logs one summary each time a
 * window reaches its length. The first Update opens the first window. BeginMatch and EndMatch
 * close the current window at the last frame time, then flip the phase flag, so the next line
 * carries the new phase. Install publishes the instance through the static Active, and Dispose
 * clears it only while it still points at this instance.
 */
using System;
using System.Globalization;
using QuasaVik.Core;
using Unity.Netcode;

namespace QuasaVik.Networking
{
    /// <summary>
    /// Dedicated-server performance windows (<c>-perfServer</c> seconds each): frame times, server
    /// ticks against the tick rate, remote clients, egress per client and managed memory, one log
    /// line per window. A match start or end closes the current window, so no window mixes the
    /// lobby and a match.
    /// </summary>
    public sealed class ServerPerfMonitor : IDisposable
    {
        private const string LogCategory = "Perf";
        private const double BytesPerMegabyte = 1048576d;

        private readonly NetworkManager m_NetworkManager;
        private readonly NetworkBandwidthMonitor m_Bandwidth;
        /// <summary>
        /// At least one second; the constructor clamps smaller values.
        /// </summary>
        private readonly double m_WindowSeconds;
        private bool m_InMatch;
        private bool m_HasWindow;
        private double m_WindowStart;
        private double m_LastFrame;
        private int m_StartTick;
        private int m_Frames;
        private double m_FrameSum;
        private double m_FrameMax;
        private int m_MaxClients;
        private int m_LastRemoteClients;

        /// <summary>The installed monitor, or null; the match flow marks its start and end through it.</summary>
        public static ServerPerfMonitor Active { get; private set; }

        public ServerPerfMonitor(NetworkManager networkManager, NetworkBandwidthMonitor bandwidth, float windowSeconds)
        {
            m_NetworkManager = networkManager;
            m_Bandwidth = bandwidth;
            m_WindowSeconds = Math.Max(1f, windowSeconds);
        }

        public int WindowCount { get; private set; }

        public void Install()
        {
            Active = this;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture, "Server perf windows every {0:0.#}s", m_WindowSeconds));
        }

        public void Update(int remoteClients, double now)
        {
            // The first Update has no earlier frame to measure, so it only opens a window and
            // records the time.
            if (!m_HasWindow)
            {
                StartWindow(now);
                m_LastFrame = now;
            }
            else if (now > m_LastFrame)
            {
                // The gap between successive Update times, for example 10.020 after 10.000 gives
                // 20 ms. A time no later than the last one is skipped, so a repeated or
                // stepped-back clock adds no zero or negative frame.
                double frameMs = (now - m_LastFrame) * 1000d;
                m_LastFrame = now;
                m_Frames++;
                m_FrameSum += frameMs;
                m_FrameMax = Math.Max(m_FrameMax, frameMs);
            }
            m_LastRemoteClients = remoteClients;
            m_MaxClients = Math.Max(m_MaxClients, remoteClients);
            // A window closes on the first Update at least the window length after its start, so
            // it may run slightly long; the log reports the real elapsed time.
            if (now - m_WindowStart >= m_WindowSeconds)
            {
                CloseWindow(now);
            }
        }

        public void BeginMatch()
        {
            // Uses the last frame time because no current time is passed in. Before the first
            // Update there is no window, so this only sets the phase.
            CloseWindow(m_LastFrame);
            m_InMatch = true;
        }

        public void EndMatch()
        {
            CloseWindow(m_LastFrame);
            m_InMatch = false;
        }

        public void Dispose()
        {
            if (Active == this)
            {
                Active = null;
            }
        }

        private void StartWindow(double now)
        {
            m_HasWindow = true;
            m_WindowStart = now;
            m_StartTick = CurrentTick();
            m_Frames = 0;
            m_FrameSum = 0d;
            m_FrameMax = 0d;
            // Seeds the peak with the last known count so a window always reports at least the
            // clients present when it opened.
            m_MaxClients = m_LastRemoteClients;
        }

        private void CloseWindow(double now)
        {
            if (!m_HasWindow)
            {
                return;
            }
            double elapsed = now - m_WindowStart;
            // A zero-length window, such as a phase change right after a close at the same time,
            // is neither logged nor counted, but a new window still starts.
            if (elapsed > 0d)
            {
                uint tickRate = m_NetworkManager != null ? m_NetworkManager.NetworkConfig.TickRate : 0u;
                // expectedTicks is elapsed seconds times the tick rate. For example, 10 s at 30 Hz
                // expects 300, set beside the ticks actually advanced. With no manager the rate is
                // 0.
                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Perf window={0:0.0}s phase={1} frames={2} fps={3:0.0} frameAvgMs={4:0.00} frameMaxMs={5:0.00} " +
                    "ticks={6} expectedTicks={7:0} clients={8} perClientOut={9:0}B/s perClientIn={10:0}B/s managedMB={11:0.0}",
                    elapsed, m_InMatch ? "match" : "lobby", m_Frames, m_Frames / elapsed,
                    m_Frames > 0 ? m_FrameSum / m_Frames : 0d, m_FrameMax,
                    CurrentTick() - m_StartTick, elapsed * tickRate, m_MaxClients,
                    m_Bandwidth != null ? m_Bandwidth.LastPerClientOut : 0d,
                    m_Bandwidth != null ? m_Bandwidth.LastPerClientIn : 0d,
                    GC.GetTotalMemory(false) / BytesPerMegabyte));
                WindowCount++;
            }
            StartWindow(now);
        }

        private int CurrentTick()
        {
            // Reads 0 when there is no manager or it is not listening.
            return m_NetworkManager != null && m_NetworkManager.IsListening ? m_NetworkManager.ServerTime.Tick : 0;
        }
    }
}
