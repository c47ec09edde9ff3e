/*
 * Loads DungeonPlugin through Chainloader on a temporary game root whose BepInEx folder lies
 * outside the root, then checks the LAN profile and save path, that every patch class in the
 * assembly was applied, and that the window is drawn. It then enters an out-of-range port and
 * presses HOST to see the error. After shutdown the static instance must be cleared, which shows
 * that OnDestroy ran.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GungeonTogether.Lan;
using HarmonyLib;
using UnityEngine.StandIn;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void PluginStartsPatchesLoadsAndRefusesABadPort()
        {
            string root = HostWorldTests.NewGameRoot();
            // A BepInEx folder outside the game root is the LAN manager's install: Auto picks the separate profile.
            Paths.SetGameRoot(root, Path.Combine(root, "lan-profile", "BepInEx"));
            try
            {
                // Exactly one plugin is loaded from the assembly.
                Assert.Single(Chainloader.LoadPlugins(typeof(DungeonPlugin).Assembly));
                GameBootstrap.Boot();
                // A few frames let Awake, Update and OnGUI run.
                for (int i = 0; i < 3; i++) EngineLoop.Frame();
                Assert.NotNull(DungeonPlugin.Instance);
                Assert.True(DungeonPlugin.Instance.UsesSeparateProfile);
                Assert.EndsWith("dungeon-profile", SaveManager.SavePath);
                // Every patch class of the plugin, its own and the joined ones, has patched its target.
                var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                    .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers)).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
                // Every type carrying HarmonyPatch must appear among the declaring types of
                // applied patches gathered above.
                var declared = typeof(DungeonPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
                Assert.NotEmpty(declared);
                Assert.DoesNotContain(declared, t => !applied.Contains(t));
                Assert.Contains(EngineLoop.GuiLines, l => l.Contains("HOST"));
                // 70000 is above 65535, so Connect throws before touching the transport and the
                // window shows the error.
                EngineLoop.Type(3, "70000"); EngineLoop.Frame();
                EngineLoop.Click("HOST"); EngineLoop.Frame(); EngineLoop.Frame();
                Assert.Contains(EngineLoop.GuiLines, l => l.Contains("Invalid TCP port."));
            }
            finally { EngineLoop.Shutdown(); }
            // Shutdown destroyed the plugin, and OnDestroy cleared Instance.
            Assert.Null(DungeonPlugin.Instance);
        }
    }
}
