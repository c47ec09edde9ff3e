/*
 * Runs a two-machine dungeon run over a LAN link: the host generates each level, and the guest
 * regenerates it from the same seed and generation context and then mirrors the host's world.
 * Phase moves from Lobby to Generating, then AwaitingClient on the host only, then Running. Any
 * failure moves it to Fault, and Dispose puts it back to Lobby. Once its level loads, the host
 * sends a LevelCommand; the guest's Receive starts generation from it, its Update spots the
 * finished level, compares layout hashes and replies Ready, and the host then unpauses. While
 * running, the host sends snapshots about every 0.05 s and applies guest input, and the guest
 * sends input at about 60 Hz and renders snapshots in LateUpdate.
 */
using System;
using System.IO;
using UnityEngine;

namespace GungeonTogether.Lan
{
    public sealed class DungeonSession : IDisposable
    {
        public enum RunPhase { Lobby, Generating, AwaitingClient, Running, Fault }
        /// <summary>
        /// These are bit positions in RemoteInput.Buttons. ButtonCount 41 matches the Buttons
        /// &gt;&gt; 41 check in RemoteInput.Decode. CaptureInput skips indices from
        /// QueryableButtonLimit (34) up to ButtonCount, so bits 34..40 are never set here.
        /// </summary>
        private const int ShootButton = 8, ButtonCount = 41, QueryableButtonLimit = 34;
        /// <summary>
        /// These three buttons are left out of the guest's input, so the guest cannot open them
        /// through the host's player.
        /// </summary>
        private const int MapButton = 13, PauseButton = 19, EquipmentMenuButton = 26;
        private readonly LanTransport transport;
        /// <summary>
        /// Passed as the owner to every BraveTime.SetTimeScaleMultiplier call, so the session's
        /// pauses and resumes are all keyed to this one object.
        /// </summary>
        private readonly GameObject timeOwner;
        private readonly Action<string> log;
        private RemoteControls controls;
        private SpriteReplication sprites = new SpriteReplication();
        /// <summary>
        /// The client's original generation context is saved once, before the first host context is
        /// imported, so that Dispose can put it back.
        /// </summary>
        private string scene = "tt_castle", hash = "", generationContext, clientOriginalContext;
        private int epoch, seed, hostCharacter = 1;
        public int GuestCharacter { get; private set; }
        public bool GuestChoiceReceived { get; private set; }
        /// <summary>
        /// lastSnapshot is compared with Wire.Newer, so sequence wrap-around is handled. It is
        /// reset to 0 at each new level.
        /// </summary>
        private uint inputSequence, snapshotSequence, lastSnapshot;
        /// <summary>
        /// These hold Time.realtimeSinceStartup seconds, which keep advancing while the time scale
        /// is 0. The loading timeout and send pacing therefore still work while the game is paused.
        /// </summary>
        private float deadline, nextInput, nextSnapshot;
        /// <summary>
        /// When SmokeControls is set, CaptureInput sends SmokeMoveX and SmokeShoot instead of
        /// reading real devices.
        /// </summary>
        public bool MuteClientInput, SmokeControls;
        public float SmokeMoveX;
        public bool SmokeShoot;
        private bool loadingCommand;
        private GameObject clientOriginalPrefab;

        public RunPhase Phase { get; private set; }
        public bool IsHost { get { return transport.IsHost; } }
        public bool Mirroring { get { return !IsHost && Phase == RunPhase.Running; } }
        public bool InRun { get { return Phase != RunPhase.Lobby; } }
        public string Status { get; private set; }
        public int Epoch { get { return epoch; } }
        public int Seed { get { return seed; } }
        public RemoteControls Controls { get { return controls; } }
        public WorldSnapshot Snapshot { get { return sprites.LastSnapshot; } }
        public int RenderedFrames { get { return sprites.RenderedFrames; } }
        public int InterpolatedFrames { get { return sprites.InterpolatedFrames; } }

        public DungeonSession(LanTransport transport, GameObject timeOwner, Action<string> log)
        {
            this.transport = transport;
            this.timeOwner = timeOwner;
            this.log = log;
            Phase = RunPhase.Lobby;
            Status = "Connected: host can start synchronized dungeon";
        }

        /// <summary>
        /// Only the guest calls this, and only in Lobby. It records the choice locally and sends
        /// it. The host's Receive stores it and sets GuestChoiceReceived, which StartHost requires.
        /// </summary>
        public void ChooseGuest(int character)
        {
            if (IsHost || Phase != RunPhase.Lobby || !CharacterCatalog.ValidGuest(character)) return;
            GuestCharacter = character;
            Send(new LobbyChoice { Character = character }.Encode());
        }

