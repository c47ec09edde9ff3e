/*
 * Runs one LAN two-player dungeon run on either the host or the guest machine, moving both through
 * Lobby, Generating, AwaitingClient (host only) and Running, or into Fault on any error. The host
 * generates each level from a seed, freezes time and sends a LevelCommand. The client loads the
 * same scene with the host's seed and generation context, compares layout hashes and answers
 * Ready, after which the host unfreezes and starts streaming motion, snapshots, audio and scene
 * state. Update, LateUpdate and AfterPhysics drive the per-frame work, and Receive routes each
 * packet by its first byte. Every level gets a new epoch, and packets tagged with another epoch
 * are dropped.
 */
using System;
using System.IO;
using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// Owns the per-run replication helpers and swaps some of them (sprites, Audio) for fresh
    /// instances at each level change; Dispose restores the game state the session changed.
    /// </summary>
    public sealed class DungeonSession : IDisposable
    {
        /// <summary>
        /// Fault is terminal: Update and Fail ignore further work until Dispose puts the session
        /// back in Lobby.
        /// </summary>
        public enum RunPhase { Lobby, Generating, AwaitingClient, Running, Fault }

        private readonly LanTransport transport;
        private readonly GameObject timeOwner;
        private readonly Action<string> log;
        /// <summary>
        /// Created by StartHost on the host only; it stays null on the client.
        /// </summary>
        private RemoteControls controls;
        /// <summary>
        /// Host's exported generation context, captured before each level and sent in the
        /// LevelCommand.
        /// </summary>
        private string generationContext;
        /// <summary>
        /// Client's own generation context, saved once before the first import so Dispose can put
        /// it back.
        /// </summary>
        private string clientOriginalContext;
        /// <summary>
        /// Starts at 0; the host sets 1 for the first level and adds one per transition, and the
        /// client adopts only larger values from LevelCommand.
        /// </summary>
        private int epoch;
        private int seed;
        private uint inputSequence;
        private uint snapshotSequence;
        private uint lastSnapshot;
        /// <summary>
        /// Realtime-since-startup limit for Generating and AwaitingClient; Update fails the run
        /// once it passes.
        /// </summary>
        private float deadline;
        /// <summary>
        /// Next due times for the 60 Hz input, 30 Hz snapshot and 60 Hz motion sends, advanced by
        /// NetworkTiming.Due.
        /// </summary>
        private double nextInput;
        private double nextSnapshot;
        private double nextMotion;
        private uint motionSequence;
        /// <summary>
        /// Buttons from the previous input frame, used to tell whether the next frame changed them.
        /// </summary>
        private ulong previousButtons;
        /// <summary>
        /// True only while BeginClientLevel is inside LoadCustomLevel; read through
        /// CanClientLoadLevel.
        /// </summary>
        private bool loadingCommand;
        private float nextNetworkLog;
        private UnityEngine.GameObject clientOriginalPrefab;
        public double SmoothingMilliseconds { get { return sprites.SmoothingMilliseconds; } }
        public InventoryState Equipment { get; private set; }
        internal InventoryBook Book { get; private set; }
        public int RevealedSecretRooms { get { return presentation.AppliedSecretRooms; } }
        public string MovementBlockReason { get { return SceneEffects.MovementBlock; } }
        public double InputLatencyMs { get { return inputAcks.Milliseconds; } }
        public int GuestCharacter { get; private set; }
        public bool GuestChoiceReceived { get; private set; }
        public RunPhase Phase { get; private set; }
        // Fixed when the session is made: the shared transport may host or join again before this session is disposed.
        public bool IsHost { get; }
        /// <summary>
        /// True only on the client once the run is Running, which is when received world state is
        /// drawn.
        /// </summary>
        public bool Mirroring { get { return !IsHost && Phase == RunPhase.Running; } }
        public bool InRun { get { return Phase != RunPhase.Lobby; } }
        public string Status { get; private set; }
        public int Epoch { get { return epoch; } }
        public int Seed { get { return seed; } }
        public RemoteControls Controls { get { return controls; } }
        public WorldSnapshot Snapshot { get { return sprites.LastSnapshot; } }
        public int RenderedFrames { get { return sprites.RenderedFrames; } }
        public int InterpolatedFrames { get { return sprites.InterpolatedFrames; } }
        /// <summary>
        /// Replaced with a new instance on each level change, so properties reading it always see
        /// the current level's data.
        /// </summary>
        private SpriteReplication sprites = new SpriteReplication();
        public AudioReplication Audio { get; private set; } = new AudioReplication();
        private string scene = "tt_castle";
        private string hash = "";
        public bool MuteClientInput;
        public bool SmokeControls;
        public float SmokeMoveX;
        public bool SmokeShoot;
        public bool EnableMovementPrediction = true;
        /// <summary>
        /// Pairs sent input sequence numbers with the host's echoes to produce InputLatencyMs.
        /// </summary>
        private readonly InputAcknowledgements inputAcks = new InputAcknowledgements();
        private readonly WorldPresentation presentation = new WorldPresentation();
        public readonly NativeHud Hud = new NativeHud();
        internal readonly ScenePresentation SceneEffects = new ScenePresentation();
        private int hostCharacter = 1;
        /// <summary>
        /// IsHost is copied from the transport here and never re-read.
        /// </summary>
        public DungeonSession(LanTransport transport, GameObject timeOwner, Action<string> log)
        {
            this.transport = transport;
            this.timeOwner = timeOwner;
            this.log = log;
            IsHost = transport.IsHost;
            Phase = RunPhase.Lobby;
            Status = "Connected: host can start synchronized dungeon";
        }

        public void ChooseGuest(int character)
        {
            // Only a client still in the lobby may choose, and invalid characters are dropped
            // without sending.
            if (IsHost || Phase != RunPhase.Lobby || !CharacterCatalog.ValidGuest(character))
                return;
            GuestCharacter = character;
            Send(new LobbyChoice { Character = character }.Encode());
        }

        public void StartHost()
        {
            // All three checks must pass before anything is changed, so a failed start leaves the
            // lobby untouched.
            if (!IsHost || !transport.Connected || Phase != RunPhase.Lobby)
                throw new IOException("Connect two PCs in the foyer first.");
            var manager = GameManager.Instance;
            if (!manager.IsFoyer || manager.PrimaryPlayer == null)
                throw new IOException("Start from the foyer with a selected character.");
            if (!GuestChoiceReceived)
                throw new IOException("Wait for the friend's character selection.");
            // The host's own character is read from the foyer player and later sent to the client
            // in the LevelCommand.
            hostCharacter = CharacterCatalog.FromIdentity(manager.PrimaryPlayer.characterIdentity.ToString());
            NativeWorld.EnsureGuest(GuestCharacter);
            controls = new RemoteControls();
            controls.Bind();
            // Controls stay off until the client reports Ready with a matching layout.
            controls.Enabled = false;
            generationContext = NativeWorld.ExportGenerationContext();
            epoch = 1;
            // The int overload of Random.Range excludes its upper bound, so the seed falls in 1 to
            // 999999998.
            seed = UnityEngine.Random.Range(1, 999999999);
            scene = "tt_castle";
            // In smoke mode a positive --gt-smoke-seed= argument overrides the random seed; if
            // several are given, the last valid one wins.
            if (DungeonPlugin.Instance != null && DungeonPlugin.Instance.IsSmoke)
                foreach (string arg in Environment.GetCommandLineArgs())
                    if (arg.StartsWith("--gt-smoke-seed=", StringComparison.Ordinal) &&
                        int.TryParse(arg.Substring("--gt-smoke-seed=".Length), out int fixedSeed) && fixedSeed > 0)
                        seed = fixedSeed;
            // Phase and timers are set before the level load begins so Update can watch for its
            // completion.
            SetGenerating();
            NativeWorld.DepartFoyer();
            manager.InitializeForRunWithSeed(seed);
            manager.LoadCustomLevel(scene);
        }

        /// <summary>
        /// Clears everything tied to the previous level and starts the 120-second window for
        /// loading and, on the host, for the client's Ready.
        /// </summary>
        private void SetGenerating()
        {
            presentation.Reset();
            // Hud and SceneEffects are disposed but kept, while Audio is replaced with a new
            // instance.
            Hud.Dispose();
            SceneEffects.Dispose();
            Equipment = null;
            Book = null;
            Audio.Dispose();
            Audio = new AudioReplication();
            Phase = RunPhase.Generating;
            deadline = Time.realtimeSinceStartup + 120f;
            // Raised to 120 during generation, then dropped back to 30 once Update sees the run
            // Running.
            transport.InactivityTimeout = 120;
            inputAcks.Clear();
            Status = "Generating shared dungeon (epoch " + epoch + ")";
            if (controls != null) controls.Enabled = false;
            BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
            // Every player is held by the GT_LevelSync override; on the host it is cleared when
            // the client's matching Ready arrives.
            foreach (var player in GameManager.Instance.AllPlayers)
                if (player != null) player.SetInputOverride("GT_LevelSync");
        }

        /// <summary>
        /// Host-side hook for a scene change during a run; it begins a new epoch but does not load
        /// the scene itself.
        /// </summary>
        public void HostLevelLoading(string newScene)
        {
            if (!IsHost || !InRun || Phase == RunPhase.Fault || string.IsNullOrEmpty(newScene))
                return;
            // A second notice for the scene already being generated is ignored.
            if (Phase == RunPhase.Generating && scene == newScene)
                return;
            // Transitions only start from Running, so a load during AwaitingClient or the first
            // generation is ignored.
            if (Phase != RunPhase.Running)
                return;
            epoch++;
            scene = newScene;
            generationContext = NativeWorld.ExportGenerationContext();
            // Advances the seed with a linear congruential step kept in 1 to 999999998; seed 1
            // gives 1103527590 mod 999999998 = 103527592, plus 1, so 103527593. The long
            // arithmetic keeps the product from overflowing.
            seed = (int)((seed * 1103515245L + 12345L) % 999999998L + 1);
            sprites.Dispose();
            sprites = new SpriteReplication();
            // The host fills in the new hash in LevelLoaded.
            hash = "";
            SetGenerating();
            log("GT_DUNGEON_TRANSITION epoch=" + epoch + " scene=" + scene);
        }

        public void Update()
        {
            if (Phase == RunPhase.Lobby || Phase == RunPhase.Fault)
                return;
            try
            {
                var manager = GameManager.Instance;
                // One deadline covers both waiting phases; the throw is caught below and becomes
                // Fail.
                if ((Phase == RunPhase.Generating || Phase == RunPhase.AwaitingClient) && Time.realtimeSinceStartup > deadline)
                    throw new IOException("Dungeon loading/verification timed out.");
                // The level counts as loaded only when loading and generation have both finished,
                // a primary player exists, and the last loaded definition is the expected scene.
                if (Phase == RunPhase.Generating && !manager.IsLoadingLevel && !manager.IsFoyer &&
                    manager.Dungeon != null && !Dungeonator.Dungeon.IsGenerating && manager.PrimaryPlayer != null &&
                    manager.GetLastLoadedLevelDefinition() != null &&
                    manager.GetLastLoadedLevelDefinition().dungeonSceneName == scene)
                    LevelLoaded();
                // Everything below runs only once synchronized.
                if (Phase != RunPhase.Running)
                    return;
                transport.InactivityTimeout = 30;
                if (manager.IsLoadingLevel)
                    return;
                // A run that falls back to the foyer cannot continue with this session and is
                // stopped.
                if (manager.IsFoyer)
                {
                    Fail("The run returned to the foyer; reconnect before starting another run.");
                    return;
                }
                if (IsHost)
                {
                    // Re-asserted every frame while running so the guest player and its controls
                    // stay attached.
                    NativeWorld.EnsureGuest(GuestCharacter);
                    controls.Bind();
                    controls.Enabled = true;
                    Audio.Flush(epoch, transport);
                }
                else
                {
                    Audio.Maintain();
                    // Called every frame on the client to keep the local world hidden and frozen
                    // under the mirrored one.
                    sprites.SuppressLocalSimulation();
                    // Input is sampled and sent at most 60 times a second.
                    if (NetworkTiming.Due(ref nextInput, Time.realtimeSinceStartup, 1.0 / 60.0))
                    {
                        var input = CaptureInput();
                        // The send time is recorded under the input's sequence so an echo in a
                        // motion or snapshot can be turned into a latency.
                        inputAcks.Sent(input.Sequence, Time.realtimeSinceStartup);
                        sprites.RecordInput(input, Time.realtimeSinceStartup);
                        // A change in buttons is sent with Send; frames that only repeat the
                        // previous buttons go through SendLatest.
                        if (input.Buttons != previousButtons) Send(input.Encode());
                        else transport.SendLatest(input.Encode());
                        previousButtons = input.Buttons;
                    }
                }
                // Writes a network statistics line every 5 seconds.
                if (Time.realtimeSinceStartup >= nextNetworkLog)
                {
                    nextNetworkLog = Time.realtimeSinceStartup + 5f;
                    log("GT_NETWORK role=" + (IsHost ? "host" : "client") +
                        " rttMs=" + transport.RoundTripMilliseconds.ToString("0") +
                        " responseMs=" + InputLatencyMs.ToString("0") +
                        " pendingBytes=" + transport.PendingBytes +
                        " pendingMs=" + transport.OldestPendingMilliseconds.ToString("0") +
                        " replaced=" + transport.ReplacedFrames +
                        " audioCaptured=" + Audio.Captured +
                        " audioDispatched=" + Audio.Dispatched +
                        " audioFailed=" + Audio.FailedEvents +
                        " audioDropped=" + Audio.Dropped);
                }
            }
            catch (Exception e) { Fail(e.Message); }
        }

        /// <summary>
        /// Client-only drawing of the buffered host world, run after the game's own Update.
        /// </summary>
        public void LateUpdate()
        {
            if (!Mirroring || GameManager.Instance.IsLoadingLevel) return;
            try
            {
                // Local movement prediction is off when the user turned it off, input is muted, or
                // the inventory book is open.
                sprites.PredictionEnabled = EnableMovementPrediction && !MuteClientInput &&
                    !InventoryBook.BookOpen;
                sprites.Render(Time.realtimeSinceStartup);
                Hud.Update(sprites.LastSnapshot);
            }
            catch (Exception e) { log("GT_PRESENTATION_ERROR: " + e); Fail(e.Message); }
        }

        /// <summary>
        /// Host-only streaming after physics, so captured positions reflect this step's movement.
        /// </summary>
        public void AfterPhysics()
        {
            if (!IsHost || Phase != RunPhase.Running || GameManager.Instance.IsLoadingLevel || controls == null)
                return;
            try
            {
                double now = Time.realtimeSinceStartup;
                if (NetworkTiming.Due(ref nextMotion, now, 1.0 / 60.0))
                {
                    // Motion is sent at 60 Hz and a null capture sends nothing.
                    var motion = NativeMovement.Capture(epoch, ++motionSequence, controls);
                    if (motion != null) transport.SendLatest(motion.Encode());
                }
                if (NetworkTiming.Due(ref nextSnapshot, now, 1.0 / 30.0))
                {
                    // Capture may first send new collection definitions through Send, so the
                    // client has them before this snapshot needs them.
                    var snapshot = sprites.Capture(epoch, ++snapshotSequence, Send, controls.ViewAspect);
                    // Echoes the last input the host simulated so the client can measure its
                    // response time.
                    snapshot.InputSequence = controls.SimulatedInputSequence;
                    transport.SendLatest(snapshot.Encode());
                }
                presentation.Capture(epoch, GuestCharacter, now, transport.SendLatest);
                SceneEffects.Capture(epoch, now, transport.SendLatest);
                // Pushes out whatever the SendLatest calls above queued this step.
                transport.FlushPending();
            }
            catch (Exception e) { Fail(e.Message); }
        }

        /// <summary>
        /// Builds the client's input frame; it always carries the current epoch and a new sequence
        /// number, even when every control is left at rest.
        /// </summary>
        private RemoteInput CaptureInput()
        {
            var result = new RemoteInput { Epoch = epoch, Sequence = ++inputSequence };
            var camera = GameManager.Instance.MainCameraController.Camera;
            // The view aspect is clamped to the protocol's range so the host can build a guest
            // camera of sane shape.
            if (camera != null) result.ViewAspect = Mathf.Clamp(camera.aspect, RemoteInput.MinViewAspect, RemoteInput.MaxViewAspect);
            if (SmokeControls)
            {
                result.MoveX = SmokeMoveX;
                result.AimX = 1f;
                // Smoke mode sends a fixed move and aim instead of real input.
                result.Buttons = SmokeShoot ? 256UL : 0UL;
                return result;
            }
            // Muted, book-open or unfocused clients send a neutral frame rather than stopping
            // input.
            if (MuteClientInput || InventoryBook.BookOpen || !Application.isFocused) return result;
            var input = BraveInput.GetInstanceForPlayer(0);
            if (input == null || input.ActiveActions == null) return result;
            var actions = input.ActiveActions;
            Vector2 move = Vector2.ClampMagnitude(actions.Move.Vector, 1f);
            Vector2 aim = actions.Aim.Vector;
            // With keyboard and mouse, aim is the direction from the mirrored remote player to the
            // cursor in world space.
            if (input.IsKeyboardAndMouse(false))
            {
                Vector3 world = GameManager.Instance.MainCameraController.Camera.ScreenToWorldPoint(Input.mousePosition);
                aim = new Vector2(world.x, world.y) - sprites.RemotePlayerPosition;
            }
            // Aim shorter than 0.01 becomes a unit vector to the right; anything longer is
            // normalized.
            aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector2.right;
            result.MoveX = move.x; result.MoveY = move.y; result.AimX = aim.x; result.AimY = aim.y;
            var effects = SceneEffects.LastState;
            // Dialogue is taken as active when the last scene-effects state has any responses or
            // text boxes.
            bool dialogueActive = effects != null && (effects.Responses.Count > 0 || effects.Boxes.Count > 0);
            // Action types forwarded as bits of Buttons, one bit per id; all ids are below 64.
            ulong[] ids = { 8, 9, 10, 11, 12, 14, 15, 16, 17, 18, 20, 21, 22, 23, 24, 25, 27, 28, 29, 30,
                31, 32, 33 };
            foreach (var id in ids)
            {
                // Ids 20 to 24 and 29 are sent only while dialogue is active.
                if (!dialogueActive && ((id >= 20 && id <= 24) || id == 29)) continue;
                var action = actions.GetActionFromType((GungeonActions.GungeonActionType)id);
                if (action != null && action.IsPressed)
                    result.Buttons |= 1UL << (int)id;
            }
            return result;
        }

        /// <summary>
        /// Runs once when Update sees the expected level finish loading, on either side.
        /// </summary>
        private void LevelLoaded()
        {
            string loaded = NativeWorld.LayoutHash(GameManager.Instance.Dungeon);
            NativeWorld.EnableWeapons();
            log("GT_DUNGEON_LAYOUT epoch=" + epoch + " hash=" + loaded);
            if (IsHost)
            {
                // The host's layout hash becomes the value the client must match.
                hash = loaded;
                controls.Bind();
                controls.Enabled = false;
                // Host time is frozen at 0 until the client's Ready arrives.
                BraveTime.SetTimeScaleMultiplier(0f, timeOwner);
                Phase = RunPhase.AwaitingClient;
                deadline = Time.realtimeSinceStartup + 120f;
                // The command carries everything the client needs to rebuild the same level:
                // epoch, seed, scene, hash, generation context and both characters.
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
                // A differing layout stops the run, since the client would otherwise mirror
                // sprites onto a different map.
                if (loaded != hash) throw new IOException("Dungeon layouts differ. Run stopped; use identical clean LAN profiles and game files.");
                NativeWorld.WarmAssets();
                BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
                Phase = RunPhase.Running;
                sprites.SuppressLocalSimulation();
                // Ready carries the epoch and the hash so the host can tie it to the right level.
                Send(Wire.Write(DungeonMessage.Ready, w => { w.Write(epoch); w.Write(hash); }));
                Status = "Synchronized dungeon: controlling " + CharacterCatalog.Prefab(GuestCharacter);
                log("GT_DUNGEON_CLIENT_READY epoch=" + epoch);
            }
        }

        /// <summary>
        /// Routes one packet by its first byte; a packet kind that does not belong to the receiving
        /// side throws.
        /// </summary>
        public void Receive(byte[] bytes)
        {
            // Empty packets have no type byte and are rejected.
            if (bytes.Length == 0) throw new IOException("Empty dungeon packet.");
            var message = (DungeonMessage)bytes[0];
            if (message == DungeonMessage.Stop)
            {
                string reason = Wire.Read(bytes, DungeonMessage.Stop, r => Wire.String(r, 1024));
                // notify is false so a Stop is never sent back in reply to one.
                Fail("Friend stopped: " + reason, false);
                return;
            }
            if (IsHost)
            {
                if (message == DungeonMessage.Character)
                {
                    var choice = LobbyChoice.Decode(bytes);
                    // A character choice counts only in the lobby; later ones are decoded and
                    // ignored.
                    if (Phase == RunPhase.Lobby)
                    {
                        GuestCharacter = choice.Character;
                        GuestChoiceReceived = true;
                        log("GT_GUEST_CHARACTER " + CharacterCatalog.Prefab(GuestCharacter));
                    }
                }
                else if (message == DungeonMessage.Input)
                {
                    var input = RemoteInput.Decode(bytes);
                    // Inputs from an old epoch or sent before Running are dropped.
                    if (input.Epoch == epoch && Phase == RunPhase.Running) controls.Apply(input);
                }
                else if (message == DungeonMessage.Ready)
                {
                    string loaded = Wire.Read(bytes, DungeonMessage.Ready, r =>
                    {
                        int e = r.ReadInt32();
                        string h = Wire.String(r, 64);
                        // A Ready for another epoch yields an empty string in place of its hash.
                        return e == epoch ? h : "";
                    });
                    // The client is accepted only while waiting and only when its hash equals the
                    // host's.
                    if (Phase == RunPhase.AwaitingClient && loaded == hash)
                    {
                        Phase = RunPhase.Running;
                        controls.Enabled = true;
                        foreach (var player in GameManager.Instance.AllPlayers)
                            if (player != null) player.ClearInputOverride("GT_LevelSync");
                        BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
                        Status = "Synchronized dungeon: native two-player co-op (host authority)";
                        log("GT_DUNGEON_RUNNING epoch=" + epoch);
                    }
                }
                else throw new IOException("Client sent a host-only packet.");
            }
            else
            {
                // Level commands are handled in any phase; BeginClientLevel filters old ones.
                if (message == DungeonMessage.Level) BeginClientLevel(LevelCommand.Decode(bytes));
                else if (message == DungeonMessage.Collection)
                {
                    var data = CollectionInfo.Decode(bytes);
                    // Collection definitions are kept whenever their epoch matches, even before
                    // Running, so snapshots can resolve them.
                    if (data.Epoch == epoch) sprites.Define(data);
                }
                else if (message == DungeonMessage.Audio)
                {
                    var batch = SoundBatch.Decode(bytes);
                    if (Mirroring) Audio.Receive(batch, epoch, sprites.LastSnapshot);
                }
                else if (message == DungeonMessage.SceneEffects)
                {
                    var state = EffectsState.Decode(bytes);
                    if (Mirroring && state.Epoch == epoch) SceneEffects.Apply(state);
                }
                else if (message == DungeonMessage.Equipment)
                {
                    var state = InventoryState.Decode(bytes);
                    if (Mirroring && state.Epoch == epoch)
                    {
                        // An inventory for another character than the client's guest is treated as
                        // a protocol error.
                        if (state.Character != GuestCharacter) throw new IOException("Guest inventory character differs.");
                        Book = new InventoryBook(state);
                        Equipment = state;
                    }
                }
                else if (message == DungeonMessage.Secrets)
                {
                    var state = SecretRoomsState.Decode(bytes);
                    if (Mirroring && state.Epoch == epoch) presentation.Apply(state);
                }
                else if (message == DungeonMessage.Motion)
                {
                    var motion = PlayerMotion.Decode(bytes);
                    // Motion with a current epoch is queued while mirroring, and its echoed input
                    // is timed only if the prediction accepted it.
                    if (motion.Epoch == epoch && Mirroring && sprites.EnqueueMotion(motion))
                        inputAcks.Observe(motion.InputSequence, Time.realtimeSinceStartup);
                }
                else if (message == DungeonMessage.Snapshot)
                {
                    var snapshot = WorldSnapshot.Decode(bytes);
                    // Wire.Newer drops snapshots that are duplicates or arrive out of order
                    // against the last accepted one.
                    if (snapshot.Epoch == epoch && Phase == RunPhase.Running && Wire.Newer(snapshot.Sequence, lastSnapshot))
                    {
                        inputAcks.Observe(snapshot.InputSequence, Time.realtimeSinceStartup);
                        Audio.ObserveClock(epoch, snapshot.SentAt);
                        sprites.Enqueue(snapshot);
                        lastSnapshot = snapshot.Sequence;
                    }
                }
                else throw new IOException("Host sent an unsupported packet.");
            }
        }

        /// <summary>
        /// Client-side start of a level from the host's LevelCommand.
        /// </summary>
        private void BeginClientLevel(LevelCommand command)
        {
            // Commands whose epoch is not greater than the current one are stale or duplicates and
            // are ignored.
            if (command.Epoch <= epoch || Phase == RunPhase.Fault) return;
            // lastSnapshot restarts at 0 for the new level's snapshot numbering.
            epoch = command.Epoch; seed = command.Seed; scene = command.Scene; hash = command.LayoutHash; lastSnapshot = 0;
            sprites.Dispose();
            sprites = new SpriteReplication();
            var manager = GameManager.Instance;
            // Saved only once per session, before the first host context is imported.
            if (clientOriginalContext == null) clientOriginalContext = NativeWorld.ExportGenerationContext();
            // The player prefab is saved at epoch 1 only, so Dispose restores the one from before
            // the run.
            if (epoch == 1) clientOriginalPrefab = GameManager.PlayerPrefabForNewGame;
            if (!string.IsNullOrEmpty(command.GenerationData)) NativeWorld.ImportGenerationContext(command.GenerationData);
            hostCharacter = command.HostCharacter;
            GuestCharacter = command.GuestCharacter;
            NativeWorld.PrepareClientPlayers(hostCharacter, GuestCharacter);
            NativeWorld.DepartFoyer();
            manager.InitializeForRunWithSeed(seed);
            // From the second level on, existing players are cleared before the new level loads.
            if (epoch > 1) manager.ClearPlayers();
            SetGenerating();
            loadingCommand = true;
            // loadingCommand is reset in finally, so a throwing load cannot leave client loads
            // allowed.
            try { manager.LoadCustomLevel(scene); }
            finally { loadingCommand = false; }
        }

        /// <summary>
        /// Other code can ask this to tell whether a level load on this machine is allowed: always
        /// on the host, always outside a run, and on the client only during BeginClientLevel's own
        /// load.
        /// </summary>
        public bool CanClientLoadLevel { get { return IsHost || !InRun || loadingCommand; } }
        private void Send(byte[] bytes) { transport.Send(bytes); }
        public void Disconnected()
        {
            // No Stop is sent because the connection is already gone.
            if (InRun) Fail("Network connection lost. The host run is paused; return to the foyer to recover.", false);
        }
        /// <summary>
        /// Stops the run once; later calls are ignored so only the first reason is kept and sent.
        /// </summary>
        private void Fail(string reason, bool notify = true)
        {
            if (Phase == RunPhase.Fault) return;
            Phase = RunPhase.Fault;
            Status = reason;
            Audio.Dispose();
            if (controls != null) controls.Reset();
            // Game time is frozen on failure.
            BraveTime.SetTimeScaleMultiplier(0f, timeOwner);
            log("GT_DUNGEON_STOP: " + reason);
            if (notify && transport.Connected)
            {
                // The reason is cut to 1024 characters, the same limit Receive reads, and send
                // errors are swallowed since the run is already stopped.
                try { Send(Wire.Write(DungeonMessage.Stop, w => w.Write(reason.Length > 1024 ? reason.Substring(0, 1024) : reason))); }
                catch { }
            }
        }

        /// <summary>
        /// Releases helpers and undoes the client's generation-context and prefab changes, then
        /// returns to Lobby with epoch 0.
        /// </summary>
        public void Dispose()
        {
            presentation.Reset();
            Hud.Dispose();
            SceneEffects.Dispose();
            Equipment = null;
            Book = null;
            if (controls != null) { controls.Dispose(); controls = null; }
            sprites.Dispose();
            Audio.Dispose();
            // Only the client changed these values, so only the client restores them, and only if
            // they were saved.
            if (!IsHost && clientOriginalContext != null) NativeWorld.ImportGenerationContext(clientOriginalContext);
            if (!IsHost && clientOriginalPrefab != null) GameManager.PlayerPrefabForNewGame = clientOriginalPrefab;
            BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
            if (GameManager.HasInstance)
                foreach (var player in GameManager.Instance.AllPlayers)
                    if (player != null) player.ClearInputOverride("GT_LevelSync");
            Phase = RunPhase.Lobby;
            epoch = 0;
            transport.InactivityTimeout = 30;
        }
    }
}
