/*
 * Harmony patch around RoomHandler.WriteRoomData. During a session's Generating phase, it reseeds
 * both Unity's random generator and the game's generation RNG from the session seed and the room's
 * rectangle. Given the same session seed, each room therefore draws the same numbers whatever
 * order the rooms are written in. The prefix saves the previous generator state and the finalizer
 * restores it, so random use outside the patched call continues as before.
 */
using System;
using System.Reflection;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    [HarmonyPatch(typeof(RoomHandler), "WriteRoomData")]
    internal static class RoomGenerationRandom
    {
        /// <summary>
        /// Private static field holding the generation System.Random; the prefix throws if it is
        /// missing.
        /// </summary>
        private static readonly FieldInfo Generator = AccessTools.Field(typeof(BraveRandom), "m_generationRandom");

        private sealed class State
        {
            public UnityEngine.Random.State Unity;
            public System.Random Generation;
            public bool IgnoreDifferentiator;
        }

        private static void Prefix(RoomHandler __instance, out State __state)
        {
            __state = null;
            DungeonSession session = DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session;
            // Outside generation, __state stays null and the finalizer restores nothing.
            if (session == null || session.Phase != DungeonSession.RunPhase.Generating)
                return;
            if (Generator == null)
                throw new InvalidOperationException("Native generation RNG is missing.");
            __state = new State
            {
                Unity = UnityEngine.Random.state,
                Generation = (System.Random)Generator.GetValue(null),
                IgnoreDifferentiator = BraveRandom.IgnoreGenerationDifferentiator
            };
            // Folds the seed, position and size together. * binds tighter than ^, so each step is
            // (previous * 397) ^ next value, and overflow wraps in the default unchecked context.
            int seed = (((session.Seed * 397 ^ __instance.area.basePosition.x) * 397 ^ __instance.area.basePosition.y) * 397 ^ __instance.area.dimensions.x) * 397 ^ __instance.area.dimensions.y;
            UnityEngine.Random.InitState(seed);
            BraveRandom.IgnoreGenerationDifferentiator = true;
            BraveRandom.InitializeWithSeed(seed);
        }

        /// <summary>
        /// Harmony runs this even when WriteRoomData throws. The saved states are restored, and
        /// returning __exception rethrows the original error.
        /// </summary>
        private static Exception Finalizer(Exception __exception, State __state)
        {
            if (__state != null)
            {
                UnityEngine.Random.state = __state.Unity;
                Generator.SetValue(null, __state.Generation);
                BraveRandom.IgnoreGenerationDifferentiator = __state.IgnoreDifferentiator;
            }
            return __exception;
        }
    }
}
