/*
 * Runs one two-PC LAN co-op dungeon run in which the host generates a seeded level and the client
 * rebuilds the same level, then mirrors it. The host picks a seed and scene and generates the
 * level, then sends a LevelCommand. The client loads from that command, compares layout hashes and
 * answers Ready, and only then does the host unpause and start streaming. While running, the host
 * captures motion, world snapshots and presentation after physics, and the client sends input and
 * renders what it receives. Every packet carries an epoch that rises with each floor, so data from
 * an older floor is dropped. Any exception moves the session to Fault, which stays until Dispose.
 */
using System;
using System.IO;
using System.Diagnostics;
using UnityEngine;
using InControl;
using Dungeonator;

namespace GungeonTogether.Lan
{
/// <summary>
/// Owns all run state for one connection; the same class plays host or client depending on
/// transport.IsHost, and Update, LateUpdate, SendClientInput, AfterPhysics and Receive are each
/// written to return early for the role or phase they do not serve.
/// </summary>
public sealed class DungeonSession : IDisposable
{
    /// <summary>
    /// The host moves Lobby, Generating, AwaitingClient, Running; the client skips AwaitingClient
    /// because its LevelLoaded goes straight to Running. Fail sets Fault from any phase, and only
    /// Dispose returns to Lobby.
    /// </summary>
    public enum RunPhase { Lobby, Generating, AwaitingClient, Running, Fault }
    public int SnapshotRateHz { get { return snapshotRate.Hertz; } }
    public bool RulesReceived { get; private set; }
    public RunRules Rules { get; private set; } = new RunRules();
    /// <summary>
    /// Host-only and lobby-only; it keeps the result of Copy rather than the caller's object and
    /// sends it at once, and the client accepts rules only while it is still in Lobby.
    /// </summary>
    public void SetRules(RunRules rules)
    {
        if (!IsHost || Phase != RunPhase.Lobby) throw new InvalidOperationException("Only the lobby host can change run rules.");
        Rules = rules.Copy(); RulesReceived = true; Send(Rules.Encode());
    }
    /// <summary>
    /// Host-side; AfterPhysics feeds it capture cost and transport backlog after each snapshot, and
    /// its Hertz sets the interval until the next one.
    /// </summary>
    readonly AdaptiveSnapshotRate snapshotRate = new AdaptiveSnapshotRate();
    /// <summary>
    /// Replaced with a fresh instance whenever a new epoch begins on either side, so sprite state
    /// from the previous floor is not reused.
    /// </summary>
    SpriteReplication sprites = new SpriteReplication();
    public bool EnableMovementPrediction = true;
    public double SmoothingMilliseconds { get { return sprites.SmoothingMilliseconds; } }
    public InventoryState Equipment { get; private set; }
    internal InventoryBook Book { get; private set; }
    public AudioReplication Audio { get; private set; } = new AudioReplication();
    public int RevealedSecretRooms { get { return presentation.AppliedSecretRooms; } }
    /// <summary>
    /// On the host, hash is the layout hash of the level it generated; on the client it is the
    /// value from the LevelCommand that LevelLoaded must reproduce.
    /// </summary>
    string scene = "tt_castle", hash = "";
    readonly InputAcknowledgements inputAcks = new InputAcknowledgements();
    readonly WorldPresentation presentation = new WorldPresentation();
    public readonly NativeHud Hud = new NativeHud();
    internal readonly NativeInterface Interface = new NativeInterface();
    internal readonly ScenePresentation SceneEffects = new ScenePresentation();
    public string MovementBlockReason { get { return SceneEffects.MovementBlock; } }
    public double InputLatencyMs { get { return inputAcks.Milliseconds; } }
    /// <summary>
    /// Stays 1 until StartHost reads the host's selected character or the client receives one in a
    /// LevelCommand.
    /// </summary>
    int hostCharacter = 1;
    public int GuestCharacter { get; private set; }
    public bool GuestChoiceReceived { get; private set; }
    public RunPhase Phase { get; private set; }
    public bool IsHost { get { return transport.IsHost; } }
    /// <summary>
    /// True only on the client in Running; it gates rendering, input sending and most incoming
    /// client packets.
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
    readonly LanTransport transport;
    readonly GameObject timeOwner;
    readonly Action<string> log;
    RemoteControls controls;
    /// <summary>
    /// Exported on the host before each generation and shipped in the LevelCommand, so the client
    /// can generate from the same context.
    /// </summary>
    string generationContext;
    /// <summary>
    /// Both are captured once on the client before the host's context is imported, so Dispose can
    /// put the client's own values back.
    /// </summary>
    string clientOriginalContext;
    GameObject clientOriginalPrefab;
    int epoch, seed;
    /// <summary>
    /// inputSequence numbers each captured client input, snapshotSequence each host snapshot, and
    /// lastSnapshot is the newest snapshot the client accepted; it goes back to 0 on every new
    /// level.
    /// </summary>
    uint inputSequence, snapshotSequence, lastSnapshot;
    /// <summary>
    /// Real-time limit for Generating and AwaitingClient; Update faults the run once it passes.
    /// </summary>
    float deadline;
    /// <summary>
    /// Next due times, passed by reference to NetworkTiming.Due, which decides when each periodic
    /// send is due.
    /// </summary>
    double nextInput, nextSnapshot, nextMotion;
    uint motionSequence;
    /// <summary>
    /// Button bits of the last input sent, used to detect a press or release that must go out
    /// reliably.
    /// </summary>
    ulong previousButtons;
    /// <summary>
    /// True only while BeginClientLevel is inside LoadCustomLevel, which is the one time
    /// CanClientLoadLevel lets a client in a run load a level.
    /// </summary>
    bool loadingCommand;
    float nextNetworkLog;
    /// <summary>
    /// When SmokeControls is set, CaptureInput sends these fixed values instead of reading the
    /// player's devices.
    /// </summary>
    public bool MuteClientInput, SmokeControls, SmokeShoot;
    public float SmokeMoveX;

