using System;
using System.Collections.Generic;
using System.IO;
using Dungeonator;
using UnityEngine;

namespace GungeonTogether.Lan {

// Observes arbitrary tk2d component types (projectiles, trails, spawn effects)
// through FindObjectsOfType<tk2dBaseSprite>, deliberately independent of Harmony
// or game patches. Identical sprite collections/components are reconstructed on
// demand; missing assets reject the session before the first snapshot is applied.
public sealed class SpriteReplication : IDisposable
{
    /// <summary>
    /// Host side: maps a collection's Unity instance ID to a compact wire ID, assigned 1, 2, 3… in
    /// first-seen order, so its Count gives the next ID.
    /// </summary>
    private readonly Dictionary<int, int> hostCollections = new Dictionary<int, int>();
    /// <summary>
    /// Client side: wire collection ID to the host's description; Resolve throws if a snapshot
    /// names an ID missing here.
    /// </summary>
    private readonly Dictionary<int, CollectionInfo> definitions = new Dictionary<int, CollectionInfo>();
    /// <summary>
    /// Client cache of the local collection found for each wire ID, so the resource search in
    /// Resolve runs once per ID.
    /// </summary>
    private readonly Dictionary<int, tk2dSpriteCollectionData> collections = new Dictionary<int, tk2dSpriteCollectionData>();
    /// <summary>
    /// Proxy sprites keyed by the host sprite's instance ID; a key missing from the current frame
    /// gets its proxy destroyed.
    /// </summary>
    private readonly Dictionary<int, tk2dBaseSprite> proxies = new Dictionary<int, tk2dBaseSprite>();
    /// <summary>
    /// Renderers, behaviours and damage flags changed by SuppressLocalSimulation, kept so Dispose
    /// can put each one back.
    /// </summary>
    private readonly List<Renderer> hidden = new List<Renderer>();
    private readonly List<Behaviour> disabled = new List<Behaviour>();
    /// <summary>
    /// Holds each HealthHaver's PreventAllDamage value from before it was first protected.
    /// </summary>
    private readonly Dictionary<HealthHaver, bool> protectedHealth = new Dictionary<HealthHaver, bool>();
    private readonly SnapshotBuffer<WorldSnapshot> frames = new SnapshotBuffer<WorldSnapshot>(0.12);
    /// <summary>
    /// The end frame's sprites indexed by Id, rebuilt only when the sampled end frame changes.
    /// </summary>
    private readonly Dictionary<int, SpriteState> nextSprites = new Dictionary<int, SpriteState>();
    /// <summary>
    /// Scratch collections reused on every ApplyFrame call instead of allocating new ones.
    /// </summary>
    private readonly HashSet<int> present = new HashSet<int>();
    private readonly List<int> removed = new List<int>();
    private GameUIRoot hud;
    /// <summary>
    /// The snapshot that nextSprites was last built from, compared by reference.
    /// </summary>
    private WorldSnapshot indexedFrame;
    public int RenderedFrames { get; private set; }
    public int InterpolatedFrames { get; private set; }
    public Vector2 RemotePlayerPosition;
    public WorldSnapshot LastSnapshot;

    public void Define(CollectionInfo info) { definitions[info.Id] = info; }

