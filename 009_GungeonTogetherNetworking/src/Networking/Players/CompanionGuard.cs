/*
 * Adds a Harmony prefix to CompanionController.Update that reads the private m_owner field by
 * reflection. Install runs once. The field, the target method and the prefix must all resolve
 * before patching; otherwise a warning is logged and nothing is patched.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using GungeonTogether.Networking.Players;

namespace GungeonTogether.Networking.Players
{
    /// <summary>
    /// Skips CompanionController.Update for companions whose m_owner is null, which
    /// would otherwise throw a NullReferenceException every frame.
    /// </summary>
    public static class CompanionGuard
    {
        private static FieldInfo _ownerField;
        private static bool _installed;

        public static void Install()
        {
            if (_installed)
                return;
            // The flag is set before the attempt, so a failed install is never retried on later
            // calls.
            _installed = true;
            try
            {
                _ownerField = AccessTools.Field(typeof(CompanionController), "m_owner");
                var harmony = new Harmony("com.torvonor.gungeontogether.companionguard");
                var update = AccessTools.Method(typeof(CompanionController), "Update");
                var prefix = typeof(CompanionGuard).GetMethod("UpdatePrefix",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (_ownerField == null || update == null || prefix == null)
                {
                    GungeonTogether.Systems.Logging.Debug.LogWarning("[CompanionGuard] Could not resolve CompanionController.Update.");
                    return;
                }
                harmony.Patch(update, prefix: new HarmonyMethod(prefix));
            }
            catch (Exception ex)
            {
                GungeonTogether.Systems.Logging.Debug.LogWarning("[CompanionGuard] Install failed: " + ex.Message);
            }
        }

        private static bool UpdatePrefix(CompanionController __instance)
        {
            try
            {
                // Harmony runs the original Update only when this returns true, which happens when
                // the field is unresolved or the owner is non-null.
                return _ownerField == null || _ownerField.GetValue(__instance) != null;
            }
            catch
            {
                // A reflection failure lets the original run rather than suppressing it.
                return true;
            }
        }
    }
}
