namespace GungeonTogether.Networking.Interfaces;

/// <summary>
/// A world-stamped packet that also carries a transaction ID.
/// </summary>
public interface ITransactionalWorldPacket : IWorldStampedPacket
{
    /// <summary>
    /// Serialized right after the world stamp, before payload fields.
    /// </summary>
    ulong TransactionId { get; set; }
}
