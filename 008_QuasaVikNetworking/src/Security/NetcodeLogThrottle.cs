using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using QuasaVik.Core;
using UnityEngine;

namespace QuasaVik.Networking.Security
{
    /// <summary>The anti-spam valve on the client's Debug.unityLogger.</summary>
    public sealed class NetcodeLogThrottle : ILogHandler
    {
        // Three passes per key per ten-second window.
        private const int PassesPerWindow = 3;
        /// <summary>
        /// A key's window restarts when a message arrives ten or more seconds after its start; the
        /// report period uses the same length.
        /// </summary>
        private const double WindowSeconds = 10.0;
        // Bounds a hostile server's method name or text out of memory and out of the log.
        private const int KeyLength = 64;
        private const string NetcodePrefix = "[Netcode]";
        private const string LogCategory = "Net";
        // Bounds a hostile server's choice of key supply. Past this bound the key is
        // charged and counted but not remembered: the valve, not the memory, is the contract.
        private const int MaxKeys = 512;
        /// <summary>
        /// Only one valve is installed per process; Install is a no-op while this is set.
        /// </summary>
        private static NetcodeLogThrottle s_Installed;

        private readonly ILogHandler m_Inner;
        private readonly Func<double> m_Clock;
        private readonly Dictionary<string, KeyWindow> m_Keys =
            new Dictionary<string, KeyWindow>(StringComparer.Ordinal);
        private readonly HashSet<string> m_SuppressedKeys = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<string> m_Expired = new List<string>();
        private readonly object m_Lock = new object();
        private int m_Suppressed;
        private double m_PeriodStart = double.NaN;

        public NetcodeLogThrottle(ILogHandler inner, Func<double> clock)
        {
            m_Inner = inner ?? throw new ArgumentNullException("inner");
            m_Clock = clock ?? throw new ArgumentNullException("clock");
        }

        /// <summary>Installs the valve. Call once, early, from the bootstrap's Awake.</summary>
        public static void Install()
        {
            if (s_Installed != null)
            {
                return;
            }
            var clock = Stopwatch.StartNew();
            s_Installed = new NetcodeLogThrottle(
                UnityEngine.Debug.unityLogger.logHandler, () => clock.Elapsed.TotalSeconds);
            UnityEngine.Debug.unityLogger.logHandler = s_Installed;
        }

        /// <summary>
        /// Restores the previous handler. Deliberately non-destructive: whatever
        /// another package installed after this valve stays installed.
        /// </summary>
        public static void Uninstall()
        {
            NetcodeLogThrottle installed = s_Installed;
            s_Installed = null;
            // Only unhooks if the valve is still the active handler, so a handler installed later
            // is not torn out.
            if (installed != null && ReferenceEquals(UnityEngine.Debug.unityLogger.logHandler, installed))
            {
                UnityEngine.Debug.unityLogger.logHandler = installed.m_Inner;
            }
        }

        /// <summary>Messages swallowed since the last report.</summary>
        public int Suppressed
        {
            get { lock (m_Lock) { return m_Suppressed; } }
        }

        public void LogFormat(LogType logType, UnityEngine.Object context, string format, params object[] args)
        {
            string report = null;
            bool admit = true;
            if (IsThrottledType(logType))
            {
                // Without arguments the format is the message; with a single "{0}" argument
                // the argument is. Anything else is formatted below.
                string text;
                // Null or empty args means the format is logged as the message text itself.
                if (args == null || args.Length == 0)
                {
                    text = format;
                }
                else if (args.Length == 1 && format == "{0}")
                {
                    // A non-string single argument is keyed by its ToString; a null argument falls
                    // through to SafeFormat.
                    text = args[0] as string ?? args[0]?.ToString();
                }
                else
                {
                    text = null;
                }
                if (text == null)
                {
                    text = SafeFormat(format, args);
                }
                // Admit can both suppress this message and release a pending report; the report is
                // written before this message either way.
                admit = Admit(text, out report);
            }
            else
            {
                // Warning and Log never feed or consume a key's window; they only
                // advance the report period.
                report = TakeReport();
            }
            WriteReport(report);
            if (admit)
            {
                m_Inner.LogFormat(logType, context, format, args);
            }
        }

        public void LogException(Exception exception, UnityEngine.Object context)
        {
            string report;
            // A null exception has no text, so it is always admitted and only advances the report
            // period.
            bool admit = Admit(exception != null ? exception.Message : null, out report);
            WriteReport(report);
            if (admit)
            {
                m_Inner.LogException(exception, context);
            }
        }

        /// <summary>Test seam.</summary>
        internal static void ResetStatics()
        {
            Uninstall();
        }