    public DungeonSession(LanTransport transport, GameObject timeOwner, Action<string> log)
    {
        this.transport = transport; this.timeOwner = timeOwner; this.log = log;
        Phase = RunPhase.Lobby; Status = "Connected: host can start synchronized dungeon";
    }

    /// <summary>
    /// Client-only and lobby-only; invalid characters are ignored silently. The host records the
    /// choice when it arrives and answers with the current rules.
    /// </summary>
    public void ChooseGuest(int character)
    {
        if (IsHost || Phase != RunPhase.Lobby || !CharacterCatalog.ValidGuest(character)) return;
        GuestCharacter = character;
        Send(new LobbyChoice { Character = character }.Encode());
    }

    /// <summary>
    /// Each missing precondition throws an IOException whose message is meant for the user. The
    /// order matters: rules go out before any level, and the guest is ensured and its controls
    /// bound but disabled. The generation context is exported before the foyer is left, and
    /// SetGenerating runs before the load so Update watches for the new level.
    /// </summary>
    public void StartHost()
    {
        if (!IsHost || !transport.Connected || Phase != RunPhase.Lobby) throw new IOException("Connect two PCs in the foyer first.");
        GameManager manager = GameManager.Instance;
        if (!manager.IsFoyer || manager.PrimaryPlayer == null)
            throw new IOException("Start from the foyer with a selected character.");
        if (!GuestChoiceReceived) throw new IOException("Wait for the friend's character selection.");
        hostCharacter = CharacterCatalog.FromIdentity(manager.PrimaryPlayer.characterIdentity.ToString());
        controls = new RemoteControls();
        Send(Rules.Encode());
        NativeWorld.EnsureGuest(GuestCharacter);
        controls.Bind(); controls.Enabled = false;
        generationContext = NativeWorld.ExportGenerationContext();
        // The int overload of Random.Range excludes the upper bound, so seeds fall in 1 to
        // 999999998, the same range the per-floor step in HostLevelLoading produces.
        epoch = 1; seed = UnityEngine.Random.Range(1, 999999999); scene = "tt_castle";
        // Only in smoke mode; a positive --gt-smoke-seed= value replaces the random seed, and if
        // the argument appears more than once the last valid one wins.
        if (DungeonPlugin.Instance != null && DungeonPlugin.Instance.IsSmoke)
            foreach (string arg in Environment.GetCommandLineArgs())
                if (arg.StartsWith("--gt-smoke-seed=", StringComparison.Ordinal) &&
                    int.TryParse(arg.Substring("--gt-smoke-seed=".Length), out int smokeSeed) && smokeSeed > 0) seed = smokeSeed;
        SetGenerating();
        NativeWorld.DepartFoyer();
        manager.InitializeForRunWithSeed(seed);
        manager.LoadCustomLevel(scene);
    }

