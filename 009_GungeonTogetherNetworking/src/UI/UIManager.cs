using GungeonTogether.Networking;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.UI
{
    /// <summary>The game's menus as the session drives them.</summary>
    public static class UIManager
    {
        /// <summary>
        /// A client still on the main menu when the host's foyer arrives leaves the menu (no intro)
        /// and loads the foyer, where the world state then places it.
        /// </summary>
        public static void EnterClientFoyerFromWorldState()
        {
            Foyer.DoIntroSequence = false;
            Foyer.DoMainMenu = false;
            var menu = UnityEngine.Object.FindObjectOfType<MainMenuFoyerController>();
            if (menu != null) UnityEngine.Object.Destroy(menu.gameObject);
            var gm = GameManager.Instance;
            if (gm == null) return;
            Debug.Log("[UI] Leaving the main menu for the host's foyer.");
            if (!gm.IsFoyer || gm.PrimaryPlayer == null) gm.LoadCustomLevel(ETGReflectionHelper.FoyerSceneName);
        }
    }
}