        /// <summary>
        /// Failed preconditions throw to the caller instead of calling Fail, because Phase is still
        /// Lobby. The generation context is exported and the seed fixed before loading starts.
        /// SetGenerating runs before LoadCustomLevel so that Update is already waiting for the
        /// level.
        /// </summary>
        public void StartHost()
        {
            if (!IsHost || !transport.Connected || Phase != RunPhase.Lobby)
                throw new IOException("Connect two PCs in the foyer first.");
            GameManager gm = GameManager.Instance;
            if (!gm.IsFoyer || gm.PrimaryPlayer == null) throw new IOException("Start from the foyer with a selected character.");
            if (!GuestChoiceReceived) throw new IOException("Wait for the friend's character selection.");
            hostCharacter = CharacterCatalog.FromIdentity(gm.PrimaryPlayer.characterIdentity.ToString());
            controls = new RemoteControls();
            NativeWorld.EnsureGuest(GuestCharacter);
            controls.Bind();
            controls.Enabled = false;
            generationContext = NativeWorld.ExportGenerationContext();
            epoch = 1;
            // Range's int maximum is exclusive, so the seed lies in 1..999999998 and passes
            // LevelCommand.Decode's Seed > 0 check.
            seed = UnityEngine.Random.Range(1, 999999999);
            scene = "tt_castle";
            if (DungeonPlugin.Instance != null && DungeonPlugin.Instance.IsSmoke)
                foreach (string arg in Environment.GetCommandLineArgs())
                {
                    int value;
                    // The prefix is 16 characters long, so Substring(16) is the value:
                    // "--gt-smoke-seed=42" gives 42. A value that does not parse, or is not
                    // positive, leaves the random seed in place.
                    if (arg.StartsWith("--gt-smoke-seed=", StringComparison.Ordinal) &&
                        int.TryParse(arg.Substring(16), out value) &&
                        value > 0) seed = value;
                }
            SetGenerating();
            NativeWorld.DepartFoyer();
            gm.InitializeForRunWithSeed(seed);
            gm.LoadCustomLevel(scene);
        }

        /// <summary>
        /// Shared by host and guest before any load. It sets a 120 s deadline that Update enforces
        /// and restores normal time scale in case an earlier pause set 0. It also puts the
        /// "GT_LevelSync" input override on every player, which only the host's Ready handling or
        /// Dispose clears.
        /// </summary>
        private void SetGenerating()
        {
            Phase = RunPhase.Generating;
            deadline = Time.realtimeSinceStartup + 120f;
            Status = "Generating shared dungeon (epoch " + epoch + ")";
            if (controls != null) controls.Enabled = false;
            BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
            foreach (PlayerController c in GameManager.Instance.AllPlayers)
                if (c != null) c.SetInputOverride("GT_LevelSync");
        }

        /// <summary>
        /// Acts only while Running. Because of that, the host's own load, and repeat notices for
        /// the scene already being generated, never start another epoch. A new epoch gets a fresh
        /// SpriteReplication and an empty hash until LevelLoaded records the new layout.
        /// </summary>
        public void HostLevelLoading(string newScene)
        {
            if (!IsHost || !InRun || Phase == RunPhase.Fault || string.IsNullOrEmpty(newScene)) return;
            if (Phase == RunPhase.Generating && scene == newScene) return;
            if (Phase != RunPhase.Running) return;
            epoch++;
            scene = newScene;
            generationContext = NativeWorld.ExportGenerationContext();
            // Both roles can compute the next seed without it being negotiated, and it is sent
            // anyway. The product is done in long to avoid int overflow. A negative seed gives a
            // negative remainder: for seed = -5, -5517563880 % 999999998 = -517563890, plus 1
            // gives -517563889, which LevelCommand.Decode would reject. For positive seeds the
            // result falls in 1..999999998.
            seed = (int)(((long)seed * 1103515245L + 12345L) % 999999998L) + 1;
            GameManager.Instance.InitializeForRunWithSeed(seed);
            sprites.Dispose();
            sprites = new SpriteReplication();
            hash = "";
            SetGenerating();
            log("GT_DUNGEON_TRANSITION epoch=" + epoch + " scene=" + scene);
        }

