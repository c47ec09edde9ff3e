/*
 * Enumerates the packet kinds the networking layer distinguishes; each packet class reports one
 * through its Type property.
 */
namespace GungeonTogether.Networking.Enums;

/// <summary>
/// Network packet type identifiers. Byte value determines serialization tag.
/// </summary>
public enum PacketType : byte
{
    None = 0,
    /// <summary>
    /// Later members take consecutive implicit values, PlayerPosition 1 through ProgressProfile 31,
    /// so inserting or reordering members shifts every later byte.
    /// </summary>
    PlayerPosition,
    ConnectionRequest,
    ConnectionAccepted,
    ConnectionRejected,
    Disconnect,
    PlayerJoin,
    PlayerLeave,
    RoomChange,
    EnemySpawn,
    EnemyState,
    EnemyDeath,
    WorldState,
    PlayerState,
    LoadingState,
    ProjectileFired,
    ItemPickup,
    PlayerVitals,
    PlayerRevive,
    EnemyProjectileSpawn,
    EnemyProjectileState,
    EnemyProjectileDestroy,
    PlayerBeamState,
    InteractableUsed,
    BreakableState,
    RoomState,
    PlayerItemUsed,
    PlayerBlankUsed,
    LatencyPing,
    GroundPickupSpawn,
    PlayerInventory,
    ProgressProfile
}
