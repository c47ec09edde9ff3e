using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    internal sealed class NetworkSpriteProxy : MonoBehaviour
    {
    }

    /// <summary>
    /// Exhaustive sprite discovery.  A backend/file method whitelist is not a
    /// guarantee: a sprite can construct into any texture/shader, receive any
    /// texture/lookup/material/color/orientation/animation/scale/dirty path,
    /// move, become visible, and destroy.  Awake and OnDestroy are the only
    /// paths through which that complete set becomes observable.
    /// </summary>
    internal static class NativeSpriteLifecycle
    {
        private static readonly System.Collections.Generic.List<SpriteReplication>
            observers = new System.Collections.Generic.List<SpriteReplication>();

        internal static void Register(SpriteReplication observer) { observers.Add(observer); }
        internal static void Unregister(SpriteReplication observer) { observers.Remove(observer); }

        /// <summary>
        /// Observers are called in registration order, so a sprite created while several observers
        /// are registered reaches each of them once, and registering the same observer twice
        /// delivers every event to it twice.
        /// </summary>
        [HarmonyPatch(typeof(tk2dBaseSprite), "Awake")]
        private static class Created
        {
            private static void Postfix(tk2dBaseSprite __instance)
            {
                // Registering or unregistering from inside Observe modifies the list during
                // enumeration, which makes the foreach throw.
                foreach (SpriteReplication observer in observers) observer.Observe(__instance);
            }
        }

        /// <summary>
        /// This is a prefix, so observers see the sprite before the native teardown runs and can
        /// still read its state while forgetting it.
        /// </summary>
        [HarmonyPatch(typeof(tk2dBaseSprite), "OnDestroy")]
        private static class Destroyed
        {
            private static void Prefix(tk2dBaseSprite __instance)
            {
                foreach (SpriteReplication observer in observers) observer.Forget(__instance);
            }
        }
    }
}
