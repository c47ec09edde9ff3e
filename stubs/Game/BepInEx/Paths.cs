// Stand-in for BepInEx.Paths: the plugin host's folders, all under the game root that the host example lays out.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath => BepInExRootPath == null ? null : Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => BepInExRootPath == null ? null : Path.Combine(BepInExRootPath, "plugins");
        public static string ManagedPath => GameRootPath == null ? null : Path.Combine(GameRootPath, "EtG_Data", "Managed");
        public static string ExecutablePath { get; private set; }

        /// <summary>Stand-in only: the host example sets the game root (and, if the install keeps it elsewhere, the BepInEx folder).</summary>
        public static void SetGameRoot(string gameRoot, string bepInExRoot = null)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = bepInExRoot != null ? Path.GetFullPath(bepInExRoot) : Path.Combine(GameRootPath, "BepInEx");
            ExecutablePath = Path.Combine(GameRootPath, "EtG.exe");
        }
    }
}
