using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using Dungeonator;
using GungeonTogether.Networking;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    [BepInPlugin("com.gungeontogether.lan", "Gungeon Together LAN Alpha", "0.3.7")]
    [BepInIncompatibility("com.torvonor.gungeontogether")]
    public sealed class DungeonPlugin : BaseUnityPlugin
    {
        private static readonly Color Ink = new Color(.075f,.068f,.068f,.98f);
        private static readonly Color Panel = new Color(.13f,.115f,.105f,1);
        private static readonly Color Border = new Color(.38f,.32f,.23f,1);
        private static readonly Color Gold = new Color(.79f,.66f,.39f,1);
        private static readonly Color Paper = new Color(.91f,.87f,.76f,1);
        private static readonly Color Muted = new Color(.61f,.59f,.53f,1);

        public static DungeonPlugin Instance;
        private LanTransport transport;
        private Harmony harmony;
        private string ip;
        private string bind;
        private string port;
        private string code;
        private string fingerprint;
        private bool clientMovementPrediction;
        private bool hostTab = true;
        private bool showNetworkDetails;
        private string error = "";
        private Rect window = new Rect(36, 36, 620, 586);
        private RemotePlayerAvatar foyerAvatar;
        private float nextPosition;
        private uint foyerSequence;
        private bool visible = true;
        private int guestChoice;
        private PlayerController menuPlayer;
        private GUIStyle menuTitle;
        private GUIStyle menuText;
        private GUIStyle menuSmall;
        private GUIStyle menuButton;
        private GUIStyle menuField;
        private GUIStyle menuValue;
        private readonly bool presentationProbe = Array.IndexOf(Environment.GetCommandLineArgs(), "--gt-presentation-probe") >= 0;

        public DungeonSession Session { get; private set; }
        public bool IsSmoke { get { return smokeRole != null || profileCheck; } }
        public bool UsesSeparateProfile { get; private set; }

        private void Awake()
        {
            // Instance is set first so patches applied later in Awake can reach the plugin; it is
            // cleared again in OnDestroy.
            Instance = this;
            clientMovementPrediction = Config.Bind("Network", "ClientMovementPrediction", true,
                "Bounded visual prediction for normal guest walking. Disable to retain the fast authoritative player stream without speculative movement.").Value;
            // Keeps the game ticking while unfocused, so the transport keeps polling and two local
            // instances can both run smoke tests on one desktop.
            Application.runInBackground = true;
            ProfilePolicy.SaveProfileMode profileMode = Config.Bind("Profile", "SaveProfileMode",
                ProfilePolicy.SaveProfileMode.Auto,
                "Auto: manager profile uses separate LAN saves; direct Steam launch keeps normal saves. Normal: LAN disabled. LAN: always use LAN saves.").Value;
            UsesSeparateProfile = ProfilePolicy.UsesSeparateProfile(Environment.GetCommandLineArgs(),
                Paths.GameRootPath, Paths.BepInExRootPath, profileMode);
            // Smoke and profile-check flags are read before the save path is chosen, because
            // IsSmoke decides which branch redirects SaveManager below.
            foreach (string arg in Environment.GetCommandLineArgs()) {
                if (arg == "--gt-dungeon-smoke-host") smokeRole = "host";
                if (arg == "--gt-dungeon-smoke-client") smokeRole = "client";
                if (arg == "--gt-profile-check") profileCheck = true;
            }
            // The menu starts open only on the LAN profile; a profile check never shows it.
            visible = UsesSeparateProfile && !profileCheck;
            // Smoke runs skip this branch and get their own redirect below, so display settings
            // are only initialized for real LAN play.
            if (UsesSeparateProfile && !IsSmoke) {
                string profilePath = Path.Combine(Paths.GameRootPath, "BepInEx/GungeonTogetherLAN/dungeon-profile");
                try {
                    ProfileDisplayPolicy.Initialize(Application.persistentDataPath, profilePath, Log);
                } catch (Exception ex) {
                    Logger.LogWarning("LAN display settings could not be initialized: " + ex.Message);
                }
                // The folder must exist before SaveManager is pointed at it; both the current and
                // the old save path are redirected so neither one reads normal saves.
                Directory.CreateDirectory(profilePath);
                SaveManager.SavePath = profilePath;
                SaveManager.OldSavePath = profilePath;
            }
            if (IsSmoke) {
                GameManager.AUDIO_ENABLED = false;
                AudioListener.pause = true;
                AudioListener.volume = 0;
                string smokePath = Path.Combine(Paths.GameRootPath, "BepInEx/GungeonTogetherLAN/dungeon-profile");
                // Smoke runs always use the LAN profile folder, even when the profile policy chose
                // normal saves, so test runs never write to the player's own saves. A profile check
                // keeps the policy's path, which it checks, and then saves to its own fixture folder.
                if (smokeRole != null) { Directory.CreateDirectory(smokePath); SaveManager.SavePath = smokePath; SaveManager.OldSavePath = smokePath; }
                desktopSmoke = gameObject.AddComponent<DesktopSmoke>();
            }
            if (smokeRole != null) {
                Foyer.DoIntroSequence = false; Foyer.DoMainMenu = false; visible = false;
                // The whole host/client smoke sequence must finish within 150 seconds of real time
                // or TickSmoke fails the run.
                smokeDeadline = Time.realtimeSinceStartup + 150;
            }
            harmony = new Harmony("com.gungeontogether.lan.dungeon-0.3.7");
            // If patching fails during a smoke run, the failure is logged to the smoke file and
            // the game quits, so an external runner sees a result instead of waiting; the
            // exception is still rethrown.
            try { harmony.PatchAll(typeof(DungeonPlugin).Assembly); }
            catch (Exception ex) {
                if (IsSmoke) { Log("GT_DUNGEON_SMOKE_FAIL: patch initialization: " + ex); Application.Quit(); }
                throw;
            }
            ip = Config.Bind("LAN", "HostIP", "127.0.0.1", "Host's Radmin IPv4.").Value;
            bind = Config.Bind("LAN", "BindIP", "0.0.0.0", "Host's own Radmin IPv4 or all interfaces.").Value;
            port = Config.Bind("LAN", "Port", LanTransport.DefaultPort, "TCP port.").Value.ToString();
            guestChoice = Config.Bind("LAN", "GuestCharacter", 0, "Guest run character: 0 Cultist, 1 Pilot, 2 Marine, 3 Convict, 4 Hunter.").Value;
            // An out-of-range stored choice falls back to 0 rather than being passed to the
            // session.
            if (!CharacterCatalog.ValidGuest(guestChoice)) guestChoice = 0;
            foreach (string arg in Environment.GetCommandLineArgs()) {
                int explicitCharacter;
                // Smoke overrides apply only in smoke runs and only when the value parses and is
                // valid; anything else keeps the configured value.
                if (smokeRole != null && arg.StartsWith("--gt-smoke-character=", StringComparison.Ordinal)
                    && int.TryParse(arg.Substring("--gt-smoke-character=".Length), out explicitCharacter)
                    && CharacterCatalog.ValidGuest(explicitCharacter))
                    guestChoice = explicitCharacter;
                int parsedPort;
                // The smoke port must lie in 1024..65535; otherwise the default 27639 stays.
                if (smokeRole != null && arg.StartsWith("--gt-smoke-port=", StringComparison.Ordinal)
                    && int.TryParse(arg.Substring("--gt-smoke-port=".Length), out parsedPort)
                    && parsedPort >= 1024 && parsedPort <= 65535)
                    smokePort = parsedPort;
            }
            // The default room code is the first 8 hex digits of a fresh GUID, so it differs on
            // every launch until it is edited in the menu.
            code = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Both sides send this fingerprint when hosting or joining, so the same game binaries
            // can be required on both PCs.
            fingerprint = GameFingerprint();
            transport = new LanTransport(() => Time.realtimeSinceStartup);
            transport.PacketReceived += Receive;
            // Each connection starts a fresh session: the foyer avatar and its sequence counter
            // are reset and any earlier session is disposed before the new one replaces it.
            transport.ConnectedEvent += delegate {
                ClearAvatar();
                foyerSequence = 0;
                if (Session != null) Session.Dispose();
                Session = new DungeonSession(transport, gameObject, Log);
                Session.EnableMovementPrediction = clientMovementPrediction;
                // Only the guest reports its character choice; the host learns it through the
                // session.
                if (!transport.IsHost) Session.ChooseGuest(guestChoice);
                Log("GT_DUNGEON_CONNECTED");
            };
            transport.DisconnectedEvent += delegate {
                ClearAvatar();
                // The session is told about the disconnect but kept, so its state can still be
                // shown until it is replaced or the player returns to the foyer.
                if (Session != null) Session.Disconnected();
                Log(transport.Status);
            };
            Log(
                "GT_DUNGEON_READY 0.3.7; buffered rendering, character selection; game=" + fingerprint);
            Log("GT_PROFILE_MODE " + (UsesSeparateProfile ? "LAN" : "NORMAL"));
            RuntimeDisplayRestore.Attach(gameObject, Log);
        }

        /// <summary>
        /// Hashes each of the three managed game assemblies, joins the three 32-byte hashes in
        /// order and hashes that 96-byte buffer again, returning 64 lowercase hex characters. A
        /// missing file throws and aborts Awake.
        /// </summary>
        private static string GameFingerprint()
        {
            string managed = Path.Combine(Paths.GameRootPath, "EtG_Data/Managed");
            using (MemoryStream bytes = new MemoryStream())
            using (SHA256 sha = SHA256.Create()) {
                foreach (string file in new[] {"Assembly-CSharp.dll", "Assembly-CSharp-firstpass.dll", "UnityEngine.CoreModule.dll"}) {
                    using (FileStream input = File.OpenRead(Path.Combine(managed, file))) {
                        byte[] hash = sha.ComputeHash(input);
                        bytes.Write(hash, 0, hash.Length);
                    }
                }
                return BitConverter.ToString(sha.ComputeHash(bytes.ToArray())).Replace("-", "").ToLowerInvariant();
            }
        }

        private void Update()
        {
            if (transport == null) return;
            // Ctrl+P toggles the menu; Esc only closes it.
            if (Input.GetKeyDown(KeyCode.P) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) visible = !visible;
            if (visible && Input.GetKeyDown(KeyCode.Escape)) visible = false;
            // The menu input override is updated before the session reads input this frame.
            UpdateMenuInput();
            transport.Poll();
            // While the menu is shown, guest input is muted so typing in the menu does not move
            // the player.
            if (Session != null) { Session.MuteClientInput = visible; Session.Update(); }
            // Messages queued by the session update are sent in the same frame they were created.
            transport.FlushPending();
            // A session fault forces the menu open so the error can be seen, except in smoke runs,
            // which handle faults themselves.
            if (Session != null && Session.Phase == DungeonSession.RunPhase.Fault && smokeRole == null) visible = true;
            // A profile check never runs the network or foyer code below.
            if (profileCheck) { TickProfileCheck(); return; }
            if (smokeRole != null) TickSmoke();
            // During a run the session streams players itself, so foyer mirroring stops.
            if (Session != null && Session.InRun) return;
            // Foyer state is sent at most every 0.05 s, about 20 times per second; frames between
            // sends still flush queued data.
            if (!transport.Connected || Time.realtimeSinceStartup < nextPosition) { transport.FlushPending(); return; }
            nextPosition = Time.realtimeSinceStartup + .05f;
            GameManager gm = FindObjectOfType<GameManager>();
            if (gm != null && gm.IsFoyer && gm.PrimaryPlayer != null && gm.PrimaryPlayer.sprite != null) {
                PlayerController p = gm.PrimaryPlayer;
                Vector3 pos = p.sprite.transform.position;
                // Sprite scale is combined with the transform's world scale so the mirrored avatar
                // matches flips and resizing.
                Vector3 scale = p.sprite.transform.lossyScale;
                // SendLatest is used for foyer positions, and the rising sequence number lets the
                // receiver order updates.
                transport.SendLatest(new LanPlayerState {
                    InFoyer = true, Sequence = ++foyerSequence, SentAt = Time.realtimeSinceStartup,
                    X = pos.x, Y = pos.y, Z = pos.z, Height = p.sprite.HeightOffGround,
                    ScaleX = scale.x * p.sprite.scale.x, ScaleY = scale.y * p.sprite.scale.y,
                    Rotation = p.sprite.transform.eulerAngles.z, SpriteId = p.sprite.spriteId,
                    FlipX = p.sprite.FlipX, Collection = p.sprite.Collection.name,
                    CollectionGuid = p.sprite.Collection.spriteCollectionGUID ?? "",
                    Character = CharacterCatalog.FromIdentity(p.characterIdentity.ToString())
                }.Encode());
            }
            transport.FlushPending();
        }

        /// <summary>
        /// The first byte is the message type: 1 is foyer player state, and everything else goes to
        /// the session.
        /// </summary>
        private void Receive(byte[] bytes)
        {
            if (bytes.Length == 0) return;
            if (bytes[0] == 1) {
                // Foyer updates that arrive once a run has started are dropped.
                if (Session != null && Session.InRun) return;
                LanPlayerState remote = LanPlayerState.Decode(bytes);
                GameManager gm = FindObjectOfType<GameManager>();
                // The avatar is only shown while this side is in the foyer with a player of its
                // own.
                if (!remote.InFoyer || gm == null || !gm.IsFoyer || gm.PrimaryPlayer == null) return;
                if (foyerAvatar == null)
                    foyerAvatar = RemotePlayerAvatar.Create(transport.IsHost ? 2UL : 1UL,
                        new Vector2(remote.X, remote.Y), remote.Rotation);
                foyerAvatar.Apply(remote);
                return;
            }
            // A Level message (type 3) removes the foyer avatar and hides the menu before the
            // session handles it; messages arriving before a session exists are dropped.
            if (Session != null) { if (bytes[0] == (byte)DungeonMessage.Level) { ClearAvatar(); visible = false; } Session.Receive(bytes); }
        }

        private void ClearAvatar()
        {
            if (foyerAvatar != null) Destroy(foyerAvatar.gameObject);
            foyerAvatar = null;
        }

        private void LateUpdate() { if (Session != null) Session.LateUpdate(); }

        /// <summary>
        /// Keeps the "GT_Menu" input override only on the current primary player and only while the
        /// menu is open on the LAN profile, clearing it from a player that was replaced.
        /// </summary>
        private void UpdateMenuInput()
        {
            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (menuPlayer != null && (menuPlayer != primary || !visible || !UsesSeparateProfile))
                menuPlayer.ClearInputOverride("GT_Menu");
            menuPlayer = primary;
            // Smoke runs never take the override, because they drive the player with forced input.
            if (menuPlayer != null && visible && UsesSeparateProfile && !IsSmoke)
                menuPlayer.SetInputOverride("GT_Menu");
        }

        private void Connect(bool host)
        {
            try {
                // Connecting is refused on the normal profile so co-op never writes to normal
                // saves.
                if (!UsesSeparateProfile) throw new IOException(
                    "Start LAN using the updated GungeonTogether-LAN.exe; normal save profile is active.");
                int p;
                // The port text field is parsed here, so any non-numeric or out-of-range text is
                // shown as an error instead of being passed on.
                if (!int.TryParse(port, out p) || p < 1 || p > 65535) throw new IOException("Invalid TCP port.");
                GameManager gm = FindObjectOfType<GameManager>();
                // Both sides must already have a player in the foyer, since foyer mirroring and
                // the run start depend on it.
                if (gm == null || !gm.IsFoyer || gm.PrimaryPlayer == null) throw new IOException("Choose a character in the foyer before connecting.");
                if (host) transport.Host(bind.Trim(), p, code, fingerprint);
                else transport.Join(ip.Trim(), p, code, fingerprint);
                // The error text is cleared only after Host or Join returns; any throw leaves its
                // message in the menu.
                error = "";
            } catch (Exception ex) { error = ex.Message; }
        }

        private void ReturnToFoyer()
        {
            // This is read before disposing, because InRun cannot be checked once the session is
            // gone.
            bool resetCharacter = Session != null && Session.InRun;
            if (Session != null) { Session.Dispose(); Session = null; }
            transport.Dispose(); ClearAvatar(); error = "";
            // Going back to character select happens only when a run was in progress.
            if (resetCharacter && GameManager.HasInstance)
                GameManager.Instance.LoadCharacterSelect(false, true);
        }

        private void OnGUI()
        {
            if (transport == null) return;
            // The inventory caption is drawn even when the menu is hidden or a smoke run hides it.
            if (Session != null && Session.Mirroring && InventoryBook.BookOpen) InventoryBook.DrawCaption(Session);
#if GT_CLIENT_HUD
            if (Session != null && Session.Mirroring && Session.Snapshot != null) clientHud.Draw(Session.Snapshot);
#endif
            if (IsSmoke && !smokeMenuVisible) return;
            // Styles copy GUI.skin, which can only be read inside OnGUI, so they are built here
            // and not in Awake.
            InitMenuStyles();
            if (!visible) return;
            Matrix4x4 oldMatrix = GUI.matrix;
            // The design size 692x642 is the window plus margin. The menu only shrinks, never
            // grows, and stops at 40%; for example, a 1280x480 screen gives min(1.85, 0.748) =
            // 0.748.
            float scale = Mathf.Min(1f, Mathf.Min(Screen.width / 692f, Screen.height / 642f));
            scale = Mathf.Max(.4f, scale);
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
            try {
                // Screen size in scaled units; for example, 480 / 0.748 ≈ 642. The window is
                // clamped inside it with an 8-unit margin so it cannot be dragged off screen.
                float designWidth = Screen.width / scale;
                float designHeight = Screen.height / scale;
                window.x = Mathf.Clamp(window.x, 8, Mathf.Max(8, designWidth - window.width - 8));
                window.y = Mathf.Clamp(window.y, 8, Mathf.Max(8, designHeight - window.height - 8));
                window = GUI.Window(27631, window, DrawMenu, "", GUIStyle.none);
            }
            finally { GUI.matrix = oldMatrix; }
        }

        /// <summary>
        /// Runs once; menuTitle being non-null marks the styles as built.
        /// </summary>
        private void InitMenuStyles()
        {
            if (menuTitle != null) return;
            menuTitle = TextStyle(25, Gold, TextAnchor.MiddleLeft);
            menuText = TextStyle(16, Paper, TextAnchor.UpperLeft);
            menuSmall = TextStyle(13, Muted, TextAnchor.UpperLeft);
            menuValue = TextStyle(19, Paper, TextAnchor.MiddleCenter);
            menuButton = TextStyle(16, Paper, TextAnchor.MiddleCenter);
            menuField = new GUIStyle(GUI.skin.textField); menuField.fontSize = 18;
            menuField.padding = new RectOffset(10, 8, 7, 5);
            menuField.normal.textColor = Paper; menuField.focused.textColor = Paper;
            menuField.normal.background = Texture2D.whiteTexture;
            menuField.focused.background = Texture2D.whiteTexture;
        }

        private static GUIStyle TextStyle(int size, Color color, TextAnchor anchor)
        {
            GUIStyle style = new GUIStyle(GUI.skin.label);
            style.fontSize = size; style.normal.textColor = color;
            style.alignment = anchor; style.wordWrap = true;
            style.padding = new RectOffset(0, 0, 0, 0);
            return style;
        }

        private static void Fill(Rect rect, Color color)
        {
            Color oldColor = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = oldColor;
        }

        private static void Frame(Rect rect, Color fill, Color edge)
        {
            // Draws a 2-pixel border by filling the whole rect with the edge colour and then the
            // inset rect with the fill colour.
            Fill(rect, edge);
            Fill(new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4), fill);
        }

        /// <summary>
        /// The button is drawn with empty text and the label is drawn over it, so a disabled button
        /// keeps its custom text colour instead of the skin's faded one.
        /// </summary>
        private bool MenuButton(Rect rect, string text, bool enabled, bool accent)
        {
            bool hovered = enabled && rect.Contains(Event.current.mousePosition);
            Color edge = accent ? Gold : Border;
            Color fill = hovered ? new Color(.25f,.215f,.155f) : Panel;
            Frame(rect, fill, enabled ? edge : new Color(.22f,.205f,.18f));
            GUIStyle style = menuButton;
            Color old = style.normal.textColor;
            style.normal.textColor = enabled ? (accent ? Gold : Paper) : Muted;
            // The shared style's colours are changed for this call only; the normal colour is
            // restored at the end so the next button starts clean.
            style.hover.textColor = style.active.textColor = style.focused.textColor = style.normal.textColor;
            bool oldEnabled = GUI.enabled; GUI.enabled = enabled;
            bool clicked = GUI.Button(rect, "", style);
            GUI.enabled = oldEnabled;
            GUI.Label(rect, text, style);
            style.normal.textColor = old;
            return clicked;
        }

        private string MenuField(Rect rect, string value, int length, bool enabled)
        {
            Frame(rect, new Color(.055f,.05f,.05f), Border);
            Color oldBackground = GUI.backgroundColor;
            GUI.backgroundColor = new Color(.055f,.05f,.05f);
            bool oldEnabled = GUI.enabled; GUI.enabled = enabled;
            string result = GUI.TextField(new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4),
                value, length, menuField);
            GUI.enabled = oldEnabled; GUI.backgroundColor = oldBackground;
            return result;
        }

        private void DrawMenu(int id)
        {
            Fill(new Rect(6, 6, 614, 580), new Color(0, 0, 0, .5f));
            Frame(new Rect(0, 0, 614, 580), Ink, Border);
            Fill(new Rect(6, 6, 602, 2), Gold);
            Fill(new Rect(26, 26, 12, 23), Gold); Fill(new Rect(28, 21, 8, 5), Gold);
            Fill(new Rect(24, 50, 16, 3), Border);
            GUI.Label(new Rect(55, 18, 480, 39), "GUNGEON TOGETHER", menuTitle);
            GUI.Label(new Rect(55, 59, 490, 23), "NETWORK CO-OP   /   LAN 0.3.7 · ALPHA", menuSmall);
            if (MenuButton(new Rect(550, 23, 36, 32), "×", true, false)) visible = false;

            if (!UsesSeparateProfile) {
                GUI.Label(new Rect(28, 113, 558, 130), "Normal saves are active.\n\nFor co-op, use Start Modded in a separate mod profile or launch with the LAN launcher.", menuText);
                GUI.Label(new Rect(28, 480, 558, 44), "Close menu: Esc or Ctrl+P", menuSmall);
                GUI.DragWindow(new Rect(0, 0, 540, 82)); DrawMenuCursor(); return;
            }
            // While a connection is active the tab follows the actual role, and both tab buttons
            // are disabled.
            if (transport.Active) hostTab = transport.IsHost;
            if (MenuButton(new Rect(28, 99, 272, 37), "HOST", !transport.Active, hostTab)) hostTab = true;
            if (MenuButton(new Rect(314, 99, 272, 37), "JOIN", !transport.Active, !hostTab)) hostTab = false;
            GUI.Label(new Rect(28, 152, 558, 23), hostTab ? "Listen address" : "Host Radmin / LAN IPv4", menuSmall);
            if (hostTab) bind = MenuField(new Rect(28, 177, 558, 38), bind, 64, !transport.Active);
            else ip = MenuField(new Rect(28, 177, 558, 38), ip, 64, !transport.Active);
            GUI.Label(new Rect(28, 225, 105, 20), "TCP port", menuSmall);
            GUI.Label(new Rect(150, 225, 436, 20), "Room code - use the same code on both PCs", menuSmall);
            // The port field accepts at most 5 characters, enough for 65535; the value is still
            // checked in Connect.
            port = MenuField(new Rect(28, 250, 105, 38), port, 5, !transport.Active);
            code = MenuField(new Rect(150, 250, 436, 38), code, 64, !transport.Active);

            Frame(new Rect(28, 306, 558, 88), Panel, Border);
            GUI.Label(new Rect(44, 317, 525, 20), "PLAYER TWO · RUN CHARACTER", menuSmall);
            // Only the guest picks its character, and only before a run starts.
            bool guestEditable = !hostTab && (Session == null || !Session.InRun);
            // The host shows the choice received from the guest, while the guest shows its own.
            int displayedCharacter = hostTab && Session != null ? Session.GuestCharacter : guestChoice;
            if (hostTab && (Session == null || !Session.GuestChoiceReceived))
                GUI.Label(new Rect(44, 348, 525, 32), "Your friend chooses a hero on their PC", menuText);
            else {
                if (MenuButton(new Rect(44, 344, 42, 34), "<", guestEditable, false)) ChangeGuest(-1);
                GUI.Label(new Rect(98, 343, 391, 35), CharacterCatalog.Name(displayedCharacter), menuValue);
                if (MenuButton(new Rect(528, 344, 42, 34), ">", guestEditable, false)) ChangeGuest(1);
            }

            if (!transport.Active) {
                if (MenuButton(new Rect(28, 410, 558, 43), hostTab ? "CREATE ROOM" : "JOIN BY IP", true, true))
                    Connect(hostTab);
            }
            else {
                // Only the host can start, and only once the guest's choice has arrived and no run
                // is in progress.
                bool canStart = transport.IsHost && transport.Connected && Session != null
                    && Session.GuestChoiceReceived && !Session.InRun;
                string action = !transport.Connected ? "WAITING FOR CONNECTION…"
                    : (Session != null && Session.InRun) ? "RUN STARTED"
                    : transport.IsHost ? "START RUN" : "WAITING FOR HOST TO START…";
                if (MenuButton(new Rect(28, 410, 558, 43), action, canStart, true)) {
                    try { ClearAvatar(); Session.StartHost(); visible = false; error = ""; }
                    catch (Exception ex) { error = ex.Message; Log(error); }
                }
            }
            string network = "Connected · RTT " + transport.RoundTripMilliseconds.ToString("0")
                + " ms · smoothing " + (Session == null ? 40 : Session.SmoothingMilliseconds).ToString("0") + " ms";
            if (Session != null && Session.Mirroring) network += " · response " + Session.InputLatencyMs.ToString("0") + " ms";
            string detail = error.Length > 0 ? error : transport.Connected ? network
                : transport.Active ? "Check the address and room code on both PCs."
                : hostTab ? "Share your Radmin / LAN IPv4 and room code with your friend."
                : "Both players must be on the same LAN or Radmin network.";
            // While a run is not yet in the Running phase, the session status replaces the normal
            // line unless there is an error.
            if (error.Length == 0 && Session != null && Session.InRun && Session.Phase != DungeonSession.RunPhase.Running) detail = Session.Status;
            if (showNetworkDetails) {
                // The details view replaces the short line with transport or session status, the
                // send queue in whole KiB, and any error.
                detail = (transport.Connected ? network + " · queue " + (transport.PendingBytes / 1024) + " KiB\n" : transport.Status + "\n")
                    + (Session == null ? "" : Session.Status) + (error.Length == 0 ? "" : "\n" + error);
            }
            if (showNetworkDetails && Session != null && Session.MovementBlockReason.Length > 0)
                detail += "\nPlayer two controls: " + Session.MovementBlockReason;
            GUI.Label(new Rect(28, 465, 558, 54), detail, menuSmall);
            if (MenuButton(new Rect(28, 534, 248, 30), "DISCONNECT / FOYER",
                transport.Active || (Session != null && Session.InRun), false)) ReturnToFoyer();
            if (MenuButton(new Rect(290, 534, 142, 30), "DETAILS", true, false)) showNetworkDetails = !showNetworkDetails;
            if (MenuButton(new Rect(446, 534, 140, 30), "CLOSE · Esc", true, false)) visible = false;
            GUI.DragWindow(new Rect(0, 0, 540, 82));
            DrawMenuCursor();
        }

        /// <summary>
        /// Draws a software cursor only on repaint events and only inside the window area.
        /// </summary>
        private void DrawMenuCursor()
        {
            if (Event.current.type != EventType.Repaint) return;
            Vector2 mouse = Event.current.mousePosition;
            if (!new Rect(0, 0, 614, 580).Contains(mouse)) return;
            float x = Mathf.Round(mouse.x), y = Mathf.Round(mouse.y);
            Color outline = new Color(.025f,.020f,.015f);
            Fill(new Rect(x - 7, y - 2, 15, 5), outline); Fill(new Rect(x - 2, y - 7, 5, 15), outline);
            Fill(new Rect(x - 6, y - 1, 13, 3), Paper); Fill(new Rect(x - 1, y - 6, 3, 13), Paper);
            Fill(new Rect(x - 1, y - 1, 3, 3), Gold);
        }

        private void ChangeGuest(int direction)
        {
            // Adding GuestCount (5) before the modulo keeps the value in 0..4 when stepping back
            // from 0: (0 - 1 + 5) % 5 = 4.
            guestChoice = (guestChoice + direction + CharacterCatalog.GuestCount) % CharacterCatalog.GuestCount;
            // Binding the same key again returns the existing entry, so this saves the new choice
            // to the config.
            Config.Bind("LAN", "GuestCharacter", 0, "Guest run character: 0 Cultist, 1 Pilot, 2 Marine, 3 Convict, 4 Hunter.").Value = guestChoice;
            if (Session != null) Session.ChooseGuest(guestChoice);
        }

        private void Log(string text)
        {
            Logger.LogInfo(text);
            // Smoke runs also append every log line to a file for each role, which the test runner
            // can read.
            if (smokeRole != null) File.AppendAllText(Path.Combine(Paths.GameRootPath, "dungeon-smoke-" + smokeRole + ".txt"), text + "\n");
        }

        /// <summary>
        /// Runs once per profile check. It compares the active save path with the expected one,
        /// then moves saving to a fixture folder so the check leaves real profiles alone.
        /// </summary>
        internal void ProfileInitialized()
        {
            if (!profileCheck || profilePathChecked) return;
            profilePathChecked = true;
            // Both paths are made absolute and stripped of trailing separators, then compared
            // ignoring case, so the same folder written differently still matches.
            profileObservedPath = Path.GetFullPath(SaveManager.SavePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string expected = UsesSeparateProfile
                ? Path.Combine(Paths.GameRootPath, "BepInEx/GungeonTogetherLAN/dungeon-profile")
                : Application.persistentDataPath;
            expected = Path.GetFullPath(expected).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            bool matched = string.Equals(profileObservedPath, expected, StringComparison.OrdinalIgnoreCase);
            string fixturePath = Path.Combine(Paths.GameRootPath, "BepInEx/GungeonTogetherLAN/profile-check-fixture");
            Directory.CreateDirectory(fixturePath); SaveManager.SavePath = fixturePath; SaveManager.OldSavePath = fixturePath;
            string result = "GT_PROFILE_PATH_" + (matched ? "PASS" : "FAIL") + " mode=" + (UsesSeparateProfile ? "LAN" : "NORMAL");
            File.WriteAllText(Path.Combine(Paths.GameRootPath, "profile-check-result.txt"), result + "\n");
            Logger.LogInfo(result);
        }

        private void TickProfileCheck()
        {
            if (!profilePathChecked || !GameManager.HasInstance || GameManager.Instance.IsLoadingLevel) return;
            string resultPath = Path.Combine(Paths.GameRootPath, "profile-check-result.txt");
            // The result file must already exist, because ProfileInitialized writes it; the ready
            // marker keeps the save-load check from running again every frame.
            if (File.ReadAllText(resultPath).IndexOf("GT_PROFILE_GAME_READY", StringComparison.Ordinal) < 0) {
                bool loaded = SaveManager.Load(SaveManager.GameSave, out GameStatsManager save) && save != null;
                File.AppendAllText(resultPath, "GT_PROFILE_SAVE_LOAD_" + (loaded ? "PASS" : "FAIL") + "\n");
                File.AppendAllText(resultPath, "GT_PROFILE_GAME_READY\n");
                Logger.LogInfo("GT_PROFILE_GAME_READY");
            }
        }

        private string smokeRole;
        private bool profileCheck;
        private bool profilePathChecked;
        private string profileObservedPath;
        private float smokeDeadline;
        private float smokeStarted;
        private float nextSmokeDiagnostic;
        private float nextControlsDiagnostic;
        private bool smokeRunStarted, smokeLayout, smokeSnapshot, smokeMovePassed, smokeShotPassed, smokeCaptureRequested, smokeEnemyCreated, smokeDamagePassed, smokeSecondFloor, smokeComplete;
        private AIActor smokeEnemy;
        private float smokeEnemyHealth;
        private Vector3 smokeGuestStart;
        private int smokeStartAmmo;
        private DesktopSmoke desktopSmoke;
#if GT_CLIENT_HUD
        private readonly ClientHud clientHud = new ClientHud();
#endif
        private float smokeLobbyAt, smokeSecondFloorAt;
        private bool smokeFoyerPassed, smokeDesktopPassed, smokeMenuRequested, smokeMenuVisible;
        private int smokePort = 27639;

        /// <summary>
        /// Smoke tests run in a fixed order. Each step is guarded by its pass flag, and any
        /// exception logs a failure and quits the game.
        /// </summary>
        private void TickSmoke()
        {
            if (smokeComplete) return;
            try {
                if (Time.realtimeSinceStartup > smokeDeadline)
                    throw new IOException("Smoke timed out: " + (Session == null ? transport.Status : Session.Status));
                GameManager gm = FindObjectOfType<GameManager>();
                // The test waits while a level is loading or generating, so the deadline is the
                // only limit on slow loads.
                if (gm == null || gm.Dungeon == null || Dungeon.IsGenerating || gm.IsLoadingLevel) return;
                if (desktopSmoke != null && desktopSmoke.Verified && !smokeDesktopPassed) {
                    smokeDesktopPassed = true;
                    Log("GT_DESKTOP_SAFE_PASS fullscreen=" + Screen.fullScreen + " size=" + Screen.width + "x" + Screen.height
                        + " cursor=" + Cursor.lockState + " background=" + Application.runInBackground);
                }
                if (Time.realtimeSinceStartup >= nextSmokeDiagnostic) {
                    nextSmokeDiagnostic = Time.realtimeSinceStartup + 5;
                    Log("GT_SMOKE_STATE foyer=" + gm.IsFoyer + " loading=" + gm.IsLoadingLevel
                        + " generating=" + Dungeon.IsGenerating + " player=" + (gm.PrimaryPlayer != null)
                        + " scene=" + (gm.GetLastLoadedLevelDefinition() == null ? "null" : gm.GetLastLoadedLevelDefinition().dungeonSceneName));
                }
                // Input setup is done through reflection when it has not happened yet, because the
                // intro and main menu are skipped in smoke runs.
                if (!InControl.InputManager.IsSetup)
                    typeof(InControl.InputManager).GetMethod("SetupInternal", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                // The main menu is skipped, so a player is made here: prefab 1 for the host and 4
                // for the client, placed in the centre of the first room.
                if (gm.IsFoyer && gm.PrimaryPlayer == null) {
                    GameObject prefab = NativeWorld.CharacterPrefab(smokeRole == "host" ? 1 : 4);
                    GameManager.PlayerPrefabForNewGame = prefab;
                    RoomHandler room = gm.Dungeon.data.rooms[0];
                    Vector3 position = new Vector3(room.area.basePosition.x + room.area.dimensions.x / 2f,
                        room.area.basePosition.y + room.area.dimensions.y / 2f, 0);
                    gm.PrimaryPlayer = Instantiate(prefab, position, Quaternion.identity).GetComponent<PlayerController>();
                    gm.PrimaryPlayer.PlayerIDX = 0;
                    gm.PrimaryPlayer.ForceChangeRoom(room);
                }
                if (!transport.Active && Session == null) {
                    if (smokeRole == "host") transport.Host("127.0.0.1", smokePort, "dungeon-smoke", fingerprint);
                    else transport.Join("127.0.0.1", smokePort, "dungeon-smoke", fingerprint);
                    Log("GT_DUNGEON_SMOKE_CONNECTING");
                }
                if (transport.Connected && gm.IsFoyer && Session != null && !Session.InRun) {
                    if (smokeLobbyAt == 0) smokeLobbyAt = Time.realtimeSinceStartup;
                    float lobbyAge = Time.realtimeSinceStartup - smokeLobbyAt;
                    // After 0.3 s the player walks back and forth; the sign of sin(4t) flips about
                    // every 0.79 s, so the remote avatar has movement to show.
                    gm.PrimaryPlayer.usingForcedInput = lobbyAge > .3f;
                    gm.PrimaryPlayer.forcedInput = new Vector2(Mathf.Sin(lobbyAge * 4) >= 0 ? 1 : -1, 0);
                    // Foyer mirroring passes once the avatar has drawn 10 frames and moved at
                    // least 0.2 units; it fails if that has not happened after 15 s in the lobby.
                    if (lobbyAge > 1.7f && !smokeFoyerPassed) {
                        if (foyerAvatar != null && foyerAvatar.RenderedFrames >= 10
                            && foyerAvatar.DistanceMoved >= .2f) {
                            smokeFoyerPassed = true;
                            Log("GT_FOYER_INTERPOLATION_PASS frames=" + foyerAvatar.RenderedFrames + " distance=" + foyerAvatar.DistanceMoved + " collection=" + foyerAvatar.CollectionName);
                        } else if (lobbyAge > 15) throw new IOException("Foyer interpolation did not render remote movement.");
                    }
                    if (lobbyAge > 1.8f && !smokeMenuRequested) {
                        smokeMenuRequested = true;
                        StartCoroutine(CaptureSmokeMenu());
                    }
                }
                // The run starts only after the foyer test passes and the lobby has lasted over 3
                // s.
                if (smokeRole == "host" && transport.Connected && Session != null && Session.GuestChoiceReceived
                    && smokeFoyerPassed && Time.realtimeSinceStartup - smokeLobbyAt > 3 && !smokeRunStarted) {
                    gm.PrimaryPlayer.usingForcedInput = false;
                    smokeRunStarted = true; Session.StartHost(); Log("GT_DUNGEON_SMOKE_RUN_STARTED");
                }
                if (Session != null && Session.Phase == DungeonSession.RunPhase.Fault) throw new IOException(Session.Status);
                if (Session != null && Session.Phase == DungeonSession.RunPhase.Running && !smokeLayout) {
                    smokeLayout = true; smokeStarted = Time.realtimeSinceStartup; Log("GT_DUNGEON_SMOKE_LAYOUT_PASS");
                    if (smokeRole == "host") {
                        // The guest's start position is saved so the later movement check can
                        // measure how far it went.
                        smokeGuestStart = gm.SecondaryPlayer.transform.position;
                        smokeStartAmmo = gm.SecondaryPlayer.CurrentGun == null ? 0 : gm.SecondaryPlayer.CurrentGun.CurrentAmmo;
                    }
                    VerifySmokeCharacters(gm);
                }
                if (smokeRole == "client" && Session != null && Session.Snapshot != null && !smokeSnapshot) { smokeSnapshot = true; Log("GT_DUNGEON_SMOKE_SNAPSHOT_PASS sprites=" + Session.Snapshot.Sprites.Count); }
                if (smokeLayout && smokeRole == "client") {
                    float t = Time.realtimeSinceStartup - smokeStarted;
                    // The client drives input only on the first floor: it moves right from 2 s to
                    // 2.4 s and fires from 3 s to 12 s, in bursts that switch about every 1/6 s.
                    Session.SmokeControls = Session.Epoch == 1;
                    Session.SmokeMoveX = t > 2f && t < 2.4f ? 1 : 0;
                    Session.SmokeShoot = t > 3f && t < 12f && (int)(t * 6) % 2 == 0;
                }
                if (smokeLayout && smokeRole == "host" && Session.Epoch == 1 && !smokeEnemyCreated && Time.realtimeSinceStartup - smokeStarted > 3) {
                    smokeEnemyCreated = true;
                    AIActor template = EnemyDatabase.GetOrLoadByGuid("01972dee89fc4404a5c408d50007dad5");
                    PlayerController victim = gm.SecondaryPlayer;
                    Vector2 enemyCenter = victim.specRigidbody.UnitCenter + Vector2.right * 2.5f;
                    smokeEnemy = AIActor.Spawn(template, enemyCenter, victim.CurrentRoom, true,
                        AIActor.AwakenAnimationType.Default, true);
                    // The enemy's behaviour is turned off so any health drop has to come from the
                    // guest's shots.
                    smokeEnemy.behaviorSpeculator.enabled = false;
                    smokeEnemyHealth = smokeEnemy.healthHaver.GetCurrentHealth();
                    Log("GT_DUNGEON_SMOKE_ENEMY_SPAWN health=" + smokeEnemyHealth + " guid=" + smokeEnemy.EnemyGuid);
                }
                if (smokeEnemyCreated && !smokeDamagePassed) {
                    // A destroyed enemy also counts as damaged.
                    if (smokeEnemy == null || smokeEnemy.healthHaver.GetCurrentHealth() < smokeEnemyHealth) {
                        smokeDamagePassed = true;
                        Log("GT_DUNGEON_SMOKE_DAMAGE_PASS: native remote-player projectile damaged enemy");
                    }
                }
                if (smokeLayout && smokeRole == "host" && Time.realtimeSinceStartup - smokeStarted > 3) {
                    PlayerController p = gm.SecondaryPlayer;
                    float distance = Vector3.Distance(smokeGuestStart, p.transform.position);
                    if (distance > .2f && !smokeMovePassed) { smokeMovePassed = true; Log("GT_DUNGEON_SMOKE_REMOTE_MOVE_PASS distance=" + distance); }
                    foreach (Projectile projectile in FindObjectsOfType<Projectile>())
                        if (projectile.Owner == p && !smokeShotPassed) { smokeShotPassed = true; Log("GT_DUNGEON_SMOKE_REMOTE_SHOOT_PASS native projectile owned by selected guest"); }
                    if (!smokeMovePassed || !smokeShotPassed) {
                        if (Time.realtimeSinceStartup >= nextControlsDiagnostic) {
                            nextControlsDiagnostic = Time.realtimeSinceStartup + 1;
                            Log("GT_SMOKE_CONTROLS move=" + distance + " ammo=" + (p.CurrentGun == null ? -1 : p.CurrentGun.CurrentAmmo)
                                + " activeShoot=" + Session.Controls.Actions.ShootAction.Value
                                + " activeMove=" + Session.Controls.Actions.Move.Vector
                                + " input=" + p.CurrentInputState + " override=" + p.IsInputOverridden
                                + " paused=" + gm.IsPaused + " delta=" + BraveTime.DeltaTime.ToString()
                                + " packetSeq=" + Session.Controls.LastInputSequence
                                + " packetMove=" + Session.Controls.LastMoveX + " attached=" + Session.Controls.Device.IsAttached);
                        }
                    }
                }
                if (smokeLayout && !smokeCaptureRequested && Time.realtimeSinceStartup - smokeStarted > 9) {
                    smokeCaptureRequested = true;
                    ScreenCapture.CaptureScreenshot(Path.Combine(Paths.GameRootPath, "dungeon-smoke-" + smokeRole + ".png"));
                }
                if (smokeLayout && smokeRole == "host" && !smokeSecondFloor && Time.realtimeSinceStartup - smokeStarted > 13) {
                    // At 13 s the host requires move, shoot and damage to have passed before it
                    // loads the second floor.
                    if (!smokeMovePassed || !smokeShotPassed || !smokeDamagePassed) throw new IOException("Native remote move/fire/damage test failed.");
                    smokeSecondFloor = true; Log("GT_DUNGEON_SMOKE_TRANSITION_STARTED"); gm.LoadCustomLevel("tt5");
                }
                if (smokeLayout && Session != null && Session.Epoch >= 2 && Session.Phase == DungeonSession.RunPhase.Running
                    && (smokeRole == "host" || (Session.Snapshot != null && Session.Snapshot.Epoch >= 2))) {
                    if (smokeSecondFloorAt == 0) {
                        smokeSecondFloorAt = Time.realtimeSinceStartup;
                        Log("GT_DUNGEON_SMOKE_SECOND_FLOOR_SNAPSHOT_READY");
                    }
                    // The second floor gets 3 s to settle before the final checks.
                    if (Time.realtimeSinceStartup - smokeSecondFloorAt < 3) return;
                    VerifySmokeCharacters(gm);
                    if (!smokeDesktopPassed) throw new IOException("Desktop-safe window verification did not pass.");
                    if (smokeRole == "client" && Session.InterpolatedFrames < 10)
                        throw new IOException("Dungeon render interpolation did not execute.");
                    if (smokeRole == "client")
                        Log("GT_DUNGEON_INTERPOLATION_PASS renderFrames=" + Session.RenderedFrames
                            + " interpolated=" + Session.InterpolatedFrames);
                    // The deadline is lifted so the finished run does not time out later.
                    Log("GT_DUNGEON_SMOKE_SECOND_FLOOR_PASS"); Log("GT_DUNGEON_SMOKE_PASS"); smokeComplete = true; smokeDeadline = float.MaxValue;
                }
            }
            catch (Exception ex) { Log("GT_DUNGEON_SMOKE_FAIL: " + ex); Application.Quit(); smokeDeadline = float.MaxValue; }
        }

        private void VerifySmokeCharacters(GameManager gm)
        {
            if (gm.AllPlayers.Length != 2 || gm.SecondaryPlayer == null
                || CharacterCatalog.FromIdentity(gm.SecondaryPlayer.characterIdentity.ToString()) != Session.GuestCharacter)
                throw new IOException("Selected guest character was not retained across generation.");
            // The host's character must be the Pilot on both PCs, which matches host prefab 1
            // above.
            if (gm.PrimaryPlayer.characterIdentity != PlayableCharacters.Pilot)
                throw new IOException("Host character identity differs between PCs.");
            if (gm.SecondaryPlayer.CurrentGun == null)
                throw new IOException("Selected guest has no starting gun.");
            Log("GT_CHARACTER_PASS epoch=" + Session.Epoch + " identity=" + gm.SecondaryPlayer.characterIdentity
                + " gun=" + gm.SecondaryPlayer.CurrentGun.PickupObjectId);
        }

        private IEnumerator CaptureSmokeMenu()
        {
            hostTab = smokeRole == "host";
            visible = true; smokeMenuVisible = true;
            // The screenshot is taken at the end of a frame so the menu that was just shown is
            // captured.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Paths.GameRootPath, "menu-smoke-" + smokeRole + ".png"));
            yield return new WaitForEndOfFrame();
            visible = false; smokeMenuVisible = false;
            Log("GT_MENU_CAPTURED");
        }

        private void OnDestroy()
        {
            // The override is cleared so the player is not left locked once the plugin is gone.
            if (menuPlayer != null) menuPlayer.ClearInputOverride("GT_Menu");
            if (Session != null) Session.Dispose();
            if (transport != null) transport.Dispose();
            if (harmony != null) harmony.UnpatchSelf();
            Instance = null; ClearAvatar();
        }
    }
}
