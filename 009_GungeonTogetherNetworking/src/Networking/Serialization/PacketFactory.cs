/*
 * Maps each wire packet type code to the packet class that handles it. A receiver can then build
 * an empty packet object from the type code alone and let that object read its own fields. A code
 * with no entry in the table makes Create return null.
 */
using System;
using System.Collections.Generic;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using GungeonTogether.Networking.Packets;

namespace GungeonTogether.Networking.Serialization
{
    public static class PacketFactory
    {
        /// <summary>
        /// Every class listed here must implement INetworkPacket and have a parameterless
        /// constructor, because Create builds instances through Activator. A class without one
        /// makes Create throw instead of returning null. A new packet needs both its enum value and
        /// a row here; without the row, PacketSerializer drops incoming packets of that type with a
        /// warning.
        /// </summary>
        private static Dictionary<PacketType, Type> _packetTypes = new Dictionary<PacketType, Type>
        {
            { PacketType.PlayerPosition, typeof(PlayerPositionPacket) },
            { PacketType.ConnectionRequest, typeof(ConnectionRequestPacket) },
            { PacketType.ConnectionAccepted, typeof(ConnectionAcceptedPacket) },
            { PacketType.Disconnect, typeof(DisconnectPacket) },
            { PacketType.ConnectionRejected, typeof(ConnectionRejectedPacket) },
            { PacketType.PlayerJoin, typeof(PlayerJoinPacket) },
            { PacketType.PlayerLeave, typeof(PlayerLeavePacket) },
            { PacketType.RoomChange, typeof(RoomChangePacket) },
            { PacketType.EnemySpawn, typeof(EnemySpawnPacket) },
            { PacketType.EnemyState, typeof(EnemyStatePacket) },
            { PacketType.EnemyDeath, typeof(EnemyDeathPacket) },
            { PacketType.WorldState, typeof(WorldStatePacket) },
            { PacketType.PlayerState, typeof(PlayerStatePacket) },
            { PacketType.LoadingState, typeof(LoadingStatePacket) },
            { PacketType.ProjectileFired, typeof(ProjectileFiredPacket) },
            { PacketType.ItemPickup, typeof(ItemPickupPacket) },
            { PacketType.PlayerVitals, typeof(PlayerVitalsPacket) },
            { PacketType.PlayerRevive, typeof(PlayerRevivePacket) },
            { PacketType.EnemyProjectileSpawn, typeof(EnemyProjectileSpawnPacket) },
            { PacketType.EnemyProjectileState, typeof(EnemyProjectileStatePacket) },
            { PacketType.EnemyProjectileDestroy, typeof(EnemyProjectileDestroyPacket) },
            { PacketType.PlayerBeamState, typeof(PlayerBeamStatePacket) },
            { PacketType.InteractableUsed, typeof(InteractableUsedPacket) },
            { PacketType.BreakableState, typeof(BreakableStatePacket) },
            { PacketType.RoomState, typeof(RoomStatePacket) },
            { PacketType.PlayerItemUsed, typeof(PlayerItemUsedPacket) },
            { PacketType.PlayerBlankUsed, typeof(PlayerBlankUsedPacket) },
            { PacketType.LatencyPing, typeof(LatencyPingPacket) },
            { PacketType.GroundPickupSpawn, typeof(GroundPickupSpawnPacket) },
            { PacketType.PlayerInventory, typeof(PlayerInventoryPacket) },
            { PacketType.ProgressProfile, typeof(ProgressProfilePacket) }
        };

        /// <summary>
        /// Returns a fresh, unfilled instance on each call, so no state is shared between packets
        /// read from different streams. For example, PacketType.Disconnect gives a new
        /// DisconnectPacket, while an unmapped value gives null.
        /// </summary>
        public static INetworkPacket Create(PacketType type)
        {
            if (_packetTypes.TryGetValue(type, out var packetType))
            {
                return (INetworkPacket)Activator.CreateInstance(packetType);
            }
            return null;
        }
    }
}
