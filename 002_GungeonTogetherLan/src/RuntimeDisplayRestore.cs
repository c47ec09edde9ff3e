/*
 * Waits for the game's native startup to settle, then puts the screen back to the preferred
 * resolution stored in GameOptions. A Start coroutine polls each frame until the managers, cameras
 * and screen size have stayed unchanged for several frames. It then calls RestoreOnce, which may
 * request a resize. After a resize it waits a shorter settle window and refreshes camera aspects,
 * the pixelator size and UI scaling. Every wait loop stops once NormalLanStartup turns false, and
 * the component destroys itself on every path out of Start.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    // Reapplies the player's preferred resolution once native startup has settled when the game
    // runs on a separate profile, then refreshes camera aspect and UI scale for the new size.
    internal sealed class RuntimeDisplayRestore : MonoBehaviour
    {
        /// <summary>
        /// Looked up by reflection and checked for null before each use, so if the method is not
        /// found that refresh step is skipped rather than failing.
        /// </summary>
        private static readonly MethodInfo CheckPixelatorSize = AccessTools.Method(typeof(Pixelator), "CheckSize");
        /// <summary>
        /// Set before the component is added and never cleared here, so only the first qualifying
        /// Attach call in the process does anything, even after that component has destroyed
        /// itself.
        /// </summary>
        private static bool scheduled;
        private Action<string> log;

        internal static void Attach(GameObject owner, Action<string> logger)
        {
            if (scheduled || owner == null || !NormalLanStartup()) return;
            scheduled = true;
            owner.AddComponent<RuntimeDisplayRestore>().log = logger;
        }

        private static bool NormalLanStartup()
        {
            DungeonPlugin plugin = DungeonPlugin.Instance;
            // A null Session counts as not being in a run; smoke runs and shared-profile runs
            // never qualify.
            return plugin != null && !plugin.IsSmoke && plugin.UsesSeparateProfile
                && (plugin.Session == null || !plugin.Session.InRun);
        }

        private static bool NativeReady()
        {
            // GameManager's preferred loader constructs without waiting for its native Awake, so
            // HasInstance can briefly expose an instance whose options are still null.
            if (!GameManager.HasInstance || GameManager.Options == null || Pixelator.Instance == null
                || GameUIRoot.Instance == null) return false;
            GameManager manager = GameManager.Instance;
            // Screen sizes of 50 pixels or less on either axis count as not ready, the same lower
            // bound RestoreOnce applies to its target.
            return !manager.IsLoadingLevel && !BraveUtility.isLoadingLevel
                && !GameManager.IsReturningToBreach
                && manager.Dungeon != null && manager.MainCameraController != null
                && manager.MainCameraController.Camera != null
                && Pixelator.Instance.GetComponent<Camera>() != null
                && Screen.width > 50 && Screen.height > 50;
        }

        private IEnumerator Start()
        {
            // Real time is used, so the 30-second budget ignores the game's time scale.
            float deadline = Time.realtimeSinceStartup + 30f;
            float stableSince = Time.realtimeSinceStartup;
            int lastWidth = Screen.width;
            int lastHeight = Screen.height;
            int stableFrames = 0;
            bool lastFullscreen = Screen.fullScreen;
            while (Time.realtimeSinceStartup < deadline && NormalLanStartup())
            {
                bool ready = NativeReady();
                // Any frame that is not ready, or that shows a different size or fullscreen state,
                // restarts both the frame count and the timer.
                if (!ready || Screen.width != lastWidth || Screen.height != lastHeight
                    || Screen.fullScreen != lastFullscreen)
                {
                    lastWidth = Screen.width;
                    lastHeight = Screen.height;
                    lastFullscreen = Screen.fullScreen;
                    stableSince = Time.realtimeSinceStartup;
                    stableFrames = 0;
                }
                else stableFrames++;
                // Both limits must pass: at 60 fps the 0.5 s rule dominates (about 30 frames),
                // while at 4 fps the four frames take a full second.
                if (ready && stableFrames >= 4 && Time.realtimeSinceStartup - stableSince >= 0.5f)
                    break;
                yield return null;
            }

            // Leaving the wait because a run started, or because the plugin state changed, ends
            // quietly without a log line.
            if (!NormalLanStartup())
            {
                Destroy(this);
                yield break;
            }
            if (!NativeReady() || Time.realtimeSinceStartup >= deadline)
            {
                Write("GT_DISPLAY_RESTORE_SKIPPED native startup was not ready within 30 seconds");
                Destroy(this);
                yield break;
            }

            // When no resize was requested, RestoreOnce has already refreshed the viewport once,
            // so the settle pass is skipped.
            if (RestoreOnce())
            {
                // The resize is deliberately requested on one ready frame. Give the OS/driver a
                // bounded settle window before reading the viewport, so this compatibility path
                // remains robust if a slower GPU/driver reports the final size a little later.
                float settleDeadline = Mathf.Min(deadline, Time.realtimeSinceStartup + 3f);
                stableSince = Time.realtimeSinceStartup;
                stableFrames = 0;
                lastWidth = Screen.width;
                lastHeight = Screen.height;
                lastFullscreen = Screen.fullScreen;
                while (Time.realtimeSinceStartup < settleDeadline && NormalLanStartup())
                {
                    if (!NativeReady() || Screen.width != lastWidth || Screen.height != lastHeight
                        || Screen.fullScreen != lastFullscreen)
                    {
                        lastWidth = Screen.width;
                        lastHeight = Screen.height;
                        lastFullscreen = Screen.fullScreen;
                        stableSince = Time.realtimeSinceStartup;
                        stableFrames = 0;
                    }
                    else stableFrames++;
                    // No separate readiness check is needed here, because a frame that is not
                    // ready resets stableFrames to zero.
                    if (stableFrames >= 4 && Time.realtimeSinceStartup - stableSince >= 0.25f)
                        break;
                    yield return null;
                }
                // Runs even if the settle window ran out before the size stopped changing, as long
                // as the game is still ready.
                if (NormalLanStartup() && NativeReady()) RefreshSafely();
            }
            Destroy(this);
        }

        private bool RestoreOnce()
        {
            try
            {
                GameOptions options = GameManager.Options;
                int targetWidth = options.preferredResolutionX;
                int targetHeight = options.preferredResolutionY;
                GameOptions.PreferredFullscreenMode mode = options.CurrentPreferredFullscreenMode;
                if (mode == GameOptions.PreferredFullscreenMode.BORDERLESS)
                {
                    // Borderless mode targets the monitor's current resolution rather than the
                    // stored preferred size.
                    targetWidth = Screen.currentResolution.width;
                    targetHeight = Screen.currentResolution.height;
                }
                // A resize is only requested when the fullscreen state already agrees with the
                // preferred mode; for example, a FULLSCREEN preference in a windowed game gives
                // reapply=false. Because Screen.fullScreen is passed back unchanged, the call
                // never toggles fullscreen.
                bool fullscreenMatches = Screen.fullScreen == (mode == GameOptions.PreferredFullscreenMode.FULLSCREEN);
                // Accepts widths and heights from 51 through 50000.
                bool validTarget = targetWidth > 50 && targetHeight > 50
                    && targetWidth <= 50000 && targetHeight <= 50000;
                bool reapply = fullscreenMatches && validTarget
                    && (targetWidth != Screen.width || targetHeight != Screen.height);
                Write("GT_DISPLAY_RESTORE screen=" + Screen.width + "x" + Screen.height
                    + " fullscreen=" + Screen.fullScreen
                    + " preferred=" + options.preferredResolutionX + "x" + options.preferredResolutionY
                    + " mode=" + mode + " reapply=" + reapply);
                if (reapply)
                    GameManager.Instance.DoSetResolution(targetWidth, targetHeight, Screen.fullScreen);
                // Refreshes right away even without a resize; after a resize the refresh may run
                // before the new size takes effect, which is why Start refreshes again later.
                RefreshViewport();
                return reapply;
            }
            catch (Exception ex)
            {
                // Any failure, including one in RefreshViewport, is logged and returns false, so
                // Start skips the settle pass and destroys the component.
                Write("GT_DISPLAY_RESTORE_SKIPPED " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Guards only the second refresh from Start; the first one is covered by the catch in
        /// RestoreOnce.
        /// </summary>
        private void RefreshSafely()
        {
            try { RefreshViewport(); }
            catch (Exception ex)
            { Write("GT_DISPLAY_RESTORE_REFRESH_SKIPPED " + ex.GetBaseException().Message); }
        }

        private void RefreshViewport()
        {
            GameOptions options = GameManager.Options;
            GameOptions.PreferredFullscreenMode mode = options.CurrentPreferredFullscreenMode;
            Camera gameCamera = GameManager.Instance.MainCameraController.Camera;
            // The rect is captured only for the log line, so the before and after values can be
            // compared.
            Rect rectBefore = gameCamera.rect;
            try
            {
                Pixelator pixelator = Pixelator.Instance;
                BraveCameraUtility.MaintainCameraAspect(gameCamera);
                BraveCameraUtility.MaintainCameraAspect(pixelator.GetComponent<Camera>());
                if (pixelator.slavedCameras != null)
                    foreach (Camera slaved in pixelator.slavedCameras)
                        if (slaved != null) BraveCameraUtility.MaintainCameraAspect(slaved);
                if (CheckPixelatorSize != null) CheckPixelatorSize.Invoke(pixelator, null);
                dfGUIManager.ForceResolutionUpdates();
                GameUIRoot.Instance.UpdateScale();
            }
            finally { options.CurrentPreferredFullscreenMode = mode; }
            Write("GT_DISPLAY_RESTORE_REFRESH screen=" + Screen.width + "x" + Screen.height
                + " rectBefore=" + rectBefore + " rectAfter=" + gameCamera.rect);
        }

        private void Write(string message)
        {
            // Without a logger, messages are dropped.
            if (log != null) log(message);
        }
    }
}
