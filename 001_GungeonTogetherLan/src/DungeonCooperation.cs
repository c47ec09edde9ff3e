/*
 * Runs a two-PC co-op session in which the host generates each dungeon from a seed and the guest
 * loads the same level, checks that its layout matches, and then mirrors the host's sprites. On
 * the host, StartHost or a later level load exports a generation context and a seed. When Update
 * sees the level finished, the host freezes time and sends a LevelCommand with its layout hash.
 * The guest imports that context, loads the scene, compares hashes and answers Ready, which
 * unfreezes the host. After that the host sends 20 Hz snapshots and the guest sends 60 Hz input,
 * and any error moves the session to Fault and tells the peer. EnemySpriteAssets maps sprite
 * collections to enemy GUIDs and caches the loaded enemy prefabs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dungeonator;
using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// The whole-save co-op session.  The host owns the procedural generation and the authoritative
    /// simulation; the client loads the same dungeon, verifies its layout and mirrors the host's sprites.
    /// </summary>
    public sealed class DungeonSession : IDisposable
    {
        /// <summary>
        /// Normal order is Lobby, Generating, then AwaitingClient on the host only, then Running.
        /// Fail moves to Fault from any phase, and only Dispose brings the session back to Lobby.
        /// </summary>
        public enum RunPhase { Lobby, Generating, AwaitingClient, Running, Fault }

        private readonly LanTransport transport;
        /// <summary>
        /// Disposed and replaced whenever a new epoch starts on either side, so snapshot and
        /// collection state never carries over from one level to the next.
        /// </summary>
        private SpriteReplication sprites = new SpriteReplication();
        private readonly UnityEngine.GameObject timeOwner;
        private readonly Action<string> log;
        private RemoteControls controls;
        private string scene = "tt_castle";
        private string generationContext;
        /// <summary>
        /// Guest only: the guest's own generation context, saved before the first import so that
        /// Dispose can restore it.
        /// </summary>
        private string clientOriginalContext;
        /// <summary>
        /// On the host this is its own layout hash; on the guest it is the hash received in the
        /// LevelCommand, which the loaded layout must equal.
        /// </summary>
        private string hash = "";
        /// <summary>
        /// Zero means no level yet. The host starts at 1 and adds one per transition, and the guest
        /// accepts only commands with a higher epoch.
        /// </summary>
        private int epoch;
        private int seed;
        private uint inputSequence;
        private uint snapshotSequence;
        /// <summary>
        /// Sequence of the last snapshot the guest accepted. It is reset to 0 for each new level
        /// and compared with Wire.Newer.
        /// </summary>
        private uint lastSnapshot;
        private float deadline;
        private float nextInput;
        private float nextSnapshot;
        /// <summary>
        /// True only while BeginClientLevel's own LoadCustomLevel call is running, so
        /// CanClientLoadLevel lets that load through.
        /// </summary>
        private bool loadingCommand;
        private float nextNetworkLog;
        private UnityEngine.GameObject clientOriginalPrefab;
        private readonly InputAcknowledgements inputAcks = new InputAcknowledgements();
        private int hostCharacter = 1;

        /// <summary>Smoke-only remote controls for deterministic host-authoritative dungeon tests.</summary>
        public bool MuteClientInput;
        /// <summary>
        /// When set, CaptureInput ignores devices and sends SmokeMoveX, aim to the right, and
        /// button bit 8 if SmokeShoot is set.
        /// </summary>
        public bool SmokeControls;
        public float SmokeMoveX;
        public bool SmokeShoot;

        public RunPhase Phase { get; private set; } = RunPhase.Lobby;
        public string Status { get; private set; } = "Connected: host can start synchronized dungeon";
        public int Epoch => epoch;
        public int Seed => seed;
        public double InputLatencyMs => inputAcks.Milliseconds;
        public int GuestCharacter { get; private set; }
        public bool GuestChoiceReceived { get; private set; }
        public int RenderedFrames => sprites.RenderedFrames;
        public int InterpolatedFrames => sprites.InterpolatedFrames;
        public RemoteControls Controls => controls;
        public WorldSnapshot Snapshot => sprites.LastSnapshot;
        public bool IsHost => transport.IsHost;
        /// <summary>
        /// Guest only, and only while Running; this gates LateUpdate rendering.
        /// </summary>
        public bool Mirroring => !IsHost && Phase == RunPhase.Running;
        public bool InRun => Phase != RunPhase.Lobby;

        public DungeonSession(LanTransport transport, UnityEngine.GameObject timeOwner, Action<string> log)
        {
            this.transport = transport;
            this.timeOwner = timeOwner;
            this.log = log;
        }

        /// <summary>
        /// Guest side. The call is ignored on the host, outside Lobby, or for an invalid character,
        /// and the host in turn stores the choice only while it is still in Lobby.
        /// </summary>
        public void ChooseGuest(int character)
        {
            if (IsHost || Phase != RunPhase.Lobby || !CharacterCatalog.ValidGuest(character)) return;
            GuestCharacter = character;
            Send(new LobbyChoice { Character = character }.Encode());
        }

        /// <summary>
        /// Each unmet precondition throws an IOException with a message for the user. The
        /// generation context is exported before the foyer is left and is sent later inside the
        /// LevelCommand.
        /// </summary>
        public void StartHost()
        {
            if (!IsHost || !transport.Connected || Phase != RunPhase.Lobby)
                throw new IOException("Connect two PCs in the foyer first.");
            var gm = GameManager.Instance;
            if (!gm.IsFoyer || gm.PrimaryPlayer == null)
                throw new IOException("Start from the foyer with a selected character.");
            if (!GuestChoiceReceived)
                throw new IOException("Wait for the friend's character selection.");
            hostCharacter = CharacterCatalog.FromIdentity(gm.PrimaryPlayer.characterIdentity.ToString());
            controls = new RemoteControls();
            NativeWorld.EnsureGuest(GuestCharacter);
            controls.Bind();
            controls.Enabled = false;
            generationContext = NativeWorld.ExportGenerationContext();
            epoch = 1;
            // Range with int bounds excludes the maximum, so the seed lies between 1 and
            // 999999998.
            seed = UnityEngine.Random.Range(1, 999999999);
            scene = "tt_castle";
            if (DungeonPlugin.Instance != null && DungeonPlugin.Instance.IsSmoke)
            {
                // The last positive, parseable argument wins: "--gt-smoke-seed=42" gives seed 42,
                // while zero, negative or non-numeric values leave the random seed in place.
                foreach (string arg in Environment.GetCommandLineArgs())
                {
                    int smokeSeed;
                    if (arg.StartsWith("--gt-smoke-seed=", StringComparison.Ordinal) &&
                        int.TryParse(arg.Substring("--gt-smoke-seed=".Length), out smokeSeed) && smokeSeed > 0)
                        seed = smokeSeed;
                }
            }
            // Called before the load starts, so the deadline and input overrides are already
            // active while the level loads.
            SetGenerating();
            NativeWorld.DepartFoyer();
            gm.InitializeForRunWithSeed(seed);
            gm.LoadCustomLevel(scene);
        }

        /// <summary>
        /// Sets a 120-second deadline covering both loading and verification, and relaxes the
        /// transport timeout to match. It also clears latency samples, restores normal time, and
        /// blocks every local player's input with the "GT_LevelSync" override, which the host
        /// clears on Ready.
        /// </summary>
        private void SetGenerating()
        {
            Phase = RunPhase.Generating;
            deadline = UnityEngine.Time.realtimeSinceStartup + 120f;
            transport.InactivityTimeout = 120d;
            inputAcks.Clear();
            Status = "Generating shared dungeon (epoch " + epoch + ")";
            if (controls != null) controls.Enabled = false;
            BraveTime.SetTimeScaleMultiplier(1.0f, timeOwner);
            foreach (PlayerController player in GameManager.Instance.AllPlayers)
                if (player != null) player.SetInputOverride("GT_LevelSync");
        }

        /// <summary>
        /// Called when a custom level starts loading.  Only the host publishes a new level; the guest can load
        /// only when the synchronizer itself issued the command or no run is active.
        /// </summary>
        public void HostLevelLoading(string newScene)
        {
            // Host-side load hook. It does nothing on the guest, in the lobby, after a fault, or
            // for an empty scene name.
            if (!IsHost || !InRun || Phase == RunPhase.Fault || string.IsNullOrEmpty(newScene)) return;
            // This is the load the session is already waiting for, such as the one StartHost
            // begins, so it does not start a new epoch.
            if (Phase == RunPhase.Generating && scene == newScene) return;
            // Loads that arrive while the host is awaiting the client, or generating a different
            // scene, are ignored.
            if (Phase != RunPhase.Running) return;
            epoch++;
            scene = newScene;
            generationContext = NativeWorld.ExportGenerationContext();
            // A linear congruential step in 64-bit arithmetic that keeps the seed between 1 and
            // 999999998. For example, seed 1 gives (1103515245 + 12345) % 999999998 = 103527592,
            // plus 1 = 103527593.
            seed = (int)((seed * 1103515245L + 12345L) % 999999998L) + 1;
            sprites.Dispose();
            sprites = new SpriteReplication();
            hash = "";
            SetGenerating();
            log("GT_DUNGEON_TRANSITION epoch=" + epoch + " scene=" + scene);
        }

        public void Update()
        {
            if (Phase == RunPhase.Lobby || Phase == RunPhase.Fault) return;
            try
            {
                var gm = GameManager.Instance;
                // A timeout throws, and the catch below turns it into Fail, which notifies the
                // peer.
                if (Phase == RunPhase.Generating || Phase == RunPhase.AwaitingClient)
                    if (UnityEngine.Time.realtimeSinceStartup > deadline) throw new IOException("Dungeon loading/verification timed out.");
                // The level counts as loaded only when every readiness check passes and the last
                // loaded definition is the awaited scene, so a dungeon from an earlier epoch
                // cannot trigger LevelLoaded.
                if (Phase == RunPhase.Generating && !gm.IsLoadingLevel && !gm.IsFoyer && gm.Dungeon != null &&
                    !Dungeon.IsGenerating && gm.PrimaryPlayer != null && gm.GetLastLoadedLevelDefinition() != null &&
                    gm.GetLastLoadedLevelDefinition().dungeonSceneName == scene)
                    LevelLoaded();
                if (Phase != RunPhase.Running) return;
                // Once running, the inactivity timeout tightens from 120 to 30 seconds.
                transport.InactivityTimeout = 30d;
                if (gm.IsLoadingLevel) return;
                if (gm.IsFoyer) { Fail("The run returned to the foyer; reconnect before starting another run."); return; }
                if (IsHost)
                {
                    // Repeated on every running frame rather than done once.
                    NativeWorld.EnsureGuest(GuestCharacter);
                    controls.Bind();
                    controls.Enabled = true;
                    if (UnityEngine.Time.realtimeSinceStartup >= nextSnapshot)
                    {
                        nextSnapshot = UnityEngine.Time.realtimeSinceStartup + 1f / 20f; // 20 Hz snapshots, interpolated by the client.
                        // Send is passed in so Capture can emit its own packets, such as
                        // Collection definitions, on the normal channel. The snapshot itself goes
                        // through SendLatest.
                        var snap = sprites.Capture(epoch, ++snapshotSequence, Send, controls.ViewAspect);
                        // Echoes the newest applied guest input sequence, which the guest matches
                        // to its send times to measure response latency.
                        snap.InputSequence = controls.LastInputSequence;
                        transport.SendLatest(snap.Encode());
                    }
                }
                else
                {
                    // The guest suppresses its local simulation on every running frame, not only
                    // when a level loads.
                    sprites.SuppressLocalSimulation();
                    if (UnityEngine.Time.realtimeSinceStartup >= nextInput)
                    {
                        nextInput = UnityEngine.Time.realtimeSinceStartup + 1f / 60f;
                        var input = CaptureInput();
                        // The send time is recorded under the sequence number, and
                        // inputAcks.Observe closes the measurement when a snapshot echoes that
                        // sequence.
                        inputAcks.Sent(input.Sequence, UnityEngine.Time.realtimeSinceStartup);
                        Send(input.Encode());
                    }
                }
                // Logs transport metrics every 5 seconds while running.
                if (UnityEngine.Time.realtimeSinceStartup >= nextNetworkLog)
                {
                    nextNetworkLog = UnityEngine.Time.realtimeSinceStartup + 5f;
                    log("GT_NETWORK role=" + (IsHost ? "host" : "client") +
                        " rttMs=" + transport.RoundTripMilliseconds.ToString("0") +
                        " responseMs=" + InputLatencyMs.ToString("0") +
                        " pendingBytes=" + transport.PendingBytes +
                        " pendingMs=" + transport.OldestPendingMilliseconds.ToString("0") +
                        " replaced=" + transport.ReplacedFrames);
                }
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        public void LateUpdate()
        {
            // Guest rendering happens after Update has queued this frame's snapshots, and a render
            // error faults the session like any other error.
            if (!Mirroring || GameManager.Instance.IsLoadingLevel) return;
            try { sprites.Render(UnityEngine.Time.realtimeSinceStartup); }
            catch (Exception ex) { Fail(ex.Message); }
        }

        /// <summary>
        /// The sequence increases even when input is muted or the window is unfocused, so packets
        /// keep flowing with neutral controls.
        /// </summary>
        private RemoteInput CaptureInput()
        {
            var input = new RemoteInput { Epoch = epoch, Sequence = ++inputSequence };
            var camera = GameManager.Instance.MainCameraController.Camera;
            if (camera != null) input.ViewAspect = Mathf.Clamp(camera.aspect, RemoteInput.MinViewAspect, RemoteInput.MaxViewAspect);
            if (SmokeControls)
            {
                input.MoveX = SmokeMoveX;
                input.AimX = 1;
                input.Buttons = SmokeShoot ? 1UL << 8 : 0;
                return input;
            }
            // An unfocused or muted guest sends zero movement and no buttons.
            if (MuteClientInput || !UnityEngine.Application.isFocused) return input;
            var manager = BraveInput.GetInstanceForPlayer(0);
            if (manager == null || manager.ActiveActions == null) return input;
            var actions = manager.ActiveActions;
            var move = UnityEngine.Vector2.ClampMagnitude(actions.Move.Vector, 1f);
            var aim = actions.Aim.Vector;
            // With keyboard and mouse, aim is the vector from the mirrored guest player's position
            // to the mouse's world point.
            if (manager.IsKeyboardAndMouse(false))
            {
                UnityEngine.Vector3 mouse = GameManager.Instance.MainCameraController.Camera.ScreenToWorldPoint(UnityEngine.Input.mousePosition);
                aim = new UnityEngine.Vector2(mouse.x, mouse.y) - sprites.RemotePlayerPosition;
            }
            // A near-zero aim falls back to the right instead of normalizing a zero vector.
            aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : UnityEngine.Vector2.right;
            input.MoveX = move.x; input.MoveY = move.y; input.AimX = aim.x; input.AimY = aim.y;
            // Bits follow action-type indices 8 to 33, skipping 13, 19 and 26. Action 8 sets 1UL
            // << 8 = 256, the same bit the smoke shoot flag uses.
            for (int i = 8; i < 34; i++)
            {
                if (i == 13 || i == 19 || i == 26) continue;
                var action = actions.GetActionFromType((GungeonActions.GungeonActionType)i);
                if (action != null && action.IsPressed)
                    input.Buttons |= 1UL << i;
            }
            return input;
        }

        private void LevelLoaded()
        {
            // Runs once per epoch when Update sees the awaited scene fully loaded.
            string layoutHash = NativeWorld.LayoutHash(GameManager.Instance.Dungeon);
            NativeWorld.EnableWeapons();
            log("GT_DUNGEON_LAYOUT epoch=" + epoch + " hash=" + layoutHash);
            if (IsHost)
            {
                hash = layoutHash;
                controls.Bind();
                controls.Enabled = false;
                BraveTime.SetTimeScaleMultiplier(0f, timeOwner);    // Frozen until both peers confirm.
                Phase = RunPhase.AwaitingClient;
                deadline = UnityEngine.Time.realtimeSinceStartup + 120f;
                // Carries everything the guest needs to reproduce the level: epoch, seed, scene,
                // the expected hash, the generation context and both character choices.
                Send(new LevelCommand { Epoch = epoch, Seed = seed, Scene = scene, LayoutHash = hash,
                    GenerationData = generationContext, HostCharacter = hostCharacter, GuestCharacter = GuestCharacter }.Encode());
                Status = "Host dungeon generated; waiting for identical client layout";
            }
            else
            {
                // The throw reaches Update's catch, whose Fail sends Stop to the host.
                if (layoutHash != hash) throw new IOException("Dungeon layouts differ. Run stopped; use identical clean LAN profiles and game files.");
                NativeWorld.WarmAssets();
                BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
                Phase = RunPhase.Running;
                sprites.SuppressLocalSimulation();
                // Ready carries the epoch and the hash, and the host starts only if both match its
                // own.
                Send(Wire.Write(DungeonMessage.Ready, w => { w.Write(epoch); w.Write(hash); }));
                Status = "Synchronized dungeon: controlling " + CharacterCatalog.Prefab(GuestCharacter);
                log("GT_DUNGEON_CLIENT_READY epoch=" + epoch);
            }
        }

        /// <summary>
        /// The first byte is the message type. Stop is handled in either role, other types are
        /// role-specific, and unexpected types throw to the caller.
        /// </summary>
        public void Receive(byte[] bytes)
        {
            if (bytes.Length == 0) throw new IOException("Empty dungeon packet.");
            DungeonMessage type = (DungeonMessage)bytes[0];
            if (type == DungeonMessage.Stop)
            {
                string reason = Wire.Read(bytes, DungeonMessage.Stop, r => Wire.String(r, 1024));
                // notify is false so the Stop is not echoed back to the peer.
                Fail("Friend stopped: " + reason, false);
                return;
            }
            if (IsHost)
            {
                if (type == DungeonMessage.Character)
                {
                    var choice = LobbyChoice.Decode(bytes);
                    if (Phase == RunPhase.Lobby)
                    {
                        GuestCharacter = choice.Character;
                        GuestChoiceReceived = true;
                        log("GT_GUEST_CHARACTER " + CharacterCatalog.Prefab(GuestCharacter));
                    }
                    return;
                }
                if (type == DungeonMessage.Input)
                {
                    var input = RemoteInput.Decode(bytes);
                    if (input.Epoch == epoch && Phase == RunPhase.Running) controls.Apply(input);
                    return;
                }
                if (type == DungeonMessage.Ready)
                {
                    // A Ready from another epoch yields an empty layout instead of its own.
                    string confirmed = Wire.Read(bytes, DungeonMessage.Ready, r => { int readyEpoch = r.ReadInt32(); string layout = Wire.String(r, 64); return readyEpoch == epoch ? layout : ""; });
                    // Only the first matching Ready while AwaitingClient starts the run, and later
                    // duplicates fall through to the return.
                    if (Phase == RunPhase.AwaitingClient && confirmed == hash)
                    {
                        Phase = RunPhase.Running;
                        controls.Enabled = true;
                        foreach (PlayerController player in GameManager.Instance.AllPlayers)
                            if (player != null) player.ClearInputOverride("GT_LevelSync");
                        BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
                        Status = "Synchronized dungeon: native two-player co-op (host authority)";
                        log("GT_DUNGEON_RUNNING epoch=" + epoch);
                    }
                    return;
                }
                throw new IOException("Client sent a host-only packet.");
            }
            if (type == DungeonMessage.Level)
            {
                BeginClientLevel(LevelCommand.Decode(bytes));
            }
            else if (type == DungeonMessage.Collection)
            {
                var info = CollectionInfo.Decode(bytes);
                // Collection definitions from another epoch are dropped.
                if (info.Epoch == epoch) sprites.Define(info);
            }
            else if (type == DungeonMessage.Snapshot)
            {
                WorldSnapshot snap = WorldSnapshot.Decode(bytes);
                // Snapshots that are stale, duplicated, out of order or from another epoch are
                // discarded.
                if (snap.Epoch == epoch && Phase == RunPhase.Running && Wire.Newer(snap.Sequence, lastSnapshot))
                {
                    inputAcks.Observe(snap.InputSequence, UnityEngine.Time.realtimeSinceStartup);
                    sprites.Enqueue(snap);
                    lastSnapshot = snap.Sequence;
                }
            }
            else throw new IOException("Host sent an unsupported packet.");
        }

        private void BeginClientLevel(LevelCommand command)
        {
            // Epochs only move forward, so a repeated or older command is ignored.
            if (command.Epoch <= epoch || Phase == RunPhase.Fault) return;
            epoch = command.Epoch; seed = command.Seed; scene = command.Scene; hash = command.LayoutHash; lastSnapshot = 0;
            sprites.Dispose();
            sprites = new SpriteReplication();
            var gm = GameManager.Instance;
            if (clientOriginalContext == null) clientOriginalContext = NativeWorld.ExportGenerationContext();
            // The guest's prefab is recorded at the first level so that Dispose can restore it.
            if (epoch == 1) clientOriginalPrefab = GameManager.LastUsedPlayerPrefab;
            if (!string.IsNullOrEmpty(command.GenerationData)) NativeWorld.ImportGenerationContext(command.GenerationData);
            hostCharacter = command.HostCharacter;
            GuestCharacter = command.GuestCharacter;
            NativeWorld.PrepareClientPlayers(hostCharacter, GuestCharacter);
            NativeWorld.DepartFoyer();
            gm.InitializeForRunWithSeed(seed);
            // Levels after the first clear the existing players before the new load.
            if (epoch > 1) gm.ClearPlayers();
            SetGenerating();
            loadingCommand = true;
            // The finally block resets the flag even when the load throws.
            try { gm.LoadCustomLevel(scene); } finally { loadingCommand = false; }
        }

        /// <summary>
        /// The guest may load a level only through the command above or when no run is active.
        /// </summary>
        public bool CanClientLoadLevel => IsHost || !InRun || loadingCommand;
        private void Send(byte[] bytes) { transport.Send(bytes); }

        public void Disconnected()
        {
            // No Stop is sent, since the link is already gone.
            if (InRun) Fail("Network connection lost. The host run is paused; return to the foyer to recover.", false);
        }

        /// <summary>
        /// Idempotent, so the first reason wins. It freezes time, resets controls, and sends Stop
        /// only when notify is set and the transport is connected, ignoring any send error.
        /// </summary>
        private void Fail(string reason, bool notify = true)
        {
            if (Phase == RunPhase.Fault) return;
            Phase = RunPhase.Fault;
            Status = reason;
            if (controls != null) controls.Reset();
            BraveTime.SetTimeScaleMultiplier(0f, timeOwner);
            log("GT_DUNGEON_STOP: " + reason);
            if (notify && transport.Connected)
            {
                // Reason text crosses the wire, so it must be bounded even when an
                // unrelated native exception message arrives from the game.
                try { Send(Wire.Write(DungeonMessage.Stop, w => w.Write(reason.Length > 1024 ? reason.Substring(0, 1024) : reason))); } catch { }
            }
        }

        /// <summary>
        /// Returns the session to Lobby with epoch 0. On the guest it also restores the saved
        /// generation context and player prefab.
        /// </summary>
        public void Dispose()
        {
            if (controls != null) { controls.Dispose(); controls = null; }
            sprites.Dispose();
            if (!IsHost && clientOriginalContext != null) NativeWorld.ImportGenerationContext(clientOriginalContext);
            if (!IsHost && clientOriginalPrefab != null) GameManager.PlayerPrefabForNewGame = clientOriginalPrefab;
            // The lobby can remain alive after the dungeon. A previously frozen synchronized clock, or a guest control
            // override attached to an already-returned-to-foyer GameManager, would make the next native run inherit the
            // old session's clock/input state. Restore only this mod's override when the GameManager still exists.
            BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
            if (GameManager.HasInstance)
                foreach (PlayerController player in GameManager.Instance.AllPlayers)
                    if (player != null) player.ClearInputOverride("GT_LevelSync");
            Phase = RunPhase.Lobby;
            epoch = 0;
            transport.InactivityTimeout = 30d;
        }
    }

    /// <summary>
    /// Enemy meshes and materials are owned by their EnemyDatabase prefab, not by the room.  Resolve only a
    /// validated 32-character hexadecimal EnemyGuid and cache the native database result by GUID.
    /// </summary>
    internal static class EnemyAssetIdentity
    {
        /// <summary>
        /// An empty string passes as "no GUID", and otherwise exactly 32 lowercase hex digits are
        /// required, so uppercase fails. Both callers in EnemySpriteAssets also reject empty
        /// strings.
        /// </summary>
        internal static bool Valid(string guid)
        {
            if (guid == null) return false;
            if (guid.Length == 0) return true;
            if (guid.Length != 32) return false;
            foreach (char character in guid)
                if (!((character >= '0' && character <= '9') ||
                      (character >= 'a' && character <= 'f'))) return false;
            return true;
        }
    }

    internal sealed class EnemySpriteAssets
    {
        /// <summary>
        /// Keyed by the sprite collection data's instance ID, with the owning enemy GUID as the
        /// value.
        /// </summary>
        private readonly Dictionary<int, string> owners = new Dictionary<int, string>();
        /// <summary>
        /// Actor instance IDs already scanned, so each actor is walked only once.
        /// </summary>
        private readonly HashSet<int> inspected = new HashSet<int>();
        private readonly Dictionary<string, AIActor> loaded = new Dictionary<string, AIActor>();
        /// <summary>
        /// The frame of the last full actor scan, where -1 means none has happened yet.
        /// </summary>
        private int discoveryFrame = -1;

        /// <summary>
        /// Maps every child sprite's runtime collection data, including inactive children, to this
        /// actor's GUID. A collection shared by later actors takes the last GUID written.
        /// </summary>
        private void Register(AIActor actor)
        {
            if (actor == null || !EnemyAssetIdentity.Valid(actor.EnemyGuid) || actor.EnemyGuid.Length == 0 ||
                !inspected.Add(actor.GetInstanceID())) return;
            foreach (tk2dBaseSprite sprite in actor.GetComponentsInChildren<tk2dBaseSprite>(true))
            {
                if (sprite == null || sprite.Collection == null) continue;
                tk2dSpriteCollectionData data = sprite.Collection.inst;
                if (data != null) owners[data.GetInstanceID()] = actor.EnemyGuid;
            }
        }

        /// <summary>
        /// Looks in the cache first, then the nearest parent AIActor, then at most one scan per
        /// frame of all loaded AIActor objects. It returns an empty string when nothing claims the
        /// collection.
        /// </summary>
        internal string Owner(tk2dBaseSprite sprite, tk2dSpriteCollectionData collection)
        {
            string guid;
            if (owners.TryGetValue(collection.GetInstanceID(), out guid)) return guid;
            AIActor actor = sprite.GetComponentInParent<AIActor>();
            if (actor != null && EnemyAssetIdentity.Valid(actor.EnemyGuid) && actor.EnemyGuid.Length != 0) {
                owners[collection.GetInstanceID()] = actor.EnemyGuid;
                return actor.EnemyGuid;
            }
            // Some active enemies export an unreferenced SpriteCollectionInstance on their child renderers.
            // Resolve that native sharing link once per frame, not once per exported sprite.
            if (discoveryFrame != UnityEngine.Time.frameCount) {
                discoveryFrame = UnityEngine.Time.frameCount;
                foreach (AIActor candidate in Resources.FindObjectsOfTypeAll<AIActor>()) Register(candidate);
            }
            owners.TryGetValue(collection.GetInstanceID(), out guid);
            return guid ?? "";
        }

        /// <summary>
        /// Null or empty GUIDs return null. A cached prefab is reused while the Unity null check
        /// passes, and failed loads are not cached, so they are retried.
        /// </summary>
        internal AIActor Load(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            AIActor actor;
            if (loaded.TryGetValue(guid, out actor) && actor != null) return actor;
            actor = EnemyDatabase.GetOrLoadByGuid(guid);
            if (actor != null) loaded[guid] = actor;
            return actor;
        }
    }
}
