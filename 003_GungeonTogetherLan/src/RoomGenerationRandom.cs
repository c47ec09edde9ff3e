/*
 * While a session is generating, seeds Unity's and the game's generation RNG for each room's
 * WriteRoomData from the session seed and the room's position and size. A room's random output
 * then depends only on those values, not on how many rooms came before it. The finalizer restores
 * the previous RNG state afterwards.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace GungeonTogether.Lan {
    [HarmonyPatch(typeof(Dungeonator.RoomHandler), "WriteRoomData")]
    internal static class RoomGenerationRandom {
        private static readonly FieldInfo Generator = AccessTools.Field(typeof(BraveRandom), "m_generationRandom");

        private sealed class State {
            public UnityEngine.Random.State Unity;
            public System.Random Generation;
            public bool IgnoreDifferentiator;
        }

        /// <summary>
        /// __state stays null outside the Generating phase, which tells the finalizer there is
        /// nothing to restore.
        /// </summary>
        private static void Prefix(Dungeonator.RoomHandler __instance, out State __state) {
            __state = null;
            DungeonSession session = DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session;
            if (session == null || session.Phase != DungeonSession.RunPhase.Generating) {
                return;
            }
            if (Generator == null) {
                throw new InvalidOperationException("Native generation RNG is missing.");
            }
            __state = new State {
                Unity = UnityEngine.Random.state,
                Generation = (System.Random)Generator.GetValue(null),
                IgnoreDifferentiator = BraveRandom.IgnoreGenerationDifferentiator
            };
            int seed = session.Seed;
            // Mixes the base position and size into the seed; with seed 1 and base (2,3), 1*397^2
            // is 399 and 399*397^3 is 158400. Overflow wraps under C#'s default unchecked
            // arithmetic.
            seed = (seed * 397 ^ __instance.area.basePosition.x) * 397 ^ __instance.area.basePosition.y;
            seed = (seed * 397 ^ __instance.area.dimensions.x) * 397 ^ __instance.area.dimensions.y;
            UnityEngine.Random.InitState(seed);
            // The differentiator is ignored so the seed alone drives generation.
            BraveRandom.IgnoreGenerationDifferentiator = true;
            BraveRandom.InitializeWithSeed(seed);
        }

        /// <summary>
        /// The finalizer runs even when WriteRoomData throws; it restores the RNG and returns the
        /// exception unchanged, so the exception still propagates.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception, State __state) {
            if (__state != null) {
                UnityEngine.Random.state = __state.Unity;
                Generator.SetValue(null, __state.Generation);
                BraveRandom.IgnoreGenerationDifferentiator = __state.IgnoreDifferentiator;
            }
            return __exception;
        }
    }
}
