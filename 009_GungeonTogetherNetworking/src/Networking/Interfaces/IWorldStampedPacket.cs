namespace GungeonTogether.Networking.Interfaces;

/// <summary>
/// A packet stamped with the world session and epoch it belongs to.
/// </summary>
public interface IWorldStampedPacket : INetworkPacket
{
    /// <summary>
    /// Implementers write session then epoch before any payload fields.
    /// </summary>
    ulong WorldSessionId { get; set; }

    uint WorldEpoch { get; set; }
}
