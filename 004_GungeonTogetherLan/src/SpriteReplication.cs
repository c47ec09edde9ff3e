/*
 * Replicates a host's visible tk2d sprites to a guest and draws them there with proxy sprites. On
 * the host, Capture walks the tracked native sprites and culls them against the guest's frustum.
 * It sends each new collection, material and outline combination once as a numbered definition
 * through the send callback, and packs per-sprite transform, colour and flags plus the secondary
 * player's HUD values into a WorldSnapshot. On the guest, Define stores definitions, Enqueue
 * buffers snapshots, and Render samples two buffered frames, resolves definition ids to local
 * collections, shaders and textures, and drives a pool of proxies keyed by host sprite instance
 * id. SuppressLocalSimulation hides native renderers, freezes local actors and blocks damage;
 * Dispose undoes all of it. A definition must be defined before a snapshot that uses its id is
 * rendered, otherwise Resolve throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Dungeonator;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// Owns every proxy GameObject and proxy Material it creates. Dispose must run to destroy them,
    /// to unhook the camera callback, and to restore hidden renderers, disabled behaviours, damage
    /// flags and input overrides.
    /// </summary>
    public sealed class SpriteReplication : IDisposable
    {
        /// <summary>
        /// Realtime after which Capture next drops hostMaterials entries whose source material has
        /// been destroyed; it moves 5 seconds ahead on each prune.
        /// </summary>
        private float nextMaterialPrune;
        /// <summary>
        /// Host-side cache keyed by material instance id. Each entry remembers the last seen
        /// shader, texture and keywords, and maps each collection to a three-slot array of
        /// definition ids indexed by outline mode.
        /// </summary>
        private readonly Dictionary<int, HostMaterial> hostMaterials = new Dictionary<int, HostMaterial>();
        /// <summary>
        /// Maps CollectionInfo.IdentityKey to its allocated id, so two materials producing
        /// identical definitions share one id and the definition is sent only once.
        /// </summary>
        private readonly Dictionary<string, int> hostDefinitions = new Dictionary<string, int>();
        /// <summary>
        /// Last id handed out. Ids start at 1 because 0 in a materialVariant slot means unassigned,
        /// and Capture throws once the count would pass 4096.
        /// </summary>
        private int nextHostCollection;
        /// <summary>
        /// Guest-side definitions keyed by host id, filled by Define; descriptors hold the parsed
        /// form of each definition's encoded name.
        /// </summary>
        private readonly Dictionary<int, CollectionInfo> definitions = new Dictionary<int, CollectionInfo>();
        private readonly Dictionary<int, SpriteCollectionDescriptor> descriptors = new Dictionary<int, SpriteCollectionDescriptor>();
        /// <summary>
        /// Fingerprint of each collection's sprite names keyed by collection instance id. It is
        /// computed once and reused on the host when encoding and on the guest when matching.
        /// </summary>
        private readonly Dictionary<int, string> collectionSignatures = new Dictionary<int, string>();
        /// <summary>
        /// Local collections already resolved for each host definition id; a destroyed entry is
        /// resolved again.
        /// </summary>
        private readonly Dictionary<int, tk2dSpriteCollectionData> collections = new Dictionary<int, tk2dSpriteCollectionData>();
        /// <summary>
        /// Shaders and textures found by name on the guest, kept so the scene-wide searches in
        /// ApplyMaterial run once per name.
        /// </summary>
        private readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly EnemySpriteAssets enemyAssets = new EnemySpriteAssets();
        /// <summary>
        /// The proxy pool, proxy materials and last applied definition are all keyed by the host
        /// sprite instance id carried in SpriteState.Id.
        /// </summary>
        private readonly Dictionary<int, tk2dBaseSprite> proxies = new Dictionary<int, tk2dBaseSprite>();
        /// <summary>
        /// Definition id whose keywords and parameters were last written into the proxy's material,
        /// so they are rewritten only when the definition changes.
        /// </summary>
        private readonly Dictionary<int, int> proxyDefinitions = new Dictionary<int, int>();
        private readonly Dictionary<int, Material> proxyMaterials = new Dictionary<int, Material>();
        /// <summary>
        /// The list gives indexed iteration during capture, and the set rejects duplicate
        /// registrations in O(1).
        /// </summary>
        private readonly List<tk2dBaseSprite> nativeSprites = new List<tk2dBaseSprite>();
        private readonly HashSet<tk2dBaseSprite> knownSprites = new HashSet<tk2dBaseSprite>();
        private float nextActorRefresh;
        /// <summary>
        /// Realtime before which further invalid-sprite warnings are skipped, limiting them to one
        /// per 5 seconds.
        /// </summary>
        private float nextInvalidWarning;
        /// <summary>
        /// Set after the single full-scene sprite scan; later sprites arrive through Observe.
        /// </summary>
        private bool seeded;
        private bool suppressing;
        private bool disposed;
        /// <summary>
        /// Set once ClipLead throws. From then on Offset is always asked without prediction.
        /// </summary>
        private bool guardUnavailable;
        /// <summary>
        /// The snapshot whose sprites are currently indexed in nextSprites, compared by reference
        /// so the index is rebuilt only when the sampled next frame changes.
        /// </summary>
        private WorldSnapshot indexedFrame;
        /// <summary>
        /// The setter skips user-interface renderers, so HUD and menus are never switched off even
        /// if their renderer is tracked.
        /// </summary>
        private readonly VisibilityOverrides<Renderer> hidden = new VisibilityOverrides<Renderer>(
            delegate(Renderer r) { return r != null; },
            delegate(Renderer r) { return r.enabled; },
            delegate(Renderer r, bool value) { if (!IsUserInterface(r)) r.enabled = value; });
        private readonly VisibilityOverrides<Behaviour> disabled = new VisibilityOverrides<Behaviour>(
            delegate(Behaviour b) { return b != null; },
            delegate(Behaviour b) { return b.enabled; },
            delegate(Behaviour b, bool value) { b.enabled = value; });
        /// <summary>
        /// Original PreventAllDamage value of each protected HealthHaver, restored by Dispose.
        /// </summary>
        private readonly Dictionary<HealthHaver, bool> protectedHealth = new Dictionary<HealthHaver, bool>();
        /// <summary>
        /// Cached actor lists refreshed by SuppressLocalSimulation at most every 0.2 seconds; empty
        /// arrays avoid null checks before the first refresh.
        /// </summary>
        private PlayerController[] localPlayers = new PlayerController[0];
        private AIActor[] localEnemies = new AIActor[0];
        private Projectile[] localProjectiles = new Projectile[0];
        /// <summary>
        /// Buffer of received snapshots that Render samples; its DelaySeconds is what
        /// SmoothingMilliseconds reports.
        /// </summary>
        private readonly SnapshotBuffer<WorldSnapshot> frames = new SnapshotBuffer<WorldSnapshot>(0.020, true);
        /// <summary>
        /// Presented guest player position. ApplyFrame writes it each rendered frame, and the
        /// placeholder player and camera follow it.
        /// </summary>
        public Vector2 RemotePlayerPosition;
        private readonly CameraOffsetFilter cameraAnchor = new CameraOffsetFilter();
        public readonly MovementPrediction Prediction = new MovementPrediction();
        public bool PredictionEnabled = true;
        private readonly List<SpriteState> renderStates = new List<SpriteState>();
        private readonly Dictionary<int, SpriteState> nextSprites = new Dictionary<int, SpriteState>();
        /// <summary>
        /// Newest snapshot the buffer accepted. Player-owned sprites are drawn from it, and it is
        /// the baseline for the local correction offset.
        /// </summary>
        public WorldSnapshot LastSnapshot;
        /// <summary>
        /// Diagnostic counters and timings; nothing in this class reads them back.
        /// </summary>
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
        /// <summary>
        /// Reused per frame to find proxies whose ids were absent from the rendered frame.
        /// </summary>
        private readonly HashSet<int> present = new HashSet<int>();
        private readonly List<int> removed = new List<int>();
        /// <summary>
        /// Registration makes Observe and Forget receive native sprite creation and destruction;
        /// Dispose unregisters.
        /// </summary>
        public SpriteReplication()
        {
            NativeSpriteLifecycle.Register(this);
        }

        /// <summary>
        /// A repeated id replaces the stored info and descriptor. Resolve throws for any snapshot
        /// id that has not been defined here first.
        /// </summary>
        public void Define(CollectionInfo info)
        {
            definitions[info.Id] = info;
            descriptors[info.Id] = SpriteCollectionDescriptor.Parse(info.Name);
        }

        /// <summary>
        /// True when the component or any ancestor carries one of seven HUD, minimap, ammonomicon
        /// or dialogue components. Such sprites are never captured, tracked or hidden.
        /// </summary>
        private static bool IsUserInterface(Component component)
        {
            return component != null && (component.GetComponentInParent<dfGUIManager>() != null || component.GetComponentInParent<Minimap>() != null || component.GetComponentInParent<MinimapUIController>() != null || component.GetComponentInParent<AmmonomiconPageRenderer>() != null || component.GetComponentInParent<NetworkHudAsset>() != null || component.GetComponentInParent<TextBoxManager>() != null || component.GetComponentInParent<NetworkPresentationAsset>() != null);
        }

        // Native sprite creation and destruction is event-driven for the lifetime
        // of the replication object. Subsequent captures inspect only the sprites
        // that still exist instead of enumerating all sprites in the scene.
        internal void Observe(tk2dBaseSprite sprite)
        {
            // Proxies carry NetworkSpriteProxy, so the guest's own replicated sprites are never
            // captured or hidden as if they were native.
            if (disposed || sprite == null || IsUserInterface(sprite)) return;
            if (sprite.GetComponent<NetworkSpriteProxy>() != null) return;
            // HashSet.Add returns false for a sprite already tracked, which keeps nativeSprites
            // free of duplicates.
            if (!knownSprites.Add(sprite)) return;
            nativeSprites.Add(sprite);
            // Sprites created while suppression is active are hidden right away instead of waiting
            // for the next seed.
            if (suppressing) hidden.Track(sprite.GetComponent<Renderer>());
        }

        internal void Forget(tk2dBaseSprite sprite)
        {
            // ReferenceEquals is used because a destroyed Unity object compares equal to null with
            // ==, yet it still has to be removed from the collections.
            if (ReferenceEquals(sprite, null)) return;
            knownSprites.Remove(sprite);
            nativeSprites.Remove(sprite);
            hidden.Forget(sprite.GetComponent<Renderer>());
        }

        private void SeedSprites()
        {
            // Runs a full FindObjectsOfType scan only once per instance, which is costly; Capture
            // and SuppressLocalSimulation both call it.
            if (seeded) return;
            seeded = true;
            SpriteDiscoveryPasses++;
            foreach (tk2dBaseSprite sprite in UnityEngine.Object.FindObjectsOfType<tk2dBaseSprite>()) Observe(sprite);
        }
        /// <summary>
        /// Null definitions contribute an empty name so indices stay aligned in the fingerprint.
        /// The result is cached per instance and not recomputed if the collection's definitions
        /// later change.
        /// </summary>
        private string CollectionSignature(tk2dSpriteCollectionData collection)
        {
            int id = collection.GetInstanceID(); string signature;
            if (collectionSignatures.TryGetValue(id, out signature)) return signature;
            List<string> names=new List<string>(collection.spriteDefinitions.Length);
            foreach(tk2dSpriteDefinition definition in collection.spriteDefinitions)names.Add(definition==null?"":definition.name);
            signature=SpriteCollectionDescriptor.Fingerprint(names);
            collectionSignatures[id]=signature;return signature;
        }

        /// <summary>
        /// Builds one snapshot from the guest-view camera and the secondary player. It calls send
        /// synchronously for every new definition before returning, so a caller that transmits the
        /// returned snapshot afterwards keeps definitions ahead of their first use. It throws
        /// IOException past 4096 definitions.
        /// </summary>
        public WorldSnapshot Capture(int epoch, uint sequence, Action<byte[]> send, float guestAspect = RemoteInput.DefaultViewAspect)
        {
            long captureStarted = Stopwatch.GetTimestamp();
            var snapshot = new WorldSnapshot { Epoch = epoch, Sequence = sequence, SentAt = Time.realtimeSinceStartup };
            var gameManager = GameManager.Instance;
            var camera = gameManager.MainCameraController.Camera;
            var player = gameManager.SecondaryPlayer;
            // The camera position is the one computed for the guest, not the host camera's own
            // transform, and the culling below uses it too.
            Vector3 cameraPosition = PlayerCamera.GuestPosition(gameManager.MainCameraController, player);
            snapshot.CameraX = cameraPosition.x;
            snapshot.CameraY = cameraPosition.y;
            snapshot.CameraZ = cameraPosition.z;
            snapshot.CameraSize = camera.orthographicSize;
            if (player != null)
            {
                snapshot.PlayerX = player.transform.position.x;
                snapshot.PlayerY = player.transform.position.y;
                // Negative health and armour are clamped to 0, and max health is clamped to
                // 0..10000 before going on the wire.
                snapshot.Health = Mathf.Max(0, player.healthHaver.GetCurrentHealth());
                snapshot.Armor = Mathf.Max(0, player.healthHaver.Armor);
                snapshot.MaxHealth = Mathf.Clamp(player.healthHaver.GetMaxHealth(), 0, 10000);
                Gun gun = player.CurrentGun;
                if (gun != null)
                {
                    // HUD counters are clamped to 0..MaxHudCounter. Without a gun these fields
                    // keep their defaults and Ammo is set to 0 below.
                    snapshot.GunId = gun.PickupObjectId; snapshot.MaxAmmo = Mathf.Clamp(gun.AdjustedMaxAmmo, 0, WorldSnapshot.MaxHudCounter);
                    snapshot.ClipAmmo = Mathf.Clamp(gun.ClipShotsRemaining, 0, WorldSnapshot.MaxHudCounter);
                    snapshot.ClipCapacity = Mathf.Clamp(gun.ClipCapacity, 0, WorldSnapshot.MaxHudCounter);
                    snapshot.Reloading = gun.IsReloading;
                }
                snapshot.Ammo = gun != null ? Mathf.Clamp(gun.CurrentAmmo, 0, WorldSnapshot.MaxHudCounter) : 0;
                snapshot.GunName=gun!=null?WorldSnapshot.CleanHudName(gun.EncounterNameOrDisplayName):"";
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
                PlayerItem item = player.CurrentItem;
                if (item != null)
                {
                    snapshot.ItemId = item.PickupObjectId;
                    snapshot.ActiveItemName = WorldSnapshot.CleanHudName(item.EncounterNameOrDisplayName);
                    float cooldown = item.CooldownPercentage;
                    // NaN or infinite cooldowns become 0; finite values are clamped to 0..1.
                    snapshot.ActiveItemCooldown = float.IsNaN(cooldown) || float.IsInfinity(cooldown) ? 0f : Mathf.Clamp01(cooldown);
                    snapshot.ActiveItemActive = item.IsCurrentlyActive;
                    // Ready requires the player alive and not a ghost, with the item neither
                    // cooling down nor active and usable by this player.
                    snapshot.ActiveItemReady = !snapshot.IsDead && !snapshot.IsGhost && !item.IsOnCooldown && !item.IsCurrentlyActive && item.CanBeUsed(player);
                }
            }
            snapshot.Paused = gameManager.IsPaused;
            if (AmmonomiconController.HasInstance)
            {
                var ammonomicon = AmmonomiconController.Instance;
                // Game over is reported only while the ammonomicon is open or opening on the death
                // right-hand page.
                snapshot.GameOver = ammonomicon != null && (ammonomicon.IsOpen || ammonomicon.IsOpening) && ammonomicon.CurrentRightPageRenderer != null && ammonomicon.CurrentRightPageRenderer.pageType == AmmonomiconPageRenderer.PageType.DEATH_RIGHT;
            }

            SeedSprites();
            // Counts every tracked entry, including destroyed, inactive or UI sprites that the
            // loop then skips.
            CaptureCandidates = nativeSprites.Count;
            CulledSprites = 0;
            // Planes are built for the guest's aspect so culling matches what the guest can see,
            // not the host window.
            Plane[] visibleRegion=PlayerCamera.GuestFrustum(camera,cameraPosition,guestAspect);
            for (int spriteIndex = 0; spriteIndex < nativeSprites.Count; spriteIndex++)
            {
                tk2dBaseSprite sprite = nativeSprites[spriteIndex];
                if (sprite == null || IsUserInterface(sprite) || !sprite.gameObject.activeInHierarchy)
                    continue;
                Renderer renderer = sprite.GetComponent<Renderer>();
                if (renderer == null || !renderer.enabled)
                    continue;
                tk2dSpriteCollectionData spriteCollection = sprite.Collection;
                int spriteId = sprite.spriteId;
                if (spriteCollection == null || spriteId < 0)
                    continue;
                // Sprites outside the guest frustum count as culled; those skipped by the checks
                // above or by the loot check below do not.
                if (!GeometryUtility.TestPlanesAABB(visibleRegion, renderer.bounds)){CulledSprites++;continue;}
                if (!PersonalLoot.VisibleTo(sprite, 1))continue;

                // Outline drawers deliberately share the base sprite's collection and
                // id, but outline materials and override colours are component data.
                tk2dSpriteCollectionData collection = spriteCollection.inst;
                // Outline mode selects the materialVariant slot and is encoded into the
                // definition: 1 brave outline, 2 other outline, 0 none.
                int outline = sprite.IsBraveOutlineSprite ? 1 : sprite.IsOutlineSprite ? 2 : 0;
                Material material = renderer.sharedMaterial;
                if (material == null || material.shader == null) continue;
                HostMaterial hostMaterial;
                // The entry is rebuilt when the cached Source is a different object than the
                // material under that instance id.
                if (!hostMaterials.TryGetValue(material.GetInstanceID(), out hostMaterial) || hostMaterial.Source!=material) { hostMaterial = new HostMaterial { Source = material }; hostMaterials[material.GetInstanceID()] = hostMaterial; }
                // Keywords are rebuilt from the material only when shader or texture changed or
                // the 0.2 second refresh passed, so a keyword change can take up to 0.2 seconds to
                // register.
                if (hostMaterial.Shader != material.shader || hostMaterial.Texture != material.mainTexture || Time.realtimeSinceStartup >= hostMaterial.Refresh)
                {
                    string parameterKeywords = string.Join(" ", material.shaderKeywords);
                    // Any change to shader, texture or keywords drops all assigned ids for this
                    // material, forcing each collection to derive and possibly send a new
                    // definition.
                    if (hostMaterial.Shader != material.shader || hostMaterial.Texture != material.mainTexture || hostMaterial.Keywords != parameterKeywords)
                        hostMaterial.Collections.Clear();
                    hostMaterial.Shader = material.shader; hostMaterial.Texture = material.mainTexture; hostMaterial.Keywords = parameterKeywords;
                    hostMaterial.Refresh = Time.realtimeSinceStartup + 0.2f;
                }
                int[] materialVariant;
                if (!hostMaterial.Collections.TryGetValue(collection.GetInstanceID(), out materialVariant))
                {
                    materialVariant = new int[3];
                    hostMaterial.Collections.Add(collection.GetInstanceID(), materialVariant);
                }
                // Zero means this collection and outline combination has no id yet for this
                // material.
                int collectionId = materialVariant[outline];
                if (collectionId == 0)
                {
                    // Each field prefers the sprite's own collection value and falls back to the
                    // .inst collection; the name finally falls back to the object name.
                    string name = !string.IsNullOrEmpty(spriteCollection.spriteCollectionName) ? spriteCollection.spriteCollectionName : !string.IsNullOrEmpty(collection.spriteCollectionName) ? collection.spriteCollectionName : spriteCollection.name;
                    string guid = string.IsNullOrEmpty(spriteCollection.spriteCollectionGUID) ? collection.spriteCollectionGUID ?? "" : spriteCollection.spriteCollectionGUID;
                    string assetPath = string.IsNullOrEmpty(spriteCollection.assetName) ? collection.assetName ?? "" : spriteCollection.assetName;
                    // Id stays 0 here, so the identity key is computed before an id is assigned
                    // and does not depend on it.
                    var info = new CollectionInfo { Epoch = epoch, Id = collectionId, Guid = guid, Name = SpriteCollectionDescriptor.Encode(name,CollectionSignature(collection),outline), Asset = assetPath, EnemyGuid = enemyAssets.Owner(sprite,collection), Shader=material.shader.name,Keywords=hostMaterial.Keywords,Texture=hostMaterial.Texture==null?"":hostMaterial.Texture.name };
                    foreach (string property in MaterialParameter.Colors) if (material.HasProperty(property)) { Color value=material.GetColor(property); info.Parameters.Add(new MaterialParameter { Name=property,Vector=true,X=value.r,Y=value.g,Z=value.b,W=value.a }); }
                    // Non-finite floats are dropped, and finite ones are clamped to ±1,000,000.
                    foreach (string property in MaterialParameter.Floats) if (material.HasProperty(property)) { float value=material.GetFloat(property);if(!float.IsNaN(value)&&!float.IsInfinity(value))info.Parameters.Add(new MaterialParameter { Name=property,X=Mathf.Clamp(value,-1000000,1000000)}); }
                    // Texture scale and offset travel as one vector named _MainTex_ST, which
                    // ApplyMaterial applies specially rather than as a shader property.
                    Vector2 scale=material.mainTextureScale,offset=material.mainTextureOffset;info.Parameters.Add(new MaterialParameter{Name="_MainTex_ST",Vector=true,X=scale.x,Y=scale.y,Z=offset.x,W=offset.y});
                    string identity=info.IdentityKey();
                    // Example: the first new identity gets id 1 and is sent. A later material
                    // whose definition yields the same identity key reuses 1 without sending, and
                    // only identity 4097 throws, aborting this capture.
                    if (!hostDefinitions.TryGetValue(identity,out collectionId)) { collectionId=++nextHostCollection;if(collectionId>4096)throw new IOException("Too many distinct sprite definitions.");info.Id=collectionId;hostDefinitions.Add(identity,collectionId);send(info.Encode()); }
                    materialVariant[outline]=collectionId;
                }

                Transform transform = sprite.transform;
                Vector3 position = transform.position, lossy = transform.lossyScale;
                // A sprite under the secondary player or its current gun is marked with flag 16,
                // which lets the guest draw it from the newest snapshot with local prediction.
                bool ownedByPlayer = player != null && (transform.IsChildOf(player.transform) || (player.CurrentGun != null && transform.IsChildOf(player.CurrentGun.transform)));
                Color32 color = sprite.color;
                // For outline drawers the colour sent is the material's override colour, with its
                // alpha scaled by the sprite's own alpha.
                if (outline != 0 && renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty("_OverrideColor"))
                {
                    Color sourceColor = renderer.sharedMaterial.GetColor("_OverrideColor");
                    sourceColor.a *= sprite.color.a;
                    color = sourceColor;
                }
                // Colours pack little-endian RGBA: r=255, g=128, b=0, a=255 gives 0xFF0080FF. Flag
                // bits are 1 flipX, 2 flipY, 4 tilted and perpendicular, 8 tilted, and 16
                // player-owned, set just after.
                var state = new SpriteState
                {
                    Id = sprite.GetInstanceID(),
                    CollectionId = collectionId,
                    SpriteId = spriteId,
                    SortingOrder = sprite.SortingOrder,
                    X = position.x,
                    Y = position.y,
                    Z = position.z,
                    Rotation = transform.eulerAngles.z,
                    ScaleX = SpriteRenderPolicy.ScaleAxis(lossy.x, sprite.scale.x),
                    ScaleY = SpriteRenderPolicy.ScaleAxis(lossy.y, sprite.scale.y),
                    ScaleZ = lossy.z * sprite.scale.z,
                    Height = sprite.HeightOffGround,
                    Color = color.r | ((uint)color.g << 8) | ((uint)color.b << 16) | ((uint)color.a << 24),
                    Flags = (byte)((sprite.FlipX ? 1 : 0) | (sprite.FlipY ? 2 : 0) | ((sprite.ShouldDoTilt && sprite.IsPerpendicular) ? 4 : 0) | (sprite.ShouldDoTilt ? 8 : 0)),
                    Layer = (byte)sprite.gameObject.layer
                }; if(ownedByPlayer)state.Flags|=16;
                // Atlas data is captured only for brave outlines, matching where ApplyMaterial
                // writes it back.
                if(outline==1&&material.HasProperty("_AtlasData")){Vector4 atlas=material.GetVector("_AtlasData");state.OutlineX=atlas.x;state.OutlineY=atlas.y;state.OutlineZ=atlas.z;state.OutlineW=atlas.w;}
                // Non-outline sprites send their material override tint separately, since their
                // Color field carries the sprite colour instead.
                if(outline==0&&renderer.sharedMaterial!=null&&renderer.sharedMaterial.HasProperty("_OverrideColor")){Color32 tint=renderer.sharedMaterial.GetColor("_OverrideColor");state.OverrideColor=tint.r|((uint)tint.g<<8)|((uint)tint.b<<16)|((uint)tint.a<<24);}
                var tiled = sprite as tk2dTiledSprite;
                var sliced = sprite as tk2dSlicedSprite;
                var clipped = sprite as tk2dClippedSprite;
                // Kinds are 1 tiled, 2 sliced, 3 clipped and 0 plain; the casts are tested in that
                // order and the first match wins.
                if (tiled != null) { state.Kind = 1; state.Width = tiled.dimensions.x; state.HeightPixels = tiled.dimensions.y; state.Anchor = (byte)tiled.anchor; }
                else if (sliced != null) { state.Kind = 2; state.Width = sliced.dimensions.x; state.HeightPixels = sliced.dimensions.y; state.Anchor = (byte)sliced.anchor; }
                else if (clipped != null) { state.Kind = 3; state.ClipX = clipped.clipBottomLeft.x; state.ClipY = clipped.clipBottomLeft.y; state.ClipRight = clipped.clipTopRight.x; state.ClipTop = clipped.clipTopRight.y; }
                // Sprites with a numeric problem are dropped and counted as culled rather than
                // sent.
                string invalid=state.NumericError();
                if(invalid!=null){CulledSprites++;if(Time.realtimeSinceStartup>=nextInvalidWarning){nextInvalidWarning=Time.realtimeSinceStartup+5f;Debug.LogWarning("GT_INVALID_VISUAL id="+state.Id+" collection="+spriteCollection.name+" object="+sprite.name+" "+invalid);}}
                else snapshot.Sprites.Add(state);
            }

            if(Time.realtimeSinceStartup>=nextMaterialPrune)
            {
                // Entries whose source material was destroyed are collected first and removed
                // afterwards, because a dictionary cannot be modified while it is enumerated.
                nextMaterialPrune=Time.realtimeSinceStartup+5f;
                var staleMaterials=new List<int>();
                foreach(KeyValuePair<int,HostMaterial> entry in hostMaterials)if(entry.Value.Source==null)staleMaterials.Add(entry.Key);
                foreach(int key in staleMaterials)hostMaterials.Remove(key);
            }
            CapturedSprites = snapshot.Sprites.Count;
            // Stopwatch ticks are converted to milliseconds by dividing by Stopwatch.Frequency.
            LastCaptureMilliseconds = (Stopwatch.GetTimestamp() - captureStarted) * 1000.0 / Stopwatch.Frequency;
            return snapshot;
        }

        /// <summary>
        /// A non-empty GUID is matched against source or instance; otherwise the descriptor name
        /// must match any of four name fields. A non-empty signature must also equal the instance's
        /// fingerprint, and any exception counts as no match.
        /// </summary>
        private bool MatchCollection(CollectionInfo info, SpriteCollectionDescriptor descriptor, tk2dSpriteCollectionData source, out tk2dSpriteCollectionData actual)
        {
            actual = null; if (source == null) return false;
            try
            {
                actual = source.inst;
                // Collections without sprite definitions are rejected, so SpriteId indexing later
                // has entries to read.
                if(actual==null||actual.spriteDefinitions==null||actual.spriteDefinitions.Length==0)return false;
                return((!string.IsNullOrEmpty(info.Guid)? source.spriteCollectionGUID==info.Guid||actual.spriteCollectionGUID==info.Guid :!string.IsNullOrEmpty(descriptor.Name)&&(source.spriteCollectionName==descriptor.Name||source.name==descriptor.Name||actual.spriteCollectionName==descriptor.Name||actual.name==descriptor.Name)))&&(descriptor.Signature.Length==0||CollectionSignature(actual)==descriptor.Signature);
            }
            catch { actual = null; return false; }
        }

        /// <summary>
        /// Lookup order: cache, GUID load, prefab asset, every loaded collection, then the enemy
        /// prefab named by EnemyGuid. The first match is cached; exceptions from the GUID and asset
        /// attempts are swallowed so the next attempt still runs.
        /// </summary>
        private tk2dSpriteCollectionData Resolve(int id)
        {
            tk2dSpriteCollectionData cached;
            if (collections.TryGetValue(id, out cached) && cached != null) return cached;
            CollectionInfo info;
            if (!definitions.TryGetValue(id, out info)) throw new IOException("Snapshot arrived before its sprite definition.");
            SpriteCollectionDescriptor descriptor=descriptors[id];
            if (!string.IsNullOrEmpty(info.Guid))
                try { tk2dSpriteCollectionData source = tk2dSystem.LoadResourceByGUID<tk2dSpriteCollectionData>(info.Guid); tk2dSpriteCollectionData actual; if (MatchCollection(info, descriptor, source, out actual)) { collections[id] = actual; return actual; } } catch { }
            // Asset paths containing ".." are never loaded.
            if (!string.IsNullOrEmpty(info.Asset) && info.Asset.IndexOf("..", StringComparison.Ordinal) < 0)
                try { var prefab = BraveResources.Load(info.Asset, ".prefab") as GameObject; if (prefab != null) { tk2dSpriteCollectionData source = prefab.GetComponent<tk2dSpriteCollectionData>(); tk2dSpriteCollectionData actual; if (MatchCollection(info, descriptor, source, out actual)) { collections[id] = actual; return actual; } } } catch { }
            foreach (tk2dSpriteCollectionData source in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>()) { tk2dSpriteCollectionData actual; if (MatchCollection(info, descriptor, source, out actual)) { collections[id] = actual; return actual; } }
            // After loading the enemy prefab its child sprites are tried, then every loaded
            // collection is scanned again, since loading the prefab can bring more collections
            // into memory.
            if (!string.IsNullOrEmpty(info.EnemyGuid))
            {
                AIActor prefab=enemyAssets.Load(info.EnemyGuid);
                if(prefab!=null)
                {
                    foreach(tk2dBaseSprite sprite in prefab.GetComponentsInChildren<tk2dBaseSprite>(true))
                    {
                        tk2dSpriteCollectionData actual;if(MatchCollection(info,descriptor,sprite.Collection,out actual)){collections[id]=actual;return actual;}
                    }
                    foreach(tk2dSpriteCollectionData source in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
                    {
                        tk2dSpriteCollectionData actual;if(MatchCollection(info,descriptor,source,out actual)){collections[id]=actual;return actual;}
                    }
                }
            }
            // The exception propagates out of Render, and its message states the session is
            // stopped rather than played with sprites missing.
            throw new IOException("Missing or incompatible local sprite asset: " + descriptor.Name + ". Session stopped to avoid invisible hazards.");
        }

        /// <summary>
        /// LastSnapshot advances only when the buffer accepts the snapshot, so one the buffer
        /// rejects never becomes the prediction baseline.
        /// </summary>
        public void Enqueue(WorldSnapshot snapshot) { if (frames.Push(snapshot,snapshot.Sequence,snapshot.SentAt,Time.realtimeSinceStartup)) LastSnapshot=snapshot; }
        public void RecordInput(RemoteInput input,double now){Prediction.Record(input,now,Time.unscaledDeltaTime);}
        public bool EnqueueMotion(PlayerMotion motion){return Prediction.Observe(motion,Time.realtimeSinceStartup);}
        /// <summary>
        /// Samples two frames and a blend factor for the given time and applies them. Any exception
        /// from resolving assets propagates to the caller after the finally block.
        /// </summary>
        public void Render(double now)
        {
            long started=Stopwatch.GetTimestamp();
            try
            {
                WorldSnapshot current,next;float blend;
                // Nothing is drawn and no counter moves until the buffer can provide a sample.
                if(!frames.Sample(now,out current,out next,out blend))return;
                RenderedFrames++;
                // Counted as interpolated only when two distinct frames are blended strictly
                // between 0 and 1.
                if(!ReferenceEquals(current,next)&&blend>0f&&blend<1f)InterpolatedFrames++;
                if(!ReferenceEquals(indexedFrame,next))
                {
                    indexedFrame=next;nextSprites.Clear();
                    foreach(SpriteState state in next.Sprites)nextSprites[state.Id]=state;
                }
                ApplyFrame(current, next, blend);
            }
            finally
            {
                // Runs even when ApplyFrame throws, so native renderers stay hidden on a failed
                // frame.
                if (suppressing) hidden.Enforce();
                LastRenderMilliseconds = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            }
        }

        /// <summary>
        /// Gives each proxy its own material copy, with shader and texture swapped by name when the
        /// local source differs from what the host used. It throws IOException when either cannot
        /// be found locally.
        /// </summary>
        private void ApplyMaterial(SpriteState state, tk2dBaseSprite sprite,tk2dSpriteCollectionData collection)
        {
            int outline=descriptors[state.CollectionId].MaterialMode;
            CollectionInfo info=definitions[state.CollectionId];
            // SpriteId was range-checked by ApplyFrame before this call, so the definition lookup
            // is in bounds.
            Material sourceMaterial=collection.spriteDefinitions[state.SpriteId].materialInst;
            Shader shader=sourceMaterial.shader;
            // A by-name search is needed only when the definition names a shader and the local
            // source material's shader differs from it.
            if(!string.IsNullOrEmpty(info.Shader)&&(shader==null||shader.name!=info.Shader))
            {
                if(!shaders.TryGetValue(info.Shader,out shader)||shader==null)
                {
                    foreach(Shader candidate in Resources.FindObjectsOfTypeAll<Shader>())if(candidate!=null&&candidate.name==info.Shader){shader=candidate;break;}
                    // Loaded shaders are searched first, and ShaderCache is asked only if none
                    // matches; a found shader is cached by name.
                    if(shader==null)shader=ShaderCache.Acquire(info.Shader);
                    if(shader!=null)shaders[info.Shader]=shader;
                }
            }
            if(shader==null)throw new IOException("Missing local sprite shader: "+info.Shader);
            Material material;
            // The proxy material is recreated when missing or destroyed, or when the resolved
            // shader differs; the old copy is destroyed so materials do not accumulate.
            if(!proxyMaterials.TryGetValue(state.Id,out material)||material==null||material.shader!=shader)
            {
                if(material!=null)UnityEngine.Object.Destroy(material);
                // DontSave keeps the runtime copy out of scene saving and asset unloading; Dispose
                // and proxy removal destroy it explicitly.
                material=new Material(sourceMaterial);material.shader=shader;material.hideFlags=HideFlags.DontSave;proxyMaterials[state.Id]=material;
            }
            int definition;
            if(!proxyDefinitions.TryGetValue(state.Id,out definition)||definition!=state.CollectionId)
            {
                // Keywords and parameters are written only when this proxy switches definition,
                // not on every frame.
                material.shaderKeywords=string.IsNullOrEmpty(info.Keywords)?new string[0]:info.Keywords.Split(' ');proxyDefinitions[state.Id]=state.CollectionId;
                foreach(MaterialParameter parameter in info.Parameters)
                {
                    // _MainTex_ST goes to texture scale and offset rather than a property; other
                    // parameters are skipped when the local shader lacks them.
                    if(parameter.Name=="_MainTex_ST"){material.mainTextureScale=new Vector2(parameter.X,parameter.Y);material.mainTextureOffset=new Vector2(parameter.Z,parameter.W);continue;}
                    if(!material.HasProperty(parameter.Name))continue;
                    if(parameter.Vector)material.SetColor(parameter.Name,new Color(parameter.X,parameter.Y,parameter.Z,parameter.W));else material.SetFloat(parameter.Name,parameter.X);
                }
            }
            Texture texture=sourceMaterial.mainTexture;
            // Texture swapping follows the same by-name rule as the shader, but a missing texture
            // always throws.
            if(!string.IsNullOrEmpty(info.Texture)&&(texture==null||texture.name!=info.Texture))
            {
                if(!textures.TryGetValue(info.Texture,out texture)||texture==null)
                {
                    foreach(Texture candidate in Resources.FindObjectsOfTypeAll<Texture>())if(candidate!=null&&candidate.name==info.Texture){texture=candidate;textures[info.Texture]=candidate;break;}
                    if(texture==null)throw new IOException("Missing local sprite texture: "+info.Texture);
                }
            }
            material.mainTexture=texture;
            sprite.usesOverrideMaterial=true;sprite.IsOutlineSprite=outline!=0;sprite.IsBraveOutlineSprite=outline==1;
            if(outline==1&&material.HasProperty("_AtlasData"))material.SetVector("_AtlasData",new Vector4(state.OutlineX,state.OutlineY,state.OutlineZ,state.OutlineW));
            // Plain sprites take the separately sent override tint; outline sprites take Color,
            // which already held the override colour at capture.
            uint color=outline==0?state.OverrideColor:state.Color;
            if(material.HasProperty("_OverrideColor"))material.SetColor("_OverrideColor",new Color32((byte)color,(byte)(color>>8),(byte)(color>>16),(byte)(color>>24)));
            sprite.GetComponent<Renderer>().sharedMaterial=material;
        }

        /// <summary>
        /// Positions the proxies, the local placeholder player and the camera from two frames and a
        /// blend factor in 0..1.
        /// </summary>
        private void ApplyFrame(WorldSnapshot snapshot, WorldSnapshot next, float blend)
        {
            var playerFrom = new Vector2(snapshot.PlayerX, snapshot.PlayerY);
            var playerTo = new Vector2(next.PlayerX, next.PlayerY);
            Vector2 playerDelta=playerTo-playerFrom;
            // Jumps of 8 units or more (squared 64) are not blended: from (0,0) to (10,0) gives
            // squared length 100, so the player stays at (0,0).
            RemotePlayerPosition = playerDelta.sqrMagnitude<64f?Vector2.Lerp(playerFrom,playerTo,blend):playerFrom;
            // Use the most recent authentic motion for every visual snapshot. Finite
            // prediction cannot hold this value arbitrarily far after a stall.
            PlayerMotion localMotion=Prediction.Fresh(Time.realtimeSinceStartup)?Prediction.Motion:null;
            // A failing trace guard disables prediction instead of blocking the frame.
            Vector2 visibleLead=Vector2.zero,localCorrection=Vector2.zero;
            if(localMotion!=null)
            {
                // Prediction is asked only when enabled and the guard has not failed; otherwise
                // Offset is still called with prediction off.
                float dx,dy;Prediction.Offset(Time.realtimeSinceStartup,PredictionEnabled&&!guardUnavailable,out dx,out dy);
                Vector2 requestedLead=new Vector2(dx,dy);
                try
                {
                    // playerDelta is reused here to measure how far ClipLead shortened the
                    // requested lead; differences under 0.001 units are ignored.
                    visibleLead = NativeMovement.ClipLead(localMotion, requestedLead);
                    playerDelta=visibleLead-requestedLead;
                    if(playerDelta.sqrMagnitude>0.000001f)GuardClips++;
                }
                catch(Exception exception)
                {
                    // On failure visibleLead stays zero, so this frame shows the authentic motion
                    // position, and later frames run without prediction.
                    guardUnavailable=true;Debug.LogWarning("GT_PREDICTION_FALLBACK: "+exception.Message);
                }
                PresentedLead=visibleLead;if(visibleLead.sqrMagnitude>0.000001f)PredictedVisibleFrames++;
                // The presented position is the latest authentic motion plus the clipped lead,
                // replacing the interpolated value computed above.
                RemotePlayerPosition=new Vector2(localMotion.X,localMotion.Y)+visibleLead;
                // Offset from the host's newest reported player position to the presented one; it
                // is added to every player-owned sprite below.
                localCorrection=RemotePlayerPosition-new Vector2(LastSnapshot.PlayerX,LastSnapshot.PlayerY);
            }

            // Smooth only between matching sprite identities and bound the footprint
            // to the largest ordinary movement. A rebuilt or reused structure that
            // appears at the other side of the world must never be blended across.
            renderStates.Clear();
            // With fresh motion, player-owned sprites are taken from LastSnapshot instead of the
            // sampled frame, so they are not delayed by buffering and then shifted by the
            // correction.
            foreach(SpriteState state in snapshot.Sprites)if(localMotion==null||(state.Flags&16)==0)renderStates.Add(state);
            if(localMotion!=null)foreach(SpriteState state in LastSnapshot.Sprites)if((state.Flags&16)!=0)renderStates.Add(state);
            present.Clear();
            foreach (SpriteState state in renderStates)
            {
                present.Add(state.Id);
                // Resolve throws for unknown or unavailable definitions, which ends the whole
                // frame.
                tk2dSpriteCollectionData collection = Resolve(state.CollectionId);
                // A sprite index past the local collection's definitions means the two sides'
                // assets differ.
                if (state.SpriteId >= collection.spriteDefinitions.Length)
                    throw new IOException("Sprite index differs between game builds.");
                tk2dBaseSprite sprite;
                // A proxy whose component type no longer matches the sent kind is destroyed and
                // rebuilt, since the tk2d sprite type cannot change in place.
                if (proxies.TryGetValue(state.Id, out sprite) && sprite != null && ((state.Kind == 1) != (sprite is tk2dTiledSprite) || (state.Kind == 2) != (sprite is tk2dSlicedSprite) || (state.Kind == 3) != (sprite is tk2dClippedSprite)))
                {
                    UnityEngine.Object.Destroy(sprite.gameObject);proxies.Remove(state.Id);sprite=null;
                }
                if (sprite == null)
                {
                    // NetworkSpriteProxy makes Observe ignore this object, so proxies are never
                    // captured or hidden.
                    var gameObject = new GameObject("GT_NetworkSprite_" + state.Id);
                    gameObject.AddComponent<NetworkSpriteProxy>();
                    if (state.Kind == 1) sprite = gameObject.AddComponent<tk2dTiledSprite>();
                    else if (state.Kind == 2) sprite = gameObject.AddComponent<tk2dSlicedSprite>();
                    else if (state.Kind == 3) sprite = gameObject.AddComponent<tk2dClippedSprite>();
                    else sprite = gameObject.AddComponent<tk2dSprite>();
                    proxies[state.Id] = sprite;
                }
                // Depth is not managed by the sprite; the sent Z and sorting order apply instead.
                sprite.automaticallyManagesDepth = false;
                sprite.IsZDepthDirty = false;
                int outline=descriptors[state.CollectionId].MaterialMode;
                // A change of outline mode forces a full mesh rebuild below.
                bool outlineChanged=sprite.IsBraveOutlineSprite!=(outline==1)||sprite.IsOutlineSprite!=(outline!=0);
                sprite.IsBraveOutlineSprite=outline==1;sprite.IsOutlineSprite=outline!=0;
                // SetSprite runs only when collection or index changed.
                if (sprite.Collection != collection || sprite.spriteId != state.SpriteId) sprite.SetSprite(collection, state.SpriteId);
                ApplyMaterial(state,sprite,collection);
                tk2dBaseSprite.PerpendicularState nextPerpendicular=(state.Flags&4)!=0?tk2dBaseSprite.PerpendicularState.PERPENDICULAR:tk2dBaseSprite.PerpendicularState.FLAT;
                bool nextTilt=(state.Flags&8)!=0;
                bool tiltChanged=sprite.CachedPerpState!=nextPerpendicular||sprite.ShouldDoTilt!=nextTilt;
                sprite.CachedPerpState=nextPerpendicular;sprite.ShouldDoTilt=nextTilt;
                var tiled = sprite as tk2dTiledSprite;
                var sliced = sprite as tk2dSlicedSprite;
                var clipped = sprite as tk2dClippedSprite;
                if (tiled != null) { tiled.anchor = (tk2dBaseSprite.Anchor)state.Anchor; tiled.dimensions = new Vector2(state.Width, state.HeightPixels); }
                if (sliced != null) { sliced.anchor = (tk2dBaseSprite.Anchor)state.Anchor; sliced.dimensions = new Vector2(state.Width, state.HeightPixels); }
                if (clipped != null) { clipped.clipBottomLeft = new Vector2(state.ClipX, state.ClipY); clipped.clipTopRight = new Vector2(state.ClipRight, state.ClipTop); }
                // Match the host's render layer.
                sprite.gameObject.layer = state.Layer;
                Vector3 position=new Vector3(state.X,state.Y,state.Z);float rotation=state.Rotation;
                bool ownsThisSprite=localMotion!=null&&(state.Flags&16)!=0;
                SpriteState old;
                // Blending needs the same id in the next frame with the same definition and kind;
                // player-owned sprites are never blended because they come from the newest
                // snapshot.
                if(!ownsThisSprite&&nextSprites.TryGetValue(state.Id,out old)&&old.CollectionId==state.CollectionId&&old.Kind==state.Kind)
                {
                    // Blends toward the next frame: x 2 to 4 at blend 0.25 gives 2.5. Moves of 8
                    // units or more snap to the current frame.
                    Vector3 oldPosition=new Vector3(old.X,old.Y,old.Z);if((oldPosition-position).sqrMagnitude<64f)position=Vector3.Lerp(position,oldPosition,blend);
                    // LerpAngle takes the shortest turn: 350 to 10 at 0.5 gives 360, the same as
                    // 0, not 180.
                    rotation=Mathf.LerpAngle(rotation,old.Rotation,blend);
                }
                if(ownsThisSprite)position += new Vector3(localCorrection.x, localCorrection.y, 0f);
                sprite.transform.position = position;
                sprite.transform.rotation = Quaternion.Euler(0f, 0f, rotation);
                // The scale comparison happens before assignment so that a scale change triggers a
                // full rebuild.
                Vector3 scale=new Vector3(state.ScaleX,state.ScaleY,state.ScaleZ);bool scaleChanged=sprite.transform.localScale!=scale;
                sprite.transform.localScale=scale;
                sprite.FlipX = (state.Flags & 1) != 0;
                sprite.FlipY = (state.Flags & 2) != 0;
                sprite.SortingOrder = state.SortingOrder;
                sprite.HeightOffGround = state.Height;
                // Outline proxies stay white because their tint is applied through _OverrideColor
                // in ApplyMaterial.
                sprite.color = descriptors[state.CollectionId].MaterialMode == 0 ? new Color32((byte)state.Color,(byte)(state.Color>>8),(byte)(state.Color>>16),(byte)(state.Color>>24)) : Color.white;
                // Rebuilding the whole mesh is reserved for scale, tilt or outline changes;
                // otherwise only rotation data is rebuilt.
                if(scaleChanged||tiltChanged||outlineChanged)sprite.ForceBuild();else sprite.ForceRotationRebuild();
                Renderer renderer = sprite.GetComponent<Renderer>();
                if (renderer != null) renderer.enabled = true;
            }

            // Proxies whose ids were absent from this frame are destroyed along with their
            // materials and definition records. Keys are collected first because the dictionary
            // cannot change during enumeration.
            removed.Clear();
            foreach (KeyValuePair<int, tk2dBaseSprite> entry in proxies)
                if (!present.Contains(entry.Key))
                {
                    if (entry.Value != null) UnityEngine.Object.Destroy(entry.Value.gameObject);
                    removed.Add(entry.Key);
                }
            foreach (int id in removed) { proxies.Remove(id);proxyDefinitions.Remove(id);Material material;if(proxyMaterials.TryGetValue(id,out material)){if(material!=null)UnityEngine.Object.Destroy(material);proxyMaterials.Remove(id);} }
            // Keep the local player placeholder at the presented position and room.
            var player = GameManager.Instance.PrimaryPlayer;
            if (player != null)
            {
                ClientSimulationGuard.MovePlaceholder(player,RemotePlayerPosition);
                // Room lookup uses the floored presented position, so x = -0.5 maps to cell -1,
                // not 0.
                RoomHandler placeholderRoom=GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(new IntVector2((int)Math.Floor(RemotePlayerPosition.x),(int)Math.Floor(RemotePlayerPosition.y)));
                // The room is updated only when it differs from the player's current room and the
                // position lies inside one.
                if(placeholderRoom!=null&&!ReferenceEquals(placeholderRoom,player.CurrentRoom))ClientSimulationGuard.UpdatePlaceholderRoom(player,placeholderRoom);
            }
            var cam = GameManager.Instance.MainCameraController;
            if (cam != null)
            {
                // Registers the camera controller with the disabled set so its behaviour can be
                // kept off and restored by Dispose.
                Disable(cam);
                Vector3 from = new Vector3(snapshot.CameraX, snapshot.CameraY, snapshot.CameraZ), to = new Vector3(next.CameraX, next.CameraY, next.CameraZ);
                // When motion says the camera follows the player, a filtered camera-to-player
                // offset is added to the presented position.
                if (localMotion != null && localMotion.CameraFollowsPlayer)
                {
                        float cameraX,cameraY;cameraAnchor.Update(localMotion.CameraX-localMotion.X,localMotion.CameraY-localMotion.Y,Time.realtimeSinceStartup,out cameraX,out cameraY);
                        cam.Camera.transform.position=new Vector3(RemotePlayerPosition.x+cameraX,RemotePlayerPosition.y+cameraY,localMotion.CameraZ);
                }else{cameraAnchor.Clear();cam.Camera.transform.position=localMotion!=null?new Vector3(localMotion.CameraX,localMotion.CameraY,localMotion.CameraZ):(to-from).sqrMagnitude<144f?Vector3.Lerp(from,to,blend):from;}
                // Fresh motion supplies the camera size directly; otherwise it is blended between
                // the two frames.
                cam.Camera.orthographicSize = localMotion!=null ? localMotion.CameraSize : Mathf.Lerp(snapshot.CameraSize, next.CameraSize, blend);
            }
        }

        private void Disable(Behaviour behaviour){ disabled.Track(behaviour); }

        /// <summary>
        /// Only the first protection records the original flag, so repeated calls never overwrite
        /// it with the forced true.
        /// </summary>
        private void Protect(HealthHaver health)
        {
            if (health == null) return;
            if (!protectedHealth.ContainsKey(health)) protectedHealth.Add(health, health.PreventAllDamage);
            health.PreventAllDamage = true;
        }

        /// <summary>
        /// Repeated calls are expected. The first call subscribes to the pre-cull hook and hides
        /// every seeded native renderer; later calls only refresh actor lists and reapply the
        /// freeze.
        /// </summary>
        public void SuppressLocalSimulation()
        {
            if (disposed) return;
            if (!suppressing)
            {
                suppressing = true;
                Camera.onPreCull += BeforeCameraCull;
                SeedSprites();
                foreach (tk2dBaseSprite sprite in nativeSprites) if (sprite != null) hidden.Track(sprite.GetComponent<Renderer>());
            }
            // Actor lists are refreshed at most every 0.2 seconds instead of
            // being searched every frame.
            if (Time.realtimeSinceStartup >= nextActorRefresh)
            {
                nextActorRefresh = Time.realtimeSinceStartup + 0.2f;
                ActorDiscoveryPasses++;localPlayers=UnityEngine.Object.FindObjectsOfType<PlayerController>();localEnemies=UnityEngine.Object.FindObjectsOfType<AIActor>();localProjectiles=UnityEngine.Object.FindObjectsOfType<Projectile>();
            }
            // Local players get an input override, damage protection and zero velocity each call.
            foreach (PlayerController actor in localPlayers) if(actor!=null){actor.SetInputOverride("GT_NetworkClient");Protect(actor.healthHaver);if(actor.specRigidbody!=null)actor.specRigidbody.Velocity=Vector2.zero;}
            foreach (AIActor actor in localEnemies)
                if (actor != null)
                {
                    Disable(actor.behaviorSpeculator);
                    Protect(actor.healthHaver);
                    // A disabled speculator cannot clear the actor's last velocity,
                    // so zero it every suppressed frame.
                    if (actor.specRigidbody != null) actor.specRigidbody.Velocity = Vector2.zero;
                }
            // Projectiles are disabled and stopped so locally spawned shots neither move nor act.
            foreach (Projectile projectile in localProjectiles)
                if (projectile != null)
                {
                    Disable(projectile);
                    if (projectile.specRigidbody != null) projectile.specRigidbody.Velocity = Vector2.zero;
                }
            // Both sets are enforced after tracking, so behaviours and renderers added this call
            // take effect at once.
            disabled.Enforce();
            hidden.Enforce();
        }

        private void BeforeCameraCull(Camera camera)
        {
            // This is the final per-frame veto: any native renderer that was
            // re-enabled is hidden again immediately before Unity culls the frame.
            if (!disposed && suppressing) hidden.Enforce();
        }

        /// <summary>
        /// Safe to call twice because the second call returns at once. Unhooking the camera
        /// callback and unregistering come first so no callback runs on a half-cleared instance.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Camera.onPreCull -= BeforeCameraCull;
            NativeSpriteLifecycle.Unregister(this);
            foreach (tk2dBaseSprite proxy in proxies.Values) if (proxy != null) UnityEngine.Object.Destroy(proxy.gameObject);
            foreach (Material material in proxyMaterials.Values) if(material!=null)UnityEngine.Object.Destroy(material);
            // Resetting nextHostCollection makes ids restart at 1, so a later session must resend
            // definitions.
            proxyMaterials.Clear();proxyDefinitions.Clear();proxies.Clear();definitions.Clear();descriptors.Clear();collections.Clear();hostMaterials.Clear();hostDefinitions.Clear();nextHostCollection=0;collectionSignatures.Clear();textures.Clear();shaders.Clear();frames.Clear();nextSprites.Clear();indexedFrame=null;
            Prediction.Clear();cameraAnchor.Clear();renderStates.Clear();
            // Renderers and behaviours are handed back to their recorded states after the proxies
            // are gone.
            hidden.Restore();
            disabled.Restore();
            // Restores each surviving HealthHaver's original PreventAllDamage; destroyed ones are
            // skipped.
            foreach (KeyValuePair<HealthHaver, bool> entry in protectedHealth)
                if (entry.Key != null) entry.Key.PreventAllDamage = entry.Value;
            protectedHealth.Clear();
            // Clears the override on every player currently in the scene, not only those in the
            // cached list.
            foreach (PlayerController player in UnityEngine.Object.FindObjectsOfType<PlayerController>()) player.ClearInputOverride("GT_NetworkClient");
            nativeSprites.Clear();knownSprites.Clear();localPlayers=new PlayerController[0];localEnemies=new AIActor[0];localProjectiles=new Projectile[0];LastSnapshot=null;
        }
        /// <summary>
        /// Host-side record of one material: its last seen shader, texture and keywords, the next
        /// realtime refresh, and per collection instance id the three outline-slot definition ids.
        /// </summary>
        private sealed class HostMaterial
        {
            internal Material Source;internal Shader Shader;internal Texture Texture;internal string Keywords="";internal float Refresh;internal readonly Dictionary<int,int[]> Collections=new Dictionary<int,int[]>();
        }
    }
}