    /// <summary>
    /// Host side: the collection info for every newly seen collection goes out through send before
    /// this method returns the snapshot, so the client can Define the collection before any
    /// snapshot that uses it.
    /// </summary>
    public WorldSnapshot Capture(int epoch, uint sequence, Action<byte[]> send) {
        // SentAt uses the sender's clock; the buffer turns it into receiver time through the
        // smallest arrival offset it has seen.
        WorldSnapshot snapshot = new WorldSnapshot {Epoch = epoch, Sequence = sequence, SentAt = Time.realtimeSinceStartup};
        GameManager manager = GameManager.Instance;
        Camera camera = manager.MainCameraController.Camera;
        Vector3 cameraPosition = camera.transform.position;
        snapshot.CameraX = cameraPosition.x; snapshot.CameraY = cameraPosition.y; snapshot.CameraZ = cameraPosition.z;
        snapshot.CameraSize = camera.orthographicSize;
        // The host's secondary player is captured here; on the client its position drives the
        // primary player.
        PlayerController remote = manager.SecondaryPlayer;
        if (remote != null) {
            snapshot.PlayerX = remote.transform.position.x; snapshot.PlayerY = remote.transform.position.y;
            // Health and armor are clamped to zero or more, and ammo is 0 when no gun is held.
            snapshot.Health = Mathf.Max(0f, remote.healthHaver.GetCurrentHealth());
            snapshot.Armor = Mathf.Max(0f, remote.healthHaver.Armor);
            snapshot.Ammo = remote.CurrentGun != null ? Mathf.Max(0, remote.CurrentGun.CurrentAmmo) : 0;
        }
        snapshot.Paused = manager.IsPaused;
        tk2dBaseSprite[] all = UnityEngine.Object.FindObjectsOfType<tk2dBaseSprite>();
        foreach (tk2dBaseSprite sprite in all) {
            Renderer renderer = sprite.GetComponent<Renderer>();
            // Sprites with a disabled renderer, no collection or a negative sprite index are left
            // out of the snapshot.
            if (renderer == null || !renderer.enabled) { continue; }
            if (sprite.Collection == null || sprite.spriteId < 0) { continue; }
            int collectionId;
            if (!hostCollections.TryGetValue(sprite.Collection.GetInstanceID(), out collectionId)) {
                // Wire IDs run from 1 to 4096; a 4097th distinct collection throws IOException and
                // aborts this capture.
                collectionId = hostCollections.Count + 1;
                if (collectionId > 4096) { throw new IOException("Too many sprite collections."); }
                hostCollections.Add(sprite.Collection.GetInstanceID(), collectionId);
                CollectionInfo info = new CollectionInfo {Epoch = epoch, Id = collectionId, Guid = sprite.Collection.spriteCollectionGUID ?? "", Name = sprite.Collection.spriteCollectionName ?? sprite.Collection.name, Asset = sprite.Collection.assetName ?? ""};
                send(info.Encode());
            }
            // Position and scale are world values; proxies are created without a parent, so the
            // client can apply them as local values.
            Transform transform = sprite.transform; Vector3 position = transform.position; Vector3 scale = transform.lossyScale; Color32 c = sprite.color;
            SpriteState state = new SpriteState {Id = sprite.GetInstanceID(), CollectionId = collectionId, SpriteId = sprite.spriteId, SortingOrder = sprite.SortingOrder,
                X = position.x, Y = position.y, Z = position.z, Rotation = transform.eulerAngles.z,
                ScaleX = scale.x * Mathf.Abs(sprite.scale.x), ScaleY = scale.y * Mathf.Abs(sprite.scale.y), ScaleZ = scale.z * sprite.scale.z,
                Height = sprite.HeightOffGround, Color = c.r | ((uint)c.g << 8) | ((uint)c.b << 16) | ((uint)c.a << 24),
                Flags = (byte)((sprite.FlipX ? 1 : 0) | (sprite.FlipY ? 2 : 0)), Layer = (byte)sprite.gameObject.layer
            };
            tk2dTiledSprite tiled = sprite as tk2dTiledSprite;
            tk2dSlicedSprite sliced = sprite as tk2dSlicedSprite;
            tk2dClippedSprite clipped = sprite as tk2dClippedSprite;
            // Kind 0 means a plain sprite, 1 tiled, 2 sliced and 3 clipped; ApplyFrame picks the
            // proxy component from this code.
            if (tiled != null) { state.Kind = 1; state.Width = tiled.dimensions.x; state.HeightPixels = tiled.dimensions.y; state.Anchor = (byte)tiled.anchor; }
            else if (sliced != null) { state.Kind = 2; state.Width = sliced.dimensions.x; state.HeightPixels = sliced.dimensions.y; state.Anchor = (byte)sliced.anchor; }
            else if (clipped != null) { state.Kind = 3; state.ClipX = clipped.clipBottomLeft.x; state.ClipY = clipped.clipBottomLeft.y; state.ClipRight = clipped.clipTopRight.x; state.ClipTop = clipped.clipTopRight.y; }
            snapshot.Sprites.Add(state);
        }
        return snapshot;
    }

