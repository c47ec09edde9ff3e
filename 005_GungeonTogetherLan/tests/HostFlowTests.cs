using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
    /// The plugin as the host in this process's world; the test plays the guest with a transport of
    /// its own, speaking the session's messages.
    /// </summary>
    public class HostFlowTests
    {
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            return port;
        }

        [Fact]
        public void HostStartsTheRunStreamsTakesInputAndAnnouncesTheNextFloor()
        {
            string root = HostWorldTests.NewGameRoot();
            Paths.SetGameRoot(root, Path.Combine(root, "lan-profile", "BepInEx"));
            var received = new List<byte[]>();
            using (var guest = new LanTransport())
            try
            {
                string game = HostWorldTests.StartLanPlugin(guest);
                int port = FreePort();
                EngineLoop.Type(3, port.ToString()); EngineLoop.Frame();
                EngineLoop.Type(4, "room-code"); EngineLoop.Frame();
                EngineLoop.Click("HOST"); EngineLoop.Frame();
                guest.PacketReceived += received.Add;
                guest.ConnectedEvent += () => guest.Send(new LobbyChoice { Character = 3 }.Encode());
                guest.Join("127.0.0.1", port, "room-code", game);
                DungeonPlugin plugin = DungeonPlugin.Instance;
                Assert.True(HostWorldTests.FramesUntil(() => plugin.Session != null && plugin.Session.GuestChoiceReceived, guest));
                DungeonSession session = plugin.Session;
                Assert.Equal(3, session.GuestCharacter);
                // Start: player two is made from the guest's pick and the first floor is built from the seed.
                EngineLoop.Click("START SYNCHRONIZED DUNGEON (host only)");
                Assert.True(HostWorldTests.FramesUntil(() => received.Exists(b => b[0] == (byte)DungeonMessage.Level), guest, 30));
                LevelCommand level = LevelCommand.Decode(received.Find(b => b[0] == (byte)DungeonMessage.Level));
                Assert.Equal(1, level.Epoch); Assert.Equal(3, level.GuestCharacter); Assert.Equal("tt_castle", level.Scene);
                Assert.Equal(DungeonSession.RunPhase.AwaitingClient, session.Phase);
                Assert.Equal(3, CharacterCatalog.FromIdentity(GameManager.Instance.SecondaryPlayer.characterIdentity.ToString()));
                guest.Send(Wire.Write(DungeonMessage.Ready, w => { w.Write(1); w.Write(level.LayoutHash); }));
                Assert.True(HostWorldTests.FramesUntil(() => session.Phase == DungeonSession.RunPhase.Running, guest));
                // The host streams its world, each sprite collection defined before the snapshot that uses it.
                Assert.True(HostWorldTests.FramesUntil(() => received.Exists(b => b[0] == (byte)DungeonMessage.Snapshot), guest));
                int firstSnapshot = received.FindIndex(b => b[0] == (byte)DungeonMessage.Snapshot);
                WorldSnapshot snapshot = WorldSnapshot.Decode(received[firstSnapshot]);
                Assert.NotEmpty(snapshot.Sprites);
                Assert.True(received.FindIndex(b => b[0] == (byte)DungeonMessage.Collection) < firstSnapshot);
                // The guest's input drives player two on the host.
                PlayerController two = GameManager.Instance.SecondaryPlayer;
                float start = two.transform.position.x; uint sequence = 0;
                Assert.True(HostWorldTests.FramesUntil(() => { guest.Send(new RemoteInput { Epoch = 1, Sequence = ++sequence, MoveX = 1, AimX = 1 }.Encode()); return two.transform.position.x > start + 1; }, guest, 5));
                // The next floor: a new epoch and seed are announced once it is built.
                int before = received.Count;
                GameManager.Instance.LoadNextLevel();
                Assert.True(HostWorldTests.FramesUntil(() => received.FindIndex(before, b => b[0] == (byte)DungeonMessage.Level) >= 0, guest, 30));
                LevelCommand next = LevelCommand.Decode(received[received.FindIndex(before, b => b[0] == (byte)DungeonMessage.Level)]);
                Assert.Equal(2, next.Epoch); Assert.NotEqual(level.Seed, next.Seed); Assert.Equal(2, session.Epoch);
                // The guest stopping ends the run on the host.
                guest.Send(Wire.Write(DungeonMessage.Stop, w => w.Write("bye")));
                Assert.True(HostWorldTests.FramesUntil(() => session.Phase == DungeonSession.RunPhase.Fault, guest));
                Assert.Equal("Friend stopped: bye", session.Status);
            }
            finally { EngineLoop.Shutdown(); }
        }
    }
}