    /// <summary>
    /// Shared by host and client before every load. It discards per-floor presentation, HUD,
    /// interface and equipment, and starts a fresh audio replicator. It pins every player with the
    /// GT_LevelSync input override and keeps the time scale at 1 so loading can proceed.
    /// </summary>
    void SetGenerating()
    {
        PlayerCamera.ResetEntry();
        presentation.Reset();
        Hud.Dispose(); Interface.Dispose();
        SceneEffects.Dispose();
        Equipment = null; Book = null;
        Audio.Dispose(); Audio = new AudioReplication();
        Phase = RunPhase.Generating;
        // 120 seconds of real time to both generate and, on the host, wait for the client's Ready.
        deadline = Time.realtimeSinceStartup + 120f;
        PersonalLoot.Reset();
        if (IsHost) { RunEconomy.NewFloor(); RunEconomy.EnsureWallets(); }
        // The transport timeout is raised to 120 while loading; Update lowers it back to 30 once
        // the run is Running.
        transport.InactivityTimeout = 120; inputAcks.Clear();
        Status = "Generating shared dungeon (epoch " + epoch + ")";
        if (controls != null) controls.Enabled = false;
        BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
        foreach (PlayerController player in GameManager.Instance.AllPlayers)
            if (player != null) player.SetInputOverride("GT_LevelSync");
    }

    /// <summary>
    /// The host calls this when the game starts loading a floor. It is ignored on the client, in
    /// Lobby or Fault, for an empty name, or for a repeat of the scene already generating. It acts
    /// only from Running, and the epoch increment makes both sides drop packets from the old floor.
    /// </summary>
    public void HostLevelLoading(string newScene)
    {
        if (!IsHost || !InRun || Phase == RunPhase.Fault || string.IsNullOrEmpty(newScene)) return;
        if (Phase == RunPhase.Generating && scene == newScene) return;
        if (Phase != RunPhase.Running) return;
        epoch++; scene = newScene;
        generationContext = NativeWorld.ExportGenerationContext();
        // Per-epoch seed derived from the previous seed (LCG step), kept within
        // the positive range: (seed*1103515245+12345) mod 999999998 + 1.
        seed = unchecked((int)((seed * 1103515245L + 12345L) % 999999998L)) + 1;
        // The hash is cleared here and set again in LevelLoaded once the new layout exists.
        sprites.Dispose(); sprites = new SpriteReplication(); hash = "";
        SetGenerating();
        log("GT_DUNGEON_TRANSITION epoch=" + epoch + " scene=" + scene);
    }