    // Stable tk2d GUIDs are preferred over object names; names are only matched
    // when the host sent no GUID, so same-name collections cannot be confused.
    private tk2dSpriteCollectionData Resolve(int id) {
        // Tries three ways to find the collection locally: a loaded collection matched by GUID (or
        // by name only when no GUID was sent), then a GUID load, then a prefab load by asset name.
        tk2dSpriteCollectionData cached;
        // The comparison uses Unity's null check, so a cached collection that has since been
        // destroyed is looked up again.
        if (collections.TryGetValue(id, out cached) && cached != null) { return cached; }
        CollectionInfo info;
        if (!definitions.TryGetValue(id, out info)) { throw new IOException("Snapshot arrived before its sprite definition."); }
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only scene
        // objects.
        tk2dSpriteCollectionData[] loaded = Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>();
        foreach (tk2dSpriteCollectionData candidate in loaded) {
            if ((!string.IsNullOrEmpty(info.Guid) && candidate.spriteCollectionGUID == info.Guid) ||
                (candidate.spriteCollectionName == info.Name && string.IsNullOrEmpty(info.Guid))) {
                // The cache and the return value are the candidate's inst, not the candidate
                // itself.
                collections[id] = candidate.inst; return candidate.inst;
            }
        }
        if (!string.IsNullOrEmpty(info.Guid)) {
            try {
                // Exceptions from this load are swallowed so the prefab fallback still runs.
                cached = tk2dSystem.LoadResourceByGUID<tk2dSpriteCollectionData>(info.Guid);
                if (cached != null) { collections[id] = cached.inst; return cached.inst; }
            } catch { }
        }
        // An asset name containing ".." is never loaded.
        if (!string.IsNullOrEmpty(info.Asset) && info.Asset.IndexOf("..", StringComparison.Ordinal) < 0) {
            try {
                GameObject prefab = BraveResources.Load(info.Asset, ".prefab") as GameObject;
                if (prefab != null) {
                    cached = prefab.GetComponent<tk2dSpriteCollectionData>();
                    if (cached != null) { collections[id] = cached.inst; return cached.inst; }
                }
            } catch { }
        }
        // Reached only when all three lookups fail; the exception propagates out of Render.
        throw new IOException("Missing local sprite asset: " + info.Name + ". Session stopped to avoid invisible hazards.");
    }

    public void Enqueue(WorldSnapshot snapshot) {
        // LastSnapshot changes only when the buffer accepts the snapshot, so stale, duplicate or
        // non-finite snapshots leave it unchanged.
        if (frames.Push(snapshot, snapshot.Sequence, snapshot.SentAt, Time.realtimeSinceStartup)) { LastSnapshot = snapshot; }
    }

    /// <summary>
    /// The now argument must come from the same clock as the arrival stamp in Enqueue
    /// (Time.realtimeSinceStartup), because the buffer subtracts the arrival offset from it.
    /// </summary>
    public void Render(double now) {
        WorldSnapshot start, end; float blend;
        if (!frames.Sample(now, out start, out end, out blend)) { return; }
        RenderedFrames++;
        // Counts frames that fell strictly between two distinct snapshots, as opposed to ones held
        // on a single frame.
        if (!object.ReferenceEquals(start, end) && blend > 0f && blend < 1f) { InterpolatedFrames++; }
        if (!object.ReferenceEquals(indexedFrame, end)) {
            indexedFrame = end;
            nextSprites.Clear();
            foreach (SpriteState state in end.Sprites) { nextSprites[state.Id] = state; }
        }
        ApplyFrame(start, end, blend);
    }

