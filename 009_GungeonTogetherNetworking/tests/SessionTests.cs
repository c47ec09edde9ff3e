using System;
using System.Text.RegularExpressions;
using GungeonTogether.Networking;
using GungeonTogether.Networking.Steam;
using UnityEngine.StandIn;
using Xunit;

public class SessionTests
{
    private static ulong NewId() { return 76561190000000000UL + (ulong)new Random().Next(1, 1000000) * 10; }

    [Fact]
    public void HostAcceptsAJoinAfterTheModCheck()
    {
        ulong hostId = NewId();
        using var host = new Instance(hostId, "--host");
        Assert.True(host.WaitFor("Gungeon Together ready"), host.Output);
        Assert.True(host.WaitFor("Hosting a session as " + hostId), host.Output);
        // Every patch of the plugin applied: the start logs no warning and no error.
        string start = host.Output;
        Assert.Contains("Installed 8 progress query patches", start);
        Assert.DoesNotContain("[Warning:", start);
        Assert.DoesNotContain("[Error:", start);
        using var client = new Instance(hostId + 1, "--join", hostId.ToString());
        Assert.True(client.WaitFor("Connected: host " + hostId + " accepted the join"), client.Output);
        Assert.True(host.WaitFor("Accepted " + (hostId + 1)), host.Output);
        // Both sides learn of the other player.
        Assert.True(host.WaitFor("Remote player " + (hostId + 1) + " joined"), host.Output);
        Assert.True(client.WaitFor("Remote player " + hostId + " joined"), client.Output);
        // The host gathers both profiles into the shared progress.
        Assert.True(host.WaitFor("Shared progress for 2 player(s)"), host.Output);
        // Leaving: the host drops the player, its body and its share of the progress.
        client.Dispose();
        Assert.True(host.WaitFor("Player " + (hostId + 1) + " left."), host.Output);
        Assert.True(host.WaitFor("Remote player " + (hostId + 1) + " left."), host.Output);
        Assert.True(host.WaitFor("Shared progress for 1 player(s)"), host.Output);
    }

    [Fact]
    public void HostRejectsAMismatchingManifestWithItsReason()
    {
        // This process hosts without the plugin loaded, so its manifest lacks the plugin that the
        // joining instance lists.
        NetworkManager.Instance.StartHost();
        try
        {
            ulong hostId = SteamReflectionHelper.GetLocalSteamId();
            Assert.NotEqual(0UL, hostId);
            using var client = new Instance(NewId(), "--join", hostId.ToString());
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline && !client.Output.Contains("Host rejected the join"))
            {
                EngineLoop.Frame();
                System.Threading.Thread.Sleep(10);
            }
            Assert.Contains("Host rejected the join: Mod mismatch at load position 1: host=(none), client=plugin:com.torvonor.gungeontogether@", client.Output);
            Assert.Equal(0, NetworkManager.Instance.Host.ClientCount);
        }
        finally { NetworkManager.Instance.Shutdown(); }
    }

    [Fact]
    public void ClientFollowsTheHostOntoItsFloorWithItsSeed()
    {
        ulong hostId = NewId();
        using var host = new Instance(hostId, "--host");
        Assert.True(host.WaitFor("Hosting a session as " + hostId), host.Output);
        using var client = new Instance(hostId + 1, "--join", hostId.ToString());
        host.Send("click NEW GAME");
        // The client leaves its title screen for the host's foyer by itself.
        Assert.True(client.WaitFor("Client world ready at"), client.Output);
        // The host takes the foyer's elevator (a gun that the join left on the floor may be nearer: press again).
        for (int i = 0; i < 5 && !host.Output.Contains("level=tt_castle"); i++) { host.Send("key E"); host.WaitFor("level=tt_castle", 2); }
        Assert.True(host.WaitFor("Host world state changed: isFoyer=False, floor=1, level=tt_castle"), host.Output);
        string seed = System.Text.RegularExpressions.Regex.Match(host.Output, @"level=tt_castle, seed=(\d+)").Groups[1].Value;
        Assert.True(client.WaitFor("Loading the host's level tt_castle (floor 1, seed " + seed + ")"), client.Output);
        Assert.True(client.WaitFor("Paired host enemy 1"), client.Output);
        Assert.True(client.WaitForAfter("Loading the host's level", "Client world ready at"), client.Output);
        Assert.DoesNotContain("Map layout differs", client.Output);

        // Combat both ways: a shot of one side is spawned on the other, as a copy.
        System.Threading.Thread.Sleep(1500);
        for (int i = 0; i < 5 && !Regex.IsMatch(client.Output, @"\[OBJ\] Bullet_\d+\(Clone\)"); i++)
        {
            host.Send("key Space");
            System.Threading.Thread.Sleep(150);
            client.Send("objects");
            client.WaitFor("[OBJ] Bullet_", 2);
        }
        Assert.Matches(@"\[OBJ\] Bullet_\d+\(Clone\)", client.Output);
        // The host's own shots are gone (range or wall) before the client fires.
        System.Threading.Thread.Sleep(2500);
        for (int i = 0; i < 5 && !Regex.IsMatch(host.Output, @"\[OBJ\] Bullet_\d+\(Clone\)"); i++)
        {
            client.Send("key Space");
            System.Threading.Thread.Sleep(150);
            host.Send("objects");
            host.WaitFor("[OBJ] Bullet_", 2);
        }
        Assert.Matches(@"\[OBJ\] Bullet_\d+\(Clone\)", host.Output);

        // The co-op HUD: in the dungeon the client shows a panel for the host (its vitals); F8 turns it off.
        Assert.True(client.WaitFor("[GUI] Label: Player-" + hostId), client.Output);
        client.Send("key F8");
        Assert.True(client.WaitFor("Isaac-style HUD disabled"), client.Output);

        // The host walks; the client's body of the host follows it there.
        float startX = LastX(host, "PlayerRogue(Clone)");
        for (int i = 0; i < 30; i++) host.Send("key D");
        System.Threading.Thread.Sleep(2000);
        float hostX = LastX(host, "PlayerRogue(Clone)");
        Assert.True(hostX > startX + 1f, "host did not walk: " + startX + " -> " + hostX);
        float bodyX = LastX(client, "GT_RemotePlayer_" + hostId);
        Assert.True(Math.Abs(bodyX - hostX) < 0.5f, "body at " + bodyX + ", host at " + hostX);
    }

    /// <summary>Prints the objects and reads the x of the last line naming the object.</summary>
    private static float LastX(Instance instance, string objectName)
    {
        int before = Regex.Matches(instance.Output, @"\[OBJ\] \d+ live GameObjects").Count;
        instance.Send("objects");
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (Regex.Matches(instance.Output, @"\[OBJ\] \d+ live GameObjects").Count == before && DateTime.UtcNow < deadline) System.Threading.Thread.Sleep(50);
        System.Threading.Thread.Sleep(300);
        MatchCollection found = Regex.Matches(instance.Output, @"\[OBJ\] " + Regex.Escape(objectName) + @" \((-?[\d.]+), ");
        Assert.True(found.Count > 0, objectName + " not listed:\n" + instance.Output);
        return float.Parse(found[found.Count - 1].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
    }
}
