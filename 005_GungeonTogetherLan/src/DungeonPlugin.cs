/*
 * A BepInEx plugin that decides at start whether this launch uses the separate LAN save profile,
 * points saves there, applies the assembly's Harmony patches and builds one LanTransport whose
 * events create a new DungeonSession on every connection. Each frame, Update polls the transport,
 * runs the session, then flushes queued sends, so packets that arrived are handled before the
 * session's frame and packets it queued leave in that same frame. The IMGUI window feeds host and
 * join settings, the guest's character and the start command into the transport and the session.
 * The handshake carries a hash of three managed game files, and the tests show that mismatched
 * files are refused.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// The plugin host's entry: one transport, one session per connection, ticked every frame,
    /// and a small window (Ctrl+P) to host, join, pick the guest's character and start the run.
    /// </summary>
    [BepInPlugin("com.gungeontogether.lan", "Gungeon Together LAN Alpha", "0.3.0")]
    [BepInIncompatibility("com.torvonor.gungeontogether")]
    public sealed class DungeonPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the start test checks that it is null again after
        /// shutdown.
        /// </summary>
        public static DungeonPlugin Instance;
        private LanTransport transport;
        private Harmony harmony;
        /// <summary>
        /// Backing text for the window's fields; only error is initialised here, the others get
        /// their values in Awake, and an empty error hides the error label.
        /// </summary>
        private string ip, bind, port, code, fingerprint, error = "";
        /// <summary>
        /// Index of player two's character, kept in 0..GuestCount-1 by the check in Awake and the
        /// wrap in ChangeGuest.
        /// </summary>
        private int guestChoice;
        /// <summary>
        /// Also drives Session.MuteClientInput every frame, and a session fault forces it back to
        /// true.
        /// </summary>
        private bool visible = true;
        /// <summary>
        /// GUI.Window returns the dragged rectangle, and OnGUI stores it back here so the window
        /// stays where it was dragged.
        /// </summary>
        private Rect window = new Rect(20, 20, 560, 400);
        public DungeonSession Session { get; private set; }
        public bool IsSmoke { get; private set; }
        public bool UsesSeparateProfile { get; private set; }

        private void Awake()
        {
            Instance = this;
            // Unity keeps running frames while the game window is unfocused, so the link keeps
            // being polled when the other PC has focus.
            Application.runInBackground = true;
            string[] args = Environment.GetCommandLineArgs();
            var mode = Config.Bind("Profile", "SaveProfileMode", ProfilePolicy.SaveProfileMode.Auto, "Auto: manager profile uses separate LAN saves; direct Steam launch keeps normal saves. Normal: LAN disabled. LAN: always use LAN saves.").Value;
            // ProfilePolicy weighs the command line, the game root and the BepInEx root against
            // the configured mode; the tests show a BepInEx folder directly under the game root
            // gives the normal profile and one elsewhere gives LAN.
            UsesSeparateProfile = ProfilePolicy.UsesSeparateProfile(args, Paths.GameRootPath, Paths.BepInExRootPath, mode);
            // True when either switch appears anywhere in the arguments.
            IsSmoke = Array.IndexOf(args, "--gt-dungeon-smoke-host") >= 0 || Array.IndexOf(args, "--gt-dungeon-smoke-client") >= 0;
            // On the normal profile the window starts hidden, and if it is opened with Ctrl+P it
            // shows only the notice that LAN is disabled.
            visible = UsesSeparateProfile;
            if (UsesSeparateProfile)
            {
                // LAN launches never write the normal saves.
                string profile = Path.Combine(Paths.GameRootPath, "BepInEx/GungeonTogetherLAN/dungeon-profile");
                // Both save paths point to the same folder; CreateDirectory does nothing if the
                // folder already exists.
                Directory.CreateDirectory(profile); SaveManager.SavePath = profile; SaveManager.OldSavePath = profile;
            }
            // PatchAll applies the per-room seeding and the level-load hooks.
            harmony = new Harmony("com.gungeontogether.lan.dungeon-0.3.0"); harmony.PatchAll(typeof(DungeonPlugin).Assembly);
            ip = Config.Bind("LAN", "HostIP", "127.0.0.1", "Host's Radmin IPv4.").Value;
            bind = Config.Bind("LAN", "BindIP", "0.0.0.0", "Host's own Radmin IPv4 or all interfaces.").Value;
            // Kept as text for the text field; Connect parses it and checks its range again on
            // every attempt.
            port = Config.Bind("LAN", "Port", LanTransport.DefaultPort, "TCP port.").Value.ToString();
            guestChoice = Config.Bind("LAN", "GuestCharacter", 0, "Guest run character: 0 Cultist, 1 Pilot, 2 Marine, 3 Convict, 4 Hunter.").Value;
            // An out-of-range config value falls back to character 0 instead of being sent and
            // refused by the other side.
            if (!CharacterCatalog.ValidGuest(guestChoice)) guestChoice = 0;
            // Eight hex characters of a new GUID, so each launch proposes a fresh code within the
            // 6 to 64 characters the transport accepts; both PCs must enter the same code.
            code = Guid.NewGuid().ToString("N").Substring(0, 8); fingerprint = GameFingerprint();
            // The transport's clock is real time since startup, which keeps advancing when game
            // time is paused or scaled.
            transport = new LanTransport(() => Time.realtimeSinceStartup);
            transport.PacketReceived += Receive;
            // Every connection gets a fresh session; the guest tells the host its character at once.
            transport.ConnectedEvent += () => { if (Session != null) Session.Dispose(); Session = new DungeonSession(transport, gameObject, Log); if (!transport.IsHost) Session.ChooseGuest(guestChoice); Log("GT_DUNGEON_CONNECTED"); };
            // The session is told about the drop but kept, so its status and phase stay on screen
            // until a reconnect replaces it or the player returns to the foyer.
            transport.DisconnectedEvent += () => { if (Session != null) Session.Disconnected(); Log(transport.Status); };
            Log("GT_DUNGEON_READY 0.3.0; game=" + fingerprint);
            Log("GT_PROFILE_MODE " + (UsesSeparateProfile ? "LAN" : "NORMAL"));
        }

        /// <summary>
        /// Hashes each of the three files with SHA-256, writes the three 32-byte digests in a fixed
        /// order (96 bytes), hashes that buffer and returns 64 lowercase hex characters; a missing
        /// file makes File.OpenRead throw, which aborts Awake.
        /// </summary>
        private static string GameFingerprint()
        {
            string dir = Path.Combine(Paths.GameRootPath, "EtG_Data/Managed");
            using (MemoryStream all = new MemoryStream())
            using (SHA256 sha = SHA256.Create())
            {
                foreach (string file in new[] { "Assembly-CSharp.dll", "Assembly-CSharp-firstpass.dll", "UnityEngine.CoreModule.dll" })
                    using (FileStream fs = File.OpenRead(Path.Combine(dir, file))) { byte[] hash = sha.ComputeHash(fs); all.Write(hash, 0, hash.Length); }
                // BitConverter gives dash-separated upper-case pairs, so dashes are removed and
                // the text lowered to match on both PCs.
                return BitConverter.ToString(sha.ComputeHash(all.ToArray())).Replace("-", "").ToLowerInvariant();
            }
        }

        private void Update()
        {
            // Null if Awake has not reached the transport's creation.
            if (transport == null) return;
            // Ctrl+P toggles the window, with either Control key.
            if (Input.GetKeyDown(KeyCode.P) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) visible = !visible;
            transport.Poll();
            if (Session != null) { Session.MuteClientInput = visible; Session.Update(); }
            // Sends run after Poll and the session update so that replies and snapshots made this
            // frame go out without a frame of delay.
            transport.FlushPending();
            // A fault reopens the window so the status and error lines can be read.
            if (Session != null && Session.Phase == DungeonSession.RunPhase.Fault) visible = true;
        }

        // The guest draws the host's world here, after the frame's own updates.
        private void LateUpdate() { if (Session != null) Session.LateUpdate(); }

        private void Receive(byte[] bytes)
        {
            // Type 1 is a foyer frame of other builds; the session refuses types it does not know.
            if (bytes.Length == 0 || bytes[0] == 1 || Session == null) return;
            // A Level packet hides the window before the session handles it, matching StartHost
            // hiding it on the host side.
            if (bytes[0] == (byte)DungeonMessage.Level) visible = false;
            // The session throws IOException for packets that are empty, come from the wrong side
            // or hold out-of-range values.
            Session.Receive(bytes);
        }

        private void OnGUI()
        {
            if (transport == null || !visible) return;
            // Drawn only when visible; the returned rectangle keeps drags between frames.
            window = GUI.Window(27631, window, DrawWindow, "Gungeon Together 0.3.0 — shared dungeon");
        }

        private void DrawWindow(int id)
        {
            // On the normal profile, only the notice and the drag strip are drawn.
            if (!UsesSeparateProfile) { GUILayout.Label("Normal save profile is active; LAN is disabled in this launch."); GUI.DragWindow(new Rect(0, 0, 560, 20)); return; }
            GUILayout.Label("IPv4 of host"); ip = GUILayout.TextField(ip, 64); GUILayout.Label("Listen IPv4 on host"); bind = GUILayout.TextField(bind, 64);
            GUILayout.BeginHorizontal(); GUILayout.Label("TCP port", GUILayout.Width(70)); port = GUILayout.TextField(port, 5, GUILayout.Width(70)); GUILayout.Label("Session code", GUILayout.Width(95)); code = GUILayout.TextField(code, 64); GUILayout.EndHorizontal();
            // Saved so it can be restored after the gated controls, which leaves the disconnect
            // button and the status labels always usable.
            bool enabled = GUI.enabled;
            // HOST and JOIN are disabled while the transport is active, so a second connection
            // cannot be opened over the first.
            GUI.enabled = !transport.Active; GUILayout.BeginHorizontal(); if (GUILayout.Button("HOST")) Connect(true); if (GUILayout.Button("JOIN BY IP")) Connect(false); GUILayout.EndHorizontal();
            // The guest picks player two's character; the host shows the pick once it arrives.
            bool host = transport.Active && transport.IsHost;
            // Only the guest, or a PC not yet connected, may change the pick, and never during a
            // run.
            GUI.enabled = !host && (Session == null || !Session.InRun);
            GUILayout.BeginHorizontal(); GUILayout.Label("Player two", GUILayout.Width(80));
            if (GUILayout.Button("<", GUILayout.Width(30))) ChangeGuest(-1);
            // The host shows the guest's received pick or a waiting line; every other side shows
            // its own choice.
            GUILayout.Label(host ? (Session != null && Session.GuestChoiceReceived ? CharacterCatalog.Name(Session.GuestCharacter) : "friend is choosing") : CharacterCatalog.Name(guestChoice), GUILayout.Width(140));
            if (GUILayout.Button(">", GUILayout.Width(30))) ChangeGuest(1);
            GUILayout.EndHorizontal();
            // START needs a connected host whose guest pick has arrived and no run in progress.
            GUI.enabled = host && transport.Connected && Session != null && Session.GuestChoiceReceived && !Session.InRun;
            // StartHost throws on unmet conditions (for example "Connect two PCs in the foyer
            // first."); the message is shown and logged, and the window closes only on success.
            if (GUILayout.Button("START SYNCHRONIZED DUNGEON (host only)")) { try { Session.StartHost(); visible = false; error = ""; } catch (Exception ex) { error = ex.Message; Log(error); } }
            GUI.enabled = enabled;
            // Always enabled, because the saved GUI.enabled is restored just before it.
            if (GUILayout.Button("DISCONNECT / RETURN TO FOYER")) ReturnToFoyer();
            GUILayout.Label(transport.Status); if (Session != null) GUILayout.Label(Session.Status); if (error.Length != 0) GUILayout.Label(error);
            GUI.DragWindow(new Rect(0, 0, 560, 20));
        }

        private void ChangeGuest(int direction)
        {
            // Adding GuestCount keeps the sum non-negative before the modulo: if GuestCount is 5,
            // choice 0 with direction -1 gives (0 - 1 + 5) % 5 = 4, and choice 4 with +1 gives 0.
            guestChoice = (guestChoice + direction + CharacterCatalog.GuestCount) % CharacterCatalog.GuestCount;
            // Binding the same key returns the existing entry, and setting its Value stores the
            // pick so the next launch starts with it.
            Config.Bind("LAN", "GuestCharacter", 0, "Guest run character: 0 Cultist, 1 Pilot, 2 Marine, 3 Convict, 4 Hunter.").Value = guestChoice;
            // A live session is told at once, so a guest's change reaches the host before START.
            if (Session != null) Session.ChooseGuest(guestChoice);
        }

        private void Connect(bool host)
        {
            try
            {
                // Checks run in order: profile, port, foyer state, then the transport call; the
                // first failure becomes the window's error.
                if (!UsesSeparateProfile) throw new IOException("Normal save profile is active; start the LAN profile.");
                // Range 1..65535, so "70000" or any non-number fails here, as the start test
                // shows.
                int portNumber; if (!int.TryParse(port, out portNumber) || portNumber < 1 || portNumber > 65535) throw new IOException("Invalid TCP port.");
                // A primary player must already exist in the foyer, so a character must have been
                // chosen there.
                if (!GameManager.HasInstance || !GameManager.Instance.IsFoyer || GameManager.Instance.PrimaryPlayer == null) throw new IOException("Choose a character in the foyer before connecting.");
                // Host listens on the trimmed bind address and Join dials the trimmed host
                // address; both send the code and fingerprint, and argument errors such as a short
                // code land in error.
                if (host) transport.Host(bind.Trim(), portNumber, code, fingerprint); else transport.Join(ip.Trim(), portNumber, code, fingerprint);
                error = "";
            }
            catch (Exception ex) { error = ex.Message; }
        }

        private void ReturnToFoyer()
        {
            // Read before the session is disposed and cleared, because InRun cannot be asked
            // afterwards.
            bool wasRunning = Session != null && Session.InRun;
            if (Session != null) { Session.Dispose(); Session = null; }
            transport.Dispose(); error = "";
            // Only a run in progress sends the game back to character select; a lobby-only link
            // just closes.
            if (wasRunning && GameManager.HasInstance) GameManager.Instance.LoadCharacterSelect(false, true);
        }

        private void Log(string text) { Logger.LogInfo(text); }

        /// <summary>
        /// Releases in order: session, transport, Harmony patches, then the static instance, which
        /// the start test checks is null.
        /// </summary>
        private void OnDestroy() { if (Session != null) Session.Dispose(); if (transport != null) transport.Dispose(); if (harmony != null) harmony.UnpatchSelf(); Instance = null; }
    }
}