    /// <summary>
    /// The start snapshot decides which sprites exist; the next snapshot only supplies
    /// interpolation targets.
    /// </summary>
    private void ApplyFrame(WorldSnapshot snapshot, WorldSnapshot next, float blend) {
        present.Clear();
        foreach (SpriteState state in snapshot.Sprites) {
            present.Add(state.Id);
            tk2dSpriteCollectionData collection = Resolve(state.CollectionId);
            // Throws when the local collection has fewer definitions than the sprite index the
            // host sent.
            if (state.SpriteId >= collection.spriteDefinitions.Length) { throw new IOException("Sprite index differs between game builds."); }
            tk2dBaseSprite sprite;
            // A proxy is created when none exists or the old one was destroyed; its component type
            // comes from Kind at that moment.
            if (!proxies.TryGetValue(state.Id, out sprite) || sprite == null) {
                GameObject proxy = new GameObject("GT_NetworkSprite_" + state.Id.ToString());
                if (state.Kind == 1) sprite = proxy.AddComponent<tk2dTiledSprite>();
                else if (state.Kind == 2) sprite = proxy.AddComponent<tk2dSlicedSprite>();
                else if (state.Kind == 3) sprite = proxy.AddComponent<tk2dClippedSprite>();
                else sprite = proxy.AddComponent<tk2dSprite>();
                proxies[state.Id] = sprite;
            }
            // SetSprite is called only when the collection or index changed, not on every frame.
            if (sprite.Collection != collection || sprite.spriteId != state.SpriteId) { sprite.SetSprite(collection, state.SpriteId); }
            tk2dTiledSprite tiled = sprite as tk2dTiledSprite;
            if (tiled != null) { tiled.anchor = (tk2dBaseSprite.Anchor)state.Anchor; tiled.dimensions = new Vector2(state.Width, state.HeightPixels); }
            tk2dSlicedSprite sliced = sprite as tk2dSlicedSprite;
            if (sliced != null) { sliced.anchor = (tk2dBaseSprite.Anchor)state.Anchor; sliced.dimensions = new Vector2(state.Width, state.HeightPixels); }
            tk2dClippedSprite clipped = sprite as tk2dClippedSprite;
            if (clipped != null) { clipped.clipBottomLeft = new Vector2(state.ClipX, state.ClipY); clipped.clipTopRight = new Vector2(state.ClipRight, state.ClipTop); }
            sprite.gameObject.layer = state.Layer;
            Vector3 position = new Vector3(state.X, state.Y, state.Z);
            float rotation = state.Rotation;
            SpriteState future;
            // A sprite is interpolated only if it is in the next frame with the same collection
            // and kind; otherwise it is drawn at its start state.
            if (nextSprites.TryGetValue(state.Id, out future) && future.CollectionId == state.CollectionId && future.Kind == state.Kind) {
                Vector3 target = new Vector3(future.X, future.Y, future.Z);
                // Moves of 8 units or more (squared distance 64) count as teleports and snap to
                // the start position. For example, (0,0)→(10,0) gives 100 ≥ 64, so the sprite
                // stays at (0,0) until the frame advances.
                if ((target - position).sqrMagnitude < 64f) { position = Vector3.Lerp(position, target, blend); }
                // LerpAngle takes the short way round: 350°→10° at blend 0.5 gives 0°.
                rotation = Mathf.LerpAngle(rotation, future.Rotation, blend);
            }
            sprite.transform.position = position;
            sprite.transform.rotation = Quaternion.Euler(0f, 0f, rotation);
            sprite.transform.localScale = new Vector3(state.ScaleX, state.ScaleY, state.ScaleZ);
            sprite.FlipX = (state.Flags & 1) != 0; sprite.FlipY = (state.Flags & 2) != 0;
            sprite.SortingOrder = state.SortingOrder; sprite.HeightOffGround = state.Height;
            sprite.color = new Color32((byte)state.Color, (byte)(state.Color >> 8), (byte)(state.Color >> 16), (byte)(state.Color >> 24));
        }
        removed.Clear();
        // Missing keys are gathered first and removed afterwards, because the dictionary cannot
        // change while it is being enumerated.
        foreach (KeyValuePair<int, tk2dBaseSprite> pair in proxies) {
            if (!present.Contains(pair.Key)) { if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value.gameObject); removed.Add(pair.Key); }
        }
        foreach (int id in removed) { proxies.Remove(id); }
        Vector2 start = new Vector2(snapshot.PlayerX, snapshot.PlayerY), end = new Vector2(next.PlayerX, next.PlayerY);
        // The player position uses the same 8-unit teleport rule as sprites.
        RemotePlayerPosition = (end - start).sqrMagnitude < 64f ? Vector2.Lerp(start, end, blend) : start;
        PlayerController remote = GameManager.Instance.PrimaryPlayer;
        if (remote != null) {
            remote.transform.position = new Vector3(RemotePlayerPosition.x, RemotePlayerPosition.y, remote.transform.position.z);
            // The position is floored to a grid cell to find its room, and ForceChangeRoom runs
            // only when that room differs from the player's current one.
            RoomHandler room = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(new IntVector2((int)Math.Floor(RemotePlayerPosition.x), (int)Math.Floor(RemotePlayerPosition.y)));
            if (room != null && !object.ReferenceEquals(room, remote.CurrentRoom)) { remote.ForceChangeRoom(room); }
        }
        CameraController camera = GameManager.Instance.MainCameraController;
        if (camera != null) {
            // Runs every frame, but Disable records the controller only the first time, while it
            // is still enabled.
            Disable(camera);
            Vector3 cameraStart = new Vector3(snapshot.CameraX, snapshot.CameraY, snapshot.CameraZ), cameraEnd = new Vector3(next.CameraX, next.CameraY, next.CameraZ);
            // The camera uses a wider teleport limit of 12 units (squared 144); orthographic size
            // is always interpolated.
            camera.Camera.transform.position = (cameraEnd - cameraStart).sqrMagnitude < 144f ? Vector3.Lerp(cameraStart, cameraEnd, blend) : cameraStart;
            camera.Camera.orthographicSize = Mathf.Lerp(snapshot.CameraSize, next.CameraSize, blend);
        }
    }

