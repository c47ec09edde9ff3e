/*
 * Harmony prefixes that bend native game behavior for LAN coop and a smoke mode. Each prefix reads
 * the plugin's current DungeonSession or smoke flag and returns true to let the original run
 * unchanged when its condition does not apply. Otherwise it returns false, usually after writing
 * __result, which skips the original. Smoke mode forces an 800x600 window, a free visible cursor,
 * silent sound posts and no Steam stat writes. During a run the session chooses the coop
 * character, secondary player, seed and whether level loads proceed, and the host feeds player two
 * from the session's networked input device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using InControl;
using UnityEngine;
namespace GungeonTogether.Lan
{
    // Narrow native-game hooks. They convert inappropriate runtime state into no-ops.
    internal static class GameplayPatches
    {
        /// <summary>
        /// Both properties yield null or false while no plugin instance exists, so these patches
        /// fall back to native behavior before the plugin starts.
        /// </summary>
        private static DungeonSession Session { get { return DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session; } }
        private static bool Smoke { get { return DungeonPlugin.Instance != null && DungeonPlugin.Instance.IsSmoke; } }
        /// <summary>
        /// A coroutine that ends on its first step; it stands in for the level-loading coroutine so
        /// callers iterating it finish at once without loading.
        /// </summary>
        private static IEnumerator EmptyTransition() { yield break; }
        [HarmonyPatch(typeof(GameManager), "LoadResolutionFromOptions")]
        private static class SmokeResolution
        {
            /// <summary>
            /// Returning false skips the options-based resolution entirely and sets the window
            /// directly.
            /// </summary>
            private static bool Prefix()
            {
                if (!Smoke) return true;
                Screen.SetResolution(800, 600, false);
                return false;
            }
        }
        // DoSetResolution is the common resolution setter; smoke mode forces its target to a 800x600 window.
        [HarmonyPatch(typeof(GameManager), "DoSetResolution")]
        private static class SmokeResolutionChanges
        {
            /// <summary>
            /// The ref arguments are the original's first three parameters by position; a void
            /// prefix always lets the original run, now with the overwritten width, height and
            /// windowed flag.
            /// </summary>
            private static void Prefix(ref int __0, ref int __1, ref bool __2)
            {
                if (!Smoke) return;
                __0 = 800; __1 = 600; __2 = false;
            }
        }
        [HarmonyPatch(typeof(GameManager), "OnApplicationFocus")]
        // Keeps the game treating itself as focused in smoke mode and during an active run.
        private static class SmokeBackground
        {
            private static bool Prefix(GameManager __instance)
            {
                DungeonSession session = Session;
                // Outside smoke mode, native focus handling runs unless a run is active and not in
                // the Fault phase.
                if (!Smoke && (session == null || !session.InRun || session.Phase == DungeonSession.RunPhase.Fault)) return true;
                // The private focus field is forced true by reflection, so a focus-loss event
                // leaves the game believing it still has focus.
                AccessTools.Field(typeof(GameManager), "m_applicationHasFocus").SetValue(__instance, true);
                return false;
            }
        }
        [HarmonyPatch]
        // In smoke mode the native cursor controller is skipped and the hardware cursor stays visible and unlocked.
        private static class SmokeCursor
        {
            /// <summary>
            /// One prefix covers four GameCursorController methods, each resolved by name.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            { foreach (string name in new[] { "Start", "DrawCursor", "ToggleClip", "OnDestroy" })
                yield return AccessTools.Method(typeof(GameCursorController), name); }
            private static bool Prefix()
            {
                if (!Smoke) return true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return false;
            }
        }
        [HarmonyPatch(typeof(GameManager), "get_CoopPlayerPrefabForNewGame")]
        // Supplies the selected guest character as the coop player prefab during a run.
        private static class GuestPrefab
        {
            private static bool Prefix(ref GameObject __result)
            {
                DungeonSession session = Session;
                if (session == null || !session.InRun) return true;
                // The getter's return value is replaced by the prefab for the session's chosen
                // guest character.
                __result = NativeWorld.CharacterPrefab(session.GuestCharacter);
                return false;
            }
        }
        [HarmonyPatch(typeof(GameManager), "get_SecondaryPlayer")]
        // During a coop run, binds the player with index 1 as the secondary player.
        private static class GuestController
        {
            private static bool Prefix(GameManager __instance, ref PlayerController __result)
            {
                DungeonSession session = Session;
                if (session == null || !session.InRun || __instance.CurrentGameType != GameManager.GameType.COOP_2_PLAYER) return true;
                // The first player with index 1 is also stored into SecondaryPlayer; if none
                // exists the getter yields null instead of the native value.
                foreach (PlayerController player in __instance.AllPlayers)
                    if (player != null && player.PlayerIDX == 1) { __instance.SecondaryPlayer = player; __result = player; return false; }
                __result = null; return false;
            }
        }
        [HarmonyPatch(typeof(GameManager), "FrameDelayedEnteredFoyer")]
        private static class DepartedFoyer
        {
            // During a run the foyer callback only runs while actually in the foyer.
            private static bool Prefix() { DungeonSession session = Session; return session == null || !session.InRun || GameManager.Instance.IsFoyer; }
        }
        [HarmonyPatch]
        private static class ClientActorTicks
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Collects Update and LateUpdate declared directly on PlayerController and
                // AIActor; DeclaredOnly excludes inherited overloads, and methods without a body
                // are left out.
                foreach (Type root in new[] { typeof(PlayerController), typeof(AIActor) })
                    foreach (MethodInfo method in root.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((method.Name == "Update" || method.Name == "LateUpdate") && method.GetMethodBody() != null) yield return method;
            }
            /// <summary>
            /// While the session is mirroring, these per-frame updates are skipped entirely, so
            /// local players and enemies do not run their own logic.
            /// </summary>
            private static bool Prefix() { return Session == null || !Session.Mirroring; }
        }
        [HarmonyPatch(typeof(GameManager), "LoadNextLevelAsync_CR")]
        // A client that may not load levels gets an empty transition; otherwise the session is told which level loads.
        private static class Transition
        {
            private static bool Prefix(GameLevelDefinition __0, ref IEnumerator __result)
            {
                DungeonSession session = Session;
                // The permission check comes first, so a client that may not load never reports a
                // level; a null level definition skips the report but still lets the native load
                // run.
                if (session != null && !session.CanClientLoadLevel) { __result = EmptyTransition(); return false; }
                if (session != null && __0 != null) session.HostLevelLoading(__0.dungeonSceneName);
                return true;
            }
        }
        [HarmonyPatch(typeof(GameManager), "LoadCustomLevel")]
        private static class BeforeCustomTransition
        {
            /// <summary>
            /// This and the two prefixes below share one rule: when the session forbids client
            /// level loads the native call is skipped, and with no session it runs unchanged.
            /// </summary>
            private static bool Prefix() { return Session == null || Session.CanClientLoadLevel; }
        }
        [HarmonyPatch(typeof(GameManager), "LoadNextLevel")]
        private static class BeforeNormalTransition
        {
            private static bool Prefix() { return Session == null || Session.CanClientLoadLevel; }
        }
        [HarmonyPatch(typeof(GameManager), "DelayedLoadNextLevel")]
        private static class BeforeDelayedTransition
        {
            private static bool Prefix() { return Session == null || Session.CanClientLoadLevel; }
        }
        [HarmonyPatch]
        private static class SilentSmoke
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Selects every public static PostEvent overload that returns uint.
                foreach (MethodInfo method in typeof(AkSoundEngine).GetMethods(BindingFlags.Public | BindingFlags.Static))
                    if (method.Name == "PostEvent" && method.ReturnType == typeof(uint)) yield return method;
            }
            private static bool Prefix(ref uint __result)
            {
                if (!Smoke) return true;
                // In smoke mode no event is posted and the caller receives 0 as the result.
                __result = 0; return false;
            }
        }
        [HarmonyPatch]
        // Smoke mode skips Steam stats and achievement writes.
        private static class NoSteamWritesInSmoke
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Scans every type in the game assembly whose name contains "Steam" in any case,
                // picking StoreStats, SetAchievement and ClearAchievement methods that have a
                // body.
                foreach (Type type in typeof(GameManager).Assembly.GetTypes())
                    if (type.Name.IndexOf("Steam", StringComparison.OrdinalIgnoreCase) >= 0)
                        foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if ((method.Name == "StoreStats" || method.Name == "SetAchievement" || method.Name == "ClearAchievement") && method.GetMethodBody() != null) yield return method;
            }
            /// <summary>
            /// A skipped method that returns a value yields its type's default.
            /// </summary>
            private static bool Prefix() { return !Smoke; }
        }
        [HarmonyPatch(typeof(BraveInput), "AssignActionsDevice")]
        private static class AssignDevice
        {
            private static bool Prefix(BraveInput __instance)
            {
                DungeonSession session = Session;
                // Only the host's player-two BraveInput is bound through the session's controls;
                // every other case keeps native device assignment.
                if (session == null || !session.IsHost || session.Controls == null || !RemoteControls.IsPlayerTwo(__instance)) return true;
                session.Controls.Bind(); return false;
            }
        }
        [HarmonyPatch(typeof(BraveInput), "IsKeyboardAndMouse")]
        private static class InputStyle
        {
            private static bool Prefix(BraveInput __instance, ref bool __result)
            {
                DungeonSession session = Session;
                if (session == null || !session.IsHost || session.Controls == null || !RemoteControls.IsPlayerTwo(__instance)) return true;
                // The host reports remote player two as not using keyboard and mouse.
                __result = false; return false;
            }
        }
        [HarmonyPatch(typeof(InputManager), "GetActiveDeviceForPlayer")]
        private static class DevicePort
        {
            // On the host, port 1 gets the networked device; port 0 gets the first other device.
            private static bool Prefix(int __0, ref InputDevice __result)
            {
                DungeonSession session = Session;
                if (session == null || !session.IsHost || session.Controls == null) return true;
                if (__0 == 1) { __result = session.Controls.Device; return false; }
                // Example: with devices [networked device, gamepad], port 0 gets the gamepad; with
                // only the networked device it gets InputDevice.Null rather than the native
                // choice. Ports above 1 fall through to native lookup.
                if (__0 == 0) { foreach (InputDevice candidate in InputManager.Devices) if (!object.ReferenceEquals(candidate, session.Controls.Device)) { __result = candidate; return false; } __result = InputDevice.Null; return false; }
                return true;
            }
        }
        [HarmonyPatch(typeof(Dungeonator.Dungeon), "GetDungeonSeed")]
        // Applies the host-supplied seed to dungeon generation during a run.
        private static class Seed
        {
            private static bool Prefix(ref int __result)
            {
                DungeonSession session = Session;
                // A seed of zero or below means no host seed, so the native seed is used.
                if (session == null || !session.InRun || session.Seed <= 0) return true;
                // The run is initialized with the session seed before that seed is returned, so
                // initialization and generation use the same value.
                GameManager.Instance.InitializeForRunWithSeed(session.Seed); __result = session.Seed; return false;
            }
        }
        [HarmonyPatch(typeof(SaveManager), "Init")]
        // When enabled, saves go to a separate profile folder under the game root.
        private static class SeparateProfile
        {
            private static void Prefix()
            {
                if (DungeonPlugin.Instance == null || !DungeonPlugin.Instance.UsesSeparateProfile) return;
                string profile = Path.Combine(Paths.GameRootPath, "BepInEx/GungeonTogetherLAN/dungeon-profile");
                // CreateDirectory also succeeds when the folder already exists.
                Directory.CreateDirectory(profile);
                // Both the current and old save paths point at the separate profile.
                SaveManager.SavePath = profile; SaveManager.OldSavePath = profile;
                // Keep the separate profile's midgame save when the game quits.
                SaveManager.PreventMidgameSaveDeletionOnExit = true;
            }
            /// <summary>
            /// The postfix runs after native Init has finished with the redirected paths, so the
            /// plugin is told only then that the profile is ready.
            /// </summary>
            private static void Postfix() { if (DungeonPlugin.Instance != null) DungeonPlugin.Instance.ProfileInitialized(); }
        }
    }
}
