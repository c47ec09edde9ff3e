/*
 * Routes the mod's log calls to one BepInEx ManualLogSource. Debug is a thin facade whose Log maps
 * to the debug level.
 */
using BepInEx.Logging;

namespace GungeonTogether.Systems.Logging
{
    public static class Debug
    {
        public static void Log(object message) => Logger.LogDebug(message);
        public static void Info(object message) => Logger.LogInfo(message);
        public static void LogWarning(object message) => Logger.LogWarning(message);
        public static void LogError(object message) => Logger.LogError(message);
    }

    public static class Logger
    {
        /// <summary>
        /// Stays null until Initialise runs. Until then, the null-conditional calls drop messages
        /// silently instead of throwing.
        /// </summary>
        private static ManualLogSource _logSource;

        public static void Initialise(ManualLogSource logSource)
        {
            _logSource = logSource;
        }

        public static void LogInfo(object data) => _logSource?.LogInfo(data);

        public static void LogWarning(object data) => _logSource?.LogWarning(data);

        public static void LogError(object data) => _logSource?.LogError(data);

        public static void LogDebug(object data) => _logSource?.LogDebug(data);
    }
}