    private void Disable(Behaviour behaviour) {
        // Only enabled behaviours are recorded, so Dispose re-enables exactly those this class
        // turned off.
        if (behaviour != null && behaviour.enabled) { disabled.Add(behaviour); behaviour.enabled = false; }
    }

    private void Protect(HealthHaver health) {
        if (health == null) { return; }
        // Only the first call records the original flag, so repeated protection still restores the
        // true original value.
        if (!protectedHealth.ContainsKey(health)) { protectedHealth.Add(health, health.PreventAllDamage); }
        health.PreventAllDamage = true;
    }

    /// <summary>
    /// Repeated calls add nothing twice: renderers and behaviours are recorded only while still
    /// enabled, and health flags only once.
    /// </summary>
    public void SuppressLocalSimulation() {
        foreach (PlayerController player in UnityEngine.Object.FindObjectsOfType<PlayerController>()) {
            // Overrides input under a fixed key, which Dispose clears with the same key.
            player.SetInputOverride("GT_NetworkClient");
            Protect(player.healthHaver);
            if (player.specRigidbody != null) { player.specRigidbody.Velocity = Vector2.zero; }
        }
        foreach (AIActor actor in UnityEngine.Object.FindObjectsOfType<AIActor>()) {
            Disable(actor.behaviorSpeculator); Protect(actor.healthHaver);
            if (actor.specRigidbody != null) { actor.specRigidbody.Velocity = Vector2.zero; }
        }
        foreach (Projectile projectile in UnityEngine.Object.FindObjectsOfType<Projectile>()) {
            Disable(projectile);
            if (projectile.specRigidbody != null) { projectile.specRigidbody.Velocity = Vector2.zero; }
        }
        // Current proxies are collected so the hiding pass below leaves them visible.
        HashSet<tk2dBaseSprite> owned = new HashSet<tk2dBaseSprite>();
        foreach (tk2dBaseSprite proxy in proxies.Values) {
            if (proxy != null) { owned.Add(proxy); }
        }
        foreach (tk2dBaseSprite sprite in UnityEngine.Object.FindObjectsOfType<tk2dBaseSprite>()) {
            if (owned.Contains(sprite)) { continue; }
            Renderer renderer = sprite.GetComponent<Renderer>();
            if (renderer != null && renderer.enabled) { hidden.Add(renderer); renderer.enabled = false; }
        }
        if (GameUIRoot.Instance != null) {
            hud = GameUIRoot.Instance;
            // The HUD is hidden under one key that Dispose uses to show it again.
            hud.HideCoreUI("GT_NetworkHUD");
            hud.ToggleLowerPanels(false, false, "GT_NetworkHUD");
            hud.ToggleAllDefaultLabels(false, "GT_NetworkHUD");
        }
    }
    /// <summary>
    /// Proxies are destroyed and every cache is cleared, including hostCollections, so wire IDs
    /// start again at 1. After that, recorded renderers, behaviours, damage flags, the HUD and
    /// player input are restored.
    /// </summary>
    public void Dispose() {
        foreach (tk2dBaseSprite proxy in proxies.Values) { if (proxy != null) UnityEngine.Object.Destroy(proxy.gameObject); }
        proxies.Clear(); definitions.Clear(); collections.Clear(); hostCollections.Clear(); frames.Clear(); nextSprites.Clear(); indexedFrame = null;
        foreach (Renderer renderer in hidden) { if (renderer != null) renderer.enabled = true; }
        hidden.Clear();
        foreach (Behaviour behaviour in disabled) { if (behaviour != null) behaviour.enabled = true; }
        disabled.Clear();
        foreach (KeyValuePair<HealthHaver, bool> pair in protectedHealth) { if (pair.Key != null) pair.Key.PreventAllDamage = pair.Value; }
        protectedHealth.Clear();
        if (hud != null) { hud.ShowCoreUI("GT_NetworkHUD"); hud.ToggleLowerPanels(true, false, "GT_NetworkHUD"); hud.ToggleAllDefaultLabels(true, "GT_NetworkHUD"); }
        foreach (PlayerController player in UnityEngine.Object.FindObjectsOfType<PlayerController>()) { player.ClearInputOverride("GT_NetworkClient"); }
        LastSnapshot = null;
    }
}

}
