/*
 * Connects two game instances over TCP so that they show each other in the foyer, then hands
 * control to a DungeonSession for the synchronized run. Awake reads the config and command-line
 * flags, applies Harmony patches and wires the LanTransport events. Update then polls the
 * transport every frame, advances the session, and either ticks an automated profile or smoke test
 * or streams the local foyer position. Incoming packets tagged 1 drive a foyer avatar; all other
 * packets go to the session. OnGUI draws an IMGUI panel whose buttons call Connect,
 * DungeonSession.StartHost and ReturnToFoyer.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Dungeonator;
using InControl;
using UnityEngine;
using GungeonTogether.Networking;
namespace GungeonTogether.Lan
{
    /// <summary>
    /// BepInEx refuses to load this plugin next to the plugin with the listed id. The Harmony id
    /// created in Awake is a separate string from this plugin GUID.
    /// </summary>
    [BepInPlugin("com.gungeontogether.lan", "Gungeon Together LAN Alpha", "0.2.2")]
    [BepInIncompatibility("com.torvonor.gungeontogether")]
    public sealed class DungeonPlugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Static handle set in Awake and cleared in OnDestroy, so other code can reach the live
        /// plugin.
        /// </summary>
        public static DungeonPlugin Instance;
        private LanTransport transport;
        private HarmonyLib.Harmony harmony;
        /// <summary>
        /// Text backing the panel's fields. The port stays a string so the user can type anything,
        /// and Connect parses it later. The error text starts empty because DrawWindow tests its
        /// Length.
        /// </summary>
        private string ip, bind, port, code, fingerprint, error = "";
        private Rect window = new Rect(20, 20, 590, 450);
        private bool visible = true;
        private RemotePlayerAvatar foyerAvatar;
        /// <summary>
        /// Realtime at which the next foyer position packet may go out. Update pushes it 0.05 s
        /// ahead after each send, which gives about 20 packets per second.
        /// </summary>
        private float nextPosition;
        /// <summary>
        /// Replaced on every ConnectedEvent. It is not cleared on disconnect, only by
        /// ReturnToFoyer.
        /// </summary>
        public DungeonSession Session { get; private set; }
        /// <summary>
        /// Null outside the smoke test, otherwise "host" or "client". It also names the smoke log
        /// and screenshot files.
        /// </summary>
        private string smokeRole;
        private bool profileCheck;
        private bool profilePathChecked;
        private string profileObservedPath;
        private int smokePort = 27639;
        private float smokeDeadline, smokeStarted, nextSmokeDiagnostic, nextControlsDiagnostic;
        /// <summary>
        /// Smoke milestones each flip to true at most once and are never reset, so each pass line
        /// is logged only once per launch.
        /// </summary>
        private bool smokeRunStarted, smokeLayout, smokeSnapshot, smokeMovePassed, smokeShotPassed, smokeCaptureRequested;
        private AIActor smokeEnemy;
        private float smokeEnemyHealth;
        private bool smokeEnemyCreated, smokeDamagePassed, smokeSecondFloor, smokeComplete;
        private float smokeSecondFloorAt;
        private Vector3 smokeCultistStart;
        private int smokeStartAmmo;
        /// <summary>
        /// True in either automated mode. Awake uses it to silence all audio.
        /// </summary>
        public bool IsSmoke { get { return smokeRole != null || profileCheck; } }
        public bool UsesSeparateProfile { get; private set; }
        private void Awake()
        {
            Instance = this;
            Application.runInBackground = true;
            // The setting is read once at startup, so changing the config only takes effect on the
            // next launch.
            var profileMode = Config.Bind("Profile", "SaveProfileMode", ProfilePolicy.SaveProfileMode.Auto, "Auto: manager profile uses separate LAN saves; direct Steam launch keeps normal saves. Normal: LAN disabled. LAN: always use LAN saves.").Value;
            UsesSeparateProfile = ProfilePolicy.UsesSeparateProfile(Environment.GetCommandLineArgs(), BepInEx.Paths.GameRootPath, BepInEx.Paths.BepInExRootPath, profileMode);
            // Flags are checked independently. If both smoke flags are given, the later one in the
            // argument list decides the role.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (arg == "--gt-dungeon-smoke-host") smokeRole = "host";
                if (arg == "--gt-dungeon-smoke-client") smokeRole = "client";
                if (arg == "--gt-profile-check") profileCheck = true;
            }
            // Normal launches show the panel only when the user presses Ctrl+P.
            visible = UsesSeparateProfile && !profileCheck;
            if (IsSmoke) { GameManager.AUDIO_ENABLED = false; AudioListener.pause = true; AudioListener.volume = 0f; }
            // In smoke mode the intro and main menu are skipped, the panel is hidden, and
            // TickSmoke gets a 110 second realtime budget measured from here.
            if (smokeRole != null) { Foyer.DoIntroSequence = false; Foyer.DoMainMenu = false; visible = false; smokeDeadline = Time.realtimeSinceStartup + 110f; }
            // Patches every Harmony class in this assembly. OnDestroy removes them with
            // UnpatchSelf.
            harmony = new HarmonyLib.Harmony("com.gungeontogether.lan.dungeon-0.2.2"); harmony.PatchAll(typeof(DungeonPlugin).Assembly);
            // The session code is the first 8 hex characters of a new GUID in "N" format, for
            // example "3f2a9c01". Both the code and the game fingerprint are passed to
            // LanTransport.Host and Join.
            ip = Config.Bind("LAN", "HostIP", "127.0.0.1", "Host's Radmin IPv4.").Value; bind = Config.Bind("LAN", "BindIP", "0.0.0.0", "Host's own Radmin IPv4 or all interfaces.").Value; port = Config.Bind("LAN", "Port", LanTransport.DefaultPort, "TCP port.").Value.ToString(); code = Guid.NewGuid().ToString("N").Substring(0, 8); fingerprint = GameFingerprint();
            // A new connection disposes any previous session before creating its own, so only one
            // session is ever active. A disconnect removes the foyer avatar, notifies the current
            // session and logs the transport status.
            transport = new LanTransport(() => Time.realtimeSinceStartup); transport.PacketReceived += Receive; transport.ConnectedEvent += () => { if (Session != null) Session.Dispose(); Session = new DungeonSession(transport, gameObject, Log); Log("GT_DUNGEON_CONNECTED"); }; transport.DisconnectedEvent += () => { ClearAvatar(); if (Session != null) Session.Disconnected(); Log(transport.Status); };
            Log("GT_DUNGEON_READY 0.2.2; native rendering, host authority; game=" + fingerprint);
            Log("GT_PROFILE_MODE " + (UsesSeparateProfile ? "LAN" : "NORMAL"));
        }
        private static string GameFingerprint()
        {
            // Hashes the three managed DLLs with SHA-256 and writes their 32-byte digests in a
            // fixed order into one 96-byte buffer. That buffer is hashed again and returned as 64
            // lowercase hex characters. File.OpenRead throws if any of the files is missing.
            string dir = Path.Combine(BepInEx.Paths.GameRootPath, "EtG_Data/Managed"); using (MemoryStream all = new MemoryStream()) using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) { foreach (string file in new[] { "Assembly-CSharp.dll", "Assembly-CSharp-firstpass.dll", "UnityEngine.CoreModule.dll" }) { using (FileStream fs = File.OpenRead(Path.Combine(dir, file))) { var hash = sha.ComputeHash(fs); all.Write(hash, 0, hash.Length); } } return BitConverter.ToString(sha.ComputeHash(all.ToArray())).Replace("-", "").ToLowerInvariant(); }
        }
        private void Update()
        {
            if (transport == null) return;
            // Ctrl+P, with either Control key, toggles the panel.
            if (Input.GetKeyDown(KeyCode.P) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) visible = !visible;
            // Polling comes first so that connect, disconnect and packet events raised inside Poll
            // are handled before Session.Update runs. While the panel is open, client input is
            // muted. A faulted session forces the panel back on, except in smoke runs.
            transport.Poll(); if (Session != null) { Session.MuteClientInput = visible; Session.Update(); } if (Session != null && Session.Phase == DungeonSession.RunPhase.Fault && smokeRole == null) visible = true;
            // The automated modes return here, so they never stream foyer positions.
            if (profileCheck) { TickProfileCheck(); return; }
            if (smokeRole != null) { TickSmoke(); return; }
            // During a run the session owns all synchronization, so foyer streaming stops.
            if (Session != null && Session.InRun) return;
            // Sends only while connected, in the foyer, with a player sprite present. The sprite
            // collection name travels with the packet so the receiver can reject sprite ids from a
            // different collection.
            if (transport.Connected && Time.realtimeSinceStartup >= nextPosition) { nextPosition = Time.realtimeSinceStartup + .05f; GameManager instance = FindObjectOfType<GameManager>(); if (instance != null && instance.IsFoyer && instance.PrimaryPlayer != null && instance.PrimaryPlayer.sprite != null) { PlayerController player = instance.PrimaryPlayer; transport.Send(new LanPlayerState { InFoyer = true, X = player.transform.position.x, Y = player.transform.position.y, Rotation = player.transform.eulerAngles.z, SpriteId = player.sprite.spriteId, FlipX = player.sprite.FlipX, Collection = player.sprite.Collection.name }.Encode()); } }
        }
        private void Receive(byte[] bytes)
        {
            // The first byte is the message tag, and 1 means foyer state. That state is ignored
            // during a run and whenever this side is not in the foyer with a player sprite from
            // the same collection. The avatar is created on first use with id 2 on the host and 1
            // on the joiner. Any other tag removes the avatar, hides the panel for Level messages
            // and goes to the session. With no session it is dropped.
            if (bytes.Length == 0) return; if (bytes[0] == 1) { if (Session != null && Session.InRun) return; LanPlayerState state = LanPlayerState.Decode(bytes); GameManager instance = FindObjectOfType<GameManager>(); if (instance == null || !instance.IsFoyer || instance.PrimaryPlayer == null || instance.PrimaryPlayer.sprite == null || state.Collection != instance.PrimaryPlayer.sprite.Collection.name) return; if (foyerAvatar == null) foyerAvatar = RemotePlayerAvatar.Create(transport.IsHost ? 2UL : 1UL, new Vector2(state.X, state.Y), state.Rotation); foyerAvatar.Apply(new Vector2(state.X, state.Y), state.Rotation, state.FlipX, state.SpriteId); }
            else if (Session != null) { ClearAvatar(); if (bytes[0] == (byte)DungeonMessage.Level) visible = false; Session.Receive(bytes); }
        }
        /// <summary>
        /// Can be called repeatedly; it does nothing once the avatar is gone.
        /// </summary>
        private void ClearAvatar() { if (foyerAvatar != null) Destroy(foyerAvatar.gameObject); foyerAvatar = null; }
        private void OnGUI()
        {
            if (transport == null) return;
            // The mirroring HUD is drawn before the visibility check, so it stays on screen while
            // the panel is hidden.
            if (Session != null && Session.Mirroring && Session.Snapshot != null) { WorldSnapshot s = Session.Snapshot; GUI.Box(new Rect(15, 15, 390, 52), "Cultist | HP " + s.Health.ToString("0.0") + " | Armor " + s.Armor.ToString("0") + " | Ammo " + s.Ammo + "\n" + (s.Paused ? "Host paused" : "Ctrl+P menu; host controls pause and map")); }
            // GUI.Window returns the rectangle after dragging, and storing it keeps the panel
            // where the user left it.
            if (!visible) return; window = GUI.Window(27631, window, DrawWindow, "Gungeon Together 0.2.2 — dungeon synchronization alpha");
        }
        private void DrawWindow(int id)
        {
            // A launch with the normal save profile only shows explanatory text, with no connect
            // controls. The title bar can still be dragged.
            if (!UsesSeparateProfile) { GUILayout.Label("Normal Steam save profile is active. Your usual progress is used."); GUILayout.Label("For LAN, close the game and use Start Modded in your LAN manager profile."); GUILayout.Label("LAN is disabled in this launch to protect your normal save profile."); GUI.DragWindow(new Rect(0, 0, 590, 20)); return; }
            GUILayout.Label("Two games render locally. The host runs combat for both players."); GUILayout.Label("Experimental: use a clean game; a separate LAN save profile is used.");
            GUILayout.Label("Radmin IPv4 of host"); ip = GUILayout.TextField(ip, 64); GUILayout.Label("Listen IPv4 on host"); bind = GUILayout.TextField(bind, 64);
            GUILayout.BeginHorizontal(); GUILayout.Label("TCP port", GUILayout.Width(70)); port = GUILayout.TextField(port, 5, GUILayout.Width(70)); GUILayout.Label("Session code", GUILayout.Width(95)); code = GUILayout.TextField(code, 64); GUILayout.EndHorizontal();
            // Saves GUI.enabled, greys out HOST and JOIN while the transport is active, then
            // enables the start button only for a connected host whose session is not yet in a
            // run. The saved value is restored after the start button, so DISCONNECT is always
            // clickable.
            bool enabled = GUI.enabled; GUI.enabled = !transport.Active; GUILayout.BeginHorizontal(); if (GUILayout.Button("HOST")) Connect(true); if (GUILayout.Button("JOIN BY IP")) Connect(false); GUILayout.EndHorizontal(); GUI.enabled = transport.Connected && transport.IsHost && Session != null && !Session.InRun;
            // Exceptions from StartHost are shown in the panel and logged instead of breaking the
            // GUI pass.
            if (GUILayout.Button("START SYNCHRONIZED DUNGEON (host only)")) { try { ClearAvatar(); Session.StartHost(); visible = false; } catch (Exception ex) { error = ex.Message; Log(error); } } GUI.enabled = enabled;
            if (GUILayout.Button("DISCONNECT / RETURN TO FOYER")) ReturnToFoyer();
            GUILayout.Label(transport.Status); if (Session != null) GUILayout.Label(Session.Status); if (error.Length != 0) GUILayout.Label(error);
            GUILayout.Label("Client: your usual movement/aim/shoot/roll/reload/interact/blank keys.\nClient plays native Cultist. Host chooses pause, map and floor transitions.");
            GUI.DragWindow(new Rect(0, 0, 590, 20));
        }
        private void Connect(bool host)
        {
            // Checks run in order: a separate profile, a port from 1 to 65535 (both "70000" and ""
            // fail), then a character in the foyer. Any failure, including exceptions thrown by
            // Host or Join, becomes the panel error. Success clears it.
            try { if (!UsesSeparateProfile) throw new IOException("Start LAN using the updated GungeonTogether-LAN.exe; normal save profile is active."); int portNumber; if (!int.TryParse(port, out portNumber) || portNumber < 1 || portNumber > 65535) throw new IOException("Invalid TCP port."); GameManager instance = FindObjectOfType<GameManager>(); if (instance == null || !instance.IsFoyer || instance.PrimaryPlayer == null) throw new IOException("Choose a character in the foyer before connecting."); if (host) transport.Host(bind.Trim(), portNumber, code, fingerprint); else transport.Join(ip.Trim(), portNumber, code, fingerprint); error = ""; } catch (Exception ex) { error = ex.Message; }
        }

        /// <summary>
        /// Tears everything down and, only if a run was in progress, reloads character select.
        /// </summary>
        private void ReturnToFoyer()
        {
            // Captured before disposal, because Session is null afterwards.
            bool wasRunning = Session != null && Session.InRun;
            if (Session != null) { Session.Dispose(); Session = null; }
            transport.Dispose(); ClearAvatar(); error = "";
            if (wasRunning && GameManager.HasInstance) GameManager.Instance.LoadCharacterSelect(false, true);
        }
        /// <summary>
        /// In smoke mode every line is also appended to a per-role text file in the game root, so
        /// each instance's progress lands in its own file.
        /// </summary>
        private void Log(string text) { Logger.LogInfo(text); if (smokeRole != null) File.AppendAllText(Path.Combine(BepInEx.Paths.GameRootPath, "dungeon-smoke-" + smokeRole + ".txt"), text + "\n"); }
        /// <summary>
        /// Runs once per launch and only in profile-check mode. Both paths are made absolute with
        /// trailing separators trimmed and compared without regard to case, so "C:\X\" and "c:\x"
        /// match.
        /// </summary>
        internal void ProfileInitialized()
        {
            if (!profileCheck || profilePathChecked) return;
            profilePathChecked = true; profileObservedPath = Path.GetFullPath(SaveManager.SavePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string expected = UsesSeparateProfile ? Path.Combine(BepInEx.Paths.GameRootPath, "BepInEx/GungeonTogetherLAN/dungeon-profile") : Application.persistentDataPath;
            expected = Path.GetFullPath(expected).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            bool ok = string.Equals(profileObservedPath, expected, StringComparison.OrdinalIgnoreCase);
            // Never touch the normal save folder during a profile smoke test.
            string fixturePath = Path.Combine(BepInEx.Paths.GameRootPath, "BepInEx/GungeonTogetherLAN/profile-check-fixture");
            Directory.CreateDirectory(fixturePath);
            // Later loads and saves in this launch go to the fixture folder.
            SaveManager.SavePath = fixturePath;
            SaveManager.OldSavePath = fixturePath;
            string result = "GT_PROFILE_PATH_" + (ok ? "PASS" : "FAIL") + " mode=" + (UsesSeparateProfile ? "LAN" : "NORMAL");
            // Overwrites any result from an earlier launch. TickProfileCheck later appends to this
            // file.
            File.WriteAllText(Path.Combine(BepInEx.Paths.GameRootPath, "profile-check-result.txt"), result + "\n");
            Logger.LogInfo(result);
        }
        private void TickProfileCheck()
        {
            // Waits until ProfileInitialized has run and a game manager exists that is not loading
            // a level.
            if (!profilePathChecked || !GameManager.HasInstance || GameManager.Instance.IsLoadingLevel) return;
            // The GAME_READY marker makes the save-load check below run only once per result file.
            string resultPath = Path.Combine(BepInEx.Paths.GameRootPath, "profile-check-result.txt"); if (File.ReadAllText(resultPath).IndexOf("GT_PROFILE_GAME_READY", StringComparison.Ordinal) >= 0) return;
            // Reads from the fixture folder set in ProfileInitialized. PASS needs both a true
            // result and non-null stats.
            GameStatsManager stats; bool loadedSave = SaveManager.Load(SaveManager.GameSave, out stats);
            File.AppendAllText(resultPath, "GT_PROFILE_SAVE_LOAD_" + (loadedSave && stats != null ? "PASS" : "FAIL") + "\n");
            File.AppendAllText(resultPath, "GT_PROFILE_GAME_READY\n"); Logger.LogInfo("GT_PROFILE_GAME_READY");
        }
        private void TickSmoke()
        {
            // After a pass, TickSmoke does nothing more.
            if (smokeComplete) return;
            try
            {
                // When the realtime deadline set in Awake is exceeded, the smoke test fails with
                // the most specific status available.
                if (Time.realtimeSinceStartup > smokeDeadline) throw new IOException("Smoke timed out: " + (Session == null ? transport.Status : Session.Status));
                // Each step waits until a dungeon exists and nothing is loading or generating.
                GameManager gm = UnityEngine.Object.FindObjectOfType<GameManager>(); if (gm == null || gm.Dungeon == null || Dungeon.IsGenerating || gm.IsLoadingLevel) return;
                // Logs a state line every 5 seconds.
                if (Time.realtimeSinceStartup >= nextSmokeDiagnostic) { nextSmokeDiagnostic = Time.realtimeSinceStartup + 5f; Log("GT_SMOKE_STATE foyer=" + gm.IsFoyer + " loading=" + gm.IsLoadingLevel + " generating=" + Dungeon.IsGenerating + " player=" + (gm.PrimaryPlayer != null) + " scene=" + (gm.GetLastLoadedLevelDefinition() == null ? "null" : gm.GetLastLoadedLevelDefinition().dungeonSceneName)); }
                // Calls InControl's non-public static SetupInternal through reflection whenever
                // InputManager reports that it is not set up.
                if (!InControl.InputManager.IsSetup) typeof(InControl.InputManager).GetMethod("SetupInternal", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
                if (gm.IsFoyer && gm.PrimaryPlayer == null)
                {
                    // Spawns the PlayerRogue prefab at the centre of the first room. A room at
                    // base (10,20) with size (8,6) gives (14,23,0).
                    GameObject prefab = (GameObject)BraveResources.Load("PlayerRogue", ".prefab"); GameManager.PlayerPrefabForNewGame = prefab; RoomHandler room = gm.Dungeon.data.rooms[0]; Vector3 pos = new Vector3(room.area.basePosition.x + room.area.dimensions.x / 2f, room.area.basePosition.y + room.area.dimensions.y / 2f, 0);
                    gm.PrimaryPlayer = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity).GetComponent<PlayerController>(); gm.PrimaryPlayer.ForceChangeRoom(room);
                }
                // Connects once, on loopback with a fixed port and session code. The client keeps
                // retrying Join on later ticks until the transport is active or a session exists.
                if (!transport.Active && Session == null) { if (smokeRole == "host") transport.Host("127.0.0.1", smokePort, "dungeon-smoke", fingerprint); else transport.Join("127.0.0.1", smokePort, "dungeon-smoke", fingerprint); Log("GT_DUNGEON_SMOKE_CONNECTING"); }
                // The host starts the run once, as soon as a session exists.
                if (smokeRole == "host" && transport.Connected && Session != null && !smokeRunStarted) { smokeRunStarted = true; Session.StartHost(); Log("GT_DUNGEON_SMOKE_RUN_STARTED"); }
                if (Session != null && Session.Phase == DungeonSession.RunPhase.Fault) throw new IOException(Session.Status);
                // The first tick in the Running phase sets smokeStarted, and every later smoke
                // timing is measured from it. The host records where the Cultist (SecondaryPlayer)
                // starts.
                if (Session != null && Session.Phase == DungeonSession.RunPhase.Running && !smokeLayout) { smokeLayout = true; smokeStarted = Time.realtimeSinceStartup; Log("GT_DUNGEON_SMOKE_LAYOUT_PASS"); if (smokeRole == "host") { smokeCultistStart = gm.SecondaryPlayer.transform.position; smokeStartAmmo = gm.SecondaryPlayer.CurrentGun == null ? 0 : gm.SecondaryPlayer.CurrentGun.CurrentAmmo; } }
                if (smokeRole == "client" && Session != null && Session.Snapshot != null && !smokeSnapshot) { smokeSnapshot = true; Log("GT_DUNGEON_SMOKE_SNAPSHOT_PASS sprites=" + Session.Snapshot.Sprites.Count); }
                if (smokeLayout && smokeRole == "client")
                {
                    // Client timeline: it moves right while 2 < t < 2.4, and shoots while 3 < t <
                    // 12 whenever floor(t*6) is even. At t=3.1 that gives 18, so it shoots; at
                    // t=3.2 it gives 19, so it does not. These controls act only during epoch 1.
                    float t = Time.realtimeSinceStartup - smokeStarted;
                    // Move right briefly, then shoot in alternating sixths of a second.
                    Session.SmokeControls = Session.Epoch == 1;
                    Session.SmokeMoveX = (t > 2f && t < 2.4f) ? 1 : 0;
                    Session.SmokeShoot = (t > 3f && t < 12f) && (((int)(t * 6f)) % 2 == 0);
                }
                // Three seconds into epoch 1, the host spawns one enemy 2.5 units right of the
                // Cultist. Its behaviour is disabled so it stays put, and its starting health
                // becomes the damage baseline.
                if (smokeLayout && smokeRole == "host" && Session.Epoch == 1 && !smokeEnemyCreated && Time.realtimeSinceStartup - smokeStarted > 3f)
                {
                    smokeEnemyCreated = true;
                    AIActor prefab = EnemyDatabase.GetOrLoadByGuid("01972dee89fc4404a5c408d50007dad5");
                    PlayerController cultist = gm.SecondaryPlayer;
                    Vector2 pos = cultist.specRigidbody.UnitCenter + Vector2.right * 2.5f;
                    smokeEnemy = AIActor.Spawn(prefab, pos, cultist.CurrentRoom, true, AIActor.AwakenAnimationType.Default, true);
                    smokeEnemy.behaviorSpeculator.enabled = false;
                    smokeEnemyHealth = smokeEnemy.healthHaver.GetCurrentHealth();
                    Log("GT_DUNGEON_SMOKE_ENEMY_SPAWN health=" + smokeEnemyHealth + " guid=" + smokeEnemy.EnemyGuid);
                }
                // Passes when health drops below the baseline or the enemy is gone, since a
                // destroyed Unity object compares equal to null.
                if (smokeEnemyCreated && !smokeDamagePassed && (smokeEnemy == null || smokeEnemy.healthHaver.GetCurrentHealth() < smokeEnemyHealth)) { smokeDamagePassed = true; Log("GT_DUNGEON_SMOKE_DAMAGE_PASS: native remote-player projectile damaged enemy"); }
                if (smokeLayout && smokeRole == "host" && Time.realtimeSinceStartup - smokeStarted > 3f)
                {
                    // Remote movement passes once the Cultist is more than 0.2 units from its
                    // recorded start.
                    PlayerController cultist = gm.SecondaryPlayer; float distance = Vector3.Distance(smokeCultistStart, cultist.transform.position);
                    if (distance > .2f && !smokeMovePassed) { smokeMovePassed = true; Log("GT_DUNGEON_SMOKE_REMOTE_MOVE_PASS distance=" + distance); }
                    // Shooting passes when any live projectile is owned by the Cultist.
                    foreach (Projectile projectile in UnityEngine.Object.FindObjectsOfType<Projectile>()) if (projectile.Owner == cultist && !smokeShotPassed) { smokeShotPassed = true; Log("GT_DUNGEON_SMOKE_REMOTE_SHOOT_PASS native projectile owned by Cultist"); }
                    // Logs input diagnostics once per second until both movement and shooting have
                    // passed.
                    if ((!smokeMovePassed || !smokeShotPassed) && Time.realtimeSinceStartup >= nextControlsDiagnostic) { nextControlsDiagnostic = Time.realtimeSinceStartup + 1f; Log("GT_SMOKE_CONTROLS move=" + distance + " ammo=" + (cultist.CurrentGun == null ? -1 : cultist.CurrentGun.CurrentAmmo) + " activeShoot=" + Session.Controls.Actions.ShootAction.Value + " activeMove=" + Session.Controls.Actions.Move.Vector + " input=" + cultist.CurrentInputState + " override=" + cultist.IsInputOverridden + " paused=" + gm.IsPaused + " delta=" + BraveTime.DeltaTime + " packetSeq=" + Session.Controls.LastInputSequence + " packetMove=" + Session.Controls.LastMoveX + " attached=" + Session.Controls.Device.IsAttached); }
                }
                // Each role takes one screenshot nine seconds into the run.
                if (smokeLayout && !smokeCaptureRequested && Time.realtimeSinceStartup - smokeStarted > 9f) { smokeCaptureRequested = true; ScreenCapture.CaptureScreenshot(Path.Combine(BepInEx.Paths.GameRootPath, "dungeon-smoke-" + smokeRole + ".png")); }
                // At 13 seconds the host requires the move, shoot and damage passes, then loads
                // level "tt5" once.
                if (smokeLayout && smokeRole == "host" && !smokeSecondFloor && Time.realtimeSinceStartup - smokeStarted > 13f) { if (!smokeMovePassed || !smokeShotPassed || !smokeDamagePassed) throw new IOException("Native remote move/fire/damage test failed."); smokeSecondFloor = true; Log("GT_DUNGEON_SMOKE_TRANSITION_STARTED"); gm.LoadCustomLevel("tt5"); }
                // The second floor counts when the session epoch is 2 or higher and the run is
                // Running. The client also needs a snapshot from epoch 2 or later.
                if (smokeLayout && Session != null && Session.Epoch >= 2 && Session.Phase == DungeonSession.RunPhase.Running && (smokeRole == "host" || (Session.Snapshot != null && Session.Snapshot.Epoch >= 2)))
                {
                    // Zero means the second floor has not been seen yet. The overall pass is
                    // logged 3 seconds after it is first seen.
                    if (smokeSecondFloorAt == 0f) { smokeSecondFloorAt = Time.realtimeSinceStartup; Log("GT_DUNGEON_SMOKE_SECOND_FLOOR_SNAPSHOT_READY"); }
                    if (Time.realtimeSinceStartup - smokeSecondFloorAt < 3f) return;
                    Log("GT_DUNGEON_SMOKE_SECOND_FLOOR_PASS"); Log("GT_DUNGEON_SMOKE_PASS"); smokeComplete = true; smokeDeadline = float.MaxValue;
                }
            }
            catch (Exception ex) { Log("GT_DUNGEON_SMOKE_FAIL: " + ex); Application.Quit(); smokeDeadline = float.MaxValue; }
        }
        /// <summary>
        /// Disposes the session and the transport, removes the Harmony patches, clears the static
        /// handle and removes the foyer avatar.
        /// </summary>
        private void OnDestroy() { if (Session != null) Session.Dispose(); if (transport != null) transport.Dispose(); if (harmony != null) harmony.UnpatchSelf(); Instance = null; ClearAvatar(); }
    }
}
