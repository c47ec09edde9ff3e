/*
 * Keeps a two-player dungeon run in step over LAN, with the host as the only simulation authority.
 * Every message is a byte array whose first byte is a DungeonMessage tag, built and checked
 * through Wire, and each decoder rejects values outside fixed bounds. The host generates a floor
 * from a seed, hashes its layout and sends a LevelCommand. The client loads the same scene from
 * that data, compares hashes and replies Ready, and only then does the host unpause. While
 * running, the host streams sprite snapshots and the client streams input. An epoch number tags
 * each floor so packets from earlier floors are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using InControl;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// Client control state for one tick, sent to the host, which feeds it into the Cultist's
    /// RemoteControls.
    /// </summary>
    public sealed class RemoteInput
    {
        public uint Sequence; public int Epoch; public float MoveX, MoveY, AimX, AimY; public ulong Buttons;
        /// <summary>
        /// Epoch is written before Sequence; Decode must read fields in exactly this order or every
        /// later value shifts.
        /// </summary>
        public byte[] Encode() { return Wire.Write(DungeonMessage.Input, w => { w.Write(Epoch); w.Write(Sequence); w.Write(MoveX); w.Write(MoveY); w.Write(AimX); w.Write(AimY); w.Write(Buttons); }); }
        /// <summary>
        /// Axes must lie in [-1, 1], no button bit at 41 or above may be set (CaptureInput only
        /// fills bits 8 to 40), and Epoch must be at least 1, because epochs start at 1.
        /// </summary>
        public static RemoteInput Decode(byte[] bytes) { return Wire.Read(bytes, DungeonMessage.Input, r => { var input = new RemoteInput { Epoch = r.ReadInt32(), Sequence = r.ReadUInt32(), MoveX = r.ReadSingle(), MoveY = r.ReadSingle(), AimX = r.ReadSingle(), AimY = r.ReadSingle(), Buttons = r.ReadUInt64() }; Wire.Range(input.MoveX, -1, 1); Wire.Range(input.MoveY, -1, 1); Wire.Range(input.AimX, -1, 1); Wire.Range(input.AimY, -1, 1); if (input.Buttons >> 41 != 0 || input.Epoch < 1) throw new IOException("Invalid remote controls."); return input; }); }
    }
    public sealed class LevelCommand
    {
        /// <summary>
        /// Defaults give the starting scene and an empty hash until the host fills them in
        /// LevelLoaded.
        /// </summary>
        public int Epoch, Seed; public string Scene = "tt_castle"; public string LayoutHash = "";
        public string GenerationData = "";
        public byte[] Encode() { return Wire.Write(DungeonMessage.Level, w => { w.Write(Epoch); w.Write(Seed); w.Write(Scene); w.Write(LayoutHash); w.Write(GenerationData); }); }
        /// <summary>
        /// A received scene must start with "tt" and contain no '/', '\\' or '.', so it stays a
        /// bare scene name. The layout hash must be exactly 64 characters and the generation data
        /// may run up to 131072 characters.
        /// </summary>
        public static LevelCommand Decode(byte[] bytes) { return Wire.Read(bytes, DungeonMessage.Level, r => { var command = new LevelCommand { Epoch = r.ReadInt32(), Seed = r.ReadInt32(), Scene = Wire.String(r, 128), LayoutHash = Wire.String(r, 64), GenerationData = Wire.String(r, 131072) }; if (command.Epoch < 1 || command.Seed <= 0 || !command.Scene.StartsWith("tt", StringComparison.Ordinal) || command.Scene.IndexOfAny(new[] { '/', '\\', '.' }) >= 0 || command.LayoutHash.Length != 64) throw new IOException("Invalid dungeon command."); return command; }); }
    }
    public sealed class CollectionInfo
    {
        public int Epoch; public int Id; public string Guid = ""; public string Name = ""; public string Asset = "";
        public byte[] Encode() { return Wire.Write(DungeonMessage.Collection, w => { w.Write(Epoch); w.Write(Id); w.Write(Guid); w.Write(Name); w.Write(Asset); }); }
        /// <summary>
        /// Collection IDs are limited to 1..4096, the same range SpriteState.Read accepts for
        /// CollectionId.
        /// </summary>
        public static CollectionInfo Decode(byte[] bytes) { return Wire.Read(bytes, DungeonMessage.Collection, r => { var c = new CollectionInfo { Epoch = r.ReadInt32(), Id = r.ReadInt32(), Guid = Wire.String(r, 256), Name = Wire.String(r, 256), Asset = Wire.String(r, 256) }; if (c.Id < 1 || c.Id > 4096 || c.Epoch < 1) throw new IOException("Invalid sprite collection ID."); return c; }); }
    }
    public sealed class SpriteState
    {
        /// <summary>
        /// ClipRight and ClipTop default to 1, while every other clip and size value defaults to 0.
        /// </summary>
        public int Id, CollectionId, SpriteId, SortingOrder; public float X,Y,Z,Rotation,ScaleX,ScaleY,ScaleZ,Height; public uint Color; public byte Flags, Layer, Kind, Anchor; public float Width, HeightPixels, ClipX, ClipY, ClipRight = 1, ClipTop = 1;
        public void Write(BinaryWriter w) { w.Write(Id); w.Write(CollectionId); w.Write(SpriteId); w.Write(SortingOrder); w.Write(X); w.Write(Y); w.Write(Z); w.Write(Rotation); w.Write(ScaleX); w.Write(ScaleY); w.Write(ScaleZ); w.Write(Height); w.Write(Color); w.Write(Flags); w.Write(Layer); w.Write(Kind); w.Write(Anchor); w.Write(Width); w.Write(HeightPixels); w.Write(ClipX); w.Write(ClipY); w.Write(ClipRight); w.Write(ClipTop); }
        /// <summary>
        /// Reads fields in the same order Write emits them. Flags may use only the low two bits,
        /// Layer at most 31, Kind at most 3 and Anchor at most 8. Any bad value throws instead of
        /// reaching the renderer.
        /// </summary>
        public static SpriteState Read(BinaryReader r) { var s = new SpriteState { Id = r.ReadInt32(), CollectionId = r.ReadInt32(), SpriteId = r.ReadInt32(), SortingOrder = r.ReadInt32(), X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(), Rotation = r.ReadSingle(), ScaleX = r.ReadSingle(), ScaleY = r.ReadSingle(), ScaleZ = r.ReadSingle(), Height = r.ReadSingle(), Color = r.ReadUInt32(), Flags = r.ReadByte(), Layer = r.ReadByte() }; s.Kind = r.ReadByte(); s.Anchor = r.ReadByte(); s.Width = r.ReadSingle(); s.HeightPixels = r.ReadSingle(); s.ClipX = r.ReadSingle(); s.ClipY = r.ReadSingle(); s.ClipRight = r.ReadSingle(); s.ClipTop = r.ReadSingle(); if (s.Id == 0 || s.CollectionId < 1 || s.CollectionId > 4096 || s.SpriteId < 0 || s.SpriteId > 100000 || (s.Flags & ~3) != 0 || s.Layer > 31) throw new IOException("Invalid sprite snapshot."); Wire.Range(s.X,-100000,100000); Wire.Range(s.Y,-100000,100000); Wire.Range(s.Z,-100000,100000); Wire.Range(s.Rotation,-3600,3600); Wire.Range(s.ScaleX,-1000,1000); Wire.Range(s.ScaleY,-1000,1000); Wire.Range(s.ScaleZ,-1000,1000); Wire.Range(s.Height,-1000,1000); if (s.Kind > 3 || s.Anchor > 8) throw new IOException("Unknown sprite geometry."); Wire.Range(s.Width,0,100000); Wire.Range(s.HeightPixels,0,100000); Wire.Range(s.ClipX,-1000,1000); Wire.Range(s.ClipY,-1000,1000); Wire.Range(s.ClipRight,-1000,1000); Wire.Range(s.ClipTop,-1000,1000); return s; }
    }
    public sealed class WorldSnapshot
    {
        /// <summary>
        /// Camera and local player values travel with the sprites, so the client can frame its view
        /// and show HUD numbers from host data.
        /// </summary>
        public int Epoch; public uint Sequence; public float CameraX, CameraY, CameraZ, CameraSize, PlayerX, PlayerY, Health, Armor;
        public int Ammo;
        public bool Paused;
        public readonly List<SpriteState> Sprites = new List<SpriteState>();
        /// <summary>
        /// The 4096 cap matches the decoder's limit. The count is written just before the sprites
        /// so Decode knows how many records follow.
        /// </summary>
        public byte[] Encode() { if (Sprites.Count > 4096) throw new IOException("Too many replicated sprites."); return Wire.Write(DungeonMessage.Snapshot, w => { w.Write(Epoch); w.Write(Sequence); w.Write(CameraX); w.Write(CameraY); w.Write(CameraZ); w.Write(CameraSize); w.Write(PlayerX); w.Write(PlayerY); w.Write(Health); w.Write(Armor); w.Write(Ammo); w.Write(Paused); w.Write(Sprites.Count); foreach (var s in Sprites) s.Write(w); }); }
        /// <summary>
        /// CameraSize must be at least .01 and Ammo non-negative. Sprite IDs are checked with a
        /// HashSet, so two records sharing an ID reject the whole snapshot.
        /// </summary>
        public static WorldSnapshot Decode(byte[] bytes) { return Wire.Read(bytes, DungeonMessage.Snapshot, r => { var s = new WorldSnapshot { Epoch = r.ReadInt32(), Sequence = r.ReadUInt32(), CameraX = r.ReadSingle(), CameraY = r.ReadSingle(), CameraZ = r.ReadSingle(), CameraSize = r.ReadSingle(), PlayerX = r.ReadSingle(), PlayerY = r.ReadSingle(), Health = r.ReadSingle(), Armor = r.ReadSingle(), Ammo = r.ReadInt32(), Paused = r.ReadBoolean() }; Wire.Range(s.CameraX,-100000,100000); Wire.Range(s.CameraY,-100000,100000); Wire.Range(s.CameraZ,-100000,100000); Wire.Range(s.CameraSize,.01f,10000); Wire.Range(s.PlayerX,-100000,100000); Wire.Range(s.PlayerY,-100000,100000); Wire.Range(s.Health,0,10000); Wire.Range(s.Armor,0,10000); int count = r.ReadInt32(); if (count < 0 || count > 4096 || s.Epoch < 1 || s.Ammo < 0) throw new IOException("Invalid world snapshot size."); var ids = new HashSet<int>(); for (int i=0;i<count;i++) { var sprite=SpriteState.Read(r); if(!ids.Add(sprite.Id))throw new IOException("Duplicate entity ID."); s.Sprites.Add(sprite); } return s; }); }
    }
    public static class Wire
    {
        /// <summary>
        /// Writes the tag byte, then lets the caller append the payload, and returns the finished
        /// buffer.
        /// </summary>
        public static byte[] Write(DungeonMessage type, Action<BinaryWriter> action) { using (var m = new MemoryStream()) using (var w = new BinaryWriter(m)) { w.Write((byte)type); action(w); return m.ToArray(); } }
        /// <summary>
        /// Rejects a wrong tag and any bytes left after the payload. A truncated packet makes
        /// BinaryReader throw EndOfStreamException, which is also an IOException.
        /// </summary>
        public static T Read<T>(byte[] bytes, DungeonMessage type, Func<BinaryReader, T> action) { using (var m = new MemoryStream(bytes)) using (var r = new BinaryReader(m)) { if (r.ReadByte() != (byte)type) throw new IOException("Unexpected dungeon packet."); var value=action(r); if(m.Position!=m.Length)throw new IOException("Trailing packet bytes."); return value; } }
        /// <summary>
        /// The limit counts characters and is checked only after the whole string has been read.
        /// </summary>
        public static string String(BinaryReader r,int max){var s=r.ReadString();if(s.Length>max)throw new IOException("String too long.");return s;}
        /// <summary>
        /// NaN and infinity are tested explicitly because comparisons with NaN are always false and
        /// would pass the bounds check.
        /// </summary>
        public static void Range(float value,float min,float max){if(float.IsNaN(value)||float.IsInfinity(value)||value<min||value>max)throw new IOException("Invalid numeric snapshot value.");}
        /// <summary>
        /// Wrap-aware sequence comparison: with previous = 0xFFFFFFFE and value = 2 the difference
        /// is 4, so 2 counts as newer. With previous = 5 and value = 3 the difference is negative.
        /// </summary>
        public static bool Newer(uint value, uint previous) { return unchecked((int)(value - previous)) > 0; }
    }

    /// <summary>Host-authoritative native two-player Bullet Hell campaign coordinator.</summary>
    public sealed class DungeonSession : IDisposable
    {
        /// <summary>
        /// Lobby and Fault make Update do nothing. Generating and AwaitingClient run under a
        /// deadline. Running exchanges snapshots and input.
        /// </summary>
        public enum RunPhase { Lobby, Generating, AwaitingClient, Running, Fault }
        readonly LanTransport transport; readonly UnityEngine.GameObject timeOwner; readonly Action<string> log;
        /// <summary>
        /// Replaced by a fresh instance on each new floor, so no sprite or collection state carries
        /// across epochs.
        /// </summary>
        SpriteReplication sprites = new SpriteReplication(); RemoteControls controls;
        /// <summary>
        /// generationContext is exported by the host for each floor. clientOriginalContext is
        /// captured once, on the client's first level, so Dispose can restore it.
        /// </summary>
        string generationContext; string clientOriginalContext;
        string scene = "tt_castle", hash = ""; int epoch, seed;
        /// <summary>
        /// deadline guards the loading phases. nextInput and nextSnapshot pace the send rates.
        /// loadingCommand is true only while BeginClientLevel is loading a scene.
        /// </summary>
        uint inputSequence, snapshotSequence, lastSnapshot; float deadline, nextInput, nextSnapshot; bool loadingCommand;
        /// <summary>
        /// When SmokeControls is set, CaptureInput ignores real devices and sends SmokeMoveX and
        /// SmokeShoot instead.
        /// </summary>
        public bool MuteClientInput, SmokeControls; public float SmokeMoveX; public bool SmokeShoot;

        public RunPhase Phase { get; private set; } = RunPhase.Lobby;
        public bool IsHost { get { return transport.IsHost; } }
        /// <summary>
        /// True only on a client with a running floor, when its world should follow host snapshots.
        /// </summary>
        public bool Mirroring { get { return !IsHost && Phase == RunPhase.Running; } }
        public bool InRun { get { return Phase != RunPhase.Lobby; } }
        public string Status { get; private set; } = "Connected: host can start synchronized dungeon";
        public int Epoch { get { return epoch; } }
        public int Seed { get { return seed; } }
        public RemoteControls Controls { get { return controls; } }
        public WorldSnapshot Snapshot { get { return sprites.LastSnapshot; } }

        public DungeonSession(LanTransport transport, UnityEngine.GameObject timeOwner, Action<string> log)
        { this.transport = transport; this.timeOwner = timeOwner; this.log = log; }

        public void StartHost()
        {
            // Needs a connected host still in the lobby. Otherwise it throws before any game state
            // changes.
            if (!IsHost || !transport.Connected || Phase != RunPhase.Lobby) throw new IOException("Connect two PCs in the foyer first.");
            var gm = GameManager.Instance;
            if (!gm.IsFoyer || gm.PrimaryPlayer == null) throw new IOException("Start from the foyer with a selected character.");
            // Controls are bound but left disabled until the client reports Ready.
            controls = new RemoteControls(); NativeWorld.EnsureCultist(); controls.Bind(); controls.Enabled = false;
            generationContext = NativeWorld.ExportGenerationContext();
            // Random.Range with int bounds excludes the upper bound, so the seed is 1..999999998,
            // which satisfies LevelCommand's Seed > 0 check.
            epoch = 1; seed = UnityEngine.Random.Range(1, 999999999); scene = "tt_castle"; SetGenerating(); NativeWorld.DepartFoyer();
            gm.InitializeForRunWithSeed(seed); gm.LoadCustomLevel(scene);
        }
        void SetGenerating()
        {
            // Gives loading and client verification 120 real-time seconds before Update fails the
            // run.
            Phase = RunPhase.Generating; deadline = UnityEngine.Time.realtimeSinceStartup + 120; Status = "Generating shared dungeon (epoch " + epoch + ")";
            if (controls != null) controls.Enabled = false;
            // Time runs at full speed during loading, and every player gets the "GT_LevelSync"
            // override so nobody moves until the floor is confirmed.
            BraveTime.SetTimeScaleMultiplier(1, timeOwner);
            foreach (var player in GameManager.Instance.AllPlayers) if (player != null) player.SetInputOverride("GT_LevelSync");
        }
        public void HostLevelLoading(string newScene)
        {
            // Ignored on clients, in the lobby, in Fault and for empty names.
            if (!IsHost || !InRun || Phase == RunPhase.Fault || string.IsNullOrEmpty(newScene)) return;
            if (Phase==RunPhase.Generating && scene==newScene) return;
            // Only a transition out of Running starts a new epoch.
            if (Phase!=RunPhase.Running) return;
            epoch++; scene = newScene;
            generationContext = NativeWorld.ExportGenerationContext();
            // Derives the next floor's seed from the last one so it stays in 1..999999998. For
            // example, seed 1 gives (1103515245 + 12345) % 999999998 + 1 = 103527593.
            seed = (int)(((long)seed * 1103515245L + 12345L) % 999999998L) + 1;
            GameManager.Instance.InitializeForRunWithSeed(seed);
            // The hash is cleared until LevelLoaded computes the new layout's value.
            sprites.Dispose(); sprites = new SpriteReplication(); hash = "";
            SetGenerating();
            log("GT_DUNGEON_TRANSITION epoch=" + epoch + " scene=" + scene);
        }

        public void Update()
        {
            if (Phase == RunPhase.Lobby || Phase == RunPhase.Fault) return;
            try
            {
                var gm = GameManager.Instance;
                // Timeout uses real time, so it still advances while the host's time scale is 0 in
                // AwaitingClient.
                if (Phase == RunPhase.Generating || Phase == RunPhase.AwaitingClient)
                    if (UnityEngine.Time.realtimeSinceStartup > deadline) throw new IOException("Dungeon loading/verification timed out.");
                // The floor counts as loaded only when loading and generation have both finished,
                // a primary player exists and the loaded level's scene name matches the expected
                // one.
                if (Phase == RunPhase.Generating && !gm.IsLoadingLevel && !gm.IsFoyer && gm.Dungeon != null && !Dungeonator.Dungeon.IsGenerating && gm.PrimaryPlayer != null && gm.GetLastLoadedLevelDefinition() != null && gm.GetLastLoadedLevelDefinition().dungeonSceneName == scene) LevelLoaded();
                if (Phase != RunPhase.Running) return;
                if (gm.IsLoadingLevel) return; // Vanilla floor transitions are shared epochs; neither peer may skip them.
                if (gm.IsFoyer) { Fail("The run returned to the foyer; reconnect before starting another run."); return; }
                // Re-enabled every frame, so the Cultist stays bound and receiving input.
                if (IsHost)
                {
                    NativeWorld.EnsureCultist(); controls.Bind(); controls.Enabled = true;
                    if (UnityEngine.Time.realtimeSinceStartup >= nextSnapshot)
                    {
                        // Host sends a snapshot about every 0.1 seconds. Capture also receives
                        // Send, so it can transmit packets of its own.
                        nextSnapshot = UnityEngine.Time.realtimeSinceStartup + 0.1f;
                        Send(sprites.Capture(epoch, ++snapshotSequence, Send).Encode());
                    }
                }
                else
                {
                    // Called every frame so the client's own simulation never diverges from host
                    // snapshots.
                    sprites.SuppressLocalSimulation();
                    if (UnityEngine.Time.realtimeSinceStartup >= nextInput)
                    {
                        // Client input is sent about 60 times per second.
                        nextInput = UnityEngine.Time.realtimeSinceStartup + 1f / 60f;
                        Send(CaptureInput().Encode());
                    }
                }
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        RemoteInput CaptureInput()
        {
            // The sequence advances even when the input sent is empty, for example when the window
            // is unfocused.
            var input = new RemoteInput { Epoch = epoch, Sequence = ++inputSequence };
            if (SmokeControls)
            {
                input.MoveX = SmokeMoveX; input.AimX = 1; input.Buttons = SmokeShoot ? 1UL << 8 : 0;
                return input;
            }
            // When muted or unfocused, it sends zero movement and aim, which still passes the
            // decoder's range checks.
            if (MuteClientInput || !UnityEngine.Application.isFocused) return input;
            var brave = BraveInput.GetInstanceForPlayer(0); if (brave == null || brave.ActiveActions == null) return input;
            var actions = brave.ActiveActions;
            var move = UnityEngine.Vector2.ClampMagnitude(actions.Move.Vector, 1f);
            var aim = actions.Aim.Vector;
            if (brave.IsKeyboardAndMouse(false))
            {
                var mouse = GameManager.Instance.MainCameraController.Camera.ScreenToWorldPoint(UnityEngine.Input.mousePosition);
                // Mouse aim is measured from the replicated player position, because the client's
                // own player is not simulated.
                aim = new UnityEngine.Vector2(mouse.x, mouse.y) - sprites.RemotePlayerPosition;
            }
            // A near-zero aim falls back to pointing right so the normalized vector is never NaN.
            aim = aim.sqrMagnitude > .0001f ? aim.normalized : UnityEngine.Vector2.right;
            input.MoveX = move.x; input.MoveY = move.y; input.AimX = aim.x; input.AimY = aim.y;
            // Packs action types 8 to 40 into bits of the same index, skipping 13, 19, 26 and
            // everything from 34 up.
            for (int i = 8; i < 41; i++)
            {
                if (i == 13 || i == 19 || i == 26 || i >= 34) continue;
                var action = actions.GetActionFromType((GungeonActions.GungeonActionType)i);
                if (action != null && action.IsPressed) input.Buttons |= 1UL << i;
            }
            return input;
        }
        void LevelLoaded()
        {
            // Both peers hash the generated dungeon, so they can confirm they built the same
            // layout from the same seed and data.
            var layout = NativeWorld.LayoutHash(GameManager.Instance.Dungeon);
            NativeWorld.EnableWeapons(); log("GT_DUNGEON_LAYOUT epoch=" + epoch + " hash=" + layout);
            if (IsHost)
            {
                hash = layout;
                controls.Bind(); controls.Enabled = false;
                // Host freezes time until the client reports Ready, so neither side plays ahead.
                BraveTime.SetTimeScaleMultiplier(0, timeOwner);
                Phase = RunPhase.AwaitingClient;
                deadline = UnityEngine.Time.realtimeSinceStartup + 120;
                Send(new LevelCommand { Epoch = epoch, Seed = seed, Scene = scene, LayoutHash = hash, GenerationData = generationContext }.Encode());
                Status = "Host dungeon generated; waiting for identical client layout";
            }
            else
            {
                // A hash mismatch throws, which Update turns into Fail, and Fail stops both sides.
                if (layout != hash) throw new IOException("Dungeon layouts differ. Run stopped; use identical clean LAN profiles and game files.");
                NativeWorld.WarmAssets(); BraveTime.SetTimeScaleMultiplier(1, timeOwner); Phase = RunPhase.Running; sprites.SuppressLocalSimulation();
                // Ready carries the epoch and the hash, so the host can tell it belongs to the
                // current floor.
                Send(Wire.Write(DungeonMessage.Ready, w => { w.Write(epoch); w.Write(hash); })); Status = "Synchronized dungeon: controlling the Cultist on the host"; log("GT_DUNGEON_CLIENT_READY epoch=" + epoch);
            }
        }
        public void Receive(byte[] bytes)
        {
            if (bytes.Length == 0) throw new IOException("Empty dungeon packet.");
            var type = (DungeonMessage)bytes[0];
            // Stop is accepted in either role. Fail is called without notify, so it does not echo
            // a Stop back.
            if (type == DungeonMessage.Stop) { var reason = Wire.Read(bytes, DungeonMessage.Stop, r => Wire.String(r, 1024)); Fail("Friend stopped: " + reason, false); return; }
            if (IsHost)
            {
                if (type == DungeonMessage.Input)
                {
                    // Input from another epoch or outside Running is decoded, which still
                    // validates it, and then dropped.
                    var input = RemoteInput.Decode(bytes); if (input.Epoch == epoch && Phase == RunPhase.Running) controls.Apply(input);
                    return;
                }
                if (type == DungeonMessage.Ready)
                {
                    // A Ready from a different epoch yields an empty string, so it cannot match
                    // the layout hash the host recorded.
                    var ready = Wire.Read(bytes, DungeonMessage.Ready, r => { int readyEpoch = r.ReadInt32(); string value = Wire.String(r, 64); return readyEpoch == epoch ? value : ""; });
                    if (Phase == RunPhase.AwaitingClient && ready == hash)
                    {
                        Phase = RunPhase.Running; controls.Enabled = true;
                        foreach (var player in GameManager.Instance.AllPlayers) if (player != null) player.ClearInputOverride("GT_LevelSync");
                        BraveTime.SetTimeScaleMultiplier(1, timeOwner); Status = "Synchronized dungeon: native two-player co-op (host authority)"; log("GT_DUNGEON_RUNNING epoch=" + epoch); return;
                    }
                    return;
                }
                // The exception leaves Receive; the caller decides how to handle it.
                throw new IOException("Client sent a host-only packet.");
            }
            if (type == DungeonMessage.Level) { BeginClientLevel(LevelCommand.Decode(bytes)); return; }
            if (type == DungeonMessage.Collection)
            {
                var def = CollectionInfo.Decode(bytes);
                if (def.Epoch == epoch) { sprites.Define(def); return; }
                // Packets from an older epoch may still be queued; ignore them rather than disconnecting.
                return;
            }
            if (type == DungeonMessage.Snapshot)
            {
                var snapshot = WorldSnapshot.Decode(bytes);
                // A snapshot is applied only if it matches the current epoch while Running and is
                // strictly newer than the last applied one. lastSnapshot starts at 0, so sequence
                // 1 passes.
                if (snapshot.Epoch == epoch && Phase == RunPhase.Running && Wire.Newer(snapshot.Sequence, lastSnapshot)) { sprites.Apply(snapshot); lastSnapshot = snapshot.Sequence; return; }
                // Old floor/gameplay-boundary packets are intentionally ignored.
                return;
            }
            throw new IOException("Host sent an unsupported packet.");
        }
        void BeginClientLevel(LevelCommand command)
        {
            // Epochs must strictly increase, so a repeated or stale LevelCommand is ignored.
            if (command.Epoch <= epoch || Phase == RunPhase.Fault) return;
            epoch = command.Epoch; seed = command.Seed; scene = command.Scene; hash = command.LayoutHash; lastSnapshot = 0;
            sprites.Dispose(); sprites = new SpriteReplication();
            var gm = GameManager.Instance;
            // Saved only once, before the first import overwrites the client's own context.
            if (clientOriginalContext == null) clientOriginalContext = NativeWorld.ExportGenerationContext();
            if (!string.IsNullOrEmpty(command.GenerationData)) NativeWorld.ImportGenerationContext(command.GenerationData);
            NativeWorld.EnsureCultist();
            NativeWorld.DepartFoyer(); gm.InitializeForRunWithSeed(seed);
            // Later floors clear players before loading; the first floor leaves them as they are.
            if (epoch > 1) gm.ClearPlayers();
            SetGenerating();
            // CanClientLoadLevel is true only inside this try, and the finally resets the flag
            // even if loading throws.
            loadingCommand = true;
            try { gm.LoadCustomLevel(scene); }
            finally { loadingCommand = false; }
        }
        /// <summary>
        /// A client in a run may load a level only when the host commanded it.
        /// </summary>
        public bool CanClientLoadLevel { get { return IsHost || !InRun || loadingCommand; } }
        void Send(byte[] bytes) { transport.Send(bytes); }
        /// <summary>
        /// Notify is off because there is no connection left to send Stop on.
        /// </summary>
        public void Disconnected() { if (InRun) Fail("Network connection lost. The host run is paused; return to the foyer to recover.", false); }
        void Fail(string reason, bool notify = true)
        {
            // Only the first failure is recorded. Later calls return early, so the original reason
            // is kept.
            if (Phase == RunPhase.Fault) return; Phase = RunPhase.Fault; Status = reason; if (controls != null) controls.Reset();
            BraveTime.SetTimeScaleMultiplier(0, timeOwner); log("GT_DUNGEON_STOP: " + reason);
            // The reason is cut to 1024 characters to match the decoder's limit, and send errors
            // are swallowed so Fail cannot throw.
            if (notify && transport.Connected) { try { Send(Wire.Write(DungeonMessage.Stop, w => w.Write(reason.Length > 1024 ? reason.Substring(0, 1024) : reason))); } catch { } }
        }
        public void Dispose()
        {
            if (controls != null) { controls.Dispose(); controls = null; }
            sprites.Dispose();
            // Restores the generation context the client had before the host's data was imported.
            if (!IsHost && clientOriginalContext != null) NativeWorld.ImportGenerationContext(clientOriginalContext);
            BraveTime.SetTimeScaleMultiplier(1, timeOwner);
            if (GameManager.HasInstance)
                foreach (var player in GameManager.Instance.AllPlayers) if (player != null) player.ClearInputOverride("GT_LevelSync");
            Phase = RunPhase.Lobby;
            // With epoch reset to 0, a later LevelCommand with epoch 1 again passes
            // BeginClientLevel's increase check.
            epoch = 0;
        }
    }
}
