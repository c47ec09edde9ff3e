/*
 * Harmony prefixes on GameManager's level-loading methods let a load go ahead only when there is
 * no session or the session's CanClientLoadLevel allows it, and pass the scene name of each
 * allowed coroutine load to the session.
 */
using System.Collections;
using HarmonyLib;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// Joins the session to the game's level loads: the host announces each floor it loads, and a
    /// guest in a run loads only the levels its session orders.
    /// </summary>
    internal static class LevelLoadHooks
    {
        /// <summary>
        /// Null while the plugin has no instance, and every prefix then lets the game's load run
        /// unchanged.
        /// </summary>
        private static DungeonSession Session { get { return DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session; } }
        /// <summary>
        /// Ends at once, so a blocked coroutine load finishes without loading a level.
        /// </summary>
        private static IEnumerator EmptyTransition() { yield break; }

        [HarmonyPatch(typeof(GameManager), "LoadNextLevelAsync_CR")]
        private static class Transition
        {
            private static bool Prefix(GameLevelDefinition __0, ref IEnumerator __result)
            {
                DungeonSession session = Session;
                // Returning false skips the original method, and the empty enumerator becomes its
                // result.
                if (session != null && !session.CanClientLoadLevel) { __result = EmptyTransition(); return false; }
                // Runs before the original method, so the session learns the scene name as the
                // load begins.
                if (session != null && __0 != null) session.HostLevelLoading(__0.dungeonSceneName);
                return true;
            }
        }
        [HarmonyPatch(typeof(GameManager), "LoadCustomLevel")]
        private static class CustomLevel { private static bool Prefix() { return Session == null || Session.CanClientLoadLevel; } }
        [HarmonyPatch(typeof(GameManager), "LoadNextLevel")]
        private static class NextLevel { private static bool Prefix() { return Session == null || Session.CanClientLoadLevel; } }
        [HarmonyPatch(typeof(GameManager), "DelayedLoadNextLevel")]
        private static class DelayedNextLevel { private static bool Prefix() { return Session == null || Session.CanClientLoadLevel; } }
    }
}