        /// <summary>
        /// Every exception in this method, including the timeout and the guest's hash mismatch,
        /// ends in Fail, which also tells the peer. The loaded-level test requires the last loaded
        /// definition's scene to equal the expected scene, so the foyer or the previous level
        /// cannot trigger LevelLoaded.
        /// </summary>
        public void Update()
        {
            if (Phase == RunPhase.Lobby || Phase == RunPhase.Fault) return;
            try
            {
                GameManager gm = GameManager.Instance;
                if ((Phase == RunPhase.Generating || Phase == RunPhase.AwaitingClient) && Time.realtimeSinceStartup > deadline)
                    throw new IOException("Dungeon loading/verification timed out.");
                if (Phase == RunPhase.Generating && !gm.IsLoadingLevel && !gm.IsFoyer && gm.Dungeon != null &&
                    !Dungeonator.Dungeon.IsGenerating && gm.PrimaryPlayer != null &&
                    gm.GetLastLoadedLevelDefinition() != null &&
                    gm.GetLastLoadedLevelDefinition().dungeonSceneName == scene) LevelLoaded();
                if (Phase != RunPhase.Running) return;
                if (gm.IsLoadingLevel) return;
                if (gm.IsFoyer) { Fail("The run returned to the foyer; reconnect before starting another run."); return; }
                if (IsHost)
                {
                    // The guest player and the controls are rebound every running frame instead of
                    // once.
                    NativeWorld.EnsureGuest(GuestCharacter);
                    controls.Bind();
                    controls.Enabled = true;
                    if (Time.realtimeSinceStartup >= nextSnapshot)
                    {
                        nextSnapshot = Time.realtimeSinceStartup + 0.05f;
                        // The sequence is pre-incremented, so the first snapshot is 1, which
                        // Wire.Newer counts as newer than the guest's reset value 0. Send is
                        // passed in so Capture can transmit its own packets.
                        Send(sprites.Capture(epoch, ++snapshotSequence, Send).Encode());
                    }
                }
                else
                {
                    // This runs every frame on the guest, not only when it enters Running.
                    sprites.SuppressLocalSimulation();
                    if (Time.realtimeSinceStartup >= nextInput)
                    {
                        nextInput = Time.realtimeSinceStartup + (1f / 60f);
                        Send(CaptureInput().Encode());
                    }
                }
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        /// <summary>
        /// Runs after Update. Only a running guest renders, and it skips frames while a level is
        /// loading.
        /// </summary>
        public void LateUpdate()
        {
            if (!Mirroring || GameManager.Instance.IsLoadingLevel) return;
            try { sprites.Render(Time.realtimeSinceStartup); }
            catch (Exception ex) { Fail(ex.Message); }
        }

        /// <summary>
        /// When muted, unfocused or without devices, this still returns a packet with a fresh
        /// sequence and all-zero controls, so the host receives neutral input instead of the last
        /// input. Move is clamped to length 1 and aim is normalized, so every axis stays within the
        /// -1..1 that RemoteInput.Decode enforces.
        /// </summary>
        private RemoteInput CaptureInput()
        {
            RemoteInput input = new RemoteInput { Epoch = epoch, Sequence = ++inputSequence };
            if (SmokeControls)
            {
                input.MoveX = SmokeMoveX;
                input.AimX = 1f;
                // The shoot bit is 1UL << 8 = 256.
                input.Buttons = SmokeShoot ? (1UL << ShootButton) : 0;
                return input;
            }
            if (MuteClientInput || !Application.isFocused) return input;
            BraveInput brave = BraveInput.GetInstanceForPlayer(0);
            if (brave == null || brave.ActiveActions == null) return input;
            GungeonActions actions = brave.ActiveActions;
            Vector2 move = Vector2.ClampMagnitude(actions.Move.Vector, 1f), aim = actions.Aim.Vector;
            if (brave.IsKeyboardAndMouse(false))
            {
                Vector3 world = GameManager.Instance.MainCameraController.Camera.ScreenToWorldPoint(Input.mousePosition);
                // With a mouse, aim is the vector from the mirrored remote player to the cursor's
                // world point. For example, cursor (5,3) and player (2,3) give (3,0), which is
                // normalized to (1,0).
                aim = new Vector2(world.x, world.y) - sprites.RemotePlayerPosition;
            }
            // A near-zero aim would normalize badly, so it falls back to facing right.
            aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector2.right;
            input.MoveX = move.x;
            input.MoveY = move.y;
            input.AimX = aim.x;
            input.AimY = aim.y;
            // Scans indices 8..40. It skips 13, 19 and 26, and everything from 34 up, so only bits
            // 8..33 other than those three can be set.
            for (int i = ShootButton; i < ButtonCount; i++)
            {
                switch (i)
                {
                    case MapButton:
                    case PauseButton:
                    case EquipmentMenuButton:
                        continue;
                }
                if (i >= QueryableButtonLimit) continue;
                InControl.PlayerAction action = actions.GetActionFromType((GungeonActions.GungeonActionType)i);
                if (action != null && action.IsPressed) input.Buttons |= 1UL << i;
            }
            return input;
        }

        /// <summary>
        /// The host records its hash, pauses time and waits up to 120 s for the guest's Ready. The
        /// LevelCommand it sends carries the context exported before the load. The guest must
        /// reproduce the host's hash exactly, or the throw reaches Update's catch and stops the
        /// run. Otherwise it resumes time and answers Ready with the epoch and hash.
        /// </summary>
        private void LevelLoaded()
        {
            string local = NativeWorld.LayoutHash(GameManager.Instance.Dungeon);
            NativeWorld.EnableWeapons();
            log("GT_DUNGEON_LAYOUT epoch=" + epoch + " hash=" + local);
            if (IsHost)
            {
                hash = local;
                controls.Bind();
                controls.Enabled = false;
                BraveTime.SetTimeScaleMultiplier(0f, timeOwner);
                Phase = RunPhase.AwaitingClient;
                deadline = Time.realtimeSinceStartup + 120f;
                Send(new LevelCommand
                {
                    Epoch = epoch, Seed = seed, Scene = scene, LayoutHash = hash,
                    GenerationData = generationContext,
                    HostCharacter = hostCharacter, GuestCharacter = GuestCharacter
                }.Encode());
                Status = "Host dungeon generated; waiting for identical client layout";
            }
            else
            {
                if (local != hash) throw new IOException("Dungeon layouts differ. Run stopped; use identical clean LAN profiles and game files.");
                NativeWorld.WarmAssets();
                BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
                Phase = RunPhase.Running;
                sprites.SuppressLocalSimulation();
                Send(Wire.Write(DungeonMessage.Ready, w =>
                {
                    w.Write(epoch);
                    w.Write(hash);
                }));
                Status = "Synchronized dungeon: controlling " + CharacterCatalog.Prefab(GuestCharacter);
                log("GT_DUNGEON_CLIENT_READY epoch=" + epoch);
            }
        }

        /// <summary>
        /// Malformed or empty packets throw IOException to the caller; only game-level failures go
        /// through Fail. A received Stop calls Fail without notify, so the stop is not echoed back.
        /// </summary>
        public void Receive(byte[] bytes)
        {
            if (bytes.Length == 0) throw new IOException("Empty dungeon packet.");
            DungeonMessage type = (DungeonMessage)bytes[0];
            if (type == DungeonMessage.Stop)
            {
                string reason = Wire.Read(bytes, DungeonMessage.Stop, r => Wire.String(r, 1024));
                Fail("Friend stopped: " + reason, false); return;
            }
            if (IsHost)
            {
                if (type == DungeonMessage.Character)
                {
                    LobbyChoice choice = LobbyChoice.Decode(bytes);
                    // The choice is decoded and validated in any phase, but it is only stored
                    // while in Lobby.
                    if (Phase == RunPhase.Lobby) { GuestCharacter = choice.Character; GuestChoiceReceived = true; log("GT_GUEST_CHARACTER " + CharacterCatalog.Prefab(GuestCharacter)); }
                }
                else if (type == DungeonMessage.Input)
                {
                    RemoteInput input = RemoteInput.Decode(bytes);
                    // Input tagged with another epoch, or arriving before Running, is dropped.
                    if (input.Epoch == epoch && Phase == RunPhase.Running) controls.Apply(input);
                }
                else if (type == DungeonMessage.Ready)
                {
                    string ready = Wire.Read(bytes, DungeonMessage.Ready, r =>
                    {
                        int readyEpoch = r.ReadInt32();
                        string value = Wire.String(r, 64);
                        // A Ready from a different epoch is turned into an empty string instead of
                        // its hash.
                        return readyEpoch == epoch ? value : "";
                    });
                    if (Phase == RunPhase.AwaitingClient && ready == hash)
                    {
                        Phase = RunPhase.Running;
                        controls.Enabled = true;
                        foreach (PlayerController c in GameManager.Instance.AllPlayers)
                            if (c != null) c.ClearInputOverride("GT_LevelSync");
                        BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
                        Status = "Synchronized dungeon: native two-player co-op (host authority)";
                        log("GT_DUNGEON_RUNNING epoch=" + epoch);
                    }
                }
                else throw new IOException("Client sent a host-only packet.");
            }
            else
            {
                if (type == DungeonMessage.Level)
                {
                    BeginClientLevel(LevelCommand.Decode(bytes));
                }
                else if (type == DungeonMessage.Collection)
                {
                    CollectionInfo c = CollectionInfo.Decode(bytes);
                    if (c.Epoch == epoch) sprites.Define(c);
                }
                else if (type == DungeonMessage.Snapshot)
                {
                    WorldSnapshot s = WorldSnapshot.Decode(bytes);
                    // Only snapshots for the current epoch whose sequence is newer than the last
                    // accepted one are queued. Reordered or duplicate packets are dropped.
                    if (s.Epoch == epoch && Phase == RunPhase.Running && Wire.Newer(s.Sequence, lastSnapshot))
                    { sprites.Enqueue(s); lastSnapshot = s.Sequence; }
                }
                else throw new IOException("Host sent an unsupported packet.");
            }
        }

        /// <summary>
        /// Epochs must strictly increase, so duplicate or old commands are ignored. The client's
        /// original context is captured once, before any import, and the player prefab at epoch 1,
        /// so Dispose can restore both. loadingCommand stays true only for the duration of
        /// LoadCustomLevel, and the finally resets it even if loading throws.
        /// </summary>
        private void BeginClientLevel(LevelCommand command)
        {
            if (command.Epoch <= epoch || Phase == RunPhase.Fault) return;
            epoch = command.Epoch; seed = command.Seed; scene = command.Scene; hash = command.LayoutHash; lastSnapshot = 0;
            sprites.Dispose(); sprites = new SpriteReplication();
            GameManager gm = GameManager.Instance;
            if (clientOriginalContext == null) clientOriginalContext = NativeWorld.ExportGenerationContext();
            if (epoch == 1) clientOriginalPrefab = GameManager.PlayerPrefabForNewGame;
            if (!string.IsNullOrEmpty(command.GenerationData)) NativeWorld.ImportGenerationContext(command.GenerationData);
            hostCharacter = command.HostCharacter;
            GuestCharacter = command.GuestCharacter;
            NativeWorld.PrepareClientPlayers(hostCharacter, GuestCharacter);
            NativeWorld.DepartFoyer();
            gm.InitializeForRunWithSeed(seed);
            // Players are cleared only on later levels; the first level starts from the prepared
            // players.
            if (epoch > 1) gm.ClearPlayers();
            SetGenerating();
            loadingCommand = true;
            try { gm.LoadCustomLevel(scene); } finally { loadingCommand = false; }
        }

        /// <summary>
        /// The host may always load levels. The guest may load them outside a run, or only during
        /// the load that BeginClientLevel itself starts.
        /// </summary>
        public bool CanClientLoadLevel { get { return IsHost || !InRun || loadingCommand; } }
        private void Send(byte[] bytes) { transport.Send(bytes); }

        public void Disconnected()
        {
            // Notify is false because the link is already gone.
            if (InRun) Fail("Network connection lost. The host run is paused; return to the foyer to recover.", false);
        }

        /// <summary>
        /// Repeat calls return at once, so the first reason is kept and only one Stop is sent. The
        /// reason is cut to 1024 characters to match the limit Receive applies when reading a Stop.
        /// A failed send is swallowed because the session is already stopping.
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
                try { Send(Wire.Write(DungeonMessage.Stop, w => w.Write(reason.Length > 1024 ? reason.Substring(0, 1024) : reason))); }
                catch { }
        }

        public void Dispose()
        {
            if (controls != null) { controls.Dispose(); controls = null; }
            sprites.Dispose();
            // Only the guest imported a host context and changed the new-game prefab, so only it
            // restores them.
            if (!IsHost) { if (clientOriginalContext != null) NativeWorld.ImportGenerationContext(clientOriginalContext); if (clientOriginalPrefab != null) GameManager.PlayerPrefabForNewGame = clientOriginalPrefab; }
            BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
            if (GameManager.HasInstance)
                foreach (PlayerController c in GameManager.Instance.AllPlayers)
                    if (c != null) c.ClearInputOverride("GT_LevelSync");
            Phase = RunPhase.Lobby;
            // The next run starts again at epoch 1, so the guest must not keep this run's epoch.
            epoch = 0;
        }
    }
}
