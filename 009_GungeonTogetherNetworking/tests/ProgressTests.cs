/*
 * Checks that progress sync, once given a shared profile, makes the save's flag and room queries
 * return only what every player has in common, and that ResetSession brings back the real answers.
 * The local profile is captured after the patches are installed. It is intersected with a second
 * profile, serialized, and applied as the effective packet.
 */
using System.Collections.Generic;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Sync;
using Xunit;

public class ProgressTests
{
    [Fact]
    public void SharedProgressIsWhatAllPlayersHaveInCommon()
    {
        var stats = GameStatsManager.Instance;
        stats.SetFlag(GungeonFlags.TUTORIAL_COMPLETED, true);
        stats.SetFlag(GungeonFlags.BLACKSMITH_MET, true);
        // Three registrations give the local save a count of 3 for room-a. The other profile holds
        // 1, and the shared answer asserted below is 1.
        stats.RegisterRoomEncountered("room-a");
        stats.RegisterRoomEncountered("room-a");
        stats.RegisterRoomEncountered("room-a");
        var progress = ProgressSyncManager.Instance;
        progress.InstallPatches();
        try
        {
            ProgressProfile mine = ProgressProfile.CaptureLocal();
            var other = new ProgressProfile();
            other.Flags.Add((int)GungeonFlags.TUTORIAL_COMPLETED);
            other.Rooms["room-a"] = 1;
            ProgressProfile shared = ProgressProfile.Intersect(new List<ProgressProfile> { mine, other });
            Assert.Contains((int)GungeonFlags.TUTORIAL_COMPLETED, shared.Flags);
            Assert.DoesNotContain((int)GungeonFlags.BLACKSMITH_MET, shared.Flags);

            progress.ClientApplyEffective(new ProgressProfilePacket { IsEffective = true, Data = shared.ToBytes() });
            Assert.True(progress.Active);
            // The save's queries now answer with the common progress.
            Assert.True(stats.GetFlag(GungeonFlags.TUTORIAL_COMPLETED));
            Assert.False(stats.GetFlag(GungeonFlags.BLACKSMITH_MET));
            Assert.Equal(1, stats.QueryRoomEncountered("room-a"));
        }
        finally { progress.ResetSession(); }
        // Once ResetSession has run, the local values come back: the flag that only this side has,
        // and the count of 3.
        Assert.True(stats.GetFlag(GungeonFlags.BLACKSMITH_MET));
        Assert.Equal(3, stats.QueryRoomEncountered("room-a"));
    }
}
