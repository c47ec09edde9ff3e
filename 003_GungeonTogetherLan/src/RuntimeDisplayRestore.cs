/*
 * A single-use component added during a normal LAN startup waits until the level, cameras and UI
 * exist and the screen has stopped changing. It then compares the real screen size with the
 * preferred resolution in the game options. The Start coroutine drives every step: a stability
 * wait of up to 30 seconds, then RestoreOnce, which may request a new resolution and always
 * refreshes the viewport. If a resolution was requested, a shorter settle wait follows and
 * RefreshSafely refreshes the viewport again. The component destroys itself on every path out of
 * Start, and all messages go to the logger given to Attach.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    // After the first level instance exists and the screen has settled, the preferred resolution can still differ from the actual
    // screen size. Reapply the preferred resolution once, then refresh the main camera, the pixelator and its slaved cameras,
    // validate with Pixelator.CheckSize and update the GUI scale, keeping the preferred fullscreen mode as it was.
    internal sealed class RuntimeDisplayRestore : MonoBehaviour
    {
        /// <summary>
        /// Static, so it stays set after the component destroys itself; once set, Attach never
        /// schedules again in this process, even when the restore was skipped.
        /// </summary>
        private static bool scheduled;
        private Action<string> log;
        /// <summary>
        /// Looked up by name; when the lookup yields null, RefreshViewport skips the size check.
        /// </summary>
        private static readonly MethodInfo CheckPixelatorSize = AccessTools.Method(typeof(Pixelator), "CheckSize");

        internal static void Attach(GameObject owner, Action<string> logger)
        {
            // Returns before setting the flag, so a rejected call does not block a later one.
            if (scheduled || owner == null || !NormalLanStartup())
                return;
            scheduled = true;
            owner.AddComponent<RuntimeDisplayRestore>().log = logger;
        }

        private static bool NormalLanStartup()
        {
            var plugin = DungeonPlugin.Instance;
            // Normal means a plugin instance exists, IsSmoke is false, UsesSeparateProfile is
            // true, and there is either no session or one that is not in a run.
            return plugin != null && !plugin.IsSmoke && plugin.UsesSeparateProfile && (plugin.Session == null || !plugin.Session.InRun);
        }

        private static bool NativeReady()
        {
            // Every condition must hold; the 50-pixel floor rejects a degenerate window size.
            return GameManager.HasInstance && GameManager.Options != null &&
                Pixelator.Instance != null && GameUIRoot.Instance != null &&
                !GameManager.Instance.IsLoadingLevel && !BraveUtility.isLoadingLevel && !GameManager.IsReturningToBreach &&
                GameManager.Instance.Dungeon != null && GameManager.Instance.MainCameraController != null &&
                GameManager.Instance.MainCameraController.Camera != null &&
                Pixelator.Instance.GetComponent<Camera>() != null &&
                Screen.width > 50 && Screen.height > 50;
        }

        private System.Collections.IEnumerator Start()
        {
            // realtimeSinceStartup is unscaled, so pausing or time scaling does not stretch these
            // waits.
            var deadline = Time.realtimeSinceStartup + 30f;
            var lastChangeAt = Time.realtimeSinceStartup;
            int lastWidth = Screen.width, lastHeight = Screen.height, stableFrames = 0;
            bool lastFullscreen = Screen.fullScreen;
            while (Time.realtimeSinceStartup < deadline && NormalLanStartup())
            {
                var ready = NativeReady();
                // A frame that is not ready, or any change in width, height or fullscreen,
                // restarts the stability count and the quiet-time clock.
                if (!ready || Screen.width != lastWidth || Screen.height != lastHeight || Screen.fullScreen != lastFullscreen)
                {
                    lastWidth = Screen.width;
                    lastHeight = Screen.height;
                    lastFullscreen = Screen.fullScreen;
                    lastChangeAt = Time.realtimeSinceStartup;
                    stableFrames = 0;
                }
                else
                    ++stableFrames;
                // Both limits must pass: at 60 fps four stable frames take about 67 ms, so the
                // half-second quiet time is usually the one that decides.
                if (ready && stableFrames >= 4 && Time.realtimeSinceStartup - lastChangeAt >= 0.5f)
                    break;
                yield return null;
            }
            // Startup stopped being normal, for example because a run began, so the component
            // quits without logging.
            if (!NormalLanStartup())
            {
                UnityEngine.Object.Destroy(this);
                yield break;
            }
            // Reaching the deadline counts as a skip even if the game became ready on that last
            // frame.
            if (!NativeReady() || Time.realtimeSinceStartup >= deadline)
            {
                Write("GT_DISPLAY_RESTORE_SKIPPED native startup was not ready within 30 seconds");
                UnityEngine.Object.Destroy(this);
                yield break;
            }
            if (RestoreOnce())
            {
                // The settle window is at most 3 seconds and never extends past the original
                // 30-second deadline.
                var settleDeadline = Mathf.Min(deadline, Time.realtimeSinceStartup + 3f);
                lastChangeAt = Time.realtimeSinceStartup;
                stableFrames = 0;
                lastWidth = Screen.width;
                lastHeight = Screen.height;
                lastFullscreen = Screen.fullScreen;
                while (Time.realtimeSinceStartup < settleDeadline && NormalLanStartup())
                {
                    if (!NativeReady() || Screen.width != lastWidth || Screen.height != lastHeight || Screen.fullScreen != lastFullscreen)
                    {
                        lastWidth = Screen.width;
                        lastHeight = Screen.height;
                        lastFullscreen = Screen.fullScreen;
                        lastChangeAt = Time.realtimeSinceStartup;
                        stableFrames = 0;
                    }
                    else
                        ++stableFrames;
                    // Only a quarter second of quiet is needed here; a not-ready frame resets the
                    // count, so four stable frames also imply readiness.
                    if (stableFrames >= 4 && Time.realtimeSinceStartup - lastChangeAt >= 0.25f)
                        break;
                    yield return null;
                }
                if (NormalLanStartup() && NativeReady())
                    RefreshSafely();
            }
            UnityEngine.Object.Destroy(this);
        }

        private bool RestoreOnce()
        {
            try
            {
                var options = GameManager.Options;
                var width = options.preferredResolutionX;
                var height = options.preferredResolutionY;
                var mode = options.CurrentPreferredFullscreenMode;
                // In borderless mode the target is the monitor's current resolution rather than
                // the stored preferred values.
                if (mode == GameOptions.PreferredFullscreenMode.BORDERLESS)
                {
                    width = Screen.currentResolution.width;
                    height = Screen.currentResolution.height;
                }
                // FULLSCREEN expects Screen.fullScreen to be true and every other mode, including
                // borderless, expects false; when they disagree, nothing is reapplied.
                var modeMatches = Screen.fullScreen == (mode == GameOptions.PreferredFullscreenMode.FULLSCREEN);
                // Each dimension must lie between 51 and 50000, so for example a stored 0x0 never
                // triggers a reapply.
                var reported = width > 50 && height > 50 && width <= 50000 && height <= 50000;
                var mismatch = modeMatches && reported && (width != Screen.width || height != Screen.height);
                Write("GT_DISPLAY_RESTORE screen=" + Screen.width + "x" + Screen.height + " fullscreen=" +
                    Screen.fullScreen + " preferred=" + options.preferredResolutionX + "x" +
                    options.preferredResolutionY + " mode=" + mode + " reapply=" + mismatch);
                if (mismatch)
                    GameManager.Instance.DoSetResolution(width, height, Screen.fullScreen);
                RefreshViewport();
                // The viewport is refreshed either way, but only a requested change makes Start
                // run the settle wait and the second refresh.
                return mismatch;
            }
            catch (Exception error)
            {
                // GetBaseException unwraps the innermost error, such as one thrown inside the
                // reflective CheckSize call.
                Write("GT_DISPLAY_RESTORE_SKIPPED " + error.GetBaseException().Message);
                return false;
            }
        }

        private void RefreshSafely()
        {
            // Keeps an exception from escaping the coroutine and turns it into a log line.
            try { RefreshViewport(); }
            catch (Exception error) { Write("GT_DISPLAY_RESTORE_REFRESH_SKIPPED " + error.GetBaseException().Message); }
        }

        private void RefreshViewport()
        {
            var options = GameManager.Options;
            var mode = options.CurrentPreferredFullscreenMode;
            var camera = GameManager.Instance.MainCameraController.Camera;
            // Kept only so the log line can show the rectangle before and after.
            var oldRect = camera.rect;
            try
            {
                var pixelator = Pixelator.Instance;
                BraveCameraUtility.MaintainCameraAspect(camera);
                BraveCameraUtility.MaintainCameraAspect(pixelator.GetComponent<Camera>());
                if (pixelator.slavedCameras != null)
                    foreach (var slaved in pixelator.slavedCameras)
                        if (slaved != null)
                            BraveCameraUtility.MaintainCameraAspect(slaved);
                if (CheckPixelatorSize != null)
                    CheckPixelatorSize.Invoke(pixelator, null);
                dfGUIManager.ForceResolutionUpdates();
                GameUIRoot.Instance.UpdateScale();
            }
            finally
            {
                // Runs even if a step above throws, putting back the mode value read on entry.
                options.CurrentPreferredFullscreenMode = mode;
            }
            // Reached only when no exception was thrown; otherwise the caller's catch reports the
            // failure.
            Write("GT_DISPLAY_RESTORE_REFRESH screen=" + Screen.width + "x" + Screen.height + " rectBefore=" + oldRect + " rectAfter=" + camera.rect);
        }

        private void Write(string message)
        {
            // Without a logger, messages are dropped.
            if (log != null)
                log(message);
        }
    }
}