        // Error, Assert and Exception feed the shared window; Warning and Log do not.
        private static bool IsThrottledType(LogType type)
        {
            return type == LogType.Error || type == LogType.Assert || type == LogType.Exception;
        }

        // One clock read and a dictionary probe per message; a string is cut only for
        // prefixed messages.
        private bool Admit(string text, out string report)
        {
            double now = m_Clock();
            lock (m_Lock)
            {
                report = TakeReportLocked(now);
                // Only messages starting with the Netcode prefix are throttled; all others pass
                // but still drive the report tick.
                if (text == null || !text.StartsWith(NetcodePrefix, StringComparison.Ordinal))
                {
                    return true;
                }
                // One display line, and the bound on what a hostile server can make
                // us hold.
                string key = text.Length > KeyLength ? text.Substring(0, KeyLength) : text;
                KeyWindow slot;
                bool present = m_Keys.TryGetValue(key, out slot);
                if (!present)
                {
                    // A new key beyond 512 is suppressed outright until TakeReportLocked expires
                    // entries, so the table never grows past MaxKeys.
                    if (m_Keys.Count >= MaxKeys)
                    {
                        Swallow(key);
                        return false;
                    }
                    slot = new KeyWindow { Start = now };
                }
                else if (now - slot.Start >= WindowSeconds || now < slot.Start)
                {
                    // The second disjunct is a clock discontinuity.
                    slot = new KeyWindow { Start = now };
                }
                // The fourth and later message for a key within its window is swallowed; e.g.
                // counts 0,1,2 pass, then 3 is blocked.
                bool admit = slot.Count < PassesPerWindow;
                if (admit)
                {
                    slot.Count++;
                }
                // Written back because KeyWindow is a struct; the copy from TryGetValue would
                // otherwise be lost.
                m_Keys[key] = slot;
                if (!admit)
                {
                    Swallow(key);
                }
                return admit;
            }
        }

        private void Swallow(string key)
        {
            m_Suppressed++;
            m_SuppressedKeys.Add(key);
        }

        private string TakeReport()
        {
            double now = m_Clock();
            lock (m_Lock)
            {
                return TakeReportLocked(now);
            }
        }

        private string TakeReportLocked(double now)
        {
            // The first call, or a clock that went backwards, starts a fresh period without
            // reporting.
            if (double.IsNaN(m_PeriodStart) || now < m_PeriodStart)
            {
                m_PeriodStart = now;
                return null;
            }
            if (now - m_PeriodStart < WindowSeconds)
            {
                return null;
            }
            m_PeriodStart = now;
            string report = null;
            if (m_Suppressed > 0)
            {
                report = GqLog.Format(LogCategory, string.Format(
                    CultureInfo.InvariantCulture,
                    "Netcode errors suppressed={0} keys={1}",
                    m_Suppressed, m_SuppressedKeys.Count));
                // Name-free by construction: counts and a stable prefix only, never a
                // server-chosen suffix.
            }
            // Counters reset every elapsed period even when nothing was suppressed, so each report
            // covers one period only.
            m_Suppressed = 0;
            m_SuppressedKeys.Clear();
            // Entries expire against their own start rather than being erased on
            // the ten-second tick; this removal keeps the table bounded.
            m_Expired.Clear();
            foreach (KeyValuePair<string, KeyWindow> entry in m_Keys)
            {
                if (now - entry.Value.Start >= WindowSeconds)
                {
                    m_Expired.Add(entry.Key);
                }
            }
            for (int i = 0; i < m_Expired.Count; i++)
            {
                m_Keys.Remove(m_Expired[i]);
            }
            m_Expired.Clear();
            return report;
        }

        // Through our own inner handler, not Debug.LogFormat: the latter would
        // pass through this valve itself.
        private void WriteReport(string report)
        {
            if (report != null)
            {
                m_Inner.LogFormat(LogType.Warning, null, "{0}", report);
            }
        }

        // format strings are caller constants or "{0}", so this exists for the
        // hostile supply, not the honest one.
        private static string SafeFormat(string format, object[] args)
        {
            try
            {
                // A null format becomes empty so Format cannot throw ArgumentNullException here.
                return string.Format(CultureInfo.InvariantCulture, format ?? string.Empty, args);
            }
            catch (FormatException)
            {
                // A malformed format is keyed by its raw text, which may still carry the prefix.
                return format;
            }
        }

        /// <summary>
        /// A value type, so every update must be stored back into the dictionary.
        /// </summary>
        private struct KeyWindow
        {
            public double Start;
            public int Count;
        }
    }
}
