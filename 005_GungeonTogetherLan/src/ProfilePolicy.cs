/*
 * Decides from command-line arguments, a configured mode and two folder paths whether the separate
 * LAN save profile is used instead of the normal one; it reads no game state.
 */
using System;
using System.IO;

namespace GungeonTogether.Lan
{
    /// <summary>Pure gate deciding whether the separate LAN save profile is used.</summary>
    internal static class ProfilePolicy
    {
        public enum SaveProfileMode
        {
            /// <summary>Use a LAN profile only when BepInEx is not the game's own BepInEx folder.</summary>
            Auto,
            Normal,
            LAN
        }

        public const string LanArgument = "--gt-lan-profile";

        /// <summary>
        /// Precedence: a smoke argument beats everything, then Normal mode, then LAN mode or
        /// LanArgument, then the Auto path check. In Auto, a missing root means the normal profile.
        /// Example on Windows: gameRoot C:\Game and bepInExRoot C:/Game/BepInEx/ both canonicalize
        /// to C:\Game\BepInEx, so the result is false.
        /// </summary>
        public static bool UsesSeparateProfile(string[] arguments, string gameRoot = null,
            string bepInExRoot = null, SaveProfileMode mode = SaveProfileMode.Auto)
        {
            bool lanArgumentGiven = false;
            if (arguments != null)
                foreach (string value in arguments)
                {
                    // Smoke modes always use the separate profile.
                    if (value == "--gt-dungeon-smoke-host" || value == "--gt-dungeon-smoke-client")
                        return true;
                    if (value == LanArgument)
                        lanArgumentGiven = true;
                }
            if (mode == SaveProfileMode.Normal)
                return false;
            if (mode == SaveProfileMode.LAN || lanArgumentGiven)
                return true;
            if (string.IsNullOrEmpty(gameRoot) || string.IsNullOrEmpty(bepInExRoot))
                return false;
            string expectedBepInEx = Canonical(Path.Combine(gameRoot, "BepInEx"));
            string installedBepInEx = Canonical(bepInExRoot);
            return !string.Equals(expectedBepInEx, installedBepInEx,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Makes paths comparable: absolute form, one kind of separator, and no trailing separator.
        /// </summary>
        private static string Canonical(string path)
        {
            return Path.GetFullPath(path)
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                .TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
