/*
 * Dispatches each decoded packet, by its runtime type, to the manager that handles it. On the
 * host, OnHostReceive drops stale packets, applies what a client sent, and relays it: when the
 * sender already shows the result, the sender is skipped; when the host's outcome replaces the
 * sender's, it goes to everyone (excluded id 0). On a client, OnClientReceive applies what the
 * host sent and skips echoes of actions this machine already performed. World-state packets are
 * handled before the staleness check, so they are never dropped as stale.
 */
using GungeonTogether.Networking.Interfaces;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Steam;
using GungeonTogether.Networking.Sync;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.Networking
{
    /// <summary>
    /// Hands each decoded packet to the manager that its type names. The host applies what a
    /// client sends with authority and relays it to the others; a client applies what the host
    /// sends, as copies that do no damage.
    /// </summary>
    public static class PacketRouter
    {
        /// <summary>
        /// Host entry point for one packet from one client; senderId is the peer it arrived from,
        /// not an id the packet claims.
        /// </summary>
        public static void OnHostReceive(SteamHost host, ulong senderId, INetworkPacket packet)
        {
            var net = NetworkManager.Instance;
            // Checked before the switch, so a dropped packet reaches no manager and is never
            // relayed.
            if (net.IsStale(packet))
            {
                Debug.Log("[Network] Dropped a stale " + packet.Type + " from " + senderId + ".");
                return;
            }
            var gameplay = GameplaySyncManager.Instance;
            switch (packet)
            {
                case PlayerPositionPacket p:
                    // Position and state are taken only for the sender's own player, so one client
                    // cannot move or restyle another; a mismatch is dropped with no log and no
                    // relay.
                    if (p.PlayerId != senderId) return;
                    PlayerManager.Instance.ApplyPosition(p);
                    // Relayed unreliably, because a lost snapshot is replaced 0.05 s later, and
                    // not to the sender, which already shows its own motion.
                    host.Broadcast(p, senderId, false);
                    break;
                case PlayerStatePacket p:
                    if (p.PlayerId != senderId) return;
                    // The host writes in the slot it assigned the sender, so whatever index the
                    // client put in the packet is replaced before anyone sees it.
                    p.PlayerIndex = host.SlotOf(senderId);
                    PlayerManager.Instance.ApplyState(p);
                    host.Broadcast(p, senderId, true);
                    break;
                case ProjectileFiredPacket p:
                    gameplay.ApplyRemoteProjectile(p, true);
                    host.Broadcast(p, senderId, false);
                    break;
                case PlayerBeamStatePacket p:
                    gameplay.ApplyRemoteBeam(p, true);
                    // Sent reliably only when the beam has stopped (Active false), so the stop
                    // cannot be lost while frequent updates during firing go out unreliably.
                    host.Broadcast(p, senderId, !p.Active);
                    break;
                case PlayerItemUsedPacket p:
                    gameplay.ApplyRemoteItemUsed(p);
                    host.Broadcast(p, senderId, true);
                    break;
                case PlayerBlankUsedPacket p:
                    gameplay.ApplyRemoteBlankUsed(p);
                    host.Broadcast(p, senderId, true);
                    break;
                case ItemPickupPacket p:
                    // A client's claim: granted only if the host can apply it, then sent to all,
                    // the claimant included (it blocked its own pickup while asking).
                    p.TransactionId = 0;
                    net.PrepareOutboundPacket(p);
                    // When the host cannot apply the claim, nothing is recorded or relayed, so no
                    // one hears of the pickup on this path.
                    if (gameplay.ApplyRemotePickup(p))
                    {
                        gameplay.RecordAuthoritativePickup(p);
                        host.Broadcast(p, 0, true);
                    }
                    break;
                case PlayerVitalsPacket p:
                    gameplay.RecordVitals(p);
                    host.Broadcast(p, senderId, false);
                    break;
                case PlayerInventoryPacket p:
                    // Relayed only when RecordInventory reports that it took the packet; the
                    // packet itself says whether the relay must be reliable.
                    if (gameplay.RecordInventory(p)) host.Broadcast(p, senderId, p.RequiresReliableRelay);
                    break;
                case PlayerRevivePacket p:
                    gameplay.ApplyRevive(p);
                    host.Broadcast(p, senderId, true);
                    break;
                case InteractableUsedPacket p:
                    // Used through the host, then sent to everyone, the user included (it did not
                    // use it locally). The user's body holds the shared wallet first.
                    net.PrepareOutboundPacket(p);
                    // The interaction runs between two economy synchronizations, first from the
                    // host's own player and then from the user's, so the user's player is the last
                    // source taken after the interaction.
                    gameplay.SynchronizeSharedEconomyFrom(SteamReflectionHelper.GetLocalSteamId());
                    WorldEventSyncManager.Instance.HandleHostInteraction(p);
                    gameplay.SynchronizeSharedEconomyFrom(p.PlayerId);
                    host.Broadcast(p, 0, true);
                    break;
                case BreakableStatePacket p:
                    // Like interactables: prepared as a host packet, applied here, then sent to
                    // everyone, the breaker included.
                    net.PrepareOutboundPacket(p);
                    WorldEventSyncManager.Instance.HandleHostBreak(p);
                    host.Broadcast(p, 0, true);
                    break;
                case ProgressProfilePacket p:
                    // The third argument is true whenever the host is outside the foyer.
                    ProgressSyncManager.Instance.HostReceive(senderId, p, !ETGReflectionHelper.IsInFoyer());
                    break;
                case LoadingStatePacket p:
                    LoadingSyncManager.Instance.SetPeerLoading(senderId, p.IsLoading);
                    // A client that reports it has finished loading is sent the floor snapshots; a
                    // report that it started loading only updates the flag.
                    if (!p.IsLoading) host.SendFloorSnapshotsTo(senderId);
                    break;
                default:
                    // Any other type, including those only the host sends, is logged and dropped
                    // without a relay.
                    Debug.Log("[Network] Host ignores " + packet.Type + " from a client.");
                    break;
            }
        }

        /// <summary>
        /// Client entry point; every packet here came from the host, so no sender id is checked.
        /// </summary>
        public static void OnClientReceive(SteamClient client, INetworkPacket packet)
        {
            var net = NetworkManager.Instance;
            if (packet is WorldStatePacket world)
            {
                // The world identity is adopted before the world state is applied, and this packet
                // never goes through IsStale.
                net.AdoptWorldIdentity(world);
                WorldSyncManager.Instance.ApplyWorldState(world);
                return;
            }
            if (net.IsStale(packet))
            {
                Debug.Log("[Network] Dropped a stale " + packet.Type + " from the host.");
                return;
            }
            var gameplay = GameplaySyncManager.Instance;
            // Used to skip relayed actions of this machine's own player, which already happened
            // locally.
            ulong local = SteamReflectionHelper.GetLocalSteamId();
            switch (packet)
            {
                case PlayerJoinPacket p: PlayerManager.Instance.ApplyJoin(p); break;
                case PlayerLeavePacket p:
                    PlayerManager.Instance.RemoveRemotePlayer(p.PlayerId);
                    gameplay.RemovePlayer(p.PlayerId);
                    break;
                case PlayerPositionPacket p: PlayerManager.Instance.ApplyPosition(p); break;
                case PlayerStatePacket p: PlayerManager.Instance.ApplyState(p); break;
                case ProjectileFiredPacket p: if (p.PlayerId != local) gameplay.ApplyRemoteProjectile(p, false); break;
                case PlayerBeamStatePacket p: if (p.PlayerId != local) gameplay.ApplyRemoteBeam(p, false); break;
                case PlayerItemUsedPacket p: if (p.PlayerId != local) gameplay.ApplyRemoteItemUsed(p); break;
                case PlayerBlankUsedPacket p: if (p.PlayerId != local) gameplay.ApplyRemoteBlankUsed(p); break;
                // Applied even when this machine is the claimant, because its own pickup waited
                // for this grant.
                case ItemPickupPacket p:
                    gameplay.ApplyRemotePickup(p);
                    gameplay.RecordAuthoritativePickup(p);
                    break;
                case GroundPickupSpawnPacket p: gameplay.ApplyGroundPickupSpawn(p); break;
                case PlayerInventoryPacket p: gameplay.RecordInventory(p); break;
                case PlayerVitalsPacket p:
                    // Vitals about the local player are ignored; this machine's own values stand.
                    if (p.PlayerId == local) return;
                    gameplay.RecordVitals(p);
                    // Money and keys are shared, and the host's count is the one that holds.
                    if (p.PlayerId == client.HostId) gameplay.ApplyHostEconomy(p);
                    break;
                case PlayerRevivePacket p: gameplay.ApplyRevive(p); break;
                case InteractableUsedPacket p: WorldEventSyncManager.Instance.ApplyInteraction(p); break;
                case BreakableStatePacket p: WorldEventSyncManager.Instance.ApplyBreak(p); break;
                case EnemySpawnPacket p: NetworkEntityManager.Instance.ApplySpawn(p); break;
                case EnemyStatePacket p: NetworkEntityManager.Instance.ApplyState(p); break;
                case EnemyDeathPacket p: NetworkEntityManager.Instance.ApplyDeath(p); break;
                case EnemyProjectileSpawnPacket p: EnemyProjectileSyncManager.Instance.ApplySpawn(p); break;
                case EnemyProjectileStatePacket p: EnemyProjectileSyncManager.Instance.ApplyState(p); break;
                case EnemyProjectileDestroyPacket p: EnemyProjectileSyncManager.Instance.ApplyDestroy(p); break;
                // Only profiles the host marks as effective are applied; the rest are ignored.
                case ProgressProfilePacket p: if (p.IsEffective) ProgressSyncManager.Instance.ClientApplyEffective(p); break;
                // The packet names no player, so the flag is recorded against the host.
                case LoadingStatePacket p: LoadingSyncManager.Instance.SetPeerLoading(client.HostId, p.IsLoading); break;
                default:
                    Debug.Log("[Network] Client ignores " + packet.Type + " from the host.");
                    break;
            }
        }
    }
}
