/*
 * Makes each room's data writing reproducible during dungeon generation. It reseeds Unity's random
 * and the game's generation random from the session seed and the room's position and size, then
 * restores both afterwards. The prefix saves the previous states only while the session is
 * generating. The finalizer runs even when WriteRoomData throws, restores those states and passes
 * the exception through unchanged.
 */
using System;
using System.Reflection;
using Dungeonator;
using HarmonyLib;
using Random = UnityEngine.Random;

namespace GungeonTogether.Lan
{
    [HarmonyPatch(typeof(RoomHandler), "WriteRoomData")]
    internal static class RoomGenerationRandom
    {
        private static readonly FieldInfo Generator = AccessTools.Field(typeof(BraveRandom), "m_generationRandom");

        private sealed class State
        {
            public Random.State Unity;
            public System.Random Generation;
            public bool IgnoreDifferentiator;
        }

        private static void Prefix(RoomHandler __instance, out State __state)
        {
            __state = null;
            var session = DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session;
            if (session == null || session.Phase != DungeonSession.RunPhase.Generating) return;
            if (Generator == null) throw new InvalidOperationException("Native generation RNG is missing.");
            __state = new State {
                Unity = Random.state,
                Generation = (System.Random)Generator.GetValue(null),
                IgnoreDifferentiator = BraveRandom.IgnoreGenerationDifferentiator
            };
            int seed = session.Seed;
            // Mixes the base x, base y, width and height in turn by multiplying by 397 and
            // XOR-ing; unchecked lets overflow wrap. The same seed, position and size always yield
            // the same value.
            seed = unchecked(seed * 397 ^ __instance.area.basePosition.x);
            seed = unchecked(seed * 397 ^ __instance.area.basePosition.y);
            seed = unchecked(seed * 397 ^ __instance.area.dimensions.x);
            seed = unchecked(seed * 397 ^ __instance.area.dimensions.y);
            Random.InitState(seed);
            // The previous flag value was saved in __state and is restored by the finalizer.
            BraveRandom.IgnoreGenerationDifferentiator = true;
            BraveRandom.InitializeWithSeed(seed);
        }

        private static Exception Finalizer(Exception __exception, State __state)
        {
            // __state is null when the prefix returned early, so outside generation nothing is
            // restored.
            if (__state != null)
            {
                Random.state = __state.Unity;
                Generator.SetValue(null, __state.Generation);
                BraveRandom.IgnoreGenerationDifferentiator = __state.IgnoreDifferentiator;
            }
            return __exception;
        }
    }
}
