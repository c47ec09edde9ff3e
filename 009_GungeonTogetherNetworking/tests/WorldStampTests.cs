/*
 * Checks the host's world stamping. A world identity string sets a session id and an epoch, and
 * outbound packets take both along with rising transaction ids. A change of identity raises the
 * epoch, so packets stamped earlier count as stale, and Shutdown clears the session.
 */
using GungeonTogether.Networking;
using GungeonTogether.Networking.Packets;
using Xunit;

public class WorldStampTests
{
    [Fact]
    public void HostStampsPacketsAndStaleOnesAreTold()
    {
        var net = NetworkManager.Instance;
        net.StartHost();
        try
        {
            net.EnsureHostWorldIdentity("False|1|tt_castle|42");
            ulong session = net.WorldSessionId;
            Assert.NotEqual(0UL, session);
            Assert.Equal(1u, net.WorldEpoch);
            // Passing the same identity a second time does not raise the epoch, which stays at 1.
            net.EnsureHostWorldIdentity("False|1|tt_castle|42");
            Assert.Equal(1u, net.WorldEpoch);

            var old = new ItemPickupPacket { PickupId = 5 };
            net.PrepareOutboundPacket(old);
            Assert.Equal(session, old.WorldSessionId);
            Assert.Equal(1u, old.WorldEpoch);
            Assert.NotEqual(0UL, old.TransactionId);
            var next = new ItemPickupPacket();
            net.PrepareOutboundPacket(next);
            Assert.True(next.TransactionId > old.TransactionId);

            // A new floor and level keep the session but raise the epoch to 2. The old packet,
            // stamped with epoch 1, is now stale, while an unstamped packet is not.
            net.EnsureHostWorldIdentity("False|2|tt5|42");
            Assert.Equal(session, net.WorldSessionId);
            Assert.Equal(2u, net.WorldEpoch);
            Assert.True(net.IsStale(old));
            Assert.False(net.IsStale(new ItemPickupPacket()));
            // A WorldStatePacket from the older epoch is not treated as stale, unlike the item
            // packet from that same epoch.
            Assert.False(net.IsStale(new WorldStatePacket { WorldSessionId = session, WorldEpoch = 1 }));
        }
        finally { net.Shutdown(); }
        Assert.False(net.IsHost);
        Assert.Equal(0UL, net.WorldSessionId);
    }
}
