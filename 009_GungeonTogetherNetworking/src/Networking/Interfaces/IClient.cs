namespace GungeonTogether.Networking.Interfaces;

/// <summary>
/// Client network role interface. Defines how a client connects to and
/// communicates with the host.
/// </summary>
public interface IClient : INetworkRole
{
    /// <summary>Connect to the host identified by the given player ID.</summary>
    void Connect(ulong hostId);

    /// <summary>Disconnect from the current host.</summary>
    void Disconnect();

    /// <summary>True when the client is connected.</summary>
    bool IsConnected { get; }
}
