using System.IO;
using BepInEx;
using HarmonyLib;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// When the save manager starts, a LAN launch points it at the separate profile, and the
    /// profile check then records where saves go.
    /// </summary>
    [HarmonyPatch(typeof(SaveManager), "Init")]
    internal static class ProfileHook
    {
        private static void Prefix()
        {
            if (DungeonPlugin.Instance == null || !DungeonPlugin.Instance.UsesSeparateProfile) return;
            string profile = Path.Combine(Paths.GameRootPath, "BepInEx/GungeonTogetherLAN/dungeon-profile");
            Directory.CreateDirectory(profile);
            SaveManager.SavePath = profile; SaveManager.OldSavePath = profile;
        }
        private static void Postfix() { if (DungeonPlugin.Instance != null) DungeonPlugin.Instance.ProfileInitialized(); }
    }
}
