/*
 * Replicates the host's visible 2D sprites to the client. On the host, Capture walks the tracked
 * native sprites, skips those outside the guest's view, gives each (collection, material mode)
 * pair a small id whose CollectionInfo is sent once, and packs every sprite into a SpriteState of
 * a WorldSnapshot. On the client, Define stores those descriptions, Enqueue buffers snapshots, and
 * Render samples two buffered frames with a blend factor; ApplyFrame then creates, updates or
 * destroys proxy sprites, resolving each collection to a local asset. SuppressLocalSimulation
 * hides the client's own sprites and freezes local actors while mirroring, and Dispose undoes all
 * of it. Observe and Forget keep the native sprite list current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// One instance serves one level; DungeonSession replaces it at each epoch, so all ids and
    /// caches here are per level.
    /// </summary>
    public sealed class SpriteReplication : IDisposable
    {
        /// <summary>
        /// Host side: key is the collection instance id shifted left two bits plus the material
        /// mode, value is the id sent to the client.
        /// </summary>
        private readonly Dictionary<long, int> hostCollections = new Dictionary<long, int>();
        /// <summary>
        /// Client side: received CollectionInfo by remote id, with its parsed descriptor, local
        /// collection match and cached signatures below.
        /// </summary>
        private readonly Dictionary<int, CollectionInfo> definitions = new Dictionary<int, CollectionInfo>();
        private readonly Dictionary<int, SpriteCollectionDescriptor> descriptors = new Dictionary<int, SpriteCollectionDescriptor>();
        private readonly Dictionary<int, string> collectionSignatures = new Dictionary<int, string>();
        private readonly Dictionary<int, tk2dSpriteCollectionData> collections = new Dictionary<int, tk2dSpriteCollectionData>();
        private readonly EnemySpriteAssets enemyAssets = new EnemySpriteAssets();
        /// <summary>
        /// Client proxies keyed by the host sprite's instance id, with their per-proxy materials in
        /// proxyMaterials.
        /// </summary>
        private readonly Dictionary<int, tk2dBaseSprite> proxies = new Dictionary<int, tk2dBaseSprite>();
        private readonly Dictionary<int, Material> proxyMaterials = new Dictionary<int, Material>();
        /// <summary>
        /// nativeSprites keeps discovery order for Capture, while knownSprites prevents a sprite
        /// from being added twice.
        /// </summary>
        private readonly List<tk2dBaseSprite> nativeSprites = new List<tk2dBaseSprite>();
        private readonly HashSet<tk2dBaseSprite> knownSprites = new HashSet<tk2dBaseSprite>();
        /// <summary>
        /// Renderers hidden on the client; the setter never touches user-interface renderers, so
        /// HUD and menus stay visible.
        /// </summary>
        private readonly VisibilityOverrides<Renderer> hidden = new VisibilityOverrides<Renderer>(
            delegate (Renderer renderer) { return renderer != null; },
            delegate (Renderer renderer) { return renderer.enabled; },
            delegate (Renderer renderer, bool value) { if (!IsUserInterface(renderer)) renderer.enabled = value; });
        /// <summary>
        /// Behaviours switched off on the client, such as enemy AI and projectiles.
        /// </summary>
        private readonly VisibilityOverrides<Behaviour> disabled = new VisibilityOverrides<Behaviour>(
            delegate (Behaviour behaviour) { return behaviour != null; },
            delegate (Behaviour behaviour) { return behaviour.enabled; },
            delegate (Behaviour behaviour, bool value) { behaviour.enabled = value; });
        /// <summary>
        /// Original PreventAllDamage values, recorded once per health component and restored in
        /// Dispose.
        /// </summary>
        private readonly Dictionary<HealthHaver, bool> protectedHealth = new Dictionary<HealthHaver, bool>();
        private readonly SnapshotBuffer<WorldSnapshot> frames = new SnapshotBuffer<WorldSnapshot>(0.04, true);
        public readonly MovementPrediction Prediction = new MovementPrediction();
        public bool PredictionEnabled = true;
        private readonly List<SpriteState> renderStates = new List<SpriteState>();
        /// <summary>
        /// Sprites of the interpolation target frame by id; rebuilt only when that frame changes.
        /// </summary>
        private readonly Dictionary<int, SpriteState> nextSprites = new Dictionary<int, SpriteState>();
        private readonly HashSet<int> present = new HashSet<int>();
        private readonly List<int> removed = new List<int>();
        private float nextActorRefresh;
        private PlayerController[] localPlayers = new PlayerController[0];
        private AIActor[] localEnemies = new AIActor[0];
        private Projectile[] localProjectiles = new Projectile[0];
        private bool seeded;
        private bool suppressing;
        /// <summary>
        /// Guards against work after Dispose, since the lifecycle hooks and camera callback may
        /// still fire.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Set after ClipLead throws once; prediction then stays off for this instance.
        /// </summary>
        private bool guardUnavailable;
        private WorldSnapshot indexedFrame;
        /// <summary>
        /// Client's presented position of the guest player, used for aiming and for the local
        /// placeholder.
        /// </summary>
        public Vector2 RemotePlayerPosition;
        public WorldSnapshot LastSnapshot;

        public int GuardClips { get; private set; }
        public int PredictedVisibleFrames { get; private set; }
        public Vector2 PresentedLead { get; private set; }
        public double SmoothingMilliseconds { get { return frames.DelaySeconds * 1000.0; } }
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

        public SpriteReplication()
        {
            // Registration is undone in Dispose.
            NativeSpriteLifecycle.Register(this);
        }

        /// <summary>
        /// Later definitions with the same id replace earlier ones.
        /// </summary>
        public void Define(CollectionInfo info)
        {
            definitions[info.Id] = info;
            descriptors[info.Id] = SpriteCollectionDescriptor.Parse(info.Name);
        }

        /// <summary>
        /// True when the component sits under any of the listed UI roots; such sprites are neither
        /// captured nor hidden.
        /// </summary>
        private static bool IsUserInterface(Component component)
        {
            return component != null && (component.GetComponentInParent<dfGUIManager>() != null
                || component.GetComponentInParent<AmmonomiconPageRenderer>() != null
                || component.GetComponentInParent<NetworkHudAsset>() != null
                || component.GetComponentInParent<TextBoxManager>() != null
                || component.GetComponentInParent<NetworkPresentationAsset>() != null);
        }

        internal void Observe(tk2dBaseSprite sprite)
        {
            // UI sprites, proxies made by this class and already known sprites are skipped.
            if (disposed || sprite == null || IsUserInterface(sprite) || sprite.GetComponent<NetworkSpriteProxy>() != null || !knownSprites.Add(sprite)) return;
            nativeSprites.Add(sprite);
            // A sprite found while suppression is on is hidden at once.
            if (suppressing) hidden.Track(sprite.GetComponent<Renderer>());
        }

        internal void Forget(tk2dBaseSprite sprite)
        {
            // ReferenceEquals is used so a destroyed Unity object, which compares equal to null,
            // is still removed from the lists.
            if (ReferenceEquals(sprite, null)) return;
            knownSprites.Remove(sprite);
            nativeSprites.Remove(sprite);
            hidden.Forget(sprite.GetComponent<Renderer>());
        }

        /// <summary>
        /// Scans the scene for sprites only once per instance; after that the list grows through
        /// Observe.
        /// </summary>
        private void SeedSprites()
        {
            if (seeded) return;
            seeded = true;
            SpriteDiscoveryPasses++;
            foreach (tk2dBaseSprite sprite in UnityEngine.Object.FindObjectsOfType<tk2dBaseSprite>()) Observe(sprite);
        }

        /// <summary>
        /// Fingerprints a collection by its definition names, cached by instance id; null
        /// definitions count as empty names so positions stay aligned.
        /// </summary>
        private string CollectionSignature(tk2dSpriteCollectionData collection)
        {
            int key = collection.GetInstanceID();
            string signature;
            if (collectionSignatures.TryGetValue(key, out signature)) return signature;
            List<string> names = new List<string>(collection.spriteDefinitions.Length);
            foreach (tk2dSpriteDefinition definition in collection.spriteDefinitions) names.Add(definition == null ? "" : definition.name);
            signature = SpriteCollectionDescriptor.Fingerprint(names);
            collectionSignatures[key] = signature;
            return signature;
        }

        /// <summary>
        /// Builds one snapshot of the secondary player's state and of the visible sprites, calling
        /// send for each collection not yet described.
        /// </summary>
        public WorldSnapshot Capture(int epoch, uint sequence, Action<byte[]> send, float guestAspect = RemoteInput.DefaultViewAspect)
        {
            long start = Stopwatch.GetTimestamp();
            WorldSnapshot snapshot = new WorldSnapshot { Epoch = epoch, Sequence = sequence, SentAt = Time.realtimeSinceStartup };
            GameManager manager = GameManager.Instance;
            Camera camera = manager.MainCameraController.Camera;
            PlayerController player = manager.SecondaryPlayer;
            // The camera position sent is the guest's, not the host's.
            Vector3 guestPosition = PlayerCamera.GuestPosition(manager.MainCameraController, player);
            snapshot.CameraX = guestPosition.x;
            snapshot.CameraY = guestPosition.y;
            snapshot.CameraZ = guestPosition.z;
            snapshot.CameraSize = camera.orthographicSize;
            if (player != null)
            {
                snapshot.PlayerX = player.transform.position.x;
                snapshot.PlayerY = player.transform.position.y;
                // Health, armor and HUD counters are clamped to non-negative ranges before
                // packing.
                snapshot.Health = Mathf.Max(0, player.healthHaver.GetCurrentHealth());
                snapshot.Armor = Mathf.Max(0f, player.healthHaver.Armor);
                snapshot.MaxHealth = Mathf.Clamp(player.healthHaver.GetMaxHealth(), 0f, 10000f);
                Gun gun = player.CurrentGun;
                if (gun != null)
                {
                    snapshot.GunId = gun.PickupObjectId;
                    snapshot.ClipAmmo = Mathf.Clamp(gun.ClipShotsRemaining, 0, WorldSnapshot.MaxHudCounter);
                    snapshot.ClipCapacity = Mathf.Clamp(gun.ClipCapacity, 0, WorldSnapshot.MaxHudCounter);
                    snapshot.Reloading = gun.IsReloading;
                }
                snapshot.Ammo = gun == null ? 0 : Mathf.Clamp(gun.CurrentAmmo, 0, WorldSnapshot.MaxHudCounter);
                snapshot.GunName = gun == null ? "" : WorldSnapshot.CleanHudName(gun.EncounterNameOrDisplayName);
                snapshot.InfiniteAmmo = gun != null && gun.InfiniteAmmo;
                snapshot.Blanks = Mathf.Clamp(player.Blanks, 0, WorldSnapshot.MaxHudCounter);
                if (player.carriedConsumables != null)
                {
                    snapshot.Currency = Mathf.Clamp(player.carriedConsumables.Currency, 0, WorldSnapshot.MaxHudCounter);
                    snapshot.Keys = Mathf.Clamp(player.carriedConsumables.KeyBullets, 0, WorldSnapshot.MaxHudCounter);
                    snapshot.InfiniteKeys = player.carriedConsumables.InfiniteKeys;
                }
                snapshot.IsGhost = player.IsGhost;
                snapshot.IsDead = player.healthHaver.IsDead;
                PlayerItem activeItem = player.CurrentItem;
                if (activeItem != null)
                {
                    snapshot.ItemId = activeItem.PickupObjectId;
                    snapshot.ActiveItemName = WorldSnapshot.CleanHudName(activeItem.EncounterNameOrDisplayName);
                    float cooldown = activeItem.CooldownPercentage;
                    // A NaN or infinite cooldown is sent as 0, anything else is clamped to 0 to 1.
                    snapshot.ActiveItemCooldown = float.IsNaN(cooldown) || float.IsInfinity(cooldown) ? 0f : Mathf.Clamp01(cooldown);
                    snapshot.ActiveItemActive = activeItem.IsCurrentlyActive;
                    // Ready requires a living, non-ghost player and an item that is idle and
                    // usable.
                    snapshot.ActiveItemReady = !snapshot.IsDead && !snapshot.IsGhost && !activeItem.IsOnCooldown && !activeItem.IsCurrentlyActive && activeItem.CanBeUsed(player);
                }
            }
            snapshot.Paused = manager.IsPaused;
            if (AmmonomiconController.HasInstance)
            {
                AmmonomiconController ammonomicon = AmmonomiconController.Instance;
                // GameOver is set while the Ammonomicon is open or opening on its death page.
                snapshot.GameOver = ammonomicon != null && (ammonomicon.IsOpen || ammonomicon.IsOpening) && ammonomicon.CurrentRightPageRenderer != null && ammonomicon.CurrentRightPageRenderer.pageType == AmmonomiconPageRenderer.PageType.DEATH_RIGHT;
            }
            SeedSprites();
            CaptureCandidates = nativeSprites.Count;
            CulledSprites = 0;
            // Culling uses frustum planes built from the guest camera position and aspect, not the
            // host camera.
            Plane[] planes = PlayerCamera.GuestFrustum(camera, guestPosition, guestAspect);
            for (int i = 0; i < nativeSprites.Count; i++)
            {
                tk2dBaseSprite sprite = nativeSprites[i];
                // Inactive, disabled, collection-less or negative-id sprites are skipped without
                // counting as culled.
                if (sprite == null || IsUserInterface(sprite) || !sprite.gameObject.activeInHierarchy) continue;
                Renderer renderer = sprite.GetComponent<Renderer>();
                if (renderer == null || !renderer.enabled) continue;
                tk2dSpriteCollectionData local = sprite.Collection;
                int spriteId = sprite.spriteId;
                if (local == null || spriteId < 0) continue;
                if (!GeometryUtility.TestPlanesAABB(planes, renderer.bounds))
                {
                    CulledSprites++;
                    continue;
                }
                tk2dSpriteCollectionData actual = local.inst;
                // 0 is a plain sprite, 1 a Brave outline sprite and 2 a tk2d outline sprite; Brave
                // outline wins if both are set.
                int materialMode = sprite.IsBraveOutlineSprite ? 1 : sprite.IsOutlineSprite ? 2 : 0;
                // The mode fits in the low two bits; instance id 7 in mode 1 gives (7 << 2) | 1 =
                // 29.
                long hostKey = (((long)(uint)actual.GetInstanceID()) << 2) | (uint)materialMode;
                int remoteCollection;
                if (!hostCollections.TryGetValue(hostKey, out remoteCollection))
                {
                    // Remote ids start at 1 and grow by one per new pair; the 4097th pair throws.
                    remoteCollection = hostCollections.Count + 1;
                    if (remoteCollection > 4096) throw new IOException("Too many sprite collections.");
                    hostCollections.Add(hostKey, remoteCollection);
                    // Name, GUID and asset fall back from the sprite's collection to its inst
                    // collection.
                    string name = !string.IsNullOrEmpty(local.spriteCollectionName) ? local.spriteCollectionName : !string.IsNullOrEmpty(actual.spriteCollectionName) ? actual.spriteCollectionName : local.name;
                    string guid = string.IsNullOrEmpty(local.spriteCollectionGUID) ? actual.spriteCollectionGUID ?? "" : local.spriteCollectionGUID;
                    string asset = string.IsNullOrEmpty(local.assetName) ? actual.assetName ?? "" : local.assetName;
                    // The descriptor name packs the collection name, its fingerprint and the
                    // material mode for matching on the client.
                    CollectionInfo info = new CollectionInfo { Epoch = epoch, Id = remoteCollection, Guid = guid, Name = SpriteCollectionDescriptor.Encode(name, CollectionSignature(actual), materialMode), Asset = asset, EnemyGuid = enemyAssets.Owner(sprite, actual) };
                    send(info.Encode());
                }
                Transform transform = sprite.transform;
                Vector3 position = transform.position;
                Vector3 scale = transform.lossyScale;
                // Sprites under the secondary player or its current gun are marked client-owned.
                bool clientOwned = player != null && (transform.IsChildOf(player.transform) || (player.CurrentGun != null && transform.IsChildOf(player.CurrentGun.transform)));
                Color32 color = sprite.color;
                // Outline sprites send the material's override color, with its alpha scaled by the
                // sprite's alpha, instead of the sprite color.
                if (materialMode != 0 && renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty("_OverrideColor"))
                {
                    Color shaderColor = renderer.sharedMaterial.GetColor("_OverrideColor");
                    shaderColor.a *= sprite.color.a;
                    color = shaderColor;
                }
                SpriteState state = new SpriteState
                {
                    Id = sprite.GetInstanceID(), CollectionId = remoteCollection, SpriteId = spriteId, SortingOrder = sprite.SortingOrder,
                    X = position.x, Y = position.y, Z = position.z, Rotation = transform.eulerAngles.z,
                    ScaleX = SpriteRenderPolicy.ScaleAxis(scale.x, sprite.scale.x), ScaleY = SpriteRenderPolicy.ScaleAxis(scale.y, sprite.scale.y), ScaleZ = scale.z * sprite.scale.z,
                    Height = sprite.HeightOffGround,
                    Color = color.r | ((uint)color.g << 8) | ((uint)color.b << 16) | ((uint)color.a << 24),
                    Flags = (byte)((sprite.FlipX ? 1 : 0) | (sprite.FlipY ? 2 : 0) | ((sprite.ShouldDoTilt && sprite.IsPerpendicular) ? 4 : 0) | (sprite.ShouldDoTilt ? 8 : 0)),
                    Layer = (byte)sprite.gameObject.layer
                };
                if (clientOwned) state.Flags |= 16;
                // Plain sprites also carry the material's override color separately; its alpha
                // decides on the client whether a material copy is needed.
                if (materialMode == 0 && renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty("_OverrideColor"))
                {
                    Color32 foreground = renderer.sharedMaterial.GetColor("_OverrideColor");
                    state.OverrideColor = foreground.r | ((uint)foreground.g << 8) | ((uint)foreground.b << 16) | ((uint)foreground.a << 24);
                }
                tk2dTiledSprite tiled = sprite as tk2dTiledSprite;
                tk2dSlicedSprite sliced = sprite as tk2dSlicedSprite;
                tk2dClippedSprite clipped = sprite as tk2dClippedSprite;
                // Kind 1 tiled, 2 sliced, 3 clipped; plain sprites keep kind 0 and no size data.
                if (tiled != null) { state.Kind = 1; state.Width = tiled.dimensions.x; state.HeightPixels = tiled.dimensions.y; state.Anchor = (byte)tiled.anchor; }
                else if (sliced != null) { state.Kind = 2; state.Width = sliced.dimensions.x; state.HeightPixels = sliced.dimensions.y; state.Anchor = (byte)sliced.anchor; }
                else if (clipped != null) { state.Kind = 3; state.ClipX = clipped.clipBottomLeft.x; state.ClipY = clipped.clipBottomLeft.y; state.ClipRight = clipped.clipTopRight.x; state.ClipTop = clipped.clipTopRight.y; }
                snapshot.Sprites.Add(state);
            }
            CapturedSprites = snapshot.Sprites.Count;
            // Stopwatch ticks are turned into milliseconds with the stopwatch frequency.
            LastCaptureMilliseconds = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            return snapshot;
        }

        /// <summary>
        /// A candidate matches by GUID when the info has one, otherwise by any of its names, and in
        /// both cases its fingerprint must equal the descriptor's when one was sent.
        /// </summary>
        private bool MatchCollection(CollectionInfo info, SpriteCollectionDescriptor descriptor, tk2dSpriteCollectionData source, out tk2dSpriteCollectionData actual)
        {
            actual = null;
            if (source == null) return false;
            try
            {
                actual = source.inst;
                // Collections without definitions never match.
                if (actual == null || actual.spriteDefinitions == null || actual.spriteDefinitions.Length == 0) return false;
                bool identityOrName = !string.IsNullOrEmpty(info.Guid)
                    ? source.spriteCollectionGUID == info.Guid || actual.spriteCollectionGUID == info.Guid
                    : !string.IsNullOrEmpty(descriptor.Name) && (source.spriteCollectionName == descriptor.Name || source.name == descriptor.Name || actual.spriteCollectionName == descriptor.Name || actual.name == descriptor.Name);
                return identityOrName && (descriptor.Signature.Length == 0 || CollectionSignature(actual) == descriptor.Signature);
            }
            catch { actual = null; return false; }
        }

        /// <summary>
        /// Maps a remote collection id to a local collection, trying GUID, asset path, every loaded
        /// collection and then the owning enemy's prefab; the first match is cached.
        /// </summary>
        private tk2dSpriteCollectionData Resolve(int id)
        {
            tk2dSpriteCollectionData existing;
            // A cached entry whose object was destroyed compares to null and is looked up again.
            if (collections.TryGetValue(id, out existing) && existing != null) return existing;
            CollectionInfo info;
            // Snapshots that name an undefined collection stop the session through the caller's
            // error handling.
            if (!definitions.TryGetValue(id, out info)) throw new IOException("Snapshot arrived before its sprite definition.");
            SpriteCollectionDescriptor descriptor = descriptors[id];
            if (!string.IsNullOrEmpty(info.Guid))
            {
                try
                {
                    tk2dSpriteCollectionData source = tk2dSystem.LoadResourceByGUID<tk2dSpriteCollectionData>(info.Guid);
                    tk2dSpriteCollectionData actual;
                    if (MatchCollection(info, descriptor, source, out actual)) { collections[id] = actual; return actual; }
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
                        tk2dSpriteCollectionData source = prefab.GetComponent<tk2dSpriteCollectionData>();
                        tk2dSpriteCollectionData actual;
                        if (MatchCollection(info, descriptor, source, out actual)) { collections[id] = actual; return actual; }
                    }
                }
                catch { }
            }
            // Scans every loaded collection asset, including ones not in the scene.
            foreach (tk2dSpriteCollectionData source in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
            {
                tk2dSpriteCollectionData actual;
                if (MatchCollection(info, descriptor, source, out actual)) { collections[id] = actual; return actual; }
            }
            if (!string.IsNullOrEmpty(info.EnemyGuid))
            {
                // Loading the enemy may bring its collections into memory, so the global scan is
                // repeated after its sprites are checked.
                AIActor owner = enemyAssets.Load(info.EnemyGuid);
                if (owner != null)
                {
                    foreach (tk2dBaseSprite sprite in owner.GetComponentsInChildren<tk2dBaseSprite>(true))
                    {
                        tk2dSpriteCollectionData source = sprite.Collection;
                        tk2dSpriteCollectionData actual;
                        if (MatchCollection(info, descriptor, source, out actual)) { collections[id] = actual; return actual; }
                    }
                    foreach (tk2dSpriteCollectionData source in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
                    {
                        tk2dSpriteCollectionData actual;
                        if (MatchCollection(info, descriptor, source, out actual)) { collections[id] = actual; return actual; }
                    }
                }
            }
            // Having no match at all ends the session, since hidden local sprites plus missing
            // proxies would leave hazards invisible.
            throw new IOException("Missing or incompatible local sprite asset: " + descriptor.Name + ". Session stopped to avoid invisible hazards.");
        }

        public void Enqueue(WorldSnapshot snapshot)
        {
            // LastSnapshot changes only when the buffer accepts the frame.
            if (frames.Push(snapshot, snapshot.Sequence, snapshot.SentAt, Time.realtimeSinceStartup)) LastSnapshot = snapshot;
        }

        public void RecordInput(RemoteInput input, double now) { Prediction.Record(input, now); }

        public bool EnqueueMotion(PlayerMotion motion)
        {
            // Returns whether the prediction accepted the motion; the session times input echoes
            // only on true.
            return Prediction.Observe(motion, Time.realtimeSinceStartup);
        }

        /// <summary>
        /// Draws one frame; nothing is drawn until the buffer can give a frame at this time.
        /// </summary>
        public void Render(double now)
        {
            long start = Stopwatch.GetTimestamp();
            try
            {
                WorldSnapshot snapshot, next;
                float blend;
                if (!frames.Sample(now, out snapshot, out next, out blend)) return;
                RenderedFrames++;
                // Counts frames drawn strictly between two different snapshots.
                if (!ReferenceEquals(snapshot, next) && blend > 0f && blend < 1f) InterpolatedFrames++;
                if (!ReferenceEquals(indexedFrame, next))
                {
                    // Re-indexes the target frame's sprites only when the target frame changes,
                    // not every render.
                    indexedFrame = next;
                    nextSprites.Clear();
                    foreach (SpriteState state in next.Sprites) nextSprites[state.Id] = state;
                }
                ApplyFrame(snapshot, next, blend);
            }
            finally
            {
                // Local renderers are re-hidden even if drawing threw.
                if (suppressing) hidden.Enforce();
                LastRenderMilliseconds = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            }
        }

        /// <summary>
        /// Chooses the proxy's material from the collection's material mode and the sent override
        /// color.
        /// </summary>
        private void ApplyMaterial(SpriteState state, tk2dBaseSprite sprite, tk2dSpriteCollectionData collection)
        {
            int materialMode = descriptors[state.CollectionId].MaterialMode;
            // A plain sprite with zero override alpha uses the collection's material and frees any
            // copy made earlier.
            if (materialMode == 0 && (state.OverrideColor >> 24) == 0)
            {
                Material disposable;
                if (proxyMaterials.TryGetValue(state.Id, out disposable)) { UnityEngine.Object.Destroy(disposable); proxyMaterials.Remove(state.Id); }
                sprite.usesOverrideMaterial = false;
                sprite.IsOutlineSprite = false;
                sprite.IsBraveOutlineSprite = false;
                sprite.ForceUpdateMaterial();
                return;
            }
            if (materialMode == 0)
            {
                Material source = collection.spriteDefinitions[state.SpriteId].materialInst;
                Material material;
                // The override-color copy is remade when missing, destroyed, or its shader no
                // longer matches the sprite's source material.
                if (!proxyMaterials.TryGetValue(state.Id, out material) || material == null || material.shader != source.shader)
                {
                    if (material != null) UnityEngine.Object.Destroy(material);
                    material = new Material(source);
                    material.hideFlags = HideFlags.DontSave;
                    proxyMaterials[state.Id] = material;
                }
                material.mainTexture = source.mainTexture;
                material.SetColor("_OverrideColor", new Color32((byte)state.OverrideColor, (byte)(state.OverrideColor >> 8), (byte)(state.OverrideColor >> 16), (byte)(state.OverrideColor >> 24)));
                sprite.usesOverrideMaterial = true;
                sprite.GetComponent<Renderer>().sharedMaterial = material;
                return;
            }
            // Mode 1 uses the Brave single-pass outline shader and mode 2 the tk2d outline cutout
            // shader.
            string shaderName = materialMode == 1 ? "Brave/Internal/SinglePassOutline" : "tk2d/SpriteOutlineCutout";
            Material outline;
            if (!proxyMaterials.TryGetValue(state.Id, out outline) || outline == null || outline.shader == null || outline.shader.name != shaderName)
            {
                if (outline != null) UnityEngine.Object.Destroy(outline);
                outline = new Material(ShaderCache.Acquire(shaderName));
                outline.hideFlags = HideFlags.DontSave;
                proxyMaterials[state.Id] = outline;
            }
            sprite.usesOverrideMaterial = true;
            sprite.IsOutlineSprite = true;
            sprite.IsBraveOutlineSprite = materialMode == 1;
            outline.mainTexture = collection.spriteDefinitions[state.SpriteId].materialInst.mainTexture;
            // For outline modes the packed sprite color is applied as the material's override
            // color, and ApplyFrame sets the sprite color to white.
            outline.SetColor("_OverrideColor", new Color32((byte)state.Color, (byte)(state.Color >> 8), (byte)(state.Color >> 16), (byte)(state.Color >> 24)));
            outline.SetFloat("_LuminanceCutoff", 0f);
            if (materialMode == 1) { outline.DisableKeyword("OUTLINE_OFF"); outline.EnableKeyword("OUTLINE_ON"); }
            sprite.GetComponent<Renderer>().sharedMaterial = outline;
        }

        /// <summary>
        /// Positions proxies between snapshot and next by blend, swaps in predicted data for the
        /// guest's own sprites, and removes proxies absent from this frame.
        /// </summary>
        private void ApplyFrame(WorldSnapshot snapshot, WorldSnapshot next, float blend)
        {
            Vector2 basePlayer = new Vector2(snapshot.PlayerX, snapshot.PlayerY);
            Vector2 nextPlayer = new Vector2(next.PlayerX, next.PlayerY);
            // Moves of 8 units or more are not interpolated; from (0,0) to (6,6) the squared
            // distance is 72, so the base position is kept.
            RemotePlayerPosition = (nextPlayer - basePlayer).sqrMagnitude < 64f ? Vector2.Lerp(basePlayer, nextPlayer, blend) : basePlayer;
            // Prediction is used only while its motion data is fresh.
            PlayerMotion motion = Prediction.Fresh(Time.realtimeSinceStartup) ? Prediction.Motion : null;
            Vector2 lead = Vector2.zero, clientProgress = Vector2.zero;
            if (motion != null)
            {
                float predictionX, predictionY;
                // The offset is requested without prediction when prediction is off or the guard
                // has failed before.
                Prediction.Offset(Time.realtimeSinceStartup, PredictionEnabled && !guardUnavailable, out predictionX, out predictionY);
                Vector2 prediction = new Vector2(predictionX, predictionY);
                try
                {
                    // ClipLead limits the predicted lead; any change it makes is counted in
                    // GuardClips.
                    lead = NativeMovement.ClipLead(motion, prediction);
                    Vector2 boundaryCorrection = lead - prediction;
                    if (boundaryCorrection.sqrMagnitude > 1e-6f) GuardClips++;
                }
                catch (Exception ex)
                {
                    guardUnavailable = true;
                    UnityEngine.Debug.LogWarning("GT_PREDICTION_FALLBACK: " + ex.Message);
                }
                PresentedLead = lead;
                if (lead.sqrMagnitude > 1e-6f) PredictedVisibleFrames++;
                RemotePlayerPosition = new Vector2(motion.X, motion.Y) + lead;
                // clientProgress is how far the presented guest position is from the newest
                // snapshot's player position.
                clientProgress = RemotePlayerPosition - new Vector2(LastSnapshot.PlayerX, LastSnapshot.PlayerY);
            }
            renderStates.Clear();
            // With fresh motion, client-owned sprites come from the newest snapshot instead of the
            // interpolated base frame, and are shifted by clientProgress below.
            foreach (SpriteState state in snapshot.Sprites)
                if (motion == null || (state.Flags & 16) == 0) renderStates.Add(state);
            if (motion != null)
                foreach (SpriteState state in LastSnapshot.Sprites)
                    if ((state.Flags & 16) != 0) renderStates.Add(state);
            present.Clear();
            foreach (SpriteState state in renderStates)
            {
                present.Add(state.Id);
                tk2dSpriteCollectionData collection = Resolve(state.CollectionId);
                // A sprite index beyond the local collection means the two game builds differ.
                if (state.SpriteId >= collection.spriteDefinitions.Length) throw new IOException("Sprite index differs between game builds.");
                tk2dBaseSprite sprite;
                // A proxy whose component type no longer matches the sent kind is destroyed and
                // rebuilt.
                if (proxies.TryGetValue(state.Id, out sprite) && sprite != null &&
                    ((state.Kind == 1) != (sprite is tk2dTiledSprite) || (state.Kind == 2) != (sprite is tk2dSlicedSprite) || (state.Kind == 3) != (sprite is tk2dClippedSprite)))
                { UnityEngine.Object.Destroy(sprite.gameObject); proxies.Remove(state.Id); sprite = null; }
                if (sprite == null)
                {
                    // The NetworkSpriteProxy marker keeps Observe from treating proxies as native
                    // sprites.
                    GameObject proxy = new GameObject("GT_NetworkSprite_" + state.Id);
                    proxy.AddComponent<NetworkSpriteProxy>();
                    if (state.Kind == 1) sprite = proxy.AddComponent<tk2dTiledSprite>();
                    else if (state.Kind == 2) sprite = proxy.AddComponent<tk2dSlicedSprite>();
                    else if (state.Kind == 3) sprite = proxy.AddComponent<tk2dClippedSprite>();
                    else sprite = proxy.AddComponent<tk2dSprite>();
                    proxies[state.Id] = sprite;
                }
                // Depth handling is switched off so the sent sorting order and height are used
                // unchanged.
                sprite.automaticallyManagesDepth = false;
                sprite.IsZDepthDirty = false;
                // SetSprite is called only when the collection or sprite id changed.
                if (sprite.Collection != collection || sprite.spriteId != state.SpriteId) sprite.SetSprite(collection, state.SpriteId);
                ApplyMaterial(state, sprite, collection);
                tk2dBaseSprite.PerpendicularState perpendicular = (state.Flags & 4) != 0 ? tk2dBaseSprite.PerpendicularState.PERPENDICULAR : tk2dBaseSprite.PerpendicularState.FLAT;
                bool shouldDoTilt = (state.Flags & 8) != 0;
                // A change in perpendicular or tilt state needs a full rebuild instead of a
                // rotation rebuild.
                bool needsRotationRebuild = sprite.CachedPerpState != perpendicular || sprite.ShouldDoTilt != shouldDoTilt;
                sprite.CachedPerpState = perpendicular;
                sprite.ShouldDoTilt = shouldDoTilt;
                tk2dTiledSprite tiled = sprite as tk2dTiledSprite;
                tk2dSlicedSprite sliced = sprite as tk2dSlicedSprite;
                tk2dClippedSprite clipped = sprite as tk2dClippedSprite;
                if (tiled != null) { tiled.anchor = (tk2dBaseSprite.Anchor)state.Anchor; tiled.dimensions = new Vector2(state.Width, state.HeightPixels); }
                if (sliced != null) { sliced.anchor = (tk2dBaseSprite.Anchor)state.Anchor; sliced.dimensions = new Vector2(state.Width, state.HeightPixels); }
                if (clipped != null) { clipped.clipBottomLeft = new Vector2(state.ClipX, state.ClipY); clipped.clipTopRight = new Vector2(state.ClipRight, state.ClipTop); }
                sprite.gameObject.layer = state.Layer;
                Vector3 statePosition = new Vector3(state.X, state.Y, state.Z);
                float rotation = state.Rotation;
                bool clientOwned = motion != null && (state.Flags & 16) != 0;
                SpriteState nextState;
                // Only sprites present in the next frame with the same collection and kind are
                // interpolated; client-owned sprites are not.
                if (!clientOwned && nextSprites.TryGetValue(state.Id, out nextState) &&
                    nextState.CollectionId == state.CollectionId && nextState.Kind == state.Kind)
                {
                    Vector3 nextPosition = new Vector3(nextState.X, nextState.Y, nextState.Z);
                    // Position lerps only for moves under 8 units, while rotation always lerps
                    // along the shortest angle.
                    if ((nextPosition - statePosition).sqrMagnitude < 64f) statePosition = Vector3.Lerp(statePosition, nextPosition, blend);
                    rotation = Mathf.LerpAngle(rotation, nextState.Rotation, blend);
                }
                if (clientOwned) statePosition += new Vector3(clientProgress.x, clientProgress.y, 0f);
                sprite.transform.position = statePosition;
                sprite.transform.rotation = Quaternion.Euler(0f, 0f, rotation);
                Vector3 localScale = new Vector3(state.ScaleX, state.ScaleY, state.ScaleZ);
                bool scaleChanged = sprite.transform.localScale != localScale;
                sprite.transform.localScale = localScale;
                sprite.FlipX = (state.Flags & 1) != 0;
                sprite.FlipY = (state.Flags & 2) != 0;
                sprite.SortingOrder = state.SortingOrder;
                sprite.HeightOffGround = state.Height;
                sprite.color = descriptors[state.CollectionId].MaterialMode == 0 ? (Color)new Color32((byte)state.Color, (byte)(state.Color >> 8), (byte)(state.Color >> 16), (byte)(state.Color >> 24)) : Color.white;
                // A full rebuild happens when scale or tilt changed; otherwise only the rotation
                // is rebuilt.
                if (scaleChanged | needsRotationRebuild) sprite.ForceBuild();
                else sprite.ForceRotationRebuild();
                Renderer renderer = sprite.GetComponent<Renderer>();
                if (renderer != null) renderer.enabled = true;
            }
            removed.Clear();
            // Proxies not drawn this frame are destroyed along with their materials.
            foreach (KeyValuePair<int, tk2dBaseSprite> pair in proxies)
            {
                if (present.Contains(pair.Key)) continue;
                if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value.gameObject);
                removed.Add(pair.Key);
            }
            foreach (int id in removed) { proxies.Remove(id); Material material; if (proxyMaterials.TryGetValue(id, out material)) { if (material != null) UnityEngine.Object.Destroy(material); proxyMaterials.Remove(id); } }
            PlayerController local = GameManager.Instance.PrimaryPlayer;
            if (local != null)
            {
                // The local primary player acts as a placeholder at the guest's presented position
                // and follows it into the room it stands in.
                ClientSimulationGuard.MovePlaceholder(local, RemotePlayerPosition);
                Dungeonator.RoomHandler remoteRoom = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(new IntVector2((int)Math.Floor(RemotePlayerPosition.x), (int)Math.Floor(RemotePlayerPosition.y)));
                if (remoteRoom != null && remoteRoom != local.CurrentRoom) ClientSimulationGuard.UpdatePlaceholderRoom(local, remoteRoom);
            }
            CameraController cameraController = GameManager.Instance.MainCameraController;
            if (cameraController != null)
            {
                // The camera controller is disabled so this method alone places the camera.
                Disable(cameraController);
                Vector3 position = new Vector3(snapshot.CameraX, snapshot.CameraY, snapshot.CameraZ);
                Vector3 targetPosition = new Vector3(next.CameraX, next.CameraY, next.CameraZ);
                // With fresh motion the camera uses the motion's position plus the lead when it
                // follows the player; without it, it lerps for moves under 12 units and snaps
                // otherwise.
                cameraController.Camera.transform.position = motion != null ? new Vector3(motion.CameraX, motion.CameraY, motion.CameraZ) + (motion.CameraFollowsPlayer ? new Vector3(lead.x, lead.y, 0f) : Vector3.zero) : (targetPosition - position).sqrMagnitude < 144f ? Vector3.Lerp(position, targetPosition, blend) : position;
                cameraController.Camera.orthographicSize = motion != null ? motion.CameraSize : Mathf.Lerp(snapshot.CameraSize, next.CameraSize, blend);
            }
        }

        private void Disable(Behaviour behaviour) { disabled.Track(behaviour); }
        /// <summary>
        /// The first PreventAllDamage value seen is kept, so repeated calls do not overwrite it.
        /// </summary>
        private void Protect(HealthHaver health) { if (health == null) return; if (!protectedHealth.ContainsKey(health)) protectedHealth.Add(health, health.PreventAllDamage); health.PreventAllDamage = true; }

        /// <summary>
        /// Called each client frame: keeps local sprites hidden and local players, enemies and
        /// projectiles inert under the mirrored world.
        /// </summary>
        public void SuppressLocalSimulation()
        {
            if (disposed) return;
            // The first call starts suppression, hooks the camera pre-cull callback and hides
            // every known sprite.
            if (!suppressing)
            {
                suppressing = true;
                Camera.onPreCull += BeforeCameraCull;
                SeedSprites();
                foreach (tk2dBaseSprite sprite in nativeSprites) if (sprite != null) hidden.Track(sprite.GetComponent<Renderer>());
            }
            // Scene-wide actor searches run at most every 0.2 seconds; between them the cached
            // arrays are reused.
            if (Time.realtimeSinceStartup >= nextActorRefresh)
            {
                nextActorRefresh = Time.realtimeSinceStartup + .2f;
                ActorDiscoveryPasses++;
                localPlayers = UnityEngine.Object.FindObjectsOfType<PlayerController>();
                localEnemies = UnityEngine.Object.FindObjectsOfType<AIActor>();
                localProjectiles = UnityEngine.Object.FindObjectsOfType<Projectile>();
            }
            foreach (PlayerController player in localPlayers)
            {
                if (player == null) continue;
                player.SetInputOverride("GT_NetworkClient");
                Protect(player.healthHaver);
                // Velocity is zeroed on every call, not only when the actor lists refresh.
                if (player.specRigidbody != null) player.specRigidbody.Velocity = Vector2.zero;
            }
            foreach (AIActor enemy in localEnemies)
            {
                if (enemy == null) continue;
                Disable(enemy.behaviorSpeculator);
                Protect(enemy.healthHaver);
                if (enemy.specRigidbody != null) enemy.specRigidbody.Velocity = Vector2.zero;
            }
            foreach (Projectile projectile in localProjectiles)
            {
                if (projectile == null) continue;
                Disable(projectile);
                if (projectile.specRigidbody != null) projectile.specRigidbody.Velocity = Vector2.zero;
            }
            disabled.Enforce();
            hidden.Enforce();
        }

        private void BeforeCameraCull(Camera camera)
        {
            // Hiding is enforced just before each camera culls, so renderers switched back on
            // during the frame stay hidden.
            if (!disposed && suppressing) hidden.Enforce();
        }

        /// <summary>
        /// Runs once; destroys proxies and materials, restores hidden renderers, disabled
        /// behaviours and damage flags, and removes the GT_NetworkClient input hold from every
        /// player.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Camera.onPreCull -= BeforeCameraCull;
            NativeSpriteLifecycle.Unregister(this);
            foreach (tk2dBaseSprite proxy in proxies.Values) if (proxy != null) UnityEngine.Object.Destroy(proxy.gameObject);
            foreach (Material material in proxyMaterials.Values) if (material != null) UnityEngine.Object.Destroy(material);
            proxyMaterials.Clear(); proxies.Clear(); definitions.Clear(); descriptors.Clear(); collections.Clear(); hostCollections.Clear(); collectionSignatures.Clear(); frames.Clear(); nextSprites.Clear(); indexedFrame = null;
            Prediction.Clear(); renderStates.Clear();
            hidden.Restore(); disabled.Restore(); foreach (KeyValuePair<HealthHaver, bool> pair in protectedHealth) if (pair.Key != null) pair.Key.PreventAllDamage = pair.Value; protectedHealth.Clear(); foreach (PlayerController player in UnityEngine.Object.FindObjectsOfType<PlayerController>()) player.ClearInputOverride("GT_NetworkClient");
            nativeSprites.Clear(); knownSprites.Clear();
            localPlayers = new PlayerController[0]; localEnemies = new AIActor[0]; localProjectiles = new Projectile[0];
            LastSnapshot = null;
        }
    }
}
