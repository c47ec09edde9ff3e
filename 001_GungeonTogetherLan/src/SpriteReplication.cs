/*
 * Mirrors tk2d sprites from one game instance to another: Capture walks the observed native
 * sprites, culls them against the guest's view, and packs sprite state plus HUD values into a
 * WorldSnapshot. Each collection gets a small id whose CollectionInfo goes out through the send
 * callback the first time the collection is seen. On the receiving side, Define records those
 * infos, Enqueue buffers snapshots, and Render samples two frames with a blend factor, resolves
 * each id to a local collection and creates, updates or destroys proxy sprites to match.
 * SuppressLocalSimulation hides native renderers, freezes local actors and blocks their damage,
 * and Dispose restores all of it. A collection id must be defined before a snapshot that uses it
 * is rendered, or Resolve throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace GungeonTogether.Lan
{
    public sealed class SpriteReplication : IDisposable
    {
        /// <summary>
        /// Capture-side map from a packed key (collection instance id shifted left two bits,
        /// outline variant in the low bits) to the 1-based id sent to the peer.
        /// </summary>
        readonly Dictionary<long, int> hostCollections = new Dictionary<long, int>();
        /// <summary>
        /// Receive-side collection infos keyed by the host-assigned id; descriptors holds the same
        /// ids parsed from each info's Name.
        /// </summary>
        readonly Dictionary<int, CollectionInfo> definitions = new Dictionary<int, CollectionInfo>();
        readonly Dictionary<int, SpriteCollectionDescriptor> descriptors = new Dictionary<int, SpriteCollectionDescriptor>();
        /// <summary>
        /// Fingerprints of collection sprite-name lists, cached by Unity instance id and computed
        /// once per collection.
        /// </summary>
        readonly Dictionary<int, string> collectionSignatures = new Dictionary<int, string>();
        /// <summary>
        /// Local collections already resolved for a host id; an entry that has become null is
        /// resolved again.
        /// </summary>
        readonly Dictionary<int, tk2dSpriteCollectionData> collections = new Dictionary<int, tk2dSpriteCollectionData>();
        readonly EnemySpriteAssets enemyAssets = new EnemySpriteAssets();
        /// <summary>
        /// Proxy sprites and their per-proxy override materials, both keyed by the host sprite's
        /// instance id.
        /// </summary>
        readonly Dictionary<int, tk2dBaseSprite> proxies = new Dictionary<int, tk2dBaseSprite>();
        readonly Dictionary<int, Material> proxyMaterials = new Dictionary<int, Material>();
        /// <summary>
        /// The list gives a stable iteration order for Capture; the set makes Observe reject
        /// sprites it has already seen.
        /// </summary>
        readonly List<tk2dBaseSprite> nativeSprites = new List<tk2dBaseSprite>();
        readonly HashSet<tk2dBaseSprite> knownSprites = new HashSet<tk2dBaseSprite>();
        readonly VisibilityOverrides<Renderer> hidden = new VisibilityOverrides<Renderer>(r => r != null, r => r.enabled, (r, value) => r.enabled = value);
        readonly VisibilityOverrides<Behaviour> disabled = new VisibilityOverrides<Behaviour>(b => b != null, b => b.enabled, (b, value) => b.enabled = value);
        /// <summary>
        /// Original PreventAllDamage value for each protected HealthHaver, recorded on first
        /// protection so Dispose can put it back.
        /// </summary>
        readonly Dictionary<HealthHaver, bool> protectedHealth = new Dictionary<HealthHaver, bool>();
        /// <summary>
        /// Actor lists cached between scene scans, which SuppressLocalSimulation refreshes at most
        /// every 0.2 seconds.
        /// </summary>
        PlayerController[] localPlayers = new PlayerController[0];
        AIActor[] localEnemies = new AIActor[0];
        Projectile[] localProjectiles = new Projectile[0];
        readonly SnapshotBuffer<WorldSnapshot> frames = new SnapshotBuffer<WorldSnapshot>(SnapshotBuffer<WorldSnapshot>.DefaultDelay);
        /// <summary>
        /// Sprites of the later sampled frame indexed by id; rebuilt only when that frame changes,
        /// tracked through indexedFrame.
        /// </summary>
        readonly Dictionary<int, SpriteState> nextSprites = new Dictionary<int, SpriteState>();
        /// <summary>
        /// Scratch collections reused by each ApplyFrame call to find and drop proxies missing from
        /// the frame.
        /// </summary>
        readonly HashSet<int> present = new HashSet<int>();
        readonly List<int> removed = new List<int>();
        float nextActorRefresh;
        /// <summary>
        /// The full-scene scan runs at most once per instance; after it, sprites are added only
        /// through Observe.
        /// </summary>
        bool seeded;
        bool suppressing;
        bool disposed;
        GameUIRoot hud;
        WorldSnapshot indexedFrame;
        public int RenderedFrames { get; private set; }
        public int InterpolatedFrames { get; private set; }
        public int SpriteDiscoveryPasses { get; private set; }
        public int ActorDiscoveryPasses { get; private set; }
        public int CaptureCandidates { get; private set; }
        public int CapturedSprites { get; private set; }
        public int CulledSprites { get; private set; }
        public int HiddenNativeRenderers { get { return hidden.Count; } }
        public double LastCaptureMilliseconds { get; private set; }
        public double LastRenderMilliseconds { get; private set; }
        /// <summary>
        /// Set by ApplyFrame to the blended position of the captured player.
        /// </summary>
        public Vector2 RemotePlayerPosition;
        /// <summary>
        /// Updated only when the snapshot buffer accepts a pushed frame.
        /// </summary>
        public WorldSnapshot LastSnapshot;
        /// <summary>
        /// Registration with NativeSpriteLifecycle is undone in Dispose.
        /// </summary>
        public SpriteReplication()
        {
            NativeSpriteLifecycle.Register(this);
        }
        /// <summary>
        /// A repeated id overwrites the earlier info and descriptor.
        /// </summary>
        public void Define(CollectionInfo info)
        {
            definitions[info.Id] = info;
            descriptors[info.Id] = SpriteCollectionDescriptor.Parse(info.Name);
        }
        /// <summary>
        /// Sprites carrying NetworkSpriteProxy are skipped, so replicas made by ApplyFrame are
        /// never captured or hidden. While suppression is on, a newly observed sprite's renderer is
        /// put under the hidden overrides right away.
        /// </summary>
        internal void Observe(tk2dBaseSprite sprite)
        {
            if (disposed || sprite == null || sprite.GetComponent<NetworkSpriteProxy>() != null || !knownSprites.Add(sprite)) return;
            nativeSprites.Add(sprite);
            if (suppressing) hidden.Track(sprite.GetComponent<Renderer>());
        }
        internal void Forget(tk2dBaseSprite sprite)
        {
            // The object cast tests for a real null reference instead of Unity's destroyed-object
            // equality, so a sprite that is already destroyed is still removed from both
            // collections.
            if ((object)sprite == null) return;
            knownSprites.Remove(sprite);
            nativeSprites.Remove(sprite);
            hidden.Forget(sprite.GetComponent<Renderer>());
        }
        void SeedSprites()
        {
            if (seeded) return;
            seeded = true;
            SpriteDiscoveryPasses++;
            foreach (tk2dBaseSprite sprite in UnityEngine.Object.FindObjectsOfType<tk2dBaseSprite>()) Observe(sprite);
        }
        /// <summary>
        /// Null definitions add an empty name, so each name keeps its index position in the
        /// fingerprint input.
        /// </summary>
        string CollectionSignature(tk2dSpriteCollectionData collection)
        {
            int id = collection.GetInstanceID();
            string signature;
            if (collectionSignatures.TryGetValue(id, out signature)) return signature;
            List<string> names = new List<string>(collection.spriteDefinitions.Length);
            foreach (tk2dSpriteDefinition definition in collection.spriteDefinitions) names.Add(definition == null ? "" : definition.name);
            signature = SpriteCollectionDescriptor.Fingerprint(names);
            collectionSignatures[id] = signature;
            return signature;
        }
        /// <summary>
        /// Builds one snapshot from the secondary player and every visible native sprite. As a side
        /// effect it sends a CollectionInfo for each collection key not seen before, always ahead
        /// of returning the frame that first uses it. It throws IOException once more than 4096
        /// collection keys exist.
        /// </summary>
        public WorldSnapshot Capture(int epoch, uint sequence, Action<byte[]> send, float guestAspect = RemoteInput.DefaultViewAspect)
        {
            long captureStart = Stopwatch.GetTimestamp();
            WorldSnapshot frame = new WorldSnapshot { Epoch = epoch, Sequence = sequence, SentAt = Time.realtimeSinceStartup };
            GameManager manager = GameManager.Instance;
            Camera camera = manager.MainCameraController.Camera;
            PlayerController player = manager.SecondaryPlayer;
            // The camera position stored in the frame is the one computed for the guest's view,
            // not the host camera's own transform.
            Vector3 guestCamera = PlayerCamera.GuestPosition(manager.MainCameraController, player);
            frame.CameraX = guestCamera.x; frame.CameraY = guestCamera.y; frame.CameraZ = guestCamera.z;
            frame.CameraSize = camera.orthographicSize;
            if (player != null)
            {
                frame.PlayerX = player.transform.position.x;
                frame.PlayerY = player.transform.position.y;
                // Health and armor are floored at zero; ammo, blanks, currency and keys are
                // clamped to 0..MaxHudCounter.
                frame.Health = Mathf.Max(0f, player.healthHaver.GetCurrentHealth());
                frame.Armor = Mathf.Max(0f, player.healthHaver.Armor);
                Gun gun = player.CurrentGun;
                frame.Ammo = gun != null ? Mathf.Clamp(gun.CurrentAmmo, 0, WorldSnapshot.MaxHudCounter) : 0;
                frame.GunName = gun != null ? WorldSnapshot.CleanHudName(gun.EncounterNameOrDisplayName) : "";
                frame.InfiniteAmmo = gun != null && gun.InfiniteAmmo;
                frame.Blanks = Mathf.Clamp(player.Blanks, 0, WorldSnapshot.MaxHudCounter);
                if (player.carriedConsumables != null) {
                    frame.Currency = Mathf.Clamp(player.carriedConsumables.Currency, 0, WorldSnapshot.MaxHudCounter);
                    frame.Keys = Mathf.Clamp(player.carriedConsumables.KeyBullets, 0, WorldSnapshot.MaxHudCounter);
                    frame.InfiniteKeys = player.carriedConsumables.InfiniteKeys;
                }
                frame.IsGhost = player.IsGhost; frame.IsDead = player.healthHaver.IsDead;
                PlayerItem active = player.CurrentItem;
                if (active != null)
                {
                    frame.ActiveItemName = WorldSnapshot.CleanHudName(active.EncounterNameOrDisplayName);
                    float cooldown = active.CooldownPercentage;
                    // NaN or infinite cooldowns become 0, and other values are clamped to 0..1, so
                    // 1.4 is sent as 1.
                    frame.ActiveItemCooldown = float.IsNaN(cooldown) || float.IsInfinity(cooldown) ? 0f : Mathf.Clamp01(cooldown);
                    frame.ActiveItemActive = active.IsCurrentlyActive;
                    // Ready only when the player is alive and not a ghost, and the item is neither
                    // cooling down nor running and reports it can be used.
                    frame.ActiveItemReady = !frame.IsDead && !frame.IsGhost && !active.IsOnCooldown && !active.IsCurrentlyActive && active.CanBeUsed(player);
                }
            }
            frame.Paused = manager.IsPaused;
            if (AmmonomiconController.HasInstance) {
                AmmonomiconController codex = AmmonomiconController.Instance;
                // Game over is flagged only while the Ammonomicon is open or opening on its death
                // page.
                frame.GameOver = codex != null && (codex.IsOpen || codex.IsOpening) && codex.CurrentRightPageRenderer != null && codex.CurrentRightPageRenderer.pageType == AmmonomiconPageRenderer.PageType.DEATH_RIGHT;
            }
            SeedSprites();
            // CaptureCandidates counts every observed sprite, including those skipped below;
            // CulledSprites counts only frustum rejections.
            CaptureCandidates = nativeSprites.Count; CulledSprites = 0;
            Plane[] guestFrustum = PlayerCamera.GuestFrustum(camera, guestCamera, guestAspect);
            for (int index = 0; index < nativeSprites.Count; index++)
            {
                tk2dBaseSprite sprite = nativeSprites[index];
                // Inactive objects, disabled or missing renderers, missing collections and
                // negative sprite ids are skipped without counting as culled.
                if (sprite == null || !sprite.gameObject.activeInHierarchy) continue;
                Renderer renderer = sprite.GetComponent<Renderer>();
                if (renderer == null || !renderer.enabled) continue;
                tk2dSpriteCollectionData source = sprite.Collection;
                int spriteId = sprite.spriteId;
                if (source == null || spriteId < 0) continue;
                // Sprites whose renderer bounds fall fully outside the guest's frustum are left
                // out.
                if (!GeometryUtility.TestPlanesAABB(guestFrustum, renderer.bounds)) { CulledSprites++; continue; }
                tk2dSpriteCollectionData collection = source.inst;
                // Brave outline (1) takes precedence over plain outline (2); 0 means no outline
                // material.
                int variant = sprite.IsBraveOutlineSprite ? 1 : sprite.IsOutlineSprite ? 2 : 0;
                // Casting to uint first keeps negative instance ids from sign-extending. For
                // example, instance id 5 with variant 2 gives (5 << 2) | 2 = 22.
                long key = ((long)(uint)collection.GetInstanceID() << 2) | (uint)variant;
                int collectionId;
                if (!hostCollections.TryGetValue(key, out collectionId))
                {
                    // Ids are handed out sequentially from 1, so the 4097th distinct key throws
                    // out of Capture.
                    collectionId = hostCollections.Count + 1;
                    if (collectionId > 4096) throw new IOException("Too many sprite collections.");
                    hostCollections.Add(key, collectionId);
                    // Names, GUIDs and asset paths prefer the source collection's value and fall
                    // back to the inst collection's value.
                    string name = !string.IsNullOrEmpty(source.spriteCollectionName) ? source.spriteCollectionName : !string.IsNullOrEmpty(collection.spriteCollectionName) ? collection.spriteCollectionName : source.name;
                    CollectionInfo info = new CollectionInfo
                    {
                        Epoch = epoch, Id = collectionId,
                        Guid = !string.IsNullOrEmpty(source.spriteCollectionGUID) ? source.spriteCollectionGUID : collection.spriteCollectionGUID ?? "",
                        Name = SpriteCollectionDescriptor.Encode(name, CollectionSignature(collection), variant),
                        Asset = !string.IsNullOrEmpty(source.assetName) ? source.assetName : collection.assetName ?? "",
                        EnemyGuid = enemyAssets.Owner(sprite, collection)
                    };
                    // Sent once per key, before any frame containing the id is returned to the
                    // caller.
                    send(info.Encode());
                }
                Transform transform = sprite.transform;
                Vector3 position = transform.position, scale = transform.lossyScale;
                Color32 color = sprite.color;
                // Outline variants take their colour from the material's _OverrideColor, with its
                // alpha multiplied by the sprite alpha. For example, 0.5 × 0.8 gives 0.4.
                if (variant != 0 && renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty("_OverrideColor"))
                {
                    Color overlay = renderer.sharedMaterial.GetColor("_OverrideColor");
                    overlay.a *= sprite.color.a;
                    color = overlay;
                }
                // Color packs r into the lowest byte, so (255,0,0,128) becomes 0x800000FF. Flags
                // bits are: 1 for FlipX, 2 for FlipY, 4 for tilt plus perpendicular, and 8 for
                // tilt.
                SpriteState state = new SpriteState
                {
                    Id = sprite.GetInstanceID(), CollectionId = collectionId, SpriteId = spriteId,
                    SortingOrder = sprite.SortingOrder,
                    X = position.x, Y = position.y, Z = position.z,
                    Rotation = transform.eulerAngles.z,
                    ScaleX = SpriteRenderPolicy.ScaleAxis(scale.x, sprite.scale.x), ScaleY = SpriteRenderPolicy.ScaleAxis(scale.y, sprite.scale.y), ScaleZ = scale.z * sprite.scale.z,
                    Height = sprite.HeightOffGround,
                    Color = (uint)color.r | ((uint)color.g << 8) | ((uint)color.b << 16) | ((uint)color.a << 24),
                    Flags = (byte)((sprite.FlipX ? 1 : 0) | (sprite.FlipY ? 2 : 0) | (sprite.ShouldDoTilt && sprite.IsPerpendicular ? 4 : 0) | (sprite.ShouldDoTilt ? 8 : 0)),
                    Layer = (byte)sprite.gameObject.layer
                };
                tk2dTiledSprite tiled = sprite as tk2dTiledSprite; tk2dSlicedSprite sliced = sprite as tk2dSlicedSprite; tk2dClippedSprite clipped = sprite as tk2dClippedSprite;
                // Kind 1 is tiled, 2 is sliced, 3 is clipped and 0 is any other sprite. ApplyFrame
                // uses it to choose the proxy component type.
                if (tiled != null) { state.Kind = 1; state.Width = tiled.dimensions.x; state.HeightPixels = tiled.dimensions.y; state.Anchor = (byte)tiled.anchor; }
                else if (sliced != null) { state.Kind = 2; state.Width = sliced.dimensions.x; state.HeightPixels = sliced.dimensions.y; state.Anchor = (byte)sliced.anchor; }
                else if (clipped != null) { state.Kind = 3; state.ClipX = clipped.clipBottomLeft.x; state.ClipY = clipped.clipBottomLeft.y; state.ClipRight = clipped.clipTopRight.x; state.ClipTop = clipped.clipTopRight.y; }
                frame.Sprites.Add(state);
            }
            CapturedSprites = frame.Sprites.Count;
            // Stopwatch ticks are converted to milliseconds through Stopwatch.Frequency.
            LastCaptureMilliseconds = (Stopwatch.GetTimestamp() - captureStart) * 1000.0 / Stopwatch.Frequency;
            return frame;
        }
        /// <summary>
        /// Compares against the inst collection. Identity is checked by GUID when the info has one,
        /// otherwise by the descriptor name against four possible names. A non-empty signature must
        /// also equal the local fingerprint. Any exception counts as no match.
        /// </summary>
        bool MatchCollection(CollectionInfo info, SpriteCollectionDescriptor descriptor, tk2dSpriteCollectionData source, out tk2dSpriteCollectionData actual)
        {
            actual = null;
            if (source == null) return false;
            try
            {
                actual = source.inst;
                if (actual == null || actual.spriteDefinitions == null || actual.spriteDefinitions.Length == 0) return false;
                bool identity = !string.IsNullOrEmpty(info.Guid)
                    ? source.spriteCollectionGUID == info.Guid || actual.spriteCollectionGUID == info.Guid
                    : !string.IsNullOrEmpty(descriptor.Name) && (source.spriteCollectionName == descriptor.Name || source.name == descriptor.Name ||
                        actual.spriteCollectionName == descriptor.Name || actual.name == descriptor.Name);
                return identity && (descriptor.Signature.Length == 0 || CollectionSignature(actual) == descriptor.Signature);
            }
            catch { actual = null; return false; }
        }
        /// <summary>
        /// Tries sources in order: the cache, then loading by GUID, then a prefab at the asset
        /// path, then every loaded collection, then the sprites of the owning enemy prefab. The
        /// first match is cached and returned; if none matches, an IOException ends the session.
        /// </summary>
        tk2dSpriteCollectionData Resolve(int id)
        {
            tk2dSpriteCollectionData collection;
            if (collections.TryGetValue(id, out collection) && collection != null) return collection;
            CollectionInfo info;
            // Reached when Define has not yet run for this id.
            if (!definitions.TryGetValue(id, out info)) throw new IOException("Snapshot arrived before its sprite definition.");
            SpriteCollectionDescriptor descriptor = descriptors[id];
            if (!string.IsNullOrEmpty(info.Guid))
            {
                try
                {
                    collection = tk2dSystem.LoadResourceByGUID<tk2dSpriteCollectionData>(info.Guid);
                    tk2dSpriteCollectionData actual;
                    if (MatchCollection(info, descriptor, collection, out actual)) { collections[id] = actual; return actual; }
                }
                catch { }
            }
            // Asset paths containing ".." are not loaded.
            if (!string.IsNullOrEmpty(info.Asset) && info.Asset.IndexOf("..", StringComparison.Ordinal) < 0)
            {
                try
                {
                    GameObject prefab = BraveResources.Load(info.Asset, ".prefab") as GameObject;
                    if (prefab != null)
                    {
                        collection = prefab.GetComponent<tk2dSpriteCollectionData>();
                        tk2dSpriteCollectionData actual;
                        if (MatchCollection(info, descriptor, collection, out actual)) { collections[id] = actual; return actual; }
                    }
                }
                catch { }
            }
            foreach (tk2dSpriteCollectionData existing in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
            {
                tk2dSpriteCollectionData actual;
                if (MatchCollection(info, descriptor, existing, out actual)) { collections[id] = actual; return actual; }
            }
            if (!string.IsNullOrEmpty(info.EnemyGuid))
            {
                AIActor enemy = enemyAssets.Load(info.EnemyGuid);
                if (enemy != null)
                {
                    foreach (tk2dBaseSprite owned in enemy.GetComponentsInChildren<tk2dBaseSprite>(true))
                    {
                        tk2dSpriteCollectionData actual;
                        if (MatchCollection(info, descriptor, owned.Collection, out actual)) { collections[id] = actual; return actual; }
                    }
                    // Loaded collections are scanned again after the enemy load, in case loading
                    // it made a matching collection available.
                    foreach (tk2dSpriteCollectionData existing in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
                    {
                        tk2dSpriteCollectionData actual;
                        if (MatchCollection(info, descriptor, existing, out actual)) { collections[id] = actual; return actual; }
                    }
                }
            }
            throw new IOException("Missing or incompatible local sprite asset: " + descriptor.Name + ". Session stopped to avoid invisible hazards.");
        }
        public void Enqueue(WorldSnapshot snapshot) { if (frames.Push(snapshot, snapshot.Sequence, snapshot.SentAt, Time.realtimeSinceStartup)) LastSnapshot = snapshot; }
        /// <summary>
        /// Draws the interpolated state for time now. Nothing is applied when the buffer has no
        /// frame to sample, but the finally block still re-applies hidden renderers and records the
        /// timing. Exceptions from ApplyFrame, such as an unresolved collection, propagate to the
        /// caller.
        /// </summary>
        public void Render(double now)
        {
            long renderStart = Stopwatch.GetTimestamp();
            try
            {
            WorldSnapshot snapshot, next; float blend;
            if (!frames.Sample(now, out snapshot, out next, out blend)) return;
            RenderedFrames++;
            // Counted as interpolated only when two distinct frames are blended with a factor
            // strictly between 0 and 1.
            if (!ReferenceEquals(snapshot, next) && blend > 0f && blend < 1f) InterpolatedFrames++;
            if (!ReferenceEquals(indexedFrame, next))
            {
                indexedFrame = next;
                nextSprites.Clear();
                // When one frame repeats a sprite id, the last entry wins.
                foreach (SpriteState incoming in next.Sprites) nextSprites[incoming.Id] = incoming;
            }
            ApplyFrame(snapshot, next, blend);
            }
            finally
            {
                if (suppressing) hidden.Enforce();
                LastRenderMilliseconds = (Stopwatch.GetTimestamp() - renderStart) * 1000.0 / Stopwatch.Frequency;
            }
        }
        /// <summary>
        /// Mode 0 restores the collection's own material and destroys any override. Other modes use
        /// a per-proxy material with an outline shader: mode 1 uses the single-pass outline and any
        /// other mode uses the cutout.
        /// </summary>
        void ApplyMaterial(SpriteState state, tk2dBaseSprite sprite, tk2dSpriteCollectionData collection)
        {
            int mode = descriptors[state.CollectionId].MaterialMode;
            Material material;
            if (mode == 0)
            {
                if (proxyMaterials.TryGetValue(state.Id, out material)) { UnityEngine.Object.Destroy(material); proxyMaterials.Remove(state.Id); }
                sprite.usesOverrideMaterial = false; sprite.IsOutlineSprite = false; sprite.IsBraveOutlineSprite = false; sprite.ForceUpdateMaterial(); return;
            }
            string shaderName = mode == 1 ? "Brave/Internal/SinglePassOutline" : "tk2d/SpriteOutlineCutout";
            // The material is recreated when it is missing, destroyed, shader-less or using a
            // different shader than the mode needs.
            if (!proxyMaterials.TryGetValue(state.Id, out material) || material == null || material.shader == null || material.shader.name != shaderName)
            {
                if (material != null) UnityEngine.Object.Destroy(material);
                material = new Material(ShaderCache.Acquire(shaderName));
                material.hideFlags = HideFlags.DontSave; proxyMaterials[state.Id] = material;
            }
            sprite.usesOverrideMaterial = true; sprite.IsOutlineSprite = true; sprite.IsBraveOutlineSprite = mode == 1;
            // The texture comes from the definition of the current sprite id, which ApplyFrame has
            // already bounds-checked.
            material.mainTexture = collection.spriteDefinitions[state.SpriteId].materialInst.mainTexture;
            // Unpacks the colour byte order that Capture packed, r from the lowest byte.
            material.SetColor("_OverrideColor", new Color32((byte)state.Color, (byte)(state.Color >> 8), (byte)(state.Color >> 16), (byte)(state.Color >> 24)));
            material.SetFloat("_LuminanceCutoff", 0f);
            if (mode == 1) { material.DisableKeyword("OUTLINE_OFF"); material.EnableKeyword("OUTLINE_ON"); }
            sprite.GetComponent<Renderer>().sharedMaterial = material;
        }
        /// <summary>
        /// Applies the earlier sampled frame, blending toward the later one. It creates, rebuilds
        /// or updates one proxy per sprite, destroys proxies absent from the frame, then moves the
        /// guest player and the camera.
        /// </summary>
        void ApplyFrame(WorldSnapshot snapshot, WorldSnapshot next, float blend)
        {
            present.Clear();
            foreach (SpriteState state in snapshot.Sprites)
            {
                present.Add(state.Id);
                tk2dSpriteCollectionData collection = Resolve(state.CollectionId);
                // A sprite index beyond the local collection throws rather than drawing a wrong
                // image.
                if (state.SpriteId >= collection.spriteDefinitions.Length) throw new IOException("Sprite index differs between game builds.");
                tk2dBaseSprite sprite;
                // A component type cannot be swapped in place, so a proxy whose Kind no longer
                // matches is destroyed and rebuilt below.
                if (proxies.TryGetValue(state.Id, out sprite) && sprite != null && ((state.Kind == 1) != (sprite is tk2dTiledSprite) || (state.Kind == 2) != (sprite is tk2dSlicedSprite) || (state.Kind == 3) != (sprite is tk2dClippedSprite)))
                {
                    UnityEngine.Object.Destroy(sprite.gameObject); proxies.Remove(state.Id); sprite = null;
                }
                if (sprite == null)
                {
                    GameObject proxy = new GameObject("GT_NetworkSprite_" + state.Id);
                    // The marker goes on before the sprite component, so Observe never takes the
                    // proxy for a native sprite.
                    proxy.AddComponent<NetworkSpriteProxy>();
                    if (state.Kind == 1) sprite = proxy.AddComponent<tk2dTiledSprite>();
                    else if (state.Kind == 2) sprite = proxy.AddComponent<tk2dSlicedSprite>();
                    else if (state.Kind == 3) sprite = proxy.AddComponent<tk2dClippedSprite>();
                    else sprite = proxy.AddComponent<tk2dSprite>();
                    proxies[state.Id] = sprite;
                }
                sprite.automaticallyManagesDepth = false; sprite.IsZDepthDirty = false;
                // SetSprite runs only when the collection or sprite index actually changed.
                if (sprite.Collection != collection || sprite.spriteId != state.SpriteId) sprite.SetSprite(collection, state.SpriteId);
                ApplyMaterial(state, sprite, collection);
                tk2dBaseSprite.PerpendicularState perpState = (state.Flags & 4) != 0 ? tk2dBaseSprite.PerpendicularState.PERPENDICULAR : tk2dBaseSprite.PerpendicularState.FLAT;
                bool shouldTilt = (state.Flags & 8) != 0;
                // A change in perpendicular or tilt state forces a full mesh build further down.
                bool structuralChange = sprite.CachedPerpState != perpState || sprite.ShouldDoTilt != shouldTilt;
                sprite.CachedPerpState = perpState; sprite.ShouldDoTilt = shouldTilt;
                tk2dTiledSprite remoteTiled = sprite as tk2dTiledSprite; tk2dSlicedSprite remoteSliced = sprite as tk2dSlicedSprite; tk2dClippedSprite remoteClipped = sprite as tk2dClippedSprite;
                if (remoteTiled != null) { remoteTiled.anchor = (tk2dBaseSprite.Anchor)state.Anchor; remoteTiled.dimensions = new Vector2(state.Width, state.HeightPixels); }
                if (remoteSliced != null) { remoteSliced.anchor = (tk2dBaseSprite.Anchor)state.Anchor; remoteSliced.dimensions = new Vector2(state.Width, state.HeightPixels); }
                if (remoteClipped != null) { remoteClipped.clipBottomLeft = new Vector2(state.ClipX, state.ClipY); remoteClipped.clipTopRight = new Vector2(state.ClipRight, state.ClipTop); }
                sprite.gameObject.layer = state.Layer;
                Vector3 visiblePosition = new Vector3(state.X, state.Y, state.Z);
                float visibleRotation = state.Rotation;
                SpriteState following; Vector3 followingPosition;
                // Blending needs the same id in the later frame with the same collection and Kind.
                // Position blends only when the jump is under 8 units (squared 64); larger jumps
                // hold the earlier position. For example, (0,0) to (3,4) at blend 0.5 gives
                // (1.5,2). Rotation always blends through LerpAngle, so 350 to 10 at 0.5 gives 0.
                if (nextSprites.TryGetValue(state.Id, out following) && following.CollectionId == state.CollectionId && following.Kind == state.Kind) {
                    followingPosition = new Vector3(following.X, following.Y, following.Z);
                    if ((followingPosition - visiblePosition).sqrMagnitude < 64f) visiblePosition = Vector3.Lerp(visiblePosition, followingPosition, blend);
                    visibleRotation = Mathf.LerpAngle(visibleRotation, following.Rotation, blend);
                }
                sprite.transform.position = visiblePosition; sprite.transform.rotation = Quaternion.Euler(0, 0, visibleRotation);
                Vector3 guestScale = new Vector3(state.ScaleX, state.ScaleY, state.ScaleZ);
                // A scale change also forces the full build; otherwise only the rotation rebuild
                // runs.
                bool scaleChanged = sprite.transform.localScale != guestScale;
                sprite.transform.localScale = guestScale;
                sprite.FlipX = (state.Flags & 1) != 0; sprite.FlipY = (state.Flags & 2) != 0; sprite.SortingOrder = state.SortingOrder; sprite.HeightOffGround = state.Height;
                // Outline modes carry their colour in the material, so the sprite tint stays
                // white.
                sprite.color = descriptors[state.CollectionId].MaterialMode == 0 ? (Color)new Color32((byte)state.Color, (byte)(state.Color >> 8), (byte)(state.Color >> 16), (byte)(state.Color >> 24)) : Color.white;
                if (scaleChanged || structuralChange) sprite.ForceBuild(); else sprite.ForceRotationRebuild();
                Renderer renderer = sprite.GetComponent<Renderer>(); if (renderer != null) renderer.enabled = true;
            }
            // Removal is deferred to a second loop because the dictionary cannot change while it
            // is being enumerated.
            removed.Clear();
            foreach (KeyValuePair<int, tk2dBaseSprite> pair in proxies)
                if (!present.Contains(pair.Key)) { if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value.gameObject); removed.Add(pair.Key); }
            foreach (int key in removed)
            {
                proxies.Remove(key);
                Material material; if (proxyMaterials.TryGetValue(key, out material)) { if (material != null) UnityEngine.Object.Destroy(material); proxyMaterials.Remove(key); }
            }
            Vector2 current = new Vector2(snapshot.PlayerX, snapshot.PlayerY), target = new Vector2(next.PlayerX, next.PlayerY);
            // Same 8-unit threshold as the sprites: farther moves show the earlier position until
            // the frame advances.
            RemotePlayerPosition = (target - current).sqrMagnitude < 64f ? Vector2.Lerp(current, target, blend) : current;
            PlayerController guest = GameManager.Instance.PrimaryPlayer;
            if (guest != null)
            {
                // The guest keeps its own z. Its room is looked up from the floored tile position
                // and updated only when it changed.
                guest.transform.position = new Vector3(RemotePlayerPosition.x, RemotePlayerPosition.y, guest.transform.position.z);
                Dungeonator.RoomHandler guestRoom = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(new IntVector2((int)Math.Floor(RemotePlayerPosition.x), (int)Math.Floor(RemotePlayerPosition.y)));
                if (guestRoom != null && !ReferenceEquals(guestRoom, guest.CurrentRoom)) ClientSimulationGuard.UpdatePlaceholderRoom(guest, guestRoom);
            }
            CameraController cameraController = GameManager.Instance.MainCameraController;
            if (cameraController != null)
            {
                // The camera controller is disabled and then positioned directly. Moves under 12
                // units (squared 144) blend, and orthographic size always blends.
                Disable(cameraController);
                Vector3 currentCamera = new Vector3(snapshot.CameraX, snapshot.CameraY, snapshot.CameraZ);
                Vector3 targetCamera = new Vector3(next.CameraX, next.CameraY, next.CameraZ);
                cameraController.Camera.transform.position = (targetCamera - currentCamera).sqrMagnitude < 144f ? Vector3.Lerp(currentCamera, targetCamera, blend) : currentCamera;
                cameraController.Camera.orthographicSize = Mathf.Lerp(snapshot.CameraSize, next.CameraSize, blend);
            }
        }
        void Disable(Behaviour behaviour) { disabled.Track(behaviour); }
        /// <summary>
        /// Only the first call records the original flag, so repeated protection never overwrites
        /// it with true.
        /// </summary>
        void Protect(HealthHaver health)
        {
            if (health == null) return;
            if (!protectedHealth.ContainsKey(health)) protectedHealth.Add(health, health.PreventAllDamage);
            health.PreventAllDamage = true;
        }
        /// <summary>
        /// The first call hooks camera culling, seeds the sprite list and hides every native
        /// renderer. Each call then overrides player input, disables enemy behaviour and
        /// projectiles, blocks their damage, zeroes their velocities and re-applies the overrides.
        /// Actor lists are rescanned every 0.2 seconds, and the HUD is hidden once for each new
        /// GameUIRoot instance.
        /// </summary>
        public void SuppressLocalSimulation()
        {
            if (disposed) return;
            if (!suppressing) { suppressing = true; Camera.onPreCull += BeforeCameraCull; SeedSprites(); foreach (tk2dBaseSprite sprite in nativeSprites) if (sprite != null) hidden.Track(sprite.GetComponent<Renderer>()); }
            if (Time.realtimeSinceStartup >= nextActorRefresh) { nextActorRefresh = Time.realtimeSinceStartup + 0.2f; ActorDiscoveryPasses++; localPlayers = UnityEngine.Object.FindObjectsOfType<PlayerController>(); localEnemies = UnityEngine.Object.FindObjectsOfType<AIActor>(); localProjectiles = UnityEngine.Object.FindObjectsOfType<Projectile>(); }
            foreach (PlayerController p in localPlayers) if (p != null) { p.SetInputOverride("GT_NetworkClient"); Protect(p.healthHaver); if (p.specRigidbody != null) p.specRigidbody.Velocity = Vector2.zero; }
            foreach (AIActor a in localEnemies) if (a != null) { Disable(a.behaviorSpeculator); Protect(a.healthHaver); if (a.specRigidbody != null) a.specRigidbody.Velocity = Vector2.zero; }
            foreach (Projectile p in localProjectiles) if (p != null) { Disable(p); if (p.specRigidbody != null) p.specRigidbody.Velocity = Vector2.zero; }
            disabled.Enforce();
            hidden.Enforce();
            if (GameUIRoot.Instance != null && hud != GameUIRoot.Instance) { hud = GameUIRoot.Instance; hud.HideCoreUI("GT_NetworkHUD"); hud.ToggleLowerPanels(false, false, "GT_NetworkHUD"); hud.ToggleAllDefaultLabels(false, "GT_NetworkHUD"); }
        }
        /// <summary>
        /// Re-applies the hidden renderer overrides just before each camera culls, while
        /// suppression is active.
        /// </summary>
        void BeforeCameraCull(Camera camera)
        {
            if (!disposed && suppressing) hidden.Enforce();
        }
        /// <summary>
        /// Safe to call again; later calls return at once. Proxies and materials are destroyed and
        /// the caches cleared. Renderer, behaviour and damage overrides are restored, the HUD is
        /// shown again, and the input override is cleared on every player found at that moment.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Camera.onPreCull -= BeforeCameraCull;
            NativeSpriteLifecycle.Unregister(this);
            foreach (tk2dBaseSprite sprite in proxies.Values) if (sprite != null) UnityEngine.Object.Destroy(sprite.gameObject);
            foreach (Material material in proxyMaterials.Values) if (material != null) UnityEngine.Object.Destroy(material);
            proxyMaterials.Clear();
            proxies.Clear(); definitions.Clear(); descriptors.Clear(); collections.Clear(); hostCollections.Clear(); collectionSignatures.Clear(); frames.Clear(); nextSprites.Clear(); indexedFrame = null;
            hidden.Restore();
            disabled.Restore();
            foreach (KeyValuePair<HealthHaver, bool> entry in protectedHealth) if (entry.Key != null) entry.Key.PreventAllDamage = entry.Value;
            protectedHealth.Clear();
            if (hud != null) { hud.ShowCoreUI("GT_NetworkHUD"); hud.ToggleLowerPanels(true, false, "GT_NetworkHUD"); hud.ToggleAllDefaultLabels(true, "GT_NetworkHUD"); }
            foreach (PlayerController player in UnityEngine.Object.FindObjectsOfType<PlayerController>()) player.ClearInputOverride("GT_NetworkClient");
            nativeSprites.Clear(); knownSprites.Clear();
            localPlayers = new PlayerController[0]; localEnemies = new AIActor[0]; localProjectiles = new Projectile[0];
            LastSnapshot = null;
        }
    }
}
