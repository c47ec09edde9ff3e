// Stand-in for UnityEngine.Application, Screen, Cursor, QualitySettings, AudioListener and ScreenCapture: plain settable state of the running player.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Application
    {
        internal static bool focused = true;
        static string persistentPath;

        public static bool runInBackground { get; set; }
        public static bool isFocused => focused;
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Only Windows or Linux is reported, so macOS also gives LinuxPlayer, unlike Unity, which
        /// reports OSXPlayer there.
        /// </summary>
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        /// <summary>Under the game root, so that each instance keeps its own.</summary>
        public static string persistentDataPath
        {
            // Settable and made under the game root here, unlike Unity's read-only path in the
            // user's profile.
            get { string p = persistentPath ?? Path.Combine(BepInEx.Paths.GameRootPath ?? Environment.CurrentDirectory, "persistent"); Directory.CreateDirectory(p); return p; }
            set => persistentPath = value;
        }
        public static string dataPath => Path.Combine(BepInEx.Paths.GameRootPath ?? Environment.CurrentDirectory, "EtG_Data");
        public static void Quit() => StandIn.EngineLoop.QuitRequested = true;
        public static void Quit(int exitCode) { Environment.ExitCode = exitCode; Quit(); }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public static class Screen
    {
        static Resolution display = new Resolution { width = 1920, height = 1080, refreshRate = 60 };
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static bool fullScreen { get; set; }
        /// <summary>
        /// ExclusiveFullScreen and MaximizedWindow read back as FullScreenWindow, unlike Unity,
        /// which returns the mode that was set.
        /// </summary>
        public static FullScreenMode fullScreenMode { get => fullScreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; set => fullScreen = value != FullScreenMode.Windowed; }
        /// <summary>
        /// A fixed 96, unlike Unity, which reports the display's real dpi.
        /// </summary>
        public static float dpi => 96f;
        public static Resolution currentResolution => fullScreen ? display : new Resolution { width = width, height = height, refreshRate = display.refreshRate };
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
        public static void SetResolution(int w, int h, bool full, int preferredRefreshRate) => SetResolution(w, h, full);
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public static class ScreenCapture
    {
        /// <summary>There is no picture here: writes a blank placeholder PNG of the screen's size.</summary>
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            var blank = new Texture2D(Math.Max(1, Screen.width), Math.Max(1, Screen.height));
            File.WriteAllBytes(filename, blank.EncodeToPNG());
        }
    }
}
