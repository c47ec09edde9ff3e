/*
 * Harmony patches on tk2dBaseSprite pass every sprite to each registered SpriteReplication: the
 * Awake postfix calls Observe once the sprite has set itself up, and the OnDestroy prefix calls
 * Forget before it is torn down. Register and Unregister edit the one static list that both
 * patches share.
 */
using HarmonyLib;
using System.Collections.Generic;

namespace GungeonTogether.Lan
{
    internal static class NativeSpriteLifecycle
    {
        static readonly List<SpriteReplication> observers = new List<SpriteReplication>();

        internal static void Register(SpriteReplication observer) { observers.Add(observer); }
        /// <summary>
        /// Remove drops only the first match, so an observer registered twice stays registered
        /// once.
        /// </summary>
        internal static void Unregister(SpriteReplication observer) { observers.Remove(observer); }

        [HarmonyPatch(typeof(tk2dBaseSprite), "Awake")]
        static class Created
        {
            static void Postfix(tk2dBaseSprite __instance)
            {
                // Observers must not register or unregister here, since changing the list during
                // foreach throws.
                foreach (var observer in observers) observer.Observe(__instance);
            }
        }

        [HarmonyPatch(typeof(tk2dBaseSprite), "OnDestroy")]
        static class Destroyed
        {
            static void Prefix(tk2dBaseSprite __instance)
            {
                foreach (var observer in observers) observer.Forget(__instance);
            }
        }
    }
}
