namespace GungeonTogether.Networking.Interfaces;

/// <summary>
/// Host network role interface. Defines the authority-side responsibilities
/// of the player hosting the session.
/// </summary>
public interface IHost : INetworkRole
{
    /// <summary>Start the hosting session and begin accepting join requests.</summary>
    void StartSession();

    /// <summary>Handle an incoming connection request from a player.</summary>
    void HandleJoinRequest(ulong playerId);

    /// <summary>Broadcast a packet to all connected players except the given ID.</summary>
    void Broadcast(INetworkPacket packet, ulong excludeId = 0, bool reliable = true);
}
