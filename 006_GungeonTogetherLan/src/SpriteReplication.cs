/*
 * Mirrors the host's visible tk2d sprites onto a client as proxy objects while the client's own
 * simulation is held still. On the host, Capture walks every drawn sprite, gives each sprite
 * collection a small session id the first time it is seen, and passes that collection's
 * CollectionInfo to the send callback before returning the snapshot. On the client, Define stores
 * those infos, and Apply resolves each referenced collection to a local asset, creates or updates
 * one proxy per host sprite, destroys proxies no longer listed, moves the local player and camera,
 * then calls SuppressLocalSimulation. Every renderer, behaviour and damage flag changed on the
 * client is recorded so Dispose can restore it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GungeonTogether.Lan
{
    public sealed class SpriteReplication : IDisposable
    {
        /// <summary>
        /// Host side: maps a collection's Unity instance id to the session id sent to clients; ids
        /// start at 1 and follow first-seen order.
        /// </summary>
        private readonly Dictionary<int, int> hostCollections = new Dictionary<int, int>();
        /// <summary>
        /// Client side: collection descriptions received from the host, keyed by session id; a
        /// later Define with the same id replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<int, CollectionInfo> definitions = new Dictionary<int, CollectionInfo>();
        /// <summary>
        /// Client cache of resolved local collections per session id; an entry whose object was
        /// destroyed compares equal to null, so Resolve looks it up again.
        /// </summary>
        private readonly Dictionary<int, tk2dSpriteCollectionData> collections = new Dictionary<int, tk2dSpriteCollectionData>();
        /// <summary>
        /// Client proxies keyed by the host sprite's instance id, so one host sprite keeps driving
        /// the same proxy object across snapshots.
        /// </summary>
        private readonly Dictionary<int, tk2dBaseSprite> proxies = new Dictionary<int, tk2dBaseSprite>();
        /// <summary>
        /// Everything hidden or disabled here is undone by Dispose.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();
        private readonly List<Behaviour> disabled = new List<Behaviour>();
        /// <summary>
        /// Holds the PreventAllDamage value each HealthHaver had before its first Protect call, so
        /// repeated calls never overwrite the original with true.
        /// </summary>
        private readonly Dictionary<HealthHaver, bool> protectedHealth = new Dictionary<HealthHaver, bool>();
        public Vector2 RemotePlayerPosition;
        public WorldSnapshot LastSnapshot;
        /// <summary>
        /// Kept so Dispose shows the UI again on the same root that was hidden.
        /// </summary>
        private GameUIRoot hud;

        public void Define(CollectionInfo info)
        {
            definitions[info.Id] = info;
        }

        /// <summary>
        /// The send callback runs once per newly seen collection, before this method returns. The
        /// caller must send the snapshot after those definitions, because Resolve on the client
        /// throws if a snapshot references an undefined id.
        /// </summary>
        public WorldSnapshot Capture(int epoch, uint sequence, Action<byte[]> send)
        {
            var result = new WorldSnapshot { Epoch = epoch, Sequence = sequence };
            var game = GameManager.Instance;
            var camera = game.MainCameraController.Camera;
            var camPosition = camera.transform.position;
            result.CameraX = camPosition.x;
            result.CameraY = camPosition.y;
            result.CameraZ = camPosition.z;
            result.CameraSize = camera.orthographicSize;
            // The host's secondary player is the one whose position Apply places on the client's
            // primary player; without one, the player fields stay at zero.
            var player = game.SecondaryPlayer;
            if (player != null)
            {
                result.PlayerX = player.transform.position.x;
                result.PlayerY = player.transform.position.y;
                // Negative health, armor and ammo are clamped to zero.
                result.Health = Mathf.Max(0f, player.healthHaver.GetCurrentHealth());
                result.Armor = Mathf.Max(0f, player.healthHaver.Armor);
                result.Ammo = player.CurrentGun != null ? Mathf.Max(0, player.CurrentGun.CurrentAmmo) : 0;
            }
            result.Paused = game.IsPaused;

            var rendered = UnityEngine.Object.FindObjectsOfType<tk2dBaseSprite>();
            for (int i = 0; i < rendered.Length; i++)
            {
                var sprite = rendered[i];
                var renderer = sprite.GetComponent<Renderer>();
                // Skips sprites that would not draw: no renderer, a disabled renderer, no
                // collection or a negative sprite index.
                if (renderer == null || !renderer.enabled || sprite.Collection == null || sprite.spriteId < 0) continue;
                int collectionId;
                if (!hostCollections.TryGetValue(sprite.Collection.GetInstanceID(), out collectionId))
                {
                    // The first collection gets 1, the second 2, and so on. The 4097th distinct
                    // collection throws, and because Add is not reached, every later new
                    // collection throws too. A null GUID or asset becomes an empty string, and a
                    // null collection name falls back to the Unity object name.
                    collectionId = hostCollections.Count + 1;
                    if (collectionId > 4096) throw new IOException("Too many sprite collections.");
                    hostCollections.Add(sprite.Collection.GetInstanceID(), collectionId);
                    var info = new CollectionInfo { Epoch = epoch, Id = collectionId, Guid = sprite.Collection.spriteCollectionGUID ?? "", Name = sprite.Collection.spriteCollectionName ?? sprite.Collection.name, Asset = sprite.Collection.assetName ?? "" };
                    send(info.Encode());
                }
                var transform = sprite.transform;
                var position = transform.position;
                var scale = transform.lossyScale;
                // The sign of the sprite's own X and Y scale is dropped while Z keeps its sign;
                // bit 1 of Flags carries FlipX and bit 2 carries FlipY. Color packs red in the low
                // byte and alpha in the high byte, so opaque red (255,0,0,255) becomes 0xFF0000FF.
                var state = new SpriteState
                {
                    Id = sprite.GetInstanceID(), CollectionId = collectionId, SpriteId = sprite.spriteId, SortingOrder = sprite.SortingOrder,
                    X = position.x, Y = position.y, Z = position.z, Rotation = transform.eulerAngles.z, ScaleX = scale.x * Mathf.Abs(sprite.scale.x), ScaleY = scale.y * Mathf.Abs(sprite.scale.y), ScaleZ = scale.z * sprite.scale.z,
                    Height = sprite.HeightOffGround, Color = ((Color32)sprite.color).r | ((uint)((Color32)sprite.color).g << 8) | ((uint)((Color32)sprite.color).b << 16) | ((uint)((Color32)sprite.color).a << 24),
                    Flags = (byte)((sprite.FlipX ? 1 : 0) | (sprite.FlipY ? 2 : 0)), Layer = (byte)sprite.gameObject.layer
                };
                // Kind 0 is a plain sprite, 1 tiled, 2 sliced and 3 clipped. Tiled and sliced
                // sprites send dimensions and anchor; clipped sprites send their clip rectangle.
                var tiled = sprite as tk2dTiledSprite;
                var sliced = sprite as tk2dSlicedSprite;
                var clipped = sprite as tk2dClippedSprite;
                if (tiled != null) { state.Kind = 1; state.Width = tiled.dimensions.x; state.HeightPixels = tiled.dimensions.y; state.Anchor = (byte)tiled.anchor; }
                else if (sliced != null) { state.Kind = 2; state.Width = sliced.dimensions.x; state.HeightPixels = sliced.dimensions.y; state.Anchor = (byte)sliced.anchor; }
                else if (clipped != null) { state.Kind = 3; state.ClipX = clipped.clipBottomLeft.x; state.ClipY = clipped.clipBottomLeft.y; state.ClipRight = clipped.clipTopRight.x; state.ClipTop = clipped.clipTopRight.y; }
                result.Sprites.Add(state);
            }
            return result;
        }

        /// <summary>
        /// Finds a local collection for a session id. It tries the cache first, then already loaded
        /// collections, then a GUID load through tk2dSystem, then a prefab load by asset path. Any
        /// match caches and returns its inst object. It throws when no definition arrived or
        /// nothing matches, which stops the session rather than leaving sprites undrawn.
        /// </summary>
        private tk2dSpriteCollectionData Resolve(int id)
        {
            tk2dSpriteCollectionData found;
            if (collections.TryGetValue(id, out found) && found != null) return found;
            CollectionInfo info;
            if (!definitions.TryGetValue(id, out info)) throw new IOException("Snapshot arrived before its sprite definition.");
            var loaded = Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>();
            for (int i = 0; i < loaded.Length; i++)
                if (!String.IsNullOrEmpty(info.Guid) && loaded[i].spriteCollectionGUID == info.Guid || loaded[i].spriteCollectionName == info.Name && String.IsNullOrEmpty(info.Guid))
                {
                    collections[id] = loaded[i].inst;
                    return loaded[i].inst;
                }
            if (!String.IsNullOrEmpty(info.Guid))
            {
                try { found = tk2dSystem.LoadResourceByGUID<tk2dSpriteCollectionData>(info.Guid); if (found != null) { collections[id] = found.inst; return found.inst; } }
                catch { }
            }
            // Asset paths containing ".." are refused before any load.
            if (!String.IsNullOrEmpty(info.Asset) && info.Asset.IndexOf("..", StringComparison.Ordinal) < 0)
            {
                try
                {
                    var prefab = BraveResources.Load(info.Asset, ".prefab") as GameObject;
                    if (prefab != null)
                    {
                        found = prefab.GetComponent<tk2dSpriteCollectionData>();
                        if (found != null) { collections[id] = found.inst; return found.inst; }
                    }
                }
                catch { }
            }
            throw new IOException("Missing local sprite asset: " + info.Name + ". Session stopped to avoid invisible hazards.");
        }

        /// <summary>
        /// Every collection id must have been defined first. An unknown collection, a missing
        /// asset, or a sprite index beyond the local collection throws IOException, possibly after
        /// earlier sprites in the list were already updated.
        /// </summary>
        public void Apply(WorldSnapshot snapshot)
        {
            var alive = new HashSet<int>();
            for (int i = 0; i < snapshot.Sprites.Count; i++)
            {
                var state = snapshot.Sprites[i];
                alive.Add(state.Id);
                var collection = Resolve(state.CollectionId);
                if (state.SpriteId >= collection.spriteDefinitions.Length) throw new IOException("Sprite index differs between game builds.");
                tk2dBaseSprite proxy;
                // A proxy destroyed elsewhere compares equal to null and is recreated; Kind picks
                // the component type only at creation.
                if (!proxies.TryGetValue(state.Id, out proxy) || proxy == null)
                {
                    var go = new GameObject("GT_NetworkSprite_" + state.Id);
                    proxy = state.Kind == 1 ? (tk2dBaseSprite)go.AddComponent<tk2dTiledSprite>() : state.Kind == 2 ? go.AddComponent<tk2dSlicedSprite>() : state.Kind == 3 ? go.AddComponent<tk2dClippedSprite>() : (tk2dBaseSprite)go.AddComponent<tk2dSprite>();
                    proxies[state.Id] = proxy;
                }
                // SetSprite runs only when the collection or index actually changed.
                if (proxy.Collection != collection || proxy.spriteId != state.SpriteId) proxy.SetSprite(collection, state.SpriteId);
                var tiled = proxy as tk2dTiledSprite;
                var sliced = proxy as tk2dSlicedSprite;
                var clipped = proxy as tk2dClippedSprite;
                // The casts match the component chosen at creation, so at most one of these three
                // blocks applies.
                if (tiled != null) { tiled.anchor = (tk2dBaseSprite.Anchor)state.Anchor; tiled.dimensions = new Vector2(state.Width, state.HeightPixels); }
                if (sliced != null) { sliced.anchor = (tk2dBaseSprite.Anchor)state.Anchor; sliced.dimensions = new Vector2(state.Width, state.HeightPixels); }
                if (clipped != null) { clipped.clipBottomLeft = new Vector2(state.ClipX, state.ClipY); clipped.clipTopRight = new Vector2(state.ClipRight, state.ClipTop); }
                proxy.gameObject.layer = state.Layer;
                proxy.transform.position = new Vector3(state.X, state.Y, state.Z);
                proxy.transform.rotation = Quaternion.Euler(0f, 0f, state.Rotation);
                proxy.transform.localScale = new Vector3(state.ScaleX, state.ScaleY, state.ScaleZ);
                proxy.FlipX = (state.Flags & 1) != 0; proxy.FlipY = (state.Flags & 2) != 0;
                proxy.SortingOrder = state.SortingOrder; proxy.HeightOffGround = state.Height;
                proxy.color = new Color32((byte)state.Color, (byte)(state.Color >> 8), (byte)(state.Color >> 16), (byte)(state.Color >> 24));
            }
            // Keys are gathered first because the dictionary cannot be modified while it is being
            // enumerated.
            var dead = new List<int>();
            foreach (var item in proxies) if (!alive.Contains(item.Key)) { if (item.Value != null) UnityEngine.Object.Destroy(item.Value.gameObject); dead.Add(item.Key); }
            for (int i = 0; i < dead.Count; i++) proxies.Remove(dead[i]);
            RemotePlayerPosition = new Vector2(snapshot.PlayerX, snapshot.PlayerY);
            LastSnapshot = snapshot;
            var local = GameManager.Instance.PrimaryPlayer;
            if (local != null)
            {
                local.transform.position = new Vector3(snapshot.PlayerX, snapshot.PlayerY, local.transform.position.z);
                // Flooring maps the position to whole tiles: (12.7, -0.3) gives (12, -1), where a
                // plain cast would give 0 for -0.3. A room change is forced only when a room is
                // found and differs from the current one.
                var room = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(new IntVector2((int)Math.Floor(snapshot.PlayerX), (int)Math.Floor(snapshot.PlayerY)));
                if (!object.ReferenceEquals(room, null) && !object.ReferenceEquals(room, local.CurrentRoom)) local.ForceChangeRoom(room);
            }
            var camera = GameManager.Instance.MainCameraController;
            if (camera != null)
            {
                // The camera controller is turned off, and recorded, so it cannot override the
                // host camera values set next.
                Disable(camera);
                camera.Camera.transform.position = new Vector3(snapshot.CameraX, snapshot.CameraY, snapshot.CameraZ);
                camera.Camera.orthographicSize = snapshot.CameraSize;
            }
            // This runs after every snapshot, so objects spawned locally since the last one are
            // also frozen and hidden.
            SuppressLocalSimulation();
        }

        /// <summary>
        /// Only behaviours that this call actually turned off are recorded, so Dispose re-enables
        /// no more than those.
        /// </summary>
        private void Disable(Behaviour behaviour) { if (behaviour != null && behaviour.enabled) { disabled.Add(behaviour); behaviour.enabled = false; } }
        private void Protect(HealthHaver health) { if (health == null) return; if (!protectedHealth.ContainsKey(health)) protectedHealth.Add(health, health.PreventAllDamage); health.PreventAllDamage = true; }

        /// <summary>
        /// Players get an input override and damage protection, enemies lose their behaviour
        /// speculator, projectiles are disabled, and all of them have their velocity zeroed. Every
        /// enabled sprite renderer except the proxies is hidden, and the HUD is hidden under the
        /// same key that Dispose uses.
        /// </summary>
        public void SuppressLocalSimulation()
        {
            var players = UnityEngine.Object.FindObjectsOfType<PlayerController>();
            for (int i = 0; i < players.Length; i++) { players[i].SetInputOverride("GT_NetworkClient"); Protect(players[i].healthHaver); if (players[i].specRigidbody != null) players[i].specRigidbody.Velocity = Vector2.zero; }
            var enemies = UnityEngine.Object.FindObjectsOfType<AIActor>();
            for (int i = 0; i < enemies.Length; i++) { Disable(enemies[i].behaviorSpeculator); Protect(enemies[i].healthHaver); if (enemies[i].specRigidbody != null) enemies[i].specRigidbody.Velocity = Vector2.zero; }
            var projectiles = UnityEngine.Object.FindObjectsOfType<Projectile>();
            for (int i = 0; i < projectiles.Length; i++) { Disable(projectiles[i]); if (projectiles[i].specRigidbody != null) projectiles[i].specRigidbody.Velocity = Vector2.zero; }
            var drawn = new HashSet<tk2dBaseSprite>();
            // Proxies are gathered into a set so they stay drawn while every other sprite is
            // hidden.
            foreach (var item in proxies.Values) if (item != null) drawn.Add(item);
            var all = UnityEngine.Object.FindObjectsOfType<tk2dBaseSprite>();
            for (int i = 0; i < all.Length; i++) if (!drawn.Contains(all[i])) { var renderer = all[i].GetComponent<Renderer>(); if (renderer != null && renderer.enabled) { hidden.Add(renderer); renderer.enabled = false; } }
            if (GameUIRoot.Instance != null)
            {
                hud = GameUIRoot.Instance;
                hud.HideCoreUI("GT_NetworkHUD");
                hud.ToggleLowerPanels(false, false, "GT_NetworkHUD");
                hud.ToggleAllDefaultLabels(false, "GT_NetworkHUD");
            }
        }

        /// <summary>
        /// Destroys the proxies and clears all maps, so a later Capture restarts collection ids at
        /// 1. It re-enables recorded renderers and behaviours, restores the original damage flags
        /// and the HUD, and clears the input override on players that exist at this moment.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in proxies.Values) if (item != null) UnityEngine.Object.Destroy(item.gameObject);
            proxies.Clear(); definitions.Clear(); collections.Clear(); hostCollections.Clear();
            foreach (var renderer in hidden) if (renderer != null) renderer.enabled = true;
            hidden.Clear();
            foreach (var behaviour in disabled) if (behaviour != null) behaviour.enabled = true;
            disabled.Clear();
            foreach (var item in protectedHealth) if (item.Key != null) item.Key.PreventAllDamage = item.Value;
            protectedHealth.Clear();
            if (hud != null) { hud.ShowCoreUI("GT_NetworkHUD"); hud.ToggleLowerPanels(true, false, "GT_NetworkHUD"); hud.ToggleAllDefaultLabels(true, "GT_NetworkHUD"); }
            var players = UnityEngine.Object.FindObjectsOfType<PlayerController>();
            for (int i = 0; i < players.Length; i++) players[i].ClearInputOverride("GT_NetworkClient");
            LastSnapshot = null;
        }
    }
}
