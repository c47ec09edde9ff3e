namespace GungeonTogether.Networking.Interfaces;

using Enums;
using System.IO;

/// <summary>
/// Interface for all network packets. Each packet type must implement
/// serialization and deserialization methods.
/// </summary>
public interface INetworkPacket
{
    /// <summary>Packet type identifier for protocol routing.</summary>
    PacketType Type { get; }

    /// <summary>Serialize this packet's state to a binary writer.</summary>
    void Serialize(BinaryWriter writer);

    /// <summary>Deserialize this packet's state from a binary reader.</summary>
    void Deserialize(BinaryReader reader);
}
