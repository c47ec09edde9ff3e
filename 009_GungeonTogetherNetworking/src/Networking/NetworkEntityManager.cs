/*
 * Keeps enemies under the host's authority. On the host, Update scans for live enemies every 0.25
 * s, numbers each new one, and broadcasts its spawn and later its death, and it broadcasts
 * positions and health every 0.1 s. On a client, ApplySpawn pairs each host number with the
 * nearest unpaired local enemy of the same normalised name within 4 units; spawns that find none
 * are kept in _pending and retried every 0.25 s, and ApplyState and ApplyDeath act only on paired
 * enemies. Pairings are also registered with EnemyProjectileSyncManager, and Clear resets every
 * table and the numbering.
 */
using System.Collections.Generic;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Sync;
using UnityEngine;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.Networking
{
    /// <summary>
    /// Enemies under the host's authority. The host numbers each live enemy and sends its spawn,
    /// its state and its death; a client pairs each number with its own copy of that enemy (same
    /// seed, same rooms: same name, nearest place) and lets the host drive it.
    /// </summary>
    public class NetworkEntityManager : MonoBehaviour
    {
        private const float ScanInterval = 0.25f;
        private const float StateInterval = 0.1f;
        /// <summary>
        /// A local enemy must be strictly closer than this, in world units, to be paired with a
        /// host spawn.
        /// </summary>
        private const float MatchRadius = 4f;

        private static NetworkEntityManager _instance;
        public static NetworkEntityManager Instance
        {
            get
            {
                // Unity's overloaded null check also recreates the manager after its object has
                // been destroyed.
                if (_instance == null)
                {
                    var go = new GameObject("GungeonTogetherEntityManager");
                    _instance = go.AddComponent<NetworkEntityManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Starts at 1 and only grows, so within a session no id is reused for another enemy.
        /// </summary>
        private int _nextEnemyId = 1;
        /// <summary>
        /// The host's numbering of its own enemies.
        /// </summary>
        private readonly Dictionary<AIActor, int> _hostIds = new Dictionary<AIActor, int>();
        /// <summary>
        /// The client's pairing of host numbers with local enemies.
        /// </summary>
        private readonly Dictionary<int, AIActor> _remote = new Dictionary<int, AIActor>();
        /// <summary>
        /// Client spawns still waiting for a local enemy to match, keyed by host number so a
        /// repeated spawn replaces the older one.
        /// </summary>
        private readonly Dictionary<int, EnemySpawnPacket> _pending = new Dictionary<int, EnemySpawnPacket>();
        private float _nextScan;
        private float _nextState;

        /// <summary>The local copy of a host enemy, or null while it is not known here.</summary>
        public AIActor GetRemote(int enemyId)
        {
            // A paired enemy destroyed since pairing compares equal to null in Unity and is
            // reported as unknown.
            return _remote.TryGetValue(enemyId, out AIActor actor) && actor != null ? actor : null;
        }

        private void Update()
        {
            var net = NetworkManager.Instance;
            float now = Time.realtimeSinceStartup;
            if (net.IsHost)
            {
                // Both timers start at 0, so the first host frame scans and sends at once, then at
                // most every 0.25 s and 0.1 s.
                if (now >= _nextScan) { _nextScan = now + ScanInterval; ScanHostEnemies(); }
                if (now >= _nextState) { _nextState = now + StateInterval; SendStates(); }
            }
            else if (net.IsClient && _pending.Count > 0 && now >= _nextScan)
            {
                // The client retries pending spawns on the same 0.25 s timer, and only while some
                // are waiting.
                _nextScan = now + ScanInterval;
                // The values are copied because ApplySpawn removes entries from _pending while the
                // loop runs.
                foreach (var packet in new List<EnemySpawnPacket>(_pending.Values)) ApplySpawn(packet);
            }
        }

        private void ScanHostEnemies()
        {
            var gone = new List<AIActor>();
            // Destroyed or dead enemies are collected first, because removing keys while
            // enumerating the dictionary would throw.
            foreach (var pair in _hostIds)
                if (pair.Key == null || (pair.Key.healthHaver != null && pair.Key.healthHaver.IsDead)) gone.Add(pair.Key);
            foreach (var actor in gone)
            {
                // A destroyed actor is still usable as a dictionary key, so its id is found and a
                // death packet is sent for it.
                int id = _hostIds[actor];
                _hostIds.Remove(actor);
                NetworkManager.Instance.Host.Broadcast(new EnemyDeathPacket { EnemyId = id });
            }
            foreach (var actor in FindObjectsOfType<AIActor>())
            {
                // Already numbered or dead enemies are skipped, so each live enemy gets an id
                // once.
                if (actor == null || _hostIds.ContainsKey(actor) || (actor.healthHaver != null && actor.healthHaver.IsDead)) continue;
                // Numbered in the order this scan finds them.
                int id = _nextEnemyId++;
                _hostIds[actor] = id;
                EnemyProjectileSyncManager.Instance.TrackHostEnemy(id, actor);
                // Each new enemy is announced as soon as it gets its id.
                NetworkManager.Instance.Host.Broadcast(CreateSpawn(actor, id));
            }
        }

        private static EnemySpawnPacket CreateSpawn(AIActor actor, int id)
        {
            // Position, z rotation and current health are taken at the moment of sending; an actor
            // with no health component reports 0.
            return new EnemySpawnPacket
            {
                EnemyId = id,
                PrefabName = NormalizeName(actor.name),
                Position = actor.transform.position,
                Rotation = actor.transform.eulerAngles.z,
                Health = actor.healthHaver != null ? actor.healthHaver.GetCurrentHealth() : 0f,
                RoomIdentifier = ETGReflectionHelper.GetCurrentRoomIdentifier()
            };
        }

        /// <summary>
        /// Sends every numbered enemy's current state, skipping destroyed ones; SpriteId is always
        /// -1.
        /// </summary>
        private void SendStates()
        {
            foreach (var pair in _hostIds)
            {
                var actor = pair.Key;
                if (actor == null) continue;
                NetworkManager.Instance.Host.Broadcast(new EnemyStatePacket
                {
                    EnemyId = pair.Value,
                    Position = actor.transform.position,
                    Rotation = actor.transform.eulerAngles.z,
                    Health = actor.healthHaver != null ? actor.healthHaver.GetCurrentHealth() : 0f,
                    Velocity = actor.specRigidbody != null ? actor.specRigidbody.Velocity : Vector2.zero,
                    SpriteId = -1
                }, 0, false);
            }
        }

        /// <summary>
        /// Sends a spawn for every tracked, non-destroyed enemy to one peer only.
        /// </summary>
        public void SendSnapshotTo(ulong targetId)
        {
            foreach (var pair in _hostIds)
                if (pair.Key != null) NetworkManager.Instance.Host.SendPacket(targetId, CreateSpawn(pair.Key, pair.Value));
        }

        public void ApplySpawn(EnemySpawnPacket packet)
        {
            // A spawn for an enemy already paired only clears any waiting copy.
            if (GetRemote(packet.EnemyId) != null) { _pending.Remove(packet.EnemyId); return; }
            AIActor best = null;
            // Starting the best distance at the radius leaves best null unless some candidate is
            // strictly inside it.
            float bestDistance = MatchRadius;
            foreach (var actor in FindObjectsOfType<AIActor>())
            {
                // Enemies already paired with another host number are skipped, so two host enemies
                // never share one local copy.
                if (actor == null || _remote.ContainsValue(actor) || NormalizeName(actor.name) != packet.PrefabName) continue;
                float distance = Vector2.Distance(actor.transform.position, packet.Position);
                // The nearest match wins: among same-named enemies at 1.5 and 3 units, the one at
                // 1.5 is paired, and one at 4 units or more never is.
                if (distance < bestDistance) { best = actor; bestDistance = distance; }
            }
            if (best == null)
            {
                // Held until this client's copy of the room and its enemy exist.
                _pending[packet.EnemyId] = packet;
                return;
            }
            // A match clears any earlier waiting copy of this spawn.
            _pending.Remove(packet.EnemyId);
            _remote[packet.EnemyId] = best;
            EnemyProjectileSyncManager.Instance.TrackClientEnemy(packet.EnemyId, best);
            Debug.Log("[Enemies] Paired host enemy " + packet.EnemyId + " (" + packet.PrefabName + ").");
        }

        public void ApplyState(EnemyStatePacket packet)
        {
            // States for unknown or unpaired enemies are dropped; they are not kept for later.
            var actor = GetRemote(packet.EnemyId);
            if (actor == null) return;
            // Only x and y come from the host; the local z is kept.
            actor.transform.position = new Vector3(packet.Position.x, packet.Position.y, actor.transform.position.z);
            // Health is written only when it differs, by Mathf.Approximately, from the local
            // value.
            if (actor.healthHaver != null && !Mathf.Approximately(actor.healthHaver.GetCurrentHealth(), packet.Health))
                actor.healthHaver.ForceSetCurrentHealth(packet.Health);
        }

        public void ApplyDeath(EnemyDeathPacket packet)
        {
            // Removing the waiting spawn stops a later retry from pairing an enemy that has
            // already died.
            _pending.Remove(packet.EnemyId);
            var actor = GetRemote(packet.EnemyId);
            _remote.Remove(packet.EnemyId);
            // The local copy is destroyed, so host deaths end enemies on the client whatever its
            // own health shows.
            if (actor != null) Destroy(actor.gameObject);
        }

        public void Clear()
        {
            _hostIds.Clear();
            _remote.Clear();
            _pending.Clear();
            // Ids start again at 1 after a clear.
            _nextEnemyId = 1;
        }

        private static string NormalizeName(string value)
        {
            // Strips the "(Clone)" that Unity appends to instantiated objects and trims spaces, so
            // "Foo(Clone)" and "Foo" match; null or empty gives "".
            return string.IsNullOrEmpty(value) ? "" : value.Replace("(Clone)", "").Trim();
        }
    }
}
