/*
 * Turns the UTP driver's running totals of sent and received bytes into per-second rates over
 * windows of at least PeriodSeconds. Update reads the totals from the transport's driver and
 * passes them to Sample. Sample keeps one baseline of byte totals and time, and starts a new
 * baseline whenever the totals or the clock move backwards. When a window closes, the rates are
 * logged and the baseline advances, so LastReport and the per-client properties hold only the
 * newest window. Reset makes the next sample start a fresh window.
 */
using System;
using System.Globalization;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Analytics;
using QuasaVik.Core;

namespace QuasaVik.Networking
{
    /// <summary>
    /// Samples the server's UTP driver and keeps only the newest rate window.
    /// UTP's transmitted-byte counter already includes UDP/IP/Ethernet header
    /// overhead. Payload bytes are not used for this estimate.
    /// </summary>
    public sealed class NetworkBandwidthMonitor
    {
        private const string LogCategory = "Net";

        /// <summary>
        /// When false, the next Sample only records a baseline and reports nothing.
        /// </summary>
        private bool m_HasBaseline;
        private ulong m_BaselineTx;
        private ulong m_BaselineRx;
        private double m_BaselineTime;

        public NetworkBandwidthMonitor(float periodSeconds)
        {
            PeriodSeconds = periodSeconds;
        }

        public float PeriodSeconds { get; }
        /// <summary>
        /// A zero or negative period turns off both Update and Sample.
        /// </summary>
        public bool IsEnabled => PeriodSeconds > 0f;
        public string LastReport { get; private set; }
        public int ReportCount { get; private set; }
        public double LastPerClientOut { get; private set; }
        public double LastPerClientIn { get; private set; }

        /// <summary>
        /// Only clears the flag; the next Sample stores its totals and time as a baseline and
        /// returns false.
        /// </summary>
        public void Reset() => m_HasBaseline = false;

        public bool Update(UnityTransport transport, int connectedClients, double now)
        {
            if (!IsEnabled || transport == null) return false;

            // Bound by ref to the driver the transport returns, so IsCreated and GetStatistics
            // read that instance.
            ref NetworkDriver driver = ref transport.GetNetworkDriver();
            // A driver that is not created drops the baseline, so the first sample from a new
            // driver opens a fresh window.
            if (!driver.IsCreated) { m_HasBaseline = false; return false; }
            DriverStatistics statistics = driver.GetStatistics();
            return Sample(statistics.TxTotalBytes, statistics.RxTotalBytes,
                connectedClients, now);
        }

        public bool Sample(ulong txTotalBytes, ulong rxTotalBytes, int connectedClients, double now)
        {
            if (!IsEnabled) return false;
            // Both totals are unsigned, so this guard keeps the subtractions below from wrapping
            // when a counter goes down.
            if (!m_HasBaseline || txTotalBytes < m_BaselineTx || rxTotalBytes < m_BaselineRx
                || now < m_BaselineTime)
            {
                // First sample, driver replacement, counter reset or clock problem:
                // never emit a misleading huge/negative rate.
                SetBaseline(txTotalBytes, rxTotalBytes, now);
                return false;
            }

            double elapsed = now - m_BaselineTime;
            // An open window keeps the old baseline, so bytes keep adding up. With period 5 and a
            // baseline at t=10, a sample at t=13 returns false, and one at t=15.5 reports over 5.5
            // s.
            if (elapsed < PeriodSeconds) return false;

            // For example, 550000 bytes sent over 5.5 s gives 100000 B/s.
            double outRate = (txTotalBytes - m_BaselineTx) / elapsed;
            double inRate = (rxTotalBytes - m_BaselineRx) / elapsed;
            // The baseline advances before the client check, so traffic from a window with no
            // clients is never added to the next report.
            SetBaseline(txTotalBytes, rxTotalBytes, now);

            // With zero observed players, per-client averages would divide by zero.
            if (connectedClients <= 0) return false;

            LastReport = Format(elapsed, connectedClients, outRate, inRate);
            // For example, 100000 B/s across 4 clients gives 25000 B/s per client.
            LastPerClientOut = outRate / connectedClients;
            LastPerClientIn = inRate / connectedClients;
            ReportCount++;
            GqLog.Info(LogCategory, LastReport);
            return true;
        }

        public static string Format(double periodSeconds, int clients,
                                    double outBytesPerSecond, double inBytesPerSecond)
        {
            // Format is public and can be called with zero clients; the floor of 1 keeps the
            // per-client figures finite. The invariant culture keeps '.' as the decimal mark in
            // "5.5s".
            int divisor = Math.Max(1, clients);
            return string.Format(CultureInfo.InvariantCulture,
                "Bandwidth period={0:0.0}s clients={1} out={2}B/s in={3}B/s " +
                "perClientOut={4}B/s perClientIn={5}B/s",
                periodSeconds, clients,
                Math.Round(outBytesPerSecond), Math.Round(inBytesPerSecond),
                Math.Round(outBytesPerSecond / divisor),
                Math.Round(inBytesPerSecond / divisor));
        }

        private void SetBaseline(ulong tx, ulong rx, double now)
        {
            m_BaselineTx = tx;
            m_BaselineRx = rx;
            m_BaselineTime = now;
            m_HasBaseline = true;
        }
    }
}
