/*
 * Decides whether the game uses a separate LAN save profile. The smoke-test arguments always force
 * it, the Normal and LAN modes come next, then the LAN argument. Otherwise a BepInEx folder other
 * than the one under the game root selects it.
 */
using System;
using System.IO;

namespace GungeonTogether.Lan {
    internal static class ProfilePolicy {
        public const string LanArgument = "--gt-lan-profile";

        public enum SaveProfileMode { Auto, Normal, LAN }

        public static bool UsesSeparateProfile(string[] arguments, string gameRoot = null, string bepInExRoot = null, SaveProfileMode mode = SaveProfileMode.Auto) {
            bool explicitLan = false;
            if (arguments != null) {
                foreach (string arg in arguments) {
                    // The smoke-test arguments return before the mode is checked, so even Normal
                    // mode cannot turn them off.
                    if (arg == "--gt-dungeon-smoke-host" || arg == "--gt-dungeon-smoke-client") {
                        return true;
                    }
                    if (arg == LanArgument) {
                        explicitLan = true;
                    }
                }
            }

            if (mode == SaveProfileMode.Normal) {
                return false;
            }
            if (mode == SaveProfileMode.LAN || explicitLan) {
                return true;
            }

            if (string.IsNullOrEmpty(gameRoot) || string.IsNullOrEmpty(bepInExRoot)) {
                return false;
            }
            string normalBepInEx = Canonical(Path.Combine(gameRoot, "BepInEx"));
            string actualBepInEx = Canonical(bepInExRoot);
            // Example: "C:\Game\BepInEx\" and "c:/game/BepInEx" normalize to the same path and
            // compare equal case-insensitively, so the normal profile is kept.
            return !string.Equals(normalBepInEx, actualBepInEx, StringComparison.OrdinalIgnoreCase);
        }

        private static string Canonical(string path) {
            return Path.GetFullPath(path)
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                .TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
