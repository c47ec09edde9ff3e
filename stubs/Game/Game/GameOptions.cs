// Stand-in for the game's options: resolution and display modes, kept as JSON in the options save.
using System;

[Serializable]
public class GameOptions
{
    public enum PreferredFullscreenMode { FULLSCREEN, BORDERLESS, WINDOWED }
    public enum PreferredScalingMode { PIXEL_PERFECT, UNIFORM_SCALING, FORCE_PIXEL_PERFECT }
    public enum GungeonLanguage { ENGLISH, RUSSIAN, POLISH, FRENCH, GERMAN, ITALIAN, SPANISH, BRAZILIANPORTUGUESE, JAPANESE, KOREAN, CHINESE }

    public int preferredResolutionX = 1280;
    public int preferredResolutionY = 720;
    public int m_fullscreenStyle;
    public PreferredFullscreenMode m_preferredFullscreenMode = PreferredFullscreenMode.WINDOWED;
    public PreferredScalingMode m_preferredScalingMode = PreferredScalingMode.PIXEL_PERFECT;
    public float DisplaySafeArea = 1f;
    public GungeonLanguage CurrentLanguage = GungeonLanguage.ENGLISH;

    public PreferredFullscreenMode CurrentPreferredFullscreenMode
    {
        get { return m_preferredFullscreenMode; }
        set { m_preferredFullscreenMode = value; }
    }

    /// <summary>The options of the current slot, or defaults when there is no options file.</summary>
    public static GameOptions Load()
    {
        GameOptions options;
        return SaveManager.Load(SaveManager.OptionsSave, out options) && options != null ? options : new GameOptions();
    }

    public static bool Save() { return SaveManager.Save(GameManager.Options, SaveManager.OptionsSave); }
}
