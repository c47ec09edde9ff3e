namespace GungeonTogether.Networking.Interfaces;

using Enums;


/// <summary>
/// Base interface for all network roles. Defines the common lifecycle methods
/// for host and client network implementations.
/// </summary>
public interface INetworkRole
{
    /// <summary>Initialise the network role on startup.</summary>
    void Initialise();

    /// <summary>Poll and process network tasks.</summary>
    void Update();

    /// <summary>Shut down the network role and release resources.</summary>
    void Shutdown();

    /// <summary>Send a packet to a specific player.</summary>
    /// <param name="targetId">Remote player ID.</param>
    /// <param name="packet">Packet to send.</param>
    /// <param name="reliable">Whether to use reliable delivery. Defaults to true.</param>
    void SendPacket(ulong targetId, INetworkPacket packet, bool reliable = true);
}
