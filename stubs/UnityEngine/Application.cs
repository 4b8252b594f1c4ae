// Stand-in for UnityEngine.Application: run mode flags from the player's command line, data folders,
// Quit recorded for the player, the quitting and logMessageReceived events.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, Quit exits nothing: it keeps only the first exit code, and later calls change
    /// nothing. isEditor is always false and consoleLogPath is always empty.
    /// </summary>
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static readonly Dictionary<LogType, StackTraceLogType> s_StackTraceTypes = new Dictionary<LogType, StackTraceLogType>();
        internal static bool s_BatchMode;
        internal static bool s_Playing;
        internal static string s_DataPath = string.Empty;
        internal static string s_PersistentDataPath = string.Empty;
        internal static bool s_QuitRequested;
        internal static int s_ExitCode;

        public static event Action quitting;
        public static event LogCallback logMessageReceived;

        public static bool isBatchMode => s_BatchMode;
        public static bool isEditor => false;
        /// <summary>
        /// Focus follows batch mode alone, while Unity reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => !s_BatchMode;
        public static bool isPlaying => s_Playing;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string consoleLogPath => string.Empty;
        public static string dataPath => s_DataPath;
        public static string persistentDataPath => s_PersistentDataPath;

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (s_QuitRequested) return;
            s_QuitRequested = true;
            s_ExitCode = exitCode;
        }

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => s_StackTraceTypes[logType] = stackTraceType;

        internal static StackTraceLogType GetStackTraceLogType(LogType logType) =>
            s_StackTraceTypes.TryGetValue(logType, out StackTraceLogType t) ? t : StackTraceLogType.ScriptOnly;

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler == null) return;
            try
            {
                handler(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine($"{e.GetType().Name} in logMessageReceived: {e.Message}");
            }
        }

        internal static void RaiseQuitting()
        {
            try
            {
                quitting?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
