// Stand-in for UnityEngine's logging: Debug, ILogger/ILogHandler, Logger, LogType; the default handler writes to stdout
// and raises Application.logMessageReceived (on the main thread).
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public enum StackTraceLogType
    {
        None = 0,
        ScriptOnly = 1,
        Full = 2,
    }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public interface ILogger : ILogHandler
    {
        ILogHandler logHandler { get; set; }
        void Log(LogType logType, object message);
        void Log(LogType logType, object message, Object context);
    }

    public class Logger : ILogger
    {
        public Logger(ILogHandler logHandler)
        {
            this.logHandler = logHandler;
        }

        public ILogHandler logHandler { get; set; }

        static string GetString(object message) =>
            message == null ? "Null" : message is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : message.ToString();

        public void Log(LogType logType, object message) => Log(logType, message, null);

        /// <summary>
        /// Every message reaches the handler here. Unity's Logger first checks logEnabled and
        /// filterLogType and drops a message that fails either check; this stub has neither
        /// setting.
        /// </summary>
        public void Log(LogType logType, object message, Object context)
        {
            logHandler.LogFormat(logType, context, "{0}", GetString(message));
        }

        public void LogFormat(LogType logType, Object context, string format, params object[] args)
        {
            logHandler.LogFormat(logType, context, format, args);
        }

        public void LogException(Exception exception, Object context)
        {
            logHandler.LogException(exception, context);
        }
    }

    // The player's own handler: one line per message on stdout (stack trace under errors), then logMessageReceived.
    internal sealed class DebugLogHandler : ILogHandler
    {
        static readonly ConcurrentQueue<(string, string, LogType)> s_OffThread = new ConcurrentQueue<(string, string, LogType)>();

        public void LogFormat(LogType logType, Object context, string format, params object[] args)
        {
            string message = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            // Only Error and Assert messages get a stack trace here, whatever the setting for the
            // other types. Unity attaches a trace to any log type whose stack trace setting is not
            // None.
            string trace = Application.GetStackTraceLogType(logType) == StackTraceLogType.None
                ? string.Empty
                : (logType == LogType.Error || logType == LogType.Assert ? new System.Diagnostics.StackTrace(2, true).ToString() : string.Empty);
            Write(message, trace, logType);
        }

        public void LogException(Exception exception, Object context)
        {
            string message = $"{exception.GetType().Name}: {exception.Message}";
            Write(message, exception.StackTrace ?? string.Empty, LogType.Exception);
        }

        static void Write(string message, string trace, LogType type)
        {
            Console.Out.WriteLine(trace.Length > 0 ? message + Environment.NewLine + trace.TrimEnd() : message);
            if (MainThread.IsCurrent) Application.RaiseLogMessage(message, trace, type);
            else s_OffThread.Enqueue((message, trace, type));
        }

        // Delivers messages logged on other threads, once per frame on the main thread.
        internal static void Flush()
        {
            while (s_OffThread.TryDequeue(out var entry)) Application.RaiseLogMessage(entry.Item1, entry.Item2, entry.Item3);
        }
    }

    public static class Debug
    {
        static readonly ILogger s_Logger = new Logger(new DebugLogHandler());

        public static ILogger unityLogger => s_Logger;

        public static bool isDebugBuild => PlayerLoopDriver.DevelopmentBuild;

        public static void Log(object message) => s_Logger.Log(LogType.Log, message);
        public static void LogWarning(object message) => s_Logger.Log(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => s_Logger.Log(LogType.Warning, message, context);
        public static void LogError(object message) => s_Logger.Log(LogType.Error, message);
        public static void LogException(Exception exception) => s_Logger.LogException(exception, null);
    }
}
