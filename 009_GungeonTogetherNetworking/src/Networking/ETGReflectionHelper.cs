using UnityEngine;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.Networking
{
    /// <summary>
    /// The game calls that world following rests on: where the local player is (foyer, floor,
    /// level, room), the run seed, and moving the player to the host's world and position.
    /// </summary>
    public static class ETGReflectionHelper
    {
        public const string FoyerSceneName = "tt_foyer";
        private static bool _initialised;

        public static void Initialise()
        {
            if (_initialised) return;
            _initialised = true;
            Debug.Log("[ETG] Game access ready.");
        }

        public static object GetPrimaryPlayer()
        {
            var gm = GameManager.Instance;
            return gm != null ? gm.PrimaryPlayer : null;
        }

        public static bool IsInFoyer()
        {
            var gm = GameManager.Instance;
            return gm != null && gm.IsFoyer;
        }

        public static bool IsLevelLoading()
        {
            var gm = GameManager.Instance;
            return gm != null && (gm.IsLoadingLevel || Dungeonator.Dungeon.IsGenerating);
        }

        public static int GetCurrentFloorIndex()
        {
            var gm = GameManager.Instance;
            return gm != null ? gm.CurrentFloor : -1;
        }

        public static int GetCurrentRunSeed()
        {
            var gm = GameManager.Instance;
            return gm != null ? gm.CurrentRunSeed : 0;
        }

        public static void SetCurrentRunSeed(int seed)
        {
            var gm = GameManager.Instance;
            if (gm != null) gm.CurrentRunSeed = seed;
        }

        public static string GetCurrentLevelName()
        {
            var gm = GameManager.Instance;
            if (gm == null) return "";
            var level = gm.GetLastLoadedLevelDefinition();
            return level != null ? level.dungeonSceneName ?? "" : "";
        }

        public static string GetCurrentRoomIdentifier()
        {
            var player = GetPrimaryPlayer() as PlayerController;
            return player != null && player.CurrentRoom != null ? player.CurrentRoom.GetRoomName() ?? "" : "";
        }

        public static void TeleportToFoyer()
        {
            var gm = GameManager.Instance;
            if (gm == null || (gm.IsFoyer && !gm.IsLoadingLevel)) return;
            Debug.Log("[ETG] Returning to the foyer.");
            gm.LoadCustomLevel(FoyerSceneName);
        }

        public static void TeleportToLevel(string levelName, int floorIndex)
        {
            var gm = GameManager.Instance;
            if (gm == null || string.IsNullOrEmpty(levelName)) return;
            Debug.Log("[ETG] Loading the host's level " + levelName + " (floor " + floorIndex + ", seed " + gm.CurrentRunSeed + ").");
            gm.LoadCustomLevel(levelName);
        }

        /// <summary>Places the local player; false while there is no player or a level is loading.</summary>
        public static bool TeleportToPosition(Vector2 position, float rotation)
        {
            var player = GetPrimaryPlayer() as PlayerController;
            if (player == null || IsLevelLoading()) return false;
            player.WarpToPoint(position, false, false);
            return true;
        }

        /// <summary>A client following the host out of the menus must not run the intro or menu.</summary>
        public static void LeaveFoyerForNetworkLoad()
        {
            Foyer.DoMainMenu = false;
            Foyer.DoIntroSequence = false;
        }

        /// <summary>After a network load out of the foyer, the foyer flag must not linger.</summary>
        public static void ClearStaleFoyerFlag()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.IsLoadingLevel || !gm.IsFoyer) return;
            string level = GetCurrentLevelName();
            if (level != "" && level != FoyerSceneName) gm.IsFoyer = false;
        }

        public static void RefreshLocalCamera()
        {
            var gm = GameManager.Instance;
            if (gm != null && gm.MainCameraController != null) gm.MainCameraController.ClearPlayerCache();
        }
    }
}
