// Stand-in for UnityEngine.Debug: log lines go to standard output, as the player's log would hold them.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static void Write(string level, object message) { lock (typeof(Debug)) Console.Out.WriteLine("[" + level + ":Unity] " + message); }
        public static void Log(object message) => Write("Info", message);
        /// <summary>
        /// The context object is ignored in this stub; Unity keeps it with the log entry so the
        /// Editor can point at that object.
        /// </summary>
        public static void Log(object message, Object context) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogError(object message, Object context) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Error", exception);
        public static void LogException(Exception exception, Object context) => Write("Error", exception);
        public static void LogFormat(string format, params object[] args) => Write("Info", string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write("Warning", string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write("Error", string.Format(format, args));
        public static void Assert(bool condition) { if (!condition) Write("Error", "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write("Error", "Assertion failed: " + message); }
    }
}
