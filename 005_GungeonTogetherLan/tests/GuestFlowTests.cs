using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GungeonTogether.Lan;
using UnityEngine.StandIn;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>
    /// The plugin as the guest in this process's world; the test plays the host with a transport of
    /// its own, speaking the session's messages.
    /// </summary>
    public class GuestFlowTests
    {
        [Fact]
        public void GuestJoinsChoosesFollowsTheLevelAndStopsOnADifferentLayout()
        {
            string root = HostWorldTests.NewGameRoot();
            Paths.SetGameRoot(root, Path.Combine(root, "lan-profile", "BepInEx"));
            var received = new List<byte[]>();
            using (var host = new LanTransport())
            try
            {
                string game = HostWorldTests.StartLanPlugin(host);
                host.PacketReceived += received.Add;
                host.Host("127.0.0.1", 0, "room-code", game);
                EngineLoop.Type(3, host.BoundPort.ToString()); EngineLoop.Frame();
                EngineLoop.Type(4, "room-code"); EngineLoop.Frame();
                EngineLoop.Click(">"); EngineLoop.Frame();
                EngineLoop.Click("JOIN BY IP"); EngineLoop.Frame();
                // Character choice: the guest sends its pick as soon as the link is up.
                Assert.True(HostWorldTests.FramesUntil(() => received.Count > 0, host));
                Assert.Equal(1, LobbyChoice.Decode(received[0]).Character);
                DungeonSession session = DungeonPlugin.Instance.Session;
                Assert.False(session.IsHost);
                // The host's level command: the guest builds the floor from the seed and checks the layout.
                host.Send(new LevelCommand { Epoch = 1, Seed = 12345, Scene = "tt_castle", LayoutHash = new string('0', 64), HostCharacter = 2, GuestCharacter = 1 }.Encode());
                Assert.True(HostWorldTests.FramesUntil(() => session.Phase == DungeonSession.RunPhase.Fault, host));
                Assert.Equal("tt_castle", GameManager.Instance.GetLastLoadedLevelDefinition().dungeonSceneName);
                Assert.StartsWith("Dungeon layouts differ.", session.Status);
                Assert.True(HostWorldTests.FramesUntil(() => received.Exists(b => b[0] == (byte)DungeonMessage.Stop), host));
                // Load gate: in a run, the guest cannot load a level on its own.
                Assert.False(session.CanClientLoadLevel);
                GameManager.Instance.LoadNextLevel();
                for (int i = 0; i < 10; i++) EngineLoop.Frame();
                Assert.False(GameManager.Instance.IsLoadingLevel);
                Assert.Equal("tt_castle", GameManager.Instance.GetLastLoadedLevelDefinition().dungeonSceneName);
                // Back in the lobby, the guest follows the host's next run, which starts again at epoch 1.
                session.Dispose();
                host.Send(new LevelCommand { Epoch = 1, Seed = 777, Scene = "tt_castle", LayoutHash = new string('0', 64), HostCharacter = 2, GuestCharacter = 1 }.Encode());
                Assert.True(HostWorldTests.FramesUntil(() => session.Phase != DungeonSession.RunPhase.Lobby, host, 5), "the next run's level is loaded");
            }
            finally { EngineLoop.Shutdown(); }
        }

        [Fact]
        public void AFlippedSpriteIsDrawnFlippedOnTheGuest()
        {
            try
            {
                HostWorldTests.Boot();
                tk2dBaseSprite body = GameManager.Instance.PrimaryPlayer.sprite;
                body.FlipX = true;
                SpriteReplication host = new SpriteReplication(), guest = new SpriteReplication();
                guest.Enqueue(host.Capture(1, 1, b => guest.Define(CollectionInfo.Decode(b))));
                guest.Render(UnityEngine.Time.realtimeSinceStartup + 1);
                tk2dBaseSprite proxy = Array.Find(UnityEngine.Object.FindObjectsOfType<tk2dBaseSprite>(), s => s.name == "GT_NetworkSprite_" + body.GetInstanceID());
                Assert.True(proxy.transform.localScale.x * proxy.scale.x < 0, "the proxy faces the way the host's sprite faces");
            }
            finally { EngineLoop.Shutdown(); }
        }
    }
}
