/*
 * Holds one registry per process as a MonoBehaviour that is created on first access and kept
 * across scene loads. Incoming state packets are only cached; each position packet creates the
 * avatar if needed and applies the motion together with the latest cached look (character, sprite
 * collection, gun). Every frame, Update sends the local player's motion unreliably every 0.05 s.
 * It also sends the look reliably at least once a second, and at once when the look changes.
 * RemoveRemotePlayer and Clear tear down avatars and keep the game's second-player slot pointing
 * at a live body.
 */
using System.Collections.Generic;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Steam;
using UnityEngine;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.Networking
{
    /// <summary>
    /// The session's player registry. It owns one RemotePlayerAvatar per other player, feeds it
    /// the motion and look that player sends, and sends this machine's own player the same way.
    /// </summary>
    public class PlayerManager : MonoBehaviour
    {
        /// <summary>
        /// 0.05 s allows up to 20 position packets a second; 1 s is the longest gap between state
        /// packets when nothing changes.
        /// </summary>
        private const float PositionInterval = 0.05f;
        private const float StateInterval = 1f;

        private static PlayerManager _instance;
        public static PlayerManager Instance
        {
            get
            {
                // A destroyed instance compares equal to null under Unity's ==, so a new manager
                // is built in that case too.
                if (_instance == null)
                {
                    var go = new GameObject("GungeonTogetherPlayerManager");
                    _instance = go.AddComponent<PlayerManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>
        /// May hold avatars whose objects were destroyed, which read as null until
        /// RefreshGamePlayerArray prunes them.
        /// </summary>
        private readonly Dictionary<ulong, RemotePlayerAvatar> _avatars = new Dictionary<ulong, RemotePlayerAvatar>();
        /// <summary>
        /// Latest look per player: read by ApplyPosition, and replayed to newcomers by
        /// OnHostAccepted.
        /// </summary>
        private readonly Dictionary<ulong, PlayerStatePacket> _states = new Dictionary<ulong, PlayerStatePacket>();
        /// <summary>
        /// Last motion per player, used as the join position told to newcomers.
        /// </summary>
        private readonly Dictionary<ulong, PlayerPositionPacket> _positions = new Dictionary<ulong, PlayerPositionPacket>();
        private float _nextPosition;
        private float _nextState;
        private uint _sequence;
        /// <summary>
        /// Key of the last look sent; "" never matches a real key, which always holds three "|"
        /// separators, so resetting it forces a resend.
        /// </summary>
        private string _lastState = "";
        /// <summary>
        /// Set only from a join packet naming this machine; the host keeps 0.
        /// </summary>
        public int LocalSlot { get; private set; }

        public IEnumerable<ulong> RemotePlayerIds { get { return _avatars.Keys; } }

        public bool IsRemotePlayer(PlayerController player)
        {
            if (player == null) return false;
            // Linear scan over all avatars; destroyed ones are skipped.
            foreach (var avatar in _avatars.Values)
                if (avatar != null && avatar.PlayerController == player) return true;
            return false;
        }

        public PlayerController GetRemotePlayerController(ulong steamId)
        {
            // Null for an unknown id and for an avatar whose object is destroyed.
            return _avatars.TryGetValue(steamId, out RemotePlayerAvatar avatar) && avatar != null ? avatar.PlayerController : null;
        }

        public RemotePlayerAvatar GetAvatar(ulong steamId)
        {
            return _avatars.TryGetValue(steamId, out RemotePlayerAvatar avatar) ? avatar : null;
        }

        public void SetRemotePlayerDowned(ulong steamId, bool downed, float health, float armor)
        {
            var avatar = GetAvatar(steamId);
            if (avatar != null) avatar.SetDowned(downed, health, armor);
        }

        /// <summary>
        /// Keeps the game's player list in step with the bodies: a gone body leaves the registry,
        /// and an empty second-player slot takes the first live remote body.
        /// </summary>
        public void RefreshGamePlayerArray()
        {
            var gone = new List<ulong>();
            // Ids are collected first because removing from the dictionary while enumerating it
            // would throw.
            foreach (var pair in _avatars) if (pair.Value == null) gone.Add(pair.Key);
            foreach (ulong id in gone) _avatars.Remove(id);
            var gm = GameManager.Instance;
            // Does nothing while the second slot is filled; otherwise the first avatar with a live
            // controller, in dictionary order, takes it.
            if (gm == null || gm.SecondaryPlayer != null) return;
            foreach (var avatar in _avatars.Values)
            {
                if (avatar.PlayerController == null) continue;
                gm.SecondaryPlayer = avatar.PlayerController;
                gm.RefreshAllPlayers();
                return;
            }
        }

        private RemotePlayerAvatar EnsureAvatar(ulong steamId, Vector2 position, float rotation)
        {
            // No avatar for id 0 or for this machine's own id, so callers get null for both.
            if (steamId == 0 || steamId == SteamReflectionHelper.GetLocalSteamId()) return null;
            var avatar = GetAvatar(steamId);
            if (avatar != null) return avatar;
            // Bodies take the local slots after the local player (0), lowest free first.
            int slot = 1;
            var used = new HashSet<int>();
            // Example: avatars in slots 1 and 3 give used {1, 3}; slot starts at 1, is taken, and
            // becomes 2. The slot is chosen locally from free indices.
            foreach (var other in _avatars.Values) if (other != null) used.Add(other.PlayerIndex);
            while (used.Contains(slot)) slot++;
            avatar = RemotePlayerAvatar.Create(steamId, slot, position, rotation);
            _avatars[steamId] = avatar;
            Debug.Info("[Players] Remote player " + steamId + " joined (slot " + slot + ").");
            return avatar;
        }

        public void RemoveRemotePlayer(ulong steamId)
        {
            // Cached packets are dropped even when no avatar exists.
            _states.Remove(steamId);
            _positions.Remove(steamId);
            if (!_avatars.TryGetValue(steamId, out RemotePlayerAvatar avatar)) return;
            _avatars.Remove(steamId);
            if (avatar != null)
            {
                var gm = GameManager.Instance;
                // The game's second player is cleared first so it does not keep pointing at a body
                // being destroyed.
                if (gm != null && avatar.PlayerController != null && gm.SecondaryPlayer == avatar.PlayerController)
                    gm.SecondaryPlayer = null;
                // Stopped first: until the frame ends it would otherwise build a new body.
                avatar.enabled = false;
                avatar.Detach();
                Destroy(avatar.gameObject);
            }
            // After the refresh, RefreshGamePlayerArray may move another live remote body into the
            // freed second slot.
            if (GameManager.Instance != null) GameManager.Instance.RefreshAllPlayers();
            RefreshGamePlayerArray();
            Debug.Info("[Players] Remote player " + steamId + " left.");
        }

        public void Clear()
        {
            // Keys are copied because RemoveRemotePlayer edits the dictionary.
            foreach (ulong id in new List<ulong>(_avatars.Keys)) RemoveRemotePlayer(id);
            _states.Clear();
            _positions.Clear();
            _lastState = "";
            LocalSlot = 0;
        }

        /// <summary>Host: a newcomer was accepted. Everyone learns of everyone.</summary>
        public void OnHostAccepted(ulong steamId, int slot)
        {
            var host = NetworkManager.Instance.Host;
            var local = GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
            Vector2 hostPos = local != null ? (Vector2)local.transform.position : Vector2.zero;
            // The newcomer's body starts at the host player's position, or at the origin when the
            // host has no player.
            EnsureAvatar(steamId, hostPos, 0f);
            // The newcomer first learns that the host holds slot 0, then its own slot, which its
            // ApplyJoin stores as LocalSlot.
            host.SendPacket(steamId, new PlayerJoinPacket { PlayerId = SteamReflectionHelper.GetLocalSteamId(), PlayerIndex = 0, Position = hostPos });
            host.SendPacket(steamId, new PlayerJoinPacket { PlayerId = steamId, PlayerIndex = slot, Position = hostPos });
            foreach (ulong other in host.ClientIds)
            {
                if (other == steamId) continue;
                // Other clients are placed at their last known position, or at the host's when
                // none has arrived yet.
                Vector2 pos = _positions.TryGetValue(other, out PlayerPositionPacket last) ? last.Position : hostPos;
                host.SendPacket(steamId, new PlayerJoinPacket { PlayerId = other, PlayerIndex = host.SlotOf(other), Position = pos });
                // Their cached look is sent too, so the newcomer need not wait up to a second for
                // it.
                if (_states.TryGetValue(other, out PlayerStatePacket state)) host.SendPacket(steamId, state);
            }
            // Existing clients learn of the newcomer; the newcomer is skipped because it already
            // received its own join.
            host.Broadcast(new PlayerJoinPacket { PlayerId = steamId, PlayerIndex = slot, Position = hostPos }, steamId, true);
            // Forces the host's next Update to send its own look, which reaches the newcomer.
            _nextState = 0f;
            _lastState = "";
        }

        public void OnClientConnected()
        {
            // Forces a look packet on the next Update after connecting.
            _nextState = 0f;
            _lastState = "";
        }

        public void ApplyJoin(PlayerJoinPacket packet)
        {
            // A join naming this machine only records its slot; no avatar is made for it.
            if (packet.PlayerId == SteamReflectionHelper.GetLocalSteamId())
            {
                LocalSlot = packet.PlayerIndex;
                return;
            }
            EnsureAvatar(packet.PlayerId, packet.Position, packet.Rotation);
        }

        public void ApplyState(PlayerStatePacket packet)
        {
            // Only cached; it takes effect with the player's next position packet.
            _states[packet.PlayerId] = packet;
        }

        public void ApplyPosition(PlayerPositionPacket packet)
        {
            // Creates the body on demand, so a position that arrives before any join still
            // produces an avatar.
            var avatar = EnsureAvatar(packet.PlayerId, packet.Position, packet.Rotation);
            if (avatar == null) return;
            _positions[packet.PlayerId] = packet;
            _states.TryGetValue(packet.PlayerId, out PlayerStatePacket state);
            avatar.SetAimDirection(packet.AimDirection);
            // Without a cached look, empty keys and gun id -1 are passed.
            avatar.Apply(packet.Position, packet.Velocity, packet.Rotation, packet.FlipX, packet.Sequence, packet.SenderTime,
                packet.SpriteId, state != null ? state.SpriteCollectionName : "", packet.IsDodgeRolling,
                state != null ? state.CharacterPrefabKey : "", state != null ? state.GunId : -1, state != null ? state.GunKey : "");
        }

        private void Update()
        {
            var net = NetworkManager.Instance;
            // Sends nothing until the host has at least one client or the client is connected.
            bool ready = (net.IsHost && net.Host.ClientCount > 0) || (net.IsClient && net.Client.IsConnected);
            var player = ETGReflectionHelper.GetPrimaryPlayer() as PlayerController;
            if (!ready || player == null) return;
            // Real time keeps running when the game's time scale is changed or paused.
            float now = Time.realtimeSinceStartup;
            if (now >= _nextPosition)
            {
                // The next deadline counts from now, not from the last one, so a long frame does
                // not cause a burst of catch-up sends.
                _nextPosition = now + PositionInterval;
                Send(CapturePosition(player), false);
            }
            var state = CaptureState(player);
            // Example: the key "Name|Coll|12|key" changes the moment the gun changes, which sends
            // the look at once instead of at the next second.
            string key = state.CharacterPrefabKey + "|" + state.SpriteCollectionName + "|" + state.GunId + "|" + state.GunKey;
            if (now >= _nextState || key != _lastState)
            {
                _nextState = now + StateInterval;
                _lastState = key;
                Send(state, true);
            }
        }

        private void Send(Interfaces.INetworkPacket packet, bool reliable)
        {
            var net = NetworkManager.Instance;
            // The host sends to all of its clients (no id excluded).
            if (net.IsHost) net.Host.Broadcast(packet, 0, reliable);
            else if (net.IsClient) net.Client.SendPacket(0, packet, reliable);
        }

        private PlayerPositionPacket CapturePosition(PlayerController player)
        {
            Vector2 velocity = player.specRigidbody != null ? player.specRigidbody.Velocity : Vector2.zero;
            bool flip = player.sprite != null && player.sprite.FlipX;
            return new PlayerPositionPacket
            {
                PlayerId = SteamReflectionHelper.GetLocalSteamId(),
                Sequence = ++_sequence,
                SenderTime = Time.realtimeSinceStartup,
                Position = player.transform.position,
                Velocity = velocity,
                Rotation = player.transform.eulerAngles.z,
                FlipX = flip,
                SpriteId = player.sprite != null ? player.sprite.spriteId : -1,
                IsDodgeRolling = player.IsDodgeRolling,
                AimDirection = player.AimDirection
            };
        }

        private PlayerStatePacket CaptureState(PlayerController player)
        {
            return new PlayerStatePacket
            {
                PlayerId = SteamReflectionHelper.GetLocalSteamId(),
                PlayerIndex = LocalSlot,
                CharacterPrefabKey = (player.name ?? "").Replace("(Clone)", "").Trim(),
                SpriteCollectionName = player.sprite != null && player.sprite.Collection != null ? player.sprite.Collection.name : "",
                GunId = player.CurrentGun != null ? player.CurrentGun.PickupObjectId : -1,
                GunKey = ModCompatibility.GetPickupKey(player.CurrentGun)
            };
        }
    }
}
