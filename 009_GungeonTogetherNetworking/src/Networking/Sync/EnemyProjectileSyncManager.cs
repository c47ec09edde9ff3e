/*
 * Mirrors enemy bullets from the host onto clients. On the host, TrackHostEnemy hooks each enemy's
 * bullet bank, and every new bullet gets an increasing id and a spawn broadcast. Update then sends
 * its position, direction and speed on a fixed interval, and a destroy message once it is gone. On
 * clients, ApplySpawn, ApplyState and ApplyDestroy build, steer and remove local copies keyed by
 * the same id, while spawns whose enemy is not yet known are parked and retried each frame.
 * TrackClientEnemy makes client enemies inert, and Clear drops all of this state.
 */
using System;
using System.Collections.Generic;
using GungeonTogether.Networking.Packets;
using UnityEngine;

namespace GungeonTogether.Networking.Sync
{
    public class EnemyProjectileSyncManager : MonoBehaviour
    {
        /// <summary>
        /// Keeps the enemy id and bullet name next to the live bullet so SendSnapshotTo can rebuild
        /// a full spawn packet later.
        /// </summary>
        private class HostProjectileInfo
        {
            public int EnemyId;
            public string BulletName;
            public Projectile Projectile;
        }

        private static EnemyProjectileSyncManager _instance;
        /// <summary>
        /// Created on first use as its own GameObject that is kept across scene loads. Unity's null
        /// check also treats a destroyed instance as null, so a new one is built in that case.
        /// </summary>
        public static EnemyProjectileSyncManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    var obj = new GameObject("EnemyProjectileSyncManager");
                    _instance = obj.AddComponent<EnemyProjectileSyncManager>();
                    DontDestroyOnLoad(obj);
                }
                return _instance;
            }
        }

        private int _nextProjectileId = 1;
        /// <summary>
        /// Seconds between host state sends: 0.08 s gives about 12.5 updates per second for each
        /// bullet.
        /// </summary>
        private const float StateInterval = 0.08f;
        private float _nextStateTime;
        /// <summary>
        /// Stored per actor so Clear can unsubscribe the exact delegate that was added. Its
        /// presence also stops one actor from being hooked twice.
        /// </summary>
        private readonly Dictionary<AIActor, Action<string, Projectile>> _hostHandlers = new Dictionary<AIActor, Action<string, Projectile>>();
        private readonly Dictionary<int, HostProjectileInfo> _hostProjectiles = new Dictionary<int, HostProjectileInfo>();
        private readonly Dictionary<int, Projectile> _remoteProjectiles = new Dictionary<int, Projectile>();
        /// <summary>
        /// Spawns that arrived before their enemy could be found, keyed by bullet id so a repeated
        /// spawn replaces the entry rather than duplicating it.
        /// </summary>
        private readonly Dictionary<int, EnemyProjectileSpawnPacket> _pendingSpawns = new Dictionary<int, EnemyProjectileSpawnPacket>();
        /// <summary>
        /// Records which client enemies have had their locally owned bullets purged, so that purge
        /// runs once per actor.
        /// </summary>
        private readonly HashSet<AIActor> _clientEnemies = new HashSet<AIActor>();

        private void Update()
        {
            // Runs every frame on a client, not on the state interval, so parked spawns appear as
            // soon as their enemy exists.
            if (NetworkManager.Instance.IsClient)
            {
                RetryPendingSpawns();
            }

            if (!NetworkManager.Instance.IsHost || NetworkManager.Instance.Host == null)
            {
                return;
            }

            // Uses unscaled real time, so slowing or pausing game time does not change how often
            // state goes out.
            if (Time.realtimeSinceStartup < _nextStateTime)
            {
                return;
            }

            _nextStateTime = Time.realtimeSinceStartup + StateInterval;
            // Ids are collected and removed after the loop because the dictionary cannot change
            // while it is being enumerated.
            var cleanup = new List<int>();
            foreach (var pair in _hostProjectiles)
            {
                var projectile = pair.Value.Projectile;
                // Unity reports a destroyed bullet as null. Such a bullet is announced and dropped
                // here in case its destruction callback has not already removed it.
                if (projectile == null)
                {
                    NetworkManager.Instance.Host.Broadcast(new EnemyProjectileDestroyPacket { ProjectileId = pair.Key });
                    cleanup.Add(pair.Key);
                    continue;
                }

                NetworkManager.Instance.Host.Broadcast(new EnemyProjectileStatePacket
                {
                    ProjectileId = pair.Key,
                    Position = projectile.transform.position,
                    Direction = projectile.Direction,
                    Speed = projectile.Speed
                }, 0, false);
            }

            foreach (var id in cleanup)
            {
                _hostProjectiles.Remove(id);
            }
        }

        /// <summary>
        /// Only the first call per actor counts; a later call with a different id keeps the first
        /// id. Actors without a bullet bank are never tracked.
        /// </summary>
        public void TrackHostEnemy(int enemyId, AIActor actor)
        {
            if (actor == null || actor.bulletBank == null || _hostHandlers.ContainsKey(actor))
            {
                return;
            }

            Action<string, Projectile> handler = (bulletName, projectile) => OnHostProjectile(enemyId, bulletName, projectile);
            _hostHandlers[actor] = handler;
            actor.bulletBank.OnProjectileCreatedWithSource += handler;
        }

        private void OnHostProjectile(int enemyId, string bulletName, Projectile projectile)
        {
            if (projectile == null || NetworkManager.Instance.Host == null)
            {
                return;
            }

            // Ids start at 1 and grow by one per bullet until Clear resets them.
            var projectileId = _nextProjectileId++;
            _hostProjectiles[projectileId] = new HostProjectileInfo
            {
                EnemyId = enemyId,
                BulletName = bulletName,
                Projectile = projectile
            };

            // When the bullet is destroyed on the host, clients get a destroy message right away
            // instead of waiting for the next state pass; only while its id still names this
            // bullet, since ids are reused after Clear.
            projectile.OnDestruction += _ => { if (_hostProjectiles.TryGetValue(projectileId, out var live) && live.Projectile == projectile) OnHostProjectileDestroyed(projectileId); };

            NetworkManager.Instance.Host.Broadcast(new EnemyProjectileSpawnPacket
            {
                ProjectileId = projectileId,
                EnemyId = enemyId,
                BulletName = bulletName,
                Position = projectile.transform.position,
                Direction = projectile.Direction,
                Speed = projectile.Speed,
                Damage = projectile.baseData != null ? projectile.baseData.damage : 0f
            });
        }

        /// <summary>
        /// A false result from Remove means Update or Clear already dropped this id, so no second
        /// destroy message is sent.
        /// </summary>
        private void OnHostProjectileDestroyed(int projectileId)
        {
            if (!_hostProjectiles.Remove(projectileId))
            {
                return;
            }

            if (NetworkManager.Instance.IsHost && NetworkManager.Instance.Host != null)
            {
                NetworkManager.Instance.Host.Broadcast(new EnemyProjectileDestroyPacket { ProjectileId = projectileId });
            }
        }

        /// <summary>
        /// Turns off targeting, damage and AI so the client copy does not act or get hurt on its
        /// own; its bullets then come only from host packets. These settings are applied on every
        /// call, but bullets the actor already owns are destroyed only the first time. Parked
        /// spawns are retried at the end, since this enemy may be the one they wait for.
        /// </summary>
        public void TrackClientEnemy(int enemyId, AIActor actor)
        {
            if (actor == null)
            {
                return;
            }

            actor.CanTargetPlayers = false;
            if (actor.healthHaver != null)
            {
                actor.healthHaver.IsVulnerable = false;
            }
            if (actor.behaviorSpeculator != null)
            {
                actor.behaviorSpeculator.enabled = false;
            }

            var isNewEnemy = _clientEnemies.Add(actor);
            if (isNewEnemy)
            {
                var projectiles = FindObjectsOfType<Projectile>();
                foreach (var projectile in projectiles)
                {
                    if (projectile != null && projectile.Owner == actor)
                    {
                        Destroy(projectile.gameObject);
                    }
                }
            }

            RetryPendingSpawns();
        }

        public void ApplySpawn(EnemyProjectileSpawnPacket packet)
        {
            try
            {
                // A second spawn for an id that already has a live copy, for example from both a
                // snapshot and the regular broadcast, is ignored.
                if (_remoteProjectiles.TryGetValue(packet.ProjectileId, out var existing) && existing != null)
                {
                    return;
                }

                var enemy = NetworkEntityManager.Instance.GetRemote(packet.EnemyId);
                var actor = enemy != null ? enemy.GetComponent<AIActor>() : null;
                if (actor == null || actor.bulletBank == null)
                {
                    // Parked until RetryPendingSpawns finds the enemy. If the enemy never appears,
                    // the entry stays until ApplyDestroy or Clear removes it.
                    _pendingSpawns[packet.ProjectileId] = packet;
                    return;
                }

                var bullet = actor.bulletBank.GetBullet(packet.BulletName);
                // An unknown bullet name means no copy is spawned.
                if (bullet == null || bullet.BulletObject == null)
                {
                    return;
                }

                // Converts the direction to a z rotation in degrees: a direction of (0, 1) gives
                // Atan2(1, 0) = 90°.
                var angle = Mathf.Atan2(packet.Direction.y, packet.Direction.x) * Mathf.Rad2Deg;
                var spawned = SpawnManager.SpawnProjectile(
                    bullet.BulletObject,
                    packet.Position,
                    Quaternion.Euler(0f, 0f, angle),
                    true);

                var projectile = spawned != null ? spawned.GetComponent<Projectile>() : null;
                if (projectile == null)
                {
                    return;
                }

                // Owner and shooter are set to the client's enemy before the bullet is launched.
                // The direction is normalized because the packet's vector may have any length.
                projectile.Owner = actor;
                projectile.Shooter = actor.specRigidbody;
                projectile.Direction = packet.Direction.normalized;
                projectile.Speed = packet.Speed;
                if (projectile.baseData != null)
                {
                    projectile.baseData.damage = packet.Damage;
                }

                projectile.SendInDirection(packet.Direction.normalized, true, true);
                // Recording the id here and clearing its pending entry is what stops
                // RetryPendingSpawns from spawning the same bullet again.
                _remoteProjectiles[packet.ProjectileId] = projectile;
                _pendingSpawns.Remove(packet.ProjectileId);
            }
            catch (Exception e)
            {
                Systems.Logging.Debug.LogWarning($"[EnemyProjectileSync] Spawn failed: {e.Message}");
            }
        }

        /// <summary>
        /// Snaps the copy to the host's values without smoothing. State for an id that is not yet
        /// spawned, or is still parked, is ignored.
        /// </summary>
        public void ApplyState(EnemyProjectileStatePacket packet)
        {
            if (!_remoteProjectiles.TryGetValue(packet.ProjectileId, out var projectile) || projectile == null)
            {
                return;
            }

            projectile.transform.position = packet.Position;
            projectile.Direction = packet.Direction.normalized;
            projectile.Speed = packet.Speed;
        }

        public void ApplyDestroy(EnemyProjectileDestroyPacket packet)
        {
            if (_remoteProjectiles.TryGetValue(packet.ProjectileId, out var projectile) && projectile != null)
            {
                Destroy(projectile.gameObject);
            }

            // Clearing the parked spawn as well means a bullet destroyed before its enemy appeared
            // is never shown.
            _remoteProjectiles.Remove(packet.ProjectileId);
            _pendingSpawns.Remove(packet.ProjectileId);
        }

        private void RetryPendingSpawns()
        {
            if (_pendingSpawns.Count == 0)
            {
                return;
            }

            // Works on a copy because a successful ApplySpawn removes entries from the dictionary
            // during the loop. Only packets whose enemy now exists are tried, and ApplySpawn may
            // park them again if that enemy has no AIActor.
            var pendingList = new List<EnemyProjectileSpawnPacket>(_pendingSpawns.Values);
            foreach (var packet in pendingList)
            {
                var enemy = NetworkEntityManager.Instance.GetRemote(packet.EnemyId);
                if (enemy != null)
                {
                    ApplySpawn(packet);
                }
            }
        }

        /// <summary>
        /// Lets a newly joined peer see bullets already in flight by sending each live host bullet
        /// as a spawn packet. The packet carries the bullet's current position, not where it was
        /// fired. Does nothing on a client.
        /// </summary>
        public void SendSnapshotTo(ulong targetId)
        {
            if (!NetworkManager.Instance.IsHost || NetworkManager.Instance.Host == null)
            {
                return;
            }

            foreach (var pair in _hostProjectiles)
            {
                var info = pair.Value;
                var projectile = info.Projectile;
                if (projectile == null)
                {
                    continue;
                }

                var packet = new EnemyProjectileSpawnPacket
                {
                    ProjectileId = pair.Key,
                    EnemyId = info.EnemyId,
                    BulletName = info.BulletName,
                    Position = projectile.transform.position,
                    Direction = projectile.Direction,
                    Speed = projectile.Speed,
                    Damage = projectile.baseData != null ? projectile.baseData.damage : 0f
                };
                NetworkManager.Instance.Host.SendPacket(targetId, packet);
            }
        }

        /// <summary>
        /// Unhooks every host handler and destroys the client copies; the host's own bullets are
        /// left to the game. Resetting the counter to 1 means ids repeat after a Clear.
        /// </summary>
        public void Clear()
        {
            foreach (var pair in _hostHandlers)
            {
                if (pair.Key != null && pair.Key.bulletBank != null)
                {
                    pair.Key.bulletBank.OnProjectileCreatedWithSource -= pair.Value;
                }
            }

            foreach (var pair in _remoteProjectiles)
            {
                if (pair.Value != null)
                {
                    Destroy(pair.Value.gameObject);
                }
            }

            _hostHandlers.Clear();
            _hostProjectiles.Clear();
            _remoteProjectiles.Clear();
            _pendingSpawns.Clear();
            _clientEnemies.Clear();
            _nextProjectileId = 1;
        }
    }
}
