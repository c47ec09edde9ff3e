using System.Linq;
using System.Text.RegularExpressions;
using GungeonTogether.Lan;
using UnityEngine;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    public class DisplayRestoreTests
    {
        const string LanProfile = "[Profile]\nSaveProfileMode = LAN\n";

        // The normal LAN start: the player's preferred 1024x768 differs from the 1280x720 window.
        static void RestoreFinished()
        {
            if (World.Plugin == null)
            {
                World.Start(LanProfile);
                GameManager.Options.preferredResolutionX = 1024;
                GameManager.Options.preferredResolutionY = 768;
            }
            // Done once the one-shot component has removed itself after its last refresh.
            Assert.True(World.RunUntil(() => World.Text.Contains("GT_DISPLAY_RESTORE_REFRESH ")
                && World.Plugin.GetComponent<RuntimeDisplayRestore>() == null, 20), World.Text);
        }

        static int Count(string pattern) { return Regex.Matches(World.Text, pattern).Count; }

        [Fact]
        public void NormalLanStartReappliesThePreferredResolutionOnceAndRefreshesTheView()
        {
            RestoreFinished();
            Assert.True(World.Plugin.UsesSeparateProfile);
            Assert.Contains("GT_DISPLAY_RESTORE screen=1280x720 fullscreen=False preferred=1024x768 mode=WINDOWED reapply=True", World.Text);
            Assert.Equal(1, Count("GT_DISPLAY_RESTORE screen="));
            Assert.Equal(1024, Screen.width);
            Assert.Equal(768, Screen.height);
            Assert.False(Screen.fullScreen);
            // The refresh ran: the pixelator was re-sized by CheckSize, the UI scale follows the height,
            // and the preferred mode is kept.
            Assert.Equal(1024, Pixelator.Instance.RenderWidth);
            Assert.Equal(2f, GameUIRoot.Instance.Scale);
            Assert.Equal(new Vector2(1024, 768), Object.FindObjectOfType<dfGUIManager>().RenderResolution);
            Assert.Equal(GameOptions.PreferredFullscreenMode.WINDOWED, GameManager.Options.CurrentPreferredFullscreenMode);
            // Refreshed right after the resize request and again once the new size had settled.
            Assert.Equal(2, Count("GT_DISPLAY_RESTORE_REFRESH "));
            Assert.Contains("GT_DISPLAY_RESTORE_REFRESH screen=1024x768", World.Text);
            // The one-shot component is gone.
            Assert.True(World.Plugin.GetComponent<RuntimeDisplayRestore>() == null);
        }

        [Fact]
        public void ASecondAttachInTheSameProcessDoesNothing()
        {
            RestoreFinished();
            int before = Count("GT_DISPLAY_RESTORE");
            GameManager.Options.preferredResolutionX = 800;
            GameManager.Options.preferredResolutionY = 600;
            RuntimeDisplayRestore.Attach(World.Plugin.gameObject, s => World.Log.Append(s).Append('\n'));
            Assert.True(World.Plugin.GetComponent<RuntimeDisplayRestore>() == null);
            World.Frames(30);
            Assert.Equal(before, Count("GT_DISPLAY_RESTORE"));
            Assert.Equal(1024, Screen.width);
            GameManager.Options.preferredResolutionX = 1024;
            GameManager.Options.preferredResolutionY = 768;
        }

        [Fact]
        public void AttachWithoutAnOwnerDoesNothing()
        {
            RestoreFinished();
            RuntimeDisplayRestore.Attach(null, null);
            World.Frames(5);
            Assert.Equal(1, Count("GT_DISPLAY_RESTORE screen="));
        }
    }
}