    /// <summary>
    /// Runs every frame on both roles: it enforces the loading deadline, detects when generation
    /// has finished, and then does role-specific upkeep. Any exception, including the timeout, goes
    /// to Fail.
    /// </summary>
    public void Update()
    {
        if (Phase == RunPhase.Lobby || Phase == RunPhase.Fault) return;
        try
        {
            GameManager manager = GameManager.Instance;
            if ((Phase == RunPhase.Generating || Phase == RunPhase.AwaitingClient) && Time.realtimeSinceStartup > deadline)
                throw new IOException("Dungeon loading/verification timed out.");
            // All conditions must hold, including that the last loaded level definition names the
            // expected scene, so the previous floor still being present is not mistaken for the
            // new one.
            if (Phase == RunPhase.Generating && !manager.IsLoadingLevel && !manager.IsFoyer &&
                manager.Dungeon != null && !Dungeon.IsGenerating && manager.PrimaryPlayer != null &&
                manager.GetLastLoadedLevelDefinition() != null && manager.GetLastLoadedLevelDefinition().dungeonSceneName == scene) LevelLoaded();
            if (Phase != RunPhase.Running) return;
            transport.InactivityTimeout = 30;
            if (manager.IsLoadingLevel) return;
            // Reaching the foyer during a run is treated as fatal, because this session cannot
            // start a second run.
            if (manager.IsFoyer) { Fail("The run returned to the foyer; reconnect before starting another run."); return; }
            if (IsHost)
            {
                // Repeated every running frame on the host, keeping the guest player present and
                // its controls bound and enabled.
                NativeWorld.EnsureGuest(GuestCharacter); controls.Bind(); controls.Enabled = true;
                PersonalLoot.Tick();
                Audio.Flush(epoch, transport);
            }
            else
            {
                Audio.Maintain();
                sprites.SuppressLocalSimulation();
            }
            // Writes network and audio counters at most once every 5 seconds of real time.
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
                    " audioDropped=" + Audio.Dropped +
                    " hurtDispatched=" + Audio.HurtDispatched +
                    " hurtFailed=" + Audio.HurtFailed);
            }
        }
        catch (Exception exception) { Fail(exception.Message); }
    }

    /// <summary>
    /// Client-only. Prediction is turned off whenever muted input, the book or the map would make
    /// CaptureInput send neutral input, so the local view does not run ahead of input the host
    /// never receives.
    /// </summary>
    public void LateUpdate()
    {
        if (!Mirroring || GameManager.Instance.IsLoadingLevel) return;
        try
        {
            sprites.PredictionEnabled = EnableMovementPrediction && !MuteClientInput && !InventoryBook.BookOpen && !NativeInterface.MapOpen;
            sprites.Render(Time.realtimeSinceStartup);
            Hud.Update(Snapshot);
            Interface.Update();
        }
        catch (Exception exception) { log("GT_PRESENTATION_ERROR: " + exception); Fail(exception.Message); }
    }

    /// <summary>
    /// Client-only. It sends input at most 60 times a second unless the buttons changed. A change
    /// goes through Send so every press and release is delivered; otherwise SendLatest is used, so
    /// a newer frame can replace an unsent one. For example, holding a direction sends roughly
    /// every 1/60 s, but a new press goes out on the very next call.
    /// </summary>
    internal void SendClientInput()
    {
        if (!Mirroring || GameManager.Instance.IsLoadingLevel) return;
        try
        {
            RemoteInput input = CaptureInput();
            bool changed = input.Buttons != previousButtons;
            if (!NetworkTiming.Due(ref nextInput, Time.realtimeSinceStartup, 1.0/60.0) && !changed) return;
            // The send time is stored by sequence; when a host motion or snapshot echoes that
            // sequence, the elapsed time becomes InputLatencyMs.
            inputAcks.Sent(input.Sequence, Time.realtimeSinceStartup);
            sprites.RecordInput(input, Time.realtimeSinceStartup);
            if (changed) Send(input.Encode()); else transport.SendLatest(input.Encode());
            previousButtons = input.Buttons;
            transport.FlushPending();
        }
        catch (Exception exception) { Fail(exception.Message); }
    }

    /// <summary>
    /// Host-only, and runs after physics so positions reflect the finished step. Motion is sent at
    /// 60 Hz and snapshots at the adaptive rate; with Hertz at 20, for example, a snapshot is due
    /// every 50 ms.
    /// </summary>
    public void AfterPhysics()
    {
        if (!IsHost || Phase != RunPhase.Running || GameManager.Instance.IsLoadingLevel || controls == null) return;
        try
        {
            PlayerCamera.TickEntry();
            double now = Time.realtimeSinceStartup;
            if (NetworkTiming.Due(ref nextMotion, now, 1.0 / 60.0))
            {
                PlayerMotion motion = NativeMovement.Capture(epoch, ++motionSequence, controls);
                if (motion != null) transport.SendLatest(motion.Encode());
            }
            if (NetworkTiming.Due(ref nextSnapshot, now, 1.0 / snapshotRate.Hertz))
            {
                long captureStart = Stopwatch.GetTimestamp();
                // Send is passed so Capture can emit reliable side messages alongside the
                // snapshot, which itself goes out through SendLatest.
                WorldSnapshot snapshot = sprites.Capture(epoch, ++snapshotSequence, Send, controls.ViewAspect);
                // Tells the client which of its inputs the host has simulated, which the client
                // uses for latency tracking.
                snapshot.InputSequence = controls.SimulatedInputSequence;
                transport.SendLatest(snapshot.Encode());
                // Converts stopwatch ticks to milliseconds; 20000 ticks at a frequency of
                // 10,000,000 gives 2.0 ms.
                double captureMs = (Stopwatch.GetTimestamp() - captureStart) * 1000.0 / Stopwatch.Frequency;
                snapshotRate.Observe(now, captureMs, transport.PendingBytes, transport.OldestPendingMilliseconds);
            }
            presentation.Capture(epoch, GuestCharacter, now, transport.SendLatest);
            SceneEffects.Capture(epoch, now, transport.SendLatest);
            transport.FlushPending();
        }
        catch (Exception exception) { Fail(exception.Message); }
    }

    /// <summary>
    /// The sequence rises on every call, even when the result is neutral, so each packet still
    /// carries a fresh sequence for acknowledgement.
    /// </summary>
    RemoteInput CaptureInput()
    {
        var input = new RemoteInput { Epoch = epoch, Sequence = ++inputSequence };
        Camera camera = GameManager.Instance.MainCameraController.Camera;
        // The view aspect is clamped to the range the RemoteInput type allows before it is sent.
        if (camera != null) input.ViewAspect = Mathf.Clamp(camera.aspect, RemoteInput.MinViewAspect, RemoteInput.MaxViewAspect);
        if (SmokeControls)
        {
            // Smoke mode moves only along X, aims right, and sets bit 8 only while SmokeShoot is
            // true.
            input.MoveX = SmokeMoveX; input.AimX = 1f; input.Buttons = SmokeShoot ? 1UL << 8 : 0;
            return input;
        }
        // Muted input, an open book or map, or an unfocused window all yield neutral input, with
        // no movement and no buttons.
        if (MuteClientInput || InventoryBook.BookOpen || NativeInterface.MapOpen || !Application.isFocused) return input;
        BraveInput player = BraveInput.GetInstanceForPlayer(0);
        if (player == null || player.ActiveActions == null) return input;
        GungeonActions actions = player.ActiveActions;
        if (actions.MapAction.IsPressed) return input;
        Vector2 move = Vector2.ClampMagnitude(actions.Move.Vector, 1f);
        Vector2 aim = actions.Aim.Vector;
        if (player.IsKeyboardAndMouse(false))
        {
            Vector3 point = GameManager.Instance.MainCameraController.Camera.ScreenToWorldPoint(Input.mousePosition);
            // Mouse aim is measured from the replicated position of the remote player, not the
            // hidden local one, so shots head toward the cursor on screen.
            aim = new Vector2(point.x, point.y) - sprites.RemotePlayerPosition;
        }
        // Aim shorter than 0.01 (squared length 0.0001) falls back to pointing right, so the host
        // never receives a zero direction.
        aim = aim.sqrMagnitude > .0001f ? aim.normalized : Vector2.right;
        input.MoveX = move.x; input.MoveY = move.y; input.AimX = aim.x; input.AimY = aim.y;
        EffectsState effects = SceneEffects.LastState;
        bool menu = effects != null && (effects.Responses.Count > 0 || effects.Boxes.Count > 0);
        // Button bit numbers equal action type numbers. The loop covers 8 to 33 except 13, 19 and
        // 26, and it includes 20 to 24 and 29 only while a dialogue response or box is showing.
        for (int action = 8; action < 41; action++)
        {
            if (action == 13 || action == 19 || action == 26 || action >= 34) continue;
            if (!menu && (action >= 20 && action <= 24 || action == 29)) continue;
            PlayerAction playerAction = actions.GetActionFromType((GungeonActions.GungeonActionType)action);
            if (playerAction != null && playerAction.IsPressed) input.Buttons |= 1UL << action;
        }
        return input;
    }

    /// <summary>
    /// Both roles compute the layout hash. The host stores it, pauses time and waits in
    /// AwaitingClient after sending the LevelCommand. The client must match the hash from that
    /// command, then runs and answers Ready with the epoch and hash.
    /// </summary>
    void LevelLoaded()
    {
        string computed = NativeWorld.LayoutHash(GameManager.Instance.Dungeon);
        NativeWorld.EnableWeapons();
        log("GT_DUNGEON_LAYOUT epoch=" + epoch + " hash=" + computed);
        if (IsHost)
        {
            // Guest controls stay disabled until the client reports Ready.
            hash = computed; controls.Bind(); controls.Enabled = false;
            BraveTime.SetTimeScaleMultiplier(0f, timeOwner);
            Phase = RunPhase.AwaitingClient; deadline = Time.realtimeSinceStartup + 120f;
            Send(new LevelCommand { Epoch = epoch, Seed = seed, Scene = scene, LayoutHash = hash, GenerationData = generationContext,
                HostCharacter = hostCharacter, GuestCharacter = GuestCharacter }.Encode());
            Status = "Host dungeon generated; waiting for identical client layout";
        }
        else
        {
            // A mismatch throws; Update catches it and Fail tells the host to stop.
            if (computed != hash) throw new IOException("Dungeon layouts differ. Run stopped; use identical clean LAN profiles and game files.");
            NativeWorld.WarmAssets();
            BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
            Phase = RunPhase.Running; sprites.SuppressLocalSimulation();
            Send(Wire.Write(DungeonMessage.Ready, w => { w.Write(epoch); w.Write(hash); }));
            Status = "Synchronized dungeon: controlling " + CharacterCatalog.Prefab(GuestCharacter);
            log("GT_DUNGEON_CLIENT_READY epoch=" + epoch);
        }
    }

    /// <summary>
    /// The first byte selects the message type. Stop is handled for both roles and fails without
    /// notifying back, so Stop messages do not echo between peers. On the host only Character,
    /// Input and Ready are valid, and any other type throws. On the client any unlisted type
    /// throws, while recognised packets for another epoch or phase are dropped silently.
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
                // Outside Lobby a Character packet is ignored. In Lobby the host answers with its
                // rules, so the client has them before any LevelCommand.
                if (Phase == RunPhase.Lobby) { GuestCharacter = choice.Character; GuestChoiceReceived = true; Send(Rules.Encode()); log("GT_GUEST_CHARACTER " + CharacterCatalog.Prefab(GuestCharacter)); return; }
            }
            else if (type == DungeonMessage.Input)
            {
                RemoteInput input = RemoteInput.Decode(bytes);
                if (input.Epoch != epoch || Phase != RunPhase.Running) return;
                controls.Apply(input); return;
            }
            else if (type == DungeonMessage.Ready)
            {
                // A Ready for a different epoch becomes an empty string; the host acts only while
                // AwaitingClient and when the value equals its own hash.
                string ready = Wire.Read(bytes, DungeonMessage.Ready, r => { int receivedEpoch = r.ReadInt32(); string receivedHash = Wire.String(r, 64); return receivedEpoch == epoch ? receivedHash : ""; });
                if (Phase == RunPhase.AwaitingClient && ready == hash)
                {
                    // The run starts here: guest controls are enabled, the level-sync override is
                    // lifted and time resumes.
                    Phase = RunPhase.Running; controls.Enabled = true;
                    foreach (PlayerController player in GameManager.Instance.AllPlayers)
                        if (player != null) player.ClearInputOverride("GT_LevelSync");
                    BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
                    Status = "Synchronized dungeon: native two-player co-op (host authority)";
                    log("GT_DUNGEON_RUNNING epoch=" + epoch); return;
                }
            }
            else throw new IOException("Client sent a host-only packet.");
        }
        else
        {
            if (type == DungeonMessage.Rules)
            {
                // Rules are fixed once a run starts, so a change mid-run faults the session.
                if (Phase != RunPhase.Lobby) throw new IOException("Host changed run rules during a run.");
                Rules = RunRules.Decode(bytes); RulesReceived = true; return;
            }
            if (type == DungeonMessage.Level)
            {
                // A level cannot begin before the rules arrive, because the host always sends
                // rules first.
                if (!RulesReceived) throw new IOException("Missing host run rules.");
                BeginClientLevel(LevelCommand.Decode(bytes)); return;
            }
            if (type == DungeonMessage.Collection)
            {
                CollectionInfo info = CollectionInfo.Decode(bytes);
                // Accepted in any phase as long as the epoch matches, unlike most other messages,
                // which wait for Mirroring.
                if (info.Epoch == epoch) sprites.Define(info); return;
            }
            if (type == DungeonMessage.Audio)
            {
                SoundBatch batch = SoundBatch.Decode(bytes);
                if (Mirroring) Audio.Receive(batch, epoch, Snapshot); return;
            }
            if (type == DungeonMessage.SceneEffects)
            {
                EffectsState state = EffectsState.Decode(bytes);
                // Interface is updated only if SceneEffects kept this state as its LastState.
                if (Mirroring && state.Epoch == epoch) { SceneEffects.Apply(state); if (SceneEffects.LastState == state) Interface.Apply(state); } return;
            }
            if (type == DungeonMessage.Equipment)
            {
                InventoryState state = InventoryState.Decode(bytes);
                if (Mirroring && state.Epoch == epoch)
                {
                    // Equipment for a character other than the guest's is fatal, not ignored.
                    if (state.Character != GuestCharacter) throw new IOException("Guest inventory character differs.");
                    Book = new InventoryBook(state); Equipment = state;
                }
                return;
            }
            if (type == DungeonMessage.Secrets)
            {
                SecretRoomsState state = SecretRoomsState.Decode(bytes);
                if (Mirroring && state.Epoch == epoch) presentation.Apply(state); return;
            }
            if (type == DungeonMessage.Motion)
            {
                PlayerMotion motion = PlayerMotion.Decode(bytes);
                // A motion that is stale or refused by EnqueueMotion falls through without error;
                // only an accepted one updates the latency measurement.
                if (motion.Epoch == epoch && Mirroring && sprites.EnqueueMotion(motion))
                {
                    inputAcks.Observe(motion.InputSequence, Time.realtimeSinceStartup);
                    return;
                }
            }
            else if (type == DungeonMessage.Snapshot)
            {
                WorldSnapshot snapshot = WorldSnapshot.Decode(bytes);
                // Snapshots must match the current epoch, the client must be Running, and the
                // sequence must be newer than the last accepted one, so reordered or duplicate
                // snapshots are dropped.
                if (snapshot.Epoch == epoch && Phase == RunPhase.Running && Wire.Newer(snapshot.Sequence, lastSnapshot))
                {
                    inputAcks.Observe(snapshot.InputSequence, Time.realtimeSinceStartup);
                    Audio.ObserveClock(epoch, snapshot.SentAt);
                    sprites.Enqueue(snapshot);
                    lastSnapshot = snapshot.Sequence; return;
                }
            }
            else throw new IOException("Host sent an unsupported packet.");
        }
    }

    /// <summary>
    /// Any epoch not greater than the current one is ignored, so a duplicate or late LevelCommand
    /// cannot restart a floor. The host's generation context and characters are applied before the
    /// run is initialised. From the second floor on, existing players are cleared, and
    /// loadingCommand is reset in finally even if the load throws.
    /// </summary>
    void BeginClientLevel(LevelCommand command)
    {
        if (command.Epoch <= epoch || Phase == RunPhase.Fault) return;
        epoch = command.Epoch; seed = command.Seed; scene = command.Scene; hash = command.LayoutHash;
        lastSnapshot = 0; sprites.Dispose(); sprites = new SpriteReplication();
        GameManager manager = GameManager.Instance;
        // The client's own context is saved only the first time, before any host context replaces
        // it.
        if (clientOriginalContext == null) clientOriginalContext = NativeWorld.ExportGenerationContext();
        if (epoch == 1) clientOriginalPrefab = GameManager.LastUsedPlayerPrefab;
        if (!string.IsNullOrEmpty(command.GenerationData)) NativeWorld.ImportGenerationContext(command.GenerationData);
        hostCharacter = command.HostCharacter; GuestCharacter = command.GuestCharacter;
        NativeWorld.PrepareClientPlayers(hostCharacter, GuestCharacter);
        NativeWorld.DepartFoyer();
        manager.InitializeForRunWithSeed(seed);
        if (epoch > 1) manager.ClearPlayers();
        SetGenerating();
        loadingCommand = true;
        try { manager.LoadCustomLevel(scene); }
        finally { loadingCommand = false; }
    }

    /// <summary>
    /// A client in a run may load levels only through a host LevelCommand.
    /// </summary>
    public bool CanClientLoadLevel { get { return IsHost || !InRun || loadingCommand; } }
    void Send(byte[] bytes) { transport.Send(bytes); }
    /// <summary>
    /// Acts only during a run and does not notify, since the connection is already gone.
    /// </summary>
    public void Disconnected(string detail = "")
    { if (InRun) Fail((string.IsNullOrEmpty(detail) ? "Network connection lost." : detail) + " The host run is paused; return to the foyer to recover.", false); }
    /// <summary>
    /// Fail runs once, because later calls return while in Fault. It pauses time, resets the
    /// controls and logs the reason. If notify is set it tries to send Stop with the reason cut to
    /// 1024 characters, the limit the receiver reads, and any error from that send is swallowed.
    /// </summary>
    void Fail(string reason, bool notify = true)
    {
        if (Phase == RunPhase.Fault) return;
        Phase = RunPhase.Fault; Status = reason; Audio.Dispose();
        if (controls != null) controls.Reset();
        BraveTime.SetTimeScaleMultiplier(0f, timeOwner);
        log("GT_DUNGEON_STOP: " + reason);
        if (notify && transport.Connected) try { Send(Wire.Write(DungeonMessage.Stop, w => w.Write(reason.Length > 1024 ? reason.Substring(0, 1024) : reason))); } catch {}
    }
    /// <summary>
    /// Undoes a run for either role. It clears shared economy, loot and presentation state, and
    /// gives the client back its own generation context and player prefab. It unpauses time and
    /// lifts the level-sync override. Setting epoch to 0 means the next LevelCommand with epoch 1
    /// is accepted.
    /// </summary>
    public void Dispose()
    {
        PersonalLoot.Reset();
        RunEconomy.Reset();
        PlayerCamera.ResetEntry(); presentation.Reset(); Hud.Dispose(); Interface.Dispose();
        SceneEffects.Dispose();
        Equipment = null; Book = null;
        if (controls != null) { controls.Dispose(); controls = null; }
        sprites.Dispose(); Audio.Dispose();
        if (!IsHost && clientOriginalContext != null) NativeWorld.ImportGenerationContext(clientOriginalContext);
        if (!IsHost && clientOriginalPrefab != null) GameManager.PlayerPrefabForNewGame = clientOriginalPrefab;
        BraveTime.SetTimeScaleMultiplier(1f, timeOwner);
        if (GameManager.HasInstance)
            foreach (PlayerController player in GameManager.Instance.AllPlayers)
                if (player != null) player.ClearInputOverride("GT_LevelSync");
        Phase = RunPhase.Lobby; epoch = 0; transport.InactivityTimeout = 30;
    }
}
/// <summary>
/// Plain mutable holders with public fields and no logic of their own.
/// </summary>
public sealed class SurfaceCell { public int X, Y; public byte Kind, Flags; public float Life, FireTime; }
/// <summary>
/// Style and Text start as non-null strings, so a newly created box has usable text values.
/// </summary>
public sealed class DialogueBox { public int Id; public float X, Y, Z; public string Style = "InfoBox", Text = ""; }
public sealed class WorldLabel { public int Id; public float X, Y, Z; public string Text = ""; }
public sealed class BossBarState { public byte Slot; public float Health; public string Name = ""; }
public sealed class DoorState { public int X, Y; public bool Open; }
public sealed class MapRoomState { public int X, Y; public byte Visibility; }

}
