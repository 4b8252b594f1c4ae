/*
 * Sends category-tagged messages to the Unity console under one fixed prefix, and can hook Unity's
 * log stream to echo a short marker line for each error, exception or assert. Format builds every
 * line, so markers share the prefix. After InstallErrorMarker subscribes the handler, each
 * incoming error is cut to its first line, capped in length, and re-logged under the LogGate
 * category. Markers go out at plain Log level, which FormatErrorMarker ignores, so a marker never
 * produces another marker.
 */
using UnityEngine;

namespace QuasaVik.Core
{
    /// <summary>
    /// Thin logging facade with a uniform <c>[QuasaVik]</c> prefix.
    /// </summary>
    public static class GqLog
    {
        public const string Prefix = "[QuasaVik]";
        public const string ErrorMarkerToken = "[Error]";
        public const string ErrorMarkerCategory = "LogGate";
        const int MaxMarkerMessageLength = 300;
        static bool s_ErrorMarkerInstalled;

        public static void Info(string category, string msg) { Debug.Log(Format(category, msg)); }
        public static void Warn(string category, string msg) { Debug.LogWarning(Format(category, msg)); }
        public static void Error(string category, string msg) { Debug.LogError(Format(category, msg)); }

        public static string Format(string category, string msg)
        {
            // A null or empty category becomes General and a null message becomes empty, so
            // Format(null, "x") gives "[QuasaVik][General] x".
            return Prefix + '[' + (string.IsNullOrEmpty(category) ? "General" : category) + "] " + (msg ?? string.Empty);
        }

        /// <summary>
        /// Logs a stable marker line for every error, assert or exception message that
        /// reaches the Unity console, without replacing the original Unity sink.
        /// </summary>
        public static void InstallErrorMarker()
        {
            // Without this guard a second call would add the handler again, and every error would
            // then be echoed twice.
            if (s_ErrorMarkerInstalled)
                return;
            s_ErrorMarkerInstalled = true;
            Application.logMessageReceived += OnLogMessageReceived;
        }

        public static string FormatErrorMarker(LogType type, string condition)
        {
            if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert)
                return null;
            string clean = condition ?? string.Empty;
            // Only the first line is kept, so "Boom\nat X" becomes "[QuasaVik][LogGate] [Error]
            // Error: Boom".
            int lineEnd = clean.IndexOfAny(new[] { '\r', '\n' });
            if (lineEnd >= 0)
                clean = clean.Substring(0, lineEnd);
            // A longer line is cut to 300 characters and "..." is appended, giving 303 characters.
            if (clean.Length > MaxMarkerMessageLength)
                clean = clean.Substring(0, MaxMarkerMessageLength) + "...";
            return Format(ErrorMarkerCategory, ErrorMarkerToken + ' ' + type + ": " + clean);
        }

        static void OnLogMessageReceived(string condition, string stackTrace, LogType type)
        {
            string marker = FormatErrorMarker(type, condition);
            if (marker != null)
                Debug.Log(marker);
        }
    }
}
