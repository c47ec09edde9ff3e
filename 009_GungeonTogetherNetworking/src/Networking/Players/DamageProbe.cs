/*
 * Patches HealthHaver.ApplyDamageDirectional with a prefix that only logs and returns void, so the
 * original damage call always proceeds. Install patches once. The prefix receives the instance and
 * arguments 0, 2, 3 and 4 through Harmony's positional __N parameter names. It logs player hits up
 * to 60 times and enemy hits up to 40 times, using separate counters.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using GungeonTogether.Networking.Players;

namespace GungeonTogether.Networking.Players
{
    /// <summary>
    /// Logs calls to HealthHaver.ApplyDamageDirectional with the damage, source string,
    /// type and category, for local and remote players and for enemies.
    /// </summary>
    public static class DamageProbe
    {
        private static bool _installed;
        private static int _logged;
        private static int _enemyLogged;

        public static void Install()
        {
            if (_installed)
                return;
            // The flag is set before patching, so a failure is logged once and never retried.
            _installed = true;
            try
            {
                var method = AccessTools.Method(typeof(HealthHaver), "ApplyDamageDirectional");
                var prefix = typeof(DamageProbe).GetMethod("Prefix",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || prefix == null)
                    return;
                new Harmony("com.torvonor.gungeontogether.damageprobe").Patch(method, prefix: new HarmonyMethod(prefix));
            }
            catch (Exception ex)
            {
                GungeonTogether.Systems.Logging.Debug.LogWarning("[DamageProbe] Install failed: " + ex.Message);
            }
        }

        /// <summary>
        /// __0 is the damage amount and __2 the source string; __3 and __4 are the damage type and
        /// category. Argument 1 is not read.
        /// </summary>
        private static void Prefix(HealthHaver __instance, float __0, string __2, CoreDamageTypes __3, DamageCategory __4)
        {
            // Exceptions are swallowed so that a logging failure cannot stop the damage call.
            try
            {
                if (__instance == null)
                    return;
                var player = __instance.GetComponent<PlayerController>();
                // A HealthHaver without a PlayerController is logged only if it also has an
                // AIActor, so other damageable objects are ignored.
                if (player == null)
                {
                    // Also log damage taken by enemies.
                    if (_enemyLogged >= 40 || __instance.GetComponent<AIActor>() == null)
                        return;
                    _enemyLogged++;
                    GungeonTogether.Systems.Logging.Debug.Info(
                        "[Damage] ENEMY " + __instance.name +
                        " dmg=" + __0 + " source='" + __2 + "' cat=" + __4 +
                        " vulnerable=" + __instance.IsVulnerable +
                        " hp=" + __instance.GetCurrentHealth());
                    return;
                }
                if (_logged >= 60)
                    return;
                _logged++;
                // Logs ? when the player is outside any room.
                string room = player.CurrentRoom != null ? player.CurrentRoom.GetRoomName() : "?";
                // If there is no PlayerManager, the player is labelled LOCAL.
                bool remote = PlayerManager.Instance != null && PlayerManager.Instance.IsRemotePlayer(player);
                GungeonTogether.Systems.Logging.Debug.Info(
                    "[Damage] " + (remote ? "REMOTE " : "LOCAL ") +
                    "dmg=" + __0 +
                    " source='" + __2 + "'" +
                    " type=" + __3 + " cat=" + __4 +
                    " room=" + room +
                    " pos=" + player.transform.position +
                    " hp=" + __instance.GetCurrentHealth());
            }
            catch { }
        }
    }
}
