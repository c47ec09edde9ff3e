using System;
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
        // Every patch of the plugin applied.
        Assert.DoesNotContain("Could not patch", host.Output);
        Assert.DoesNotContain("Install failed", host.Output);
        Assert.DoesNotContain("was not found", host.Output);
        using var client = new Instance(hostId + 1, "--join", hostId.ToString());
        Assert.True(client.WaitFor("Connected: host " + hostId + " accepted the join"), client.Output);
        Assert.True(host.WaitFor("Accepted " + (hostId + 1)), host.Output);
        // Both sides learn of the other player.
        Assert.True(host.WaitFor("Remote player " + (hostId + 1) + " joined"), host.Output);
        Assert.True(client.WaitFor("Remote player " + hostId + " joined"), client.Output);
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
}
