using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// The LAN entry on the game's title menu: while the title menu is shown, a button beside the
    /// game's own entries opens the plugin's menu (DungeonPlugin.OpenMenu).
    /// </summary>
    internal static class MainMenuEntry
    {
        private static Entry entry;

        /// <summary>Called every plugin frame; attaches the entry to the title menu while it is up.</summary>
        public static void Update()
        {
            MainMenuFoyerController title = Foyer.DoMainMenu ? Object.FindObjectOfType<MainMenuFoyerController>() : null;
            if (title != null && entry == null) entry = title.gameObject.AddComponent<Entry>();
            else if (title == null && entry != null) { Object.Destroy(entry); entry = null; }
        }

        private sealed class Entry : MonoBehaviour
        {
            private void OnGUI()
            {
                string language = MenuLocalization.FromGameLanguage(GameManager.Options == null ? null : GameManager.Options.CurrentLanguage.ToString());
                if (GUI.Button(new Rect(24, Screen.height - 72, 240, 48), MenuLocalization.Get(language, "NETWORK CO-OP")) && DungeonPlugin.Instance != null)
                    DungeonPlugin.Instance.OpenMenu();
            }
        }
    }
}
