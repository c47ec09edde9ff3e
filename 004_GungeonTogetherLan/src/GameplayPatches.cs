/*
 * Harmony patches that change the game's own behaviour while the LAN plugin is active, each
 * reading shared state through the Session and Smoke properties. Smoke mode forces a small window,
 * a free cursor, focus, silent audio and no Steam stat writes. During a run, patches supply the
 * guest's character, resolve player two, skip actor updates while mirroring and replace the
 * dungeon seed. On the host, they route player two's input to the remote device. They block level
 * loads a client may not start and can redirect saves to a separate profile. A Prefix returning
 * false skips the original method.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using InControl;
using UnityEngine;

namespace GungeonTogether.Lan {
  static class GameplayPatches {
    /// <summary>
    /// Null whenever the plugin instance is missing; every patch that reads it treats null as "let
    /// the original run".
    /// </summary>
    static DungeonSession Session { get { return DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session; } }
    static bool Smoke { get { return DungeonPlugin.Instance != null && DungeonPlugin.Instance.IsSmoke; } }

    /// <summary>
    /// Coroutine that finishes on its first step, handed back in place of a level-load coroutine so
    /// nothing loads.
    /// </summary>
    static IEnumerator EmptyTransition() { yield break; }

    [HarmonyPatch(typeof(GameManager), "LoadResolutionFromOptions")]
    static class SmokeResolution {
      /// <summary>
      /// In smoke mode the saved resolution is never applied; the window is forced to 800x600
      /// windowed instead.
      /// </summary>
      static bool Prefix() { if (!Smoke) return true; Screen.SetResolution(800, 600, false); return false; }
    }

    [HarmonyPatch(typeof(GameManager), "DoSetResolution")]
    static class SmokeResolutionChanges {
      /// <summary>
      /// The first three positional parameters are overwritten, so any later resolution change in
      /// smoke mode also lands on 800x600 windowed.
      /// </summary>
      static void Prefix(ref int __0, ref int __1, ref bool __2) { if (Smoke) { __0 = 800; __1 = 600; __2 = false; } }
    }

    [HarmonyPatch(typeof(GameManager), "OnApplicationFocus")]
    static class SmokeBackground {
      static bool Prefix(GameManager __instance) {
        DungeonSession session = Session;
        // Runs the original only outside smoke mode when there is no active run or the run is in
        // Fault; otherwise focus is stored as true and the original focus handling is skipped.
        if (!Smoke && (session == null || !session.InRun || session.Phase == DungeonSession.RunPhase.Fault)) return true;
        AccessTools.Field(typeof(GameManager), "m_applicationHasFocus").SetValue(__instance, true);
        return false;
      }
    }

    [HarmonyPatch]
    static class SmokeCursor {
      /// <summary>
      /// Each of these four cursor methods shares the one Prefix below.
      /// </summary>
      static IEnumerable<MethodBase> TargetMethods() {
        foreach (string name in new[] { "Start", "DrawCursor", "ToggleClip", "OnDestroy" })
          yield return AccessTools.Method(typeof(GameCursorController), name);
      }
      /// <summary>
      /// In smoke mode all four are skipped, leaving the system cursor unlocked and visible.
      /// </summary>
      static bool Prefix() { if (!Smoke) return true; Cursor.lockState = CursorLockMode.None; Cursor.visible = true; return false; }
    }

    [HarmonyPatch(typeof(GameManager), "get_CoopPlayerPrefabForNewGame")]
    static class GuestPrefab {
      static bool Prefix(ref GameObject __result) {
        DungeonSession session = Session;
        if (session == null || !session.InRun) return true;
        // During a run the co-op prefab comes from the session's chosen guest character rather
        // than the game's own choice.
        __result = NativeWorld.CharacterPrefab(session.GuestCharacter);
        return false;
      }
    }

    [HarmonyPatch(typeof(GameManager), "get_SecondaryPlayer")]
    static class GuestController {
      static bool Prefix(GameManager __instance, ref PlayerController __result) {
        DungeonSession session = Session;
        if (session == null || !session.InRun || __instance.CurrentGameType != GameManager.GameType.COOP_2_PLAYER) return true;
        // Returns and caches the player whose PlayerIDX is 1; if none exists yet the result is
        // null and the original getter is still skipped.
        foreach (PlayerController player in __instance.AllPlayers)
          if (player != null && player.PlayerIDX == 1) { __instance.SecondaryPlayer = player; __result = player; return false; }
        __result = null;
        return false;
      }
    }

    [HarmonyPatch(typeof(GameManager), "FrameDelayedEnteredFoyer")]
    static class DepartedFoyer {
      /// <summary>
      /// During a run the original only runs when the current scene really is the foyer.
      /// </summary>
      static bool Prefix() { DungeonSession session = Session; return session == null || !session.InRun || GameManager.Instance.IsFoyer; }
    }

    [HarmonyPatch]
    static class ClientActorTicks {
      static IEnumerable<MethodBase> TargetMethods() {
        // Only declared Update/LateUpdate methods with a body are patched; GetMethodBody returns
        // null for abstract or extern methods, which cannot carry a prefix.
        foreach (Type type in new[] { typeof(PlayerController), typeof(AIActor) })
          foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            if ((method.Name == "Update" || method.Name == "LateUpdate") && method.GetMethodBody() != null) yield return method;
      }
      /// <summary>
      /// While the session mirrors, per-frame updates of players and AI actors are skipped
      /// entirely.
      /// </summary>
      static bool Prefix() { return Session == null || !Session.Mirroring; }
    }

    [HarmonyPatch]
    static class SilentSmoke {
      static IEnumerable<MethodBase> TargetMethods() {
        // Only the uint-returning PostEvent overloads are chosen, since the prefix writes a uint
        // result.
        foreach (MethodInfo method in typeof(AkSoundEngine).GetMethods(BindingFlags.Public | BindingFlags.Static))
          if (method.Name == "PostEvent" && method.ReturnType == typeof(uint))
            yield return method;
      }
      static bool Prefix(ref uint __result) { if (!Smoke) return true; __result = 0; return false; }
    }

    [HarmonyPatch]
    static class NoSteamWritesInSmoke {
      static IEnumerable<MethodBase> TargetMethods() {
        // Scans every type in the game assembly whose name contains "Steam", ignoring case.
        foreach (Type type in typeof(GameManager).Assembly.GetTypes())
          if (type.Name.IndexOf("Steam", StringComparison.OrdinalIgnoreCase) >= 0)
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
              if ((method.Name == "StoreStats" || method.Name == "SetAchievement" || method.Name == "ClearAchievement") && method.GetMethodBody() != null)
                yield return method;
      }
      static bool Prefix() { return !Smoke; }
    }

    [HarmonyPatch(typeof(InputManager), "UpdateInternal")]
    static class FreshNativeInput {
      /// <summary>
      /// The order matters: the plugin polls before the input system updates, and the session sends
      /// client input after it, from the freshly updated state.
      /// </summary>
      static void Prefix() { if (DungeonPlugin.Instance != null) DungeonPlugin.Instance.PollBeforeNativeInput(); }
      static void Postfix() { DungeonSession session = Session; if (session != null) session.SendClientInput(); }
    }

    [HarmonyPatch(typeof(BraveInput), "CheckForActionInitialization")]
    static class InitializeRemoteActions {
      static bool Prefix(BraveInput __instance) {
        DungeonSession session = Session;
        // On the host, player two's actions are bound to the remote controls instead of going
        // through normal initialization.
        if (session == null || !session.IsHost || session.Controls == null || !RemoteControls.IsPlayerTwo(__instance)) return true;
        session.Controls.Bind();
        return false;
      }
    }

    [HarmonyPatch]
    static class PreserveRemoteBindings {
      static IEnumerable<MethodBase> TargetMethods() {
        foreach (string name in new[] { "InitializeDefaults", "ReinitializeDefaults", "ReinitializeMenuDefaults",
            "InitializeSwappedTriggersPreset", "PostProcessAdditionalBlankControls" })
          yield return AccessTools.Method(typeof(GungeonActions), name);
      }
      /// <summary>
      /// Default rebinding is skipped for the remote action set so the bindings set by Bind
      /// survive.
      /// </summary>
      static bool Prefix(GungeonActions __instance) { DungeonSession session = Session; return session == null || session.Controls == null || !object.ReferenceEquals(__instance, session.Controls.Actions); }
    }

    [HarmonyPatch(typeof(BraveInput), "TryLoadBindings")]
    static class PreserveRemoteSettings {
      /// <summary>
      /// Saved bindings are not loaded into the remote action set.
      /// </summary>
      static bool Prefix(GungeonActions actions) { DungeonSession session = Session; return session == null || session.Controls == null || !object.ReferenceEquals(actions, session.Controls.Actions); }
    }

    [HarmonyPatch(typeof(BraveInput), "AssignActionsDevice")]
    static class AssignDevice {
      static bool Prefix(BraveInput __instance) {
        DungeonSession session = Session;
        if (session != null && session.IsHost && session.Controls != null && RemoteControls.IsPlayerTwo(__instance)) { session.Controls.Bind(); return false; }
        return true;
      }
    }

    [HarmonyPatch(typeof(BraveInput), "IsKeyboardAndMouse")]
    static class InputStyle {
      static bool Prefix(BraveInput __instance, ref bool __result) {
        DungeonSession session = Session;
        // The remote player two always reports as not using keyboard and mouse.
        if (session != null && session.IsHost && session.Controls != null && RemoteControls.IsPlayerTwo(__instance)) { __result = false; return false; }
        return true;
      }
    }

    [HarmonyPatch(typeof(InputManager), "GetActiveDeviceForPlayer")]
    static class DevicePort {
      /// <summary>
      /// On the host, port 1 gets the remote device. Port 0 gets the first device that is not the
      /// remote one; for example, with devices [remote, pad] it gets pad. It gets InputDevice.Null
      /// if there is no such device. Other ports use the original.
      /// </summary>
      static bool Prefix(int __0, ref InputDevice __result) {
        DungeonSession session = Session;
        if (session == null || !session.IsHost || session.Controls == null) return true;
        if (__0 == 1) { __result = session.Controls.Device; return false; }
        if (__0 == 0) {
          foreach (InputDevice device in InputManager.Devices) {
            if (!object.ReferenceEquals(device, session.Controls.Device)) { __result = device; return false; }
          }
          __result = InputDevice.Null; return false;
        }
        return true;
      }
    }

    [HarmonyPatch(typeof(Dungeon), "GetDungeonSeed")]
    static class Seed {
      static bool Prefix(ref int __result) {
        DungeonSession session = Session;
        // A seed of zero or less means none was set. A positive seed initializes the run with that
        // seed and is returned as the dungeon seed.
        if (session == null || !session.InRun || session.Seed <= 0) return true;
        GameManager.Instance.InitializeForRunWithSeed(session.Seed);
        __result = session.Seed;
        return false;
      }
    }

    [HarmonyPatch(typeof(GameManager), "LoadNextLevelAsync_CR")]
    static class Transition {
      static bool Prefix(GameLevelDefinition __0, ref IEnumerator __result) {
        DungeonSession session = Session;
        // When the session forbids this client from loading, an empty coroutine replaces the load.
        // Otherwise the target scene name is reported to the session before the original runs.
        if (session != null && !session.CanClientLoadLevel) { __result = EmptyTransition(); return false; }
        if (session != null && __0 != null) session.HostLevelLoading(__0.dungeonSceneName);
        return true;
      }
    }

    [HarmonyPatch(typeof(GameManager), "LoadCustomLevel")]
    static class BeforeCustomTransition {
      /// <summary>
      /// The other level-load entry points are blocked under the same CanClientLoadLevel rule.
      /// </summary>
      static bool Prefix() { return Session == null || Session.CanClientLoadLevel; }
    }

    [HarmonyPatch(typeof(GameManager), "LoadNextLevel")]
    static class BeforeNormalTransition {
      static bool Prefix() { return Session == null || Session.CanClientLoadLevel; }
    }

    [HarmonyPatch(typeof(GameManager), "DelayedLoadNextLevel")]
    static class BeforeDelayedTransition {
      static bool Prefix() { return Session == null || Session.CanClientLoadLevel; }
    }

    [HarmonyPatch(typeof(SaveManager), "Init")]
    static class SeparateProfile {
      static void Prefix() {
        // The profile directory lives under the game root and is created if needed. Both the
        // current and the old save path point there, and midgame save deletion on exit is
        // prevented.
        if (DungeonPlugin.Instance == null || !DungeonPlugin.Instance.UsesSeparateProfile) return;
        string directory = Path.Combine(Paths.GameRootPath, "BepInEx/GungeonTogetherLAN/dungeon-profile");
        Directory.CreateDirectory(directory);
        SaveManager.SavePath = directory;
        SaveManager.OldSavePath = directory;
        SaveManager.PreventMidgameSaveDeletionOnExit = true;
      }
      static void Postfix() {
        // The plugin is notified only after SaveManager.Init has finished.
        if (DungeonPlugin.Instance != null) DungeonPlugin.Instance.ProfileInitialized();
      }
    }
  }

  [HarmonyPatch(typeof(ProceduralFlowModifierData), "get_PrerequisitesMet")]
  static class GenerationPrerequisites {
    static bool Prefix(ProceduralFlowModifierData __instance, ref bool __result) {
      DungeonSession session = DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session;
      // Only on a non-host during generation, for modifiers requiring a mastery token. The result
      // is true only if every prerequisite passes and the generation's primary mastery token count
      // is above zero.
      if (session == null || session.IsHost || session.Phase != DungeonSession.RunPhase.Generating || !__instance.RequiresMasteryToken) return true;
      __result = false;
      foreach (DungeonPrerequisite prerequisite in __instance.prerequisites)
        if (!prerequisite.CheckConditionsFulfilled()) return false;
      __result = NativeWorld.GenerationPrimaryMasteryTokens > 0;
      return false;
    }
  }
}
