/*
 * Decides whether the game uses dedicated save profiles. Arguments are checked first, then the
 * explicit mode. In Auto mode, with no argument, the configured BepInEx root is compared to the
 * game's own BepInEx folder.
 */
using System;
using System.IO;

namespace GungeonTogether.Lan
{
    internal static class ProfilePolicy
    {
        public enum SaveProfileMode { Auto, Normal, LAN }
        public const string LanArgument = "--gt-lan-profile";

        /// <summary>
        /// Dedicated saves are always used for LAN and the isolated smoke launches.
        /// Auto mode falls back to isolation when BepInEx is external, because it cannot identify the "normal" install.
        /// </summary>
        public static bool UsesSeparateProfile(string[] arguments, string gameRoot = null, string bepInExRoot = null, SaveProfileMode mode = SaveProfileMode.Auto)
        {
            bool explicitLan = false;
            if (arguments != null)
            {
                foreach (string argument in arguments)
                {
                    // Checked before the mode, so smoke launches separate their saves even under
                    // Normal.
                    if (argument == "--gt-dungeon-smoke-host" || argument == "--gt-dungeon-smoke-client") return true;
                    if (argument == LanArgument) explicitLan = true;
                }
            }
            if (mode == SaveProfileMode.Normal) return false;
            if (mode == SaveProfileMode.LAN || explicitLan) return true;
            // In Auto mode, a missing game or BepInEx path means the normal profile is used.
            if (string.IsNullOrEmpty(gameRoot) || string.IsNullOrEmpty(bepInExRoot)) return false;
            string conventionalDirectory = Canonical(Path.Combine(gameRoot, "BepInEx"));
            string pluginDirectory = Canonical(bepInExRoot);
            // Compared case-insensitively after canonicalising, so on Windows "C:\Game\BepInEx\"
            // and "c:/game/bepinex" count as the same folder and keep the normal profile.
            return !string.Equals(conventionalDirectory, pluginDirectory, StringComparison.OrdinalIgnoreCase);
        }

        private static string Canonical(string path)
        {
            // Resolves relative parts, unifies separators and strips trailing separators, so
            // textual differences alone don't make the folders differ.
            string full = Path.GetFullPath(path);
            char alt = Path.AltDirectorySeparatorChar;
            char dir = Path.DirectorySeparatorChar;
            return full.Replace(alt, dir).TrimEnd(dir);
        }
    }
}
