using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>
    /// The host's side of a LAN run in this process: the plugin's own menu creates the room and starts
    /// the run; the guest's end is a LanTransport that joins the room and sends its character choice.
    /// </summary>
    public class LanRunTests
    {
        static string Field(int n) { return EngineLoop.GuiLines.Select(l => l.Trim()).First(l => l.StartsWith("TextField #" + n + ": ")).Substring(("TextField #" + n + ": ").Length); }
        static bool Drawn(string text) { return EngineLoop.GuiLines.Any(l => l.Contains(text)); }

        [Fact]
        public void InALanRunTheHostRegeneratesTheChosenGuestAndCountsSynergiesPerOwner()
        {
            new RunOwnershipTests().OwnershipMarkersHoldTheirData(); // boots the game
            DungeonPlugin plugin = World.Plugin;
            EngineLoop.Click("NETWORK CO-OP");
            Assert.True(World.RunUntil(() => Drawn("Button [CREATE ROOM]"), 20), string.Join("\n", EngineLoop.GuiLines));
            int port = int.Parse(Field(2));
            string code = Field(3);
            string fingerprint = Regex.Match(World.Text, "GT_DUNGEON_READY [^;]+;[^\\n]*game=([0-9a-f]+)").Groups[1].Value;
            EngineLoop.Click("CREATE ROOM");
            Assert.True(World.RunUntil(() => Drawn("WAITING FOR CONNECTION"), 30), World.Text);

            LanTransport guest = new LanTransport(() => Time.realtimeSinceStartup);
            try
            {
                guest.ConnectedEvent += () => guest.Send(new LobbyChoice { Character = 2 }.Encode());
                guest.Join("127.0.0.1", port, code, fingerprint);
                Assert.True(World.RunUntil(() => { guest.Poll(); guest.FlushPending(); return plugin.Session != null && plugin.Session.GuestChoiceReceived; }, 20), World.Text);
                EngineLoop.Click("START RUN");
                Assert.True(World.RunUntil(() => { guest.Poll(); guest.FlushPending(); return plugin.Session.InRun && !GameManager.Instance.IsLoadingLevel; }, 30), World.Text);
                Assert.True(NativeRunOwnership.Active);
                Assert.True(plugin.Session.IsHost);
                Assert.Equal(2, plugin.Session.GuestCharacter);

                // Synergies count only the owner's pickups on the host: the host's scope and the guest's
                // medkit no longer complete the first-aid synergy together.
                PlayerController host = GameManager.Instance.PrimaryPlayer, second = GameManager.Instance.SecondaryPlayer;
                RunOwnershipTests.SplitFirstAid(host, second);
                GameManager.Instance.SynergyManager.RebuildSynergies(host, -1);
                Assert.DoesNotContain(1, host.ActiveExtraSynergies);
                host.stats.RecalculateStatsInternal(host);
                Assert.Equal(1f, host.stats.MovementSpeedMultiplier, 3);
                // With the missing pickup as the additional id it is available to the owner.
                GameManager.Instance.SynergyManager.RebuildSynergies(host, 21);
                Assert.Contains(1, host.ActiveExtraSynergies);

                // A regenerated second player is the character chosen in the LAN lobby, whatever the
                // game or another plugin chose.
                Object.Destroy(second.gameObject);
                GameManager.Instance.SecondaryPlayer = null;
                World.Frames(1);
                GameManager.CoopPlayerPrefabForNewGame = NativeWorld.CharacterPrefab(3);
                GameManager.Instance.Dungeon.GeneratePlayerIfNecessary(null);
                Assert.Equal(CharacterCatalog.Identity(2), GameManager.Instance.SecondaryPlayer.characterIdentity.ToString());

                // The other plugin's hook runs the original generation without its own override.
                GameObject other = NativeWorld.CharacterPrefab(4);
                Gunfiguration.QoLConfig.CoopCharacterOverride = other;
                int calls = 0;
                Gunfiguration.QoLConfig.OnGeneratePlayerIfNecessary((d, m) => calls++, GameManager.Instance.Dungeon, null);
                Gunfiguration.QoLConfig.CoopCharacterOverride = null;
                Assert.Equal(1, calls);
                Assert.NotSame(other, GameManager.CoopPlayerPrefabForNewGame);
            }
            finally
            {
                guest.Dispose();
                World.RunUntil(() => plugin.Session == null || !NativeRunOwnership.Active, 10);
                if (!Drawn("DISCONNECT / FOYER")) EngineLoop.PressKeys(KeyCode.LeftControl, KeyCode.P);
                World.Frames(2);
                EngineLoop.Click("DISCONNECT / FOYER");
                World.RunUntil(() => plugin.Session == null && GameManager.Instance.IsFoyer && !GameManager.Instance.IsLoadingLevel && GameManager.Instance.PrimaryPlayer != null, 30);
            }
            Assert.False(NativeRunOwnership.Active);
        }
    }
}
