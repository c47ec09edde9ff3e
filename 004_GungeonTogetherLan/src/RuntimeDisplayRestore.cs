/*
 * During a normal LAN startup outside a run, this code waits once per process for the game's
 * display to settle. It then re-applies the preferred resolution and refreshes camera viewports
 * and UI scale. Attach adds the component, and its Start coroutine polls readiness and screen
 * state each frame until both hold steady, then calls RestoreOnce. When RestoreOnce resized the
 * window, the coroutine waits briefly again before a second refresh, then destroys the component.
 */
using System;
using System.Reflection;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    internal sealed class RuntimeDisplayRestore : MonoBehaviour
    {
        private static readonly MethodInfo CheckPixelatorSize =
            AccessTools.Method(typeof(Pixelator), "CheckSize");
        /// <summary>
        /// Set by the first successful Attach and never cleared, so later calls add no further
        /// component.
        /// </summary>
        private static bool scheduled;
        private Action<string> log;

        internal static void Attach(GameObject owner, Action<string> logger)
        {
            if (scheduled || owner == null || !NormalLanStartup()) return;
            scheduled = true;
            RuntimeDisplayRestore restore = owner.AddComponent<RuntimeDisplayRestore>();
            restore.log = logger;
        }

        /// <summary>
        /// Restoring applies only to this startup case; once a run begins or the plugin is gone,
        /// the coroutine stops.
        /// </summary>
        private static bool NormalLanStartup()
        {
            DungeonPlugin plugin = DungeonPlugin.Instance;
            return plugin != null && !plugin.IsSmoke && plugin.UsesSeparateProfile &&
                (plugin.Session == null || !plugin.Session.InRun);
        }

        /// <summary>
        /// Ready means no level load or return to the breach is under way, the dungeon, main camera
        /// and pixelator camera exist, and the screen is larger than 50 by 50 pixels.
        /// </summary>
        private static bool NativeReady()
        {
            if (!GameManager.HasInstance || GameManager.Options == null ||
                Pixelator.Instance == null || GameUIRoot.Instance == null)
                return false;
            GameManager manager = GameManager.Instance;
            return !manager.IsLoadingLevel && !BraveUtility.isLoadingLevel &&
                !GameManager.IsReturningToBreach && manager.Dungeon != null &&
                manager.MainCameraController != null && manager.MainCameraController.Camera != null &&
                Pixelator.Instance.GetComponent<Camera>() != null &&
                Screen.width > 50 && Screen.height > 50;
        }

        private IEnumerator Start()
        {
            // The wait ends only when the game is ready and screen size and fullscreen state have
            // stayed the same for at least 4 frames and 0.5 seconds; any change restarts both
            // counts. At 60 frames per second the half-second dominates (about 30 frames); at 4
            // frames per second the frame count does, taking about one second.
            const float pollLimitSeconds = 30f;
            const float stableSeconds = 0.5f;
            const int stableFrames = 4;
            float deadline = Time.realtimeSinceStartup + pollLimitSeconds;
            float stableSince = Time.realtimeSinceStartup;
            int lastWidth = Screen.width, lastHeight = Screen.height, stable = 0;
            bool lastFullscreen = Screen.fullScreen;
            while (Time.realtimeSinceStartup < deadline && NormalLanStartup())
            {
                bool ready = NativeReady();
                if (!ready || Screen.width != lastWidth || Screen.height != lastHeight ||
                    Screen.fullScreen != lastFullscreen)
                {
                    lastWidth = Screen.width; lastHeight = Screen.height;
                    lastFullscreen = Screen.fullScreen;
                    stableSince = Time.realtimeSinceStartup; stable = 0;
                }
                else stable++;
                if (ready && stable >= stableFrames &&
                    Time.realtimeSinceStartup - stableSince >= stableSeconds) break;
                yield return null;
            }

            if (!NormalLanStartup())
            {
                Destroy(this);
                yield break;
            }
            // Reaching the deadline without a stable ready state skips the restore and only logs
            // why.
            if (!NativeReady() || Time.realtimeSinceStartup >= deadline)
            {
                Write("GT_DISPLAY_RESTORE_SKIPPED native startup was not ready within " +
                    pollLimitSeconds.ToString("0.###") + " seconds");
                Destroy(this);
                yield break;
            }

            // A settle wait and second refresh follow only when RestoreOnce actually changed the
            // resolution; that wait lasts at most 3 seconds and never runs past the original
            // deadline.
            if (RestoreOnce())
            {
                const float settleSeconds = 3f;
                const float settleStableSeconds = 0.25f;
                const int settleStableFrames = 4;
                float settleDeadline = Mathf.Min(
                    deadline, Time.realtimeSinceStartup + settleSeconds);
                stableSince = Time.realtimeSinceStartup;
                stable = 0;
                lastWidth = Screen.width; lastHeight = Screen.height;
                lastFullscreen = Screen.fullScreen;
                while (Time.realtimeSinceStartup < settleDeadline && NormalLanStartup())
                {
                    if (!NativeReady() || Screen.width != lastWidth ||
                        Screen.height != lastHeight || Screen.fullScreen != lastFullscreen)
                    {
                        lastWidth = Screen.width; lastHeight = Screen.height;
                        lastFullscreen = Screen.fullScreen;
                        stableSince = Time.realtimeSinceStartup; stable = 0;
                    }
                    else stable++;
                    if (stable >= settleStableFrames &&
                        Time.realtimeSinceStartup - stableSince >= settleStableSeconds) break;
                    yield return null;
                }
                if (NormalLanStartup() && NativeReady()) RefreshSafely();
            }
            Destroy(this);
        }

        private bool RestoreOnce()
        {
            try
            {
                GameOptions options = GameManager.Options;
                int width = options.preferredResolutionX, height = options.preferredResolutionY;
                GameOptions.PreferredFullscreenMode mode = options.CurrentPreferredFullscreenMode;
                // Borderless mode targets the monitor's current resolution instead of the stored
                // preferred size.
                if (mode == GameOptions.PreferredFullscreenMode.BORDERLESS)
                {
                    width = Screen.currentResolution.width;
                    height = Screen.currentResolution.height;
                }
                bool desiredFullscreen = mode == GameOptions.PreferredFullscreenMode.FULLSCREEN;
                bool validSize = width > 50 && height > 50 && width <= 50000 && height <= 50000;
                // The size is re-applied only when each side is 51 to 50000 pixels, the fullscreen
                // state already matches the preferred mode, and the size differs. For example, a
                // preferred windowed 1920x1080 on a 1280x720 window gives reapply true, keeping
                // the current fullscreen flag.
                bool reapply = validSize && Screen.fullScreen == desiredFullscreen &&
                    (width != Screen.width || height != Screen.height);
                Write("GT_DISPLAY_RESTORE screen=" + Screen.width + "x" + Screen.height +
                    " fullscreen=" + Screen.fullScreen + " preferred=" +
                    options.preferredResolutionX + "x" + options.preferredResolutionY +
                    " mode=" + mode + " reapply=" + reapply);
                if (reapply)
                {
                    GameManager.Instance.DoSetResolution(width, height, Screen.fullScreen);
                }
                // The viewport is refreshed even when nothing was re-applied.
                RefreshViewport();
                return reapply;
            }
            catch (Exception error)
            {
                Write("GT_DISPLAY_RESTORE_SKIPPED " + error.GetBaseException().Message);
                return false;
            }
        }

        private void RefreshSafely()
        {
            try { RefreshViewport(); }
            catch (Exception error)
            {
                Write("GT_DISPLAY_RESTORE_REFRESH_SKIPPED " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Recomputes the aspect rectangles of the main camera, the pixelator camera and every
        /// non-null slaved camera, calls the pixelator's private CheckSize when found, and forces
        /// the UI to rescale. The stored preferred fullscreen mode is put back afterwards, whatever
        /// these calls did to it.
        /// </summary>
        private void RefreshViewport()
        {
            GameOptions options = GameManager.Options;
            GameOptions.PreferredFullscreenMode mode = options.CurrentPreferredFullscreenMode;
            Camera main = GameManager.Instance.MainCameraController.Camera;
            Rect before = main.rect;
            try
            {
                Pixelator pixelator = Pixelator.Instance;
                BraveCameraUtility.MaintainCameraAspect(main);
                BraveCameraUtility.MaintainCameraAspect(
                    pixelator.GetComponent<Camera>());
                if (pixelator.slavedCameras != null)
                {
                    for (int i = 0; i < pixelator.slavedCameras.Count; i++)
                    {
                        Camera slaved = pixelator.slavedCameras[i];
                        if (slaved != null) BraveCameraUtility.MaintainCameraAspect(slaved);
                    }
                }
                if (CheckPixelatorSize != null) CheckPixelatorSize.Invoke(pixelator, null);
                dfGUIManager.ForceResolutionUpdates();
                GameUIRoot.Instance.UpdateScale();
            }
            finally
            {
                options.CurrentPreferredFullscreenMode = mode;
            }
            Write("GT_DISPLAY_RESTORE_REFRESH screen=" + Screen.width + "x" + Screen.height +
                " rectBefore=" + before + " rectAfter=" + main.rect);
        }

        private void Write(string message)
        {
            // Messages are dropped when Attach was given no logger.
            if (log != null) log(message);
        }
    }
}
