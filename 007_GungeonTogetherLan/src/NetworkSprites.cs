/*
 * Relays tk2d sprite creation and destruction to registered SpriteReplication observers through
 * Harmony patches on tk2dBaseSprite, sharing one static observer list.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    internal sealed class NetworkSpriteProxy : MonoBehaviour { }

    internal static class NativeSpriteLifecycle
    {
        /// <summary>
        /// Registering the same observer twice makes it receive each event twice; Unregister
        /// removes only one entry.
        /// </summary>
        private static readonly List<SpriteReplication> observers = new List<SpriteReplication>();
        internal static void Register(SpriteReplication observer) { observers.Add(observer); }
        internal static void Unregister(SpriteReplication observer) { observers.Remove(observer); }

        [HarmonyPatch(typeof(tk2dBaseSprite), "Awake")]
        private static class Created
        {
            /// <summary>
            /// The postfix runs after Awake, so observers see a sprite that has finished its own
            /// setup.
            /// </summary>
            private static void Postfix(tk2dBaseSprite __instance)
            {
                foreach (var observer in observers) observer.Observe(__instance);
            }
        }

        [HarmonyPatch(typeof(tk2dBaseSprite), "OnDestroy")]
        private static class Destroyed
        {
            /// <summary>
            /// The prefix runs before OnDestroy, letting observers drop the sprite while it is
            /// still intact.
            /// </summary>
            private static void Prefix(tk2dBaseSprite __instance)
            {
                foreach (var observer in observers) observer.Forget(__instance);
            }
        }
    }
}
