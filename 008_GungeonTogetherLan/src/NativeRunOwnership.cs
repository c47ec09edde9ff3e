/*
 * When a LAN run is active, second-player content follows the LAN selection instead of the game's
 * own coop choice. Harmony transpilers rewrite Dungeon.GeneratePlayerIfNecessary so that its guest
 * prefab comes from GuestPrefabForGeneration and AcquireGuestFallback, and they rewrite the
 * synergy availability and activation checks so that each call also passes an owner. Every
 * redirect first tests Active and otherwise performs the original call, so behaviour outside a
 * healthy run is unchanged. InitializeOptionalCompatibility is called separately with the Harmony
 * instance, and it adds a prefix only when the optional QoLConfig generation hook exists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>Makes existing second-player content follow the LAN selection.</summary>
    internal static class NativeRunOwnership
    {
        private static DungeonSession Session => DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session;
        /// <summary>
        /// False when there is no session, no run in progress, or the run has reached the Fault
        /// phase.
        /// </summary>
        internal static bool Active => Session != null && Session.InRun && Session.Phase != DungeonSession.RunPhase.Fault;
        private static GameObject SelectedGuest() => NativeWorld.CharacterPrefab(Session.GuestCharacter);
        /// <summary>
        /// Replaces reads of GameManager.CoopPlayerPrefabForNewGame inside the patched generation
        /// method.
        /// </summary>
        internal static GameObject GuestPrefabForGeneration() => Active ? SelectedGuest() : GameManager.CoopPlayerPrefabForNewGame;
        /// <summary>
        /// The type is looked up by name, so its absence is silent. A present type whose method
        /// signature differs is logged and left unpatched.
        /// </summary>
        internal static void InitializeOptionalCompatibility(Harmony harmony, Action<string> log)
        {
            Type type = AccessTools.TypeByName("Gunfiguration.QoLConfig");
            if (type == null) return;
            MethodInfo original = AccessTools.Method(type, "OnGeneratePlayerIfNecessary", new[]{ typeof(Action<Dungeonator.Dungeon, MidGameSaveData>), typeof(Dungeonator.Dungeon), typeof(MidGameSaveData) });
            if (original == null) { log("GT_COMPAT_GUNFIG: generation hook differs; compatibility adapter unavailable."); return; }
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(NativeRunOwnership), nameof(GunfigGeneration)));
            log("GT_COMPAT_GUNFIG: LAN character generation uses the native selected-player path.");
        }
        /// <summary>
        /// Harmony binds __0, __1 and __2 to the hooked method's parameters by position. When
        /// Active, it invokes the supplied generation callback directly and returns false, which
        /// skips the hook's own body. Returning true lets the hook run normally.
        /// </summary>
        private static bool GunfigGeneration(Action<Dungeonator.Dungeon, MidGameSaveData> __0, Dungeonator.Dungeon __1, MidGameSaveData __2)
        { if(Active){ __0(__1,__2); return false;} return true; }

        /// <summary>
        /// Only the "PlayerCoopCultist" path is swapped for the selected guest. Every other path,
        /// and every path outside an active run, passes through to ResourceCache.Acquire.
        /// </summary>
        internal static UnityEngine.Object AcquireGuestFallback(string path)
            => Active && path == "PlayerCoopCultist" ? SelectedGuest() : ResourceCache.Acquire(path);

        [HarmonyPatch(typeof(Dungeonator.Dungeon), "GeneratePlayerIfNecessary")]
        private static class RegeneratedGuest
        {
            /// <summary>
            /// Matching instructions are edited in place, so their labels and exception blocks
            /// survive. The opcode becomes Call because both replacement targets are static
            /// methods.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
            {
                MethodInfo acquire = AccessTools.Method(typeof(ResourceCache), "Acquire", new[]{ typeof(string) });
                MethodInfo property = AccessTools.PropertyGetter(typeof(GameManager), "CoopPlayerPrefabForNewGame");
                foreach (CodeInstruction c in original)
                {
                    if (c.Calls(acquire)) { c.opcode = OpCodes.Call; c.operand = AccessTools.Method(typeof(NativeRunOwnership), "AcquireGuestFallback"); }
                    else if (c.Calls(property)) { c.opcode = OpCodes.Call; c.operand = AccessTools.Method(typeof(NativeRunOwnership), "GuestPrefabForGeneration"); }
                    yield return c;
                }
            }
        }

        [HarmonyPatch(typeof(AdvancedSynergyDatabase), "RebuildSynergies")]
        private static class OwnedSynergyAvailability
        {
            /// <summary>
            /// Before each SynergyIsAvailable call the stack already holds the entry, first, second
            /// and additional arguments. Pushing argument slot 1 of the patched method appends an
            /// owner, and the static AvailableToOwner consumes the same stack plus that owner. The
            /// call's labels and blocks move onto the inserted load, so jumps that targeted the
            /// call land at the start of the new sequence.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
            {
                MethodInfo call = AccessTools.Method(typeof(AdvancedSynergyEntry), "SynergyIsAvailable");
                foreach (CodeInstruction c in original)
                {
                    if (c.Calls(call))
                    {
                        CodeInstruction owner = new CodeInstruction(OpCodes.Ldarg_1);
                        owner.labels.AddRange(c.labels); owner.blocks.AddRange(c.blocks);
                        yield return owner;
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NativeRunOwnership), nameof(AvailableToOwner)));
                    }
                    else yield return c;
                }
            }
        }
        [HarmonyPatch(typeof(PlayerStats), "RecalculateStatsInternal")]
        private static class OwnedSynergyActivation
        {
            /// <summary>
            /// Applies the same rewrite as OwnedSynergyAvailability, but to SynergyIsActive,
            /// routing each call through ActiveForOwner with argument slot 1 as the owner.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
            {
                MethodInfo call = AccessTools.Method(typeof(AdvancedSynergyEntry), "SynergyIsActive");
                foreach (CodeInstruction c in original)
                {
                    if (c.Calls(call))
                    {
                        CodeInstruction owner = new CodeInstruction(OpCodes.Ldarg_1);
                        owner.labels.AddRange(c.labels); owner.blocks.AddRange(c.blocks);
                        yield return owner;
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NativeRunOwnership), nameof(ActiveForOwner)));
                    }
                    else yield return c;
                }
            }
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ?:, so the owner-only check applies only to a host in an
        /// active run. There the partner is passed as null, which means the partner's items cannot
        /// complete the owner's synergy. All other cases use the original two-player check.
        /// </summary>
        internal static bool AvailableToOwner(AdvancedSynergyEntry entry, PlayerController first, PlayerController second, int additional, PlayerController owner)
            => Active && Session.IsHost ? entry.SynergyIsAvailable(owner, null, additional) : entry.SynergyIsAvailable(first, second, additional);
        internal static bool ActiveForOwner(AdvancedSynergyEntry entry, PlayerController first, PlayerController second, PlayerController owner)
            => Active && Session.IsHost ? entry.SynergyIsActive(owner, null) : entry.SynergyIsActive(first, second);
    }
}
