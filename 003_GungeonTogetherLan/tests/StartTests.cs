/*
 * Boots the plugin in process with a temporary game root whose plugin profile lies outside the
 * game folder. It checks that every Harmony patch class the assembly declares is applied under the
 * plugin's id, and that the config file is written. It then checks that Ctrl+P toggles the menu
 * window and that shutdown clears the plugin instance and removes every patch with that id. A
 * second test starts a child process without the LAN flag and expects the normal profile with the
 * menu closed.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>Issue 2: the plugin host starts 003's plugin; its Awake runs to the end and quitting undoes its patches.</summary>
    public class StartTests
    {
        /// <summary>
        /// Patches are matched by this owner id, so it must track the plugin's own Harmony id and
        /// version.
        /// </summary>
        const string HarmonyId = "com.gungeontogether.lan.dungeon-0.3.7";
        static bool Drawn(string text) => EngineLoop.GuiLines.Any(l => l.Contains(text));
        static void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.Frame(); }

        [Fact]
        public void AwakeAppliesEveryPatchAndTheMenuTogglesUntilQuitRemovesThePatches()
        {
            EngineLoop.Reset();
            string root = Path.Combine(Path.GetTempPath(), "gt003-start-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string managed = Path.Combine(root, "EtG_Data", "Managed");
            Directory.CreateDirectory(managed);
            // Each managed file contains just its own name as text.
            foreach (string f in new[] { "Assembly-CSharp.dll", "Assembly-CSharp-firstpass.dll", "UnityEngine.CoreModule.dll" }) File.WriteAllText(Path.Combine(managed, f), f);
            // A plugin host outside the game folder is a mod manager's profile: the LAN saves are chosen.
            Paths.SetGameRoot(root, Path.Combine(root, "profile", "BepInEx"));
            try
            {
                Assert.Single(Chainloader.LoadPlugins(typeof(DungeonPlugin).Assembly));
                GameBootstrap.Boot();
                // Collects the declaring types of every prefix, postfix, transpiler and finalizer
                // owned by this id, across all patched methods.
                var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                    .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                    .Where(p => p.owner == HarmonyId).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
                // Every type carrying its own HarmonyPatch attribute, not counting inherited
                // attributes.
                var declared = typeof(DungeonPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
                // Fails if any declared patch class has no applied patch.
                Assert.DoesNotContain(declared, t => !applied.Contains(t));
                Assert.True(DungeonPlugin.Instance.UsesSeparateProfile);
                Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "com.gungeontogether.lan.cfg")));

                // The menu window is drawn a few frames after boot without any key press.
                Frames(3);
                Assert.True(Drawn("Window 27631"));
                // Ctrl+P closes the window and a second press opens it again.
                EngineLoop.PressKeys(KeyCode.LeftControl, KeyCode.P); Frames(3);
                Assert.False(Drawn("Window 27631"));
                EngineLoop.PressKeys(KeyCode.LeftControl, KeyCode.P); Frames(3);
                Assert.True(Drawn("Window 27631"));

                EngineLoop.Shutdown();
                // Shutdown clears the static plugin instance and removes every patch owned by the
                // id.
                Assert.Null(DungeonPlugin.Instance);
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).SelectMany(i => i.Owners), o => o == HarmonyId);
            }
            finally { EngineLoop.Reset(); try { Directory.Delete(root, true); } catch (IOException) { } }
        }

        [Fact]
        public void WithoutTheLanFlagTheNormalProfileIsKeptAndTheMenuStaysClosed()
        {
            using (var game = new Game(null))
            {
                game.Expect("GT_DUNGEON_READY 0.3.7", 40);
                // Without the LAN flag the plugin reports the normal profile mode.
                game.Expect("GT_PROFILE_MODE NORMAL");
                // The menu window would be printed before the title's button that follows it.
                Assert.Contains("NEW GAME", game.Expect(@"Window 27631|Button \[NEW GAME\]", 40).Value);
            }
        }
    }
}
