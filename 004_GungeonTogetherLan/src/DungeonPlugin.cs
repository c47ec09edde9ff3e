using BepInEx;
using GungeonTogether.Networking;
using HarmonyLib;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace GungeonTogether.Lan {
[BepInPlugin("com.gungeontogether.lan", "Gungeon Together LAN Alpha", "0.4.0")]
[BepInIncompatibility("com.otherauthor.gungeontogether")]
public sealed class DungeonPlugin : BaseUnityPlugin {
    public static DungeonPlugin Instance;
    public DungeonSession Session { get; private set; }
    LanTransport transport;
    Harmony harmony; bool hostTab = true; string ip, bind, port, code, fingerprint;
    string error = "";
    bool clientMovementPrediction;
    Rect window = new Rect(36, 36, 620, 586);
    bool visible = true;
    readonly bool presentationProbe = Array.IndexOf(Environment.GetCommandLineArgs(), "--gt-presentation-probe") >= 0;
    static readonly Color Ink = new Color(.075f, .068f, .068f, .98f), Panel = new Color(.13f, .115f, .105f, 1), Border = new Color(.38f, .32f, .23f, 1), Gold = new Color(.79f, .66f, .39f, 1), Paper = new Color(.91f, .87f, .76f, 1), Muted = new Color(.61f, .59f, .53f, 1);
    RemotePlayerAvatar foyerAvatar; float nextPosition; uint foyerSequence;
    int guestChoice;
    string menuLanguage = "en"; bool pendingConnect, pendingHost, showNetworkDetails, showRunRules;
    float pendingConnectDeadline;
    PlayerController menuPlayer;
    internal RunRules LobbyRules = new RunRules();
    string smokeRole; bool profileCheck, profilePathChecked; string profileObservedPath;
    float smokeDeadline, smokeStarted, nextSmokeDiagnostic, nextControlsDiagnostic;
    bool smokeRunStarted, smokeLayout, smokeSnapshot, smokeMovePassed, smokeShotPassed, smokeCaptureRequested;
    AIActor smokeEnemy; float smokeEnemyHealth; bool smokeEnemyCreated, smokeDamagePassed, smokeSecondFloor;
    float smokeSecondFloorAt; bool smokeComplete;
    Vector3 smokeGuestStart; int smokeStartAmmo;
    DesktopSmoke desktopSmoke;
    float smokeLobbyAt; bool smokeFoyerPassed, smokeDesktopPassed, smokeMenuRequested, smokeMenuVisible;
    int smokePort = 27639;
    UnityEngine.Font menuFont; GUIStyle menuTitle, menuText, menuSmall, menuButton, menuField, menuValue;
    string L(string text) { return MenuLocalization.Get(menuLanguage, text); }
    void FollowGameLanguage() {
        string detected = MenuLocalization.FromGameLanguage(GameManager.Options == null ? null : GameManager.Options.CurrentLanguage.ToString());
        if (detected == menuLanguage) return;
        menuLanguage = detected;
        // Clearing the title style forces InitMenuStyles to rebuild every style on the next GUI
        // pass after the language changes.
        menuTitle = null;
    }

    void InitMenuStyles(){
        if(menuTitle!=null)return;
        // The font is created once and kept across style rebuilds. The first installed family in
        // the list is used, with a CJK-capable face tried first.
        if(menuFont==null)menuFont=UnityEngine.Font.CreateDynamicFontFromOSFont(new string[]{"Microsoft YaHei","Segoe UI","Arial"},18);
        menuTitle=TextStyle(25,Gold,TextAnchor.MiddleLeft);menuText=TextStyle(16,Paper,TextAnchor.UpperLeft);
        menuSmall=TextStyle(13,Muted,TextAnchor.UpperLeft);menuValue=TextStyle(19,Paper,TextAnchor.MiddleCenter);
        menuButton=TextStyle(16,Paper,TextAnchor.MiddleCenter);
        menuField=new GUIStyle(GUI.skin.textField){font=menuFont,fontSize=18,padding=new RectOffset(10,8,7,5)};
        foreach(GUIStyle s in new[]{menuTitle,menuText,menuSmall,menuValue,menuButton})s.font=menuFont;
        menuField.normal.textColor=Paper;menuField.focused.textColor=Paper;
        menuField.normal.background=Texture2D.whiteTexture;menuField.focused.background=Texture2D.whiteTexture;
    }
    static GUIStyle TextStyle(int size,Color color,TextAnchor anchor){
        return new GUIStyle(GUI.skin.label){fontSize=size,normal={textColor=color},alignment=anchor,wordWrap=true,
            padding=new RectOffset(0,0,0,0)};
    }
    static void Fill(Rect rect,Color color){var old=GUI.color;GUI.color=color;GUI.DrawTexture(rect,Texture2D.whiteTexture);GUI.color=old;}
    static void Frame(Rect rect,Color fill,Color edge){Fill(rect,edge);Fill(new Rect(rect.x+2,rect.y+2,rect.width-4,rect.height-4),fill);}
    bool MenuButton(Rect rect,string text,bool enabled,bool accent){
        bool hover=enabled&&rect.Contains(Event.current.mousePosition);
        Color edge=accent?Gold:Border, fill=hover?new Color(.25f,.215f,.155f):Panel;
        Frame(rect,fill,enabled?edge:new Color(.22f,.205f,.18f));
        // The shared button style is recoloured per call, and its normal colour is put back at the
        // end, so later buttons in the same frame start from the default.
        var s=menuButton;var old=s.normal.textColor;
        s.normal.textColor=enabled?(accent?Gold:Paper):Muted;s.hover.textColor=s.active.textColor=s.focused.textColor=s.normal.textColor;
        // The button is drawn with no text and the label is drawn on top, so disabled buttons
        // still show their text in the muted colour instead of Unity's greyed style.
        bool wasEnabled=GUI.enabled;GUI.enabled=enabled;bool pressed=GUI.Button(rect,"",s);GUI.enabled=wasEnabled;
        GUI.Label(rect,text,s);s.normal.textColor=old;return pressed;
    }
    string MenuField(Rect rect,string value,int length,bool enabled){
        Frame(rect,new Color(.055f,.050f,.050f),Border);
        var old=GUI.backgroundColor;GUI.backgroundColor=new Color(.055f,.050f,.050f);
        bool wasEnabled=GUI.enabled;GUI.enabled=enabled;
        string result=GUI.TextField(new Rect(rect.x+2,rect.y+2,rect.width-4,rect.height-4),value,length,menuField);
        GUI.enabled=wasEnabled;GUI.backgroundColor=old;return result;
    }

    void OnGUI() {
        if (transport == null) return;
        if (Session != null && Session.Mirroring && InventoryBook.BookOpen) InventoryBook.DrawCaption(Session);
        // During self-tests the menu is drawn only while the menu screenshot coroutine is showing
        // it.
        if (IsSmoke && !smokeMenuVisible) return;
        FollowGameLanguage();
        InitMenuStyles();
        if (!visible) {
            if (pendingConnect) GUI.Label(new Rect(14, 12, Mathf.Min(Screen.width - 28, 600), 44), L("Choose a character in the foyer before connecting."), menuText);
            return;
        }
        Matrix4x4 oldMatrix = GUI.matrix;
        // Scale is fitted so the 620x586 window plus margins (692x642 virtual pixels) fits the
        // screen. It never enlarges above 1 and never shrinks below 0.4, so on a 1280x540 screen
        // it is 540/642 ≈ 0.84.
        float scale = Mathf.Min(1f, Mathf.Min(Screen.width / 692f, Screen.height / 642f));
        scale = Mathf.Max(.4f, scale);
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
        try {
            float virtualWidth = Screen.width / scale, virtualHeight = Screen.height / scale;
            // Clamping happens in virtual (scaled) coordinates so the window stays 8 pixels inside
            // the screen after scaling. Max(8, …) keeps the range valid when the screen is smaller
            // than the window.
            window.x = Mathf.Clamp(window.x, 8, Mathf.Max(8, virtualWidth - window.width - 8));
            window.y = Mathf.Clamp(window.y, 8, Mathf.Max(8, virtualHeight - window.height - 8));
            window = GUI.Window(27631, window, DrawMenu, "", GUIStyle.none);
        } finally { GUI.matrix = oldMatrix; }
    }

    void DrawMenu(int id) {
        Fill(new Rect(6,6,614,580), new Color(0,0,0,.5f));
        Frame(new Rect(0,0,614,580), Ink, Border);Fill(new Rect(6,6,602,2),Gold);
        Fill(new Rect(26,26,12,23),Gold);Fill(new Rect(28,21,8,5),Gold);Fill(new Rect(24,50,16,3),Border);
        GUI.Label(new Rect(55,18,480,39),"GUNGEON TOGETHER",menuTitle);
        GUI.Label(new Rect(55,59,490,23),L("NETWORK CO-OP")+" / LAN 0.4.0 · ALPHA",menuSmall);
        if(MenuButton(new Rect(550,23,36,32),"X",true,false))visible=false;
        if(!UsesSeparateProfile){
            GUI.Label(new Rect(28,113,558,130),L("Normal saves are active.\n\nFor co-op, use Start Modded in a separate mod profile."),menuText);
            GUI.Label(new Rect(28,480,558,44),L("Close menu: Esc or Ctrl+P"),menuSmall);
            GUI.DragWindow(new Rect(0,0,540,82));DrawMenuCursor();return;
        }
        if(showRunRules){DrawRunRules();DrawMenuCursor();return;}
        // While connected the tab follows the real role, so a joined player cannot switch to the
        // host view.
        if(transport.Active)hostTab=transport.IsHost;
        if(MenuButton(new Rect(28,99,272,37),L("HOST"),!transport.Active&&!pendingConnect,hostTab))hostTab=true;
        if(MenuButton(new Rect(314,99,272,37),L("JOIN"),!transport.Active&&!pendingConnect,!hostTab))hostTab=false;
        GUI.Label(new Rect(28,152,558,23),hostTab?L("Listen address"):L("Host Radmin / LAN IPv4"),menuSmall);
        if(hostTab)bind=MenuField(new Rect(28,177,558,38),bind,64,!transport.Active);
        else ip=MenuField(new Rect(28,177,558,38),ip,64,!transport.Active);
        GUI.Label(new Rect(28,225,105,20),L("TCP port"),menuSmall);GUI.Label(new Rect(150,225,436,20),L("Room code - use the same code on both PCs"),menuSmall);
        port=MenuField(new Rect(28,250,105,38),port,5,!transport.Active);code=MenuField(new Rect(150,250,436,38),code,64,!transport.Active);
        Frame(new Rect(28,306,558,88),Panel,Border);GUI.Label(new Rect(44,317,525,20),L("PLAYER TWO · RUN CHARACTER"),menuSmall);
        bool guestChoiceEnabled=!hostTab&&(Session==null||!Session.InRun);
        // The host shows the hero the guest reported; the guest shows its own local choice.
        int displayedGuest=hostTab&&Session!=null?Session.GuestCharacter:guestChoice;
        if(hostTab&&(Session==null||!Session.GuestChoiceReceived))GUI.Label(new Rect(44,348,525,32),L("Your friend chooses a hero on their PC"),menuText);
        else{
            if(MenuButton(new Rect(44,344,42,34),"<",guestChoiceEnabled,false))ChangeGuest(-1);
            GUI.Label(new Rect(98,343,391,35),L(CharacterCatalog.Name(displayedGuest)),menuValue);
            if(MenuButton(new Rect(528,344,42,34),">",guestChoiceEnabled,false))ChangeGuest(1);
        }
        if(!transport.Active){
            if(MenuButton(new Rect(28,410,558,43),pendingConnect?L("Entering the Breach..."):(hostTab?L("CREATE ROOM"):L("JOIN BY IP")),!pendingConnect,true))Connect(hostTab);
        }else{
            // Start is only possible for a connected host after the guest's hero choice has
            // arrived and before a run has begun.
            bool ready=transport.IsHost&&transport.Connected&&Session!=null&&Session.GuestChoiceReceived&&!Session.InRun;
            string button=!transport.Connected?L("WAITING FOR CONNECTION…"):(Session!=null&&Session.InRun?L("RUN STARTED"):(transport.IsHost?L("START RUN"):L("WAITING FOR HOST TO START…")));
            if(MenuButton(new Rect(28,410,558,43),button,ready,true)){
                try{ClearAvatar();Session.StartHost();visible=false;error="";}
                catch(Exception exception){error=exception.Message;Log(error);}
            }
        }
        string healthy=L("Connected")+" · RTT "+transport.RoundTripMilliseconds.ToString("0")+" ms · "+L("smoothing")+" "+(Session==null?40:Session.SmoothingMilliseconds).ToString("0")+" ms";
        if(Session!=null&&Session.Mirroring)healthy+=" · "+L("response")+" "+Session.InputLatencyMs.ToString("0")+" ms";
        string status=error.Length>0?L(error):(transport.Connected?healthy:(transport.Active?L("Check the address and room code on both PCs."):(hostTab?L("Share your Radmin / LAN IPv4 and room code with your friend.") : L("Both players must be on the same LAN or Radmin network."))));
        // While a run is loading or faulted, the session's own status replaces the generic
        // connection text unless an error is set.
        if(error.Length==0&&Session!=null&&Session.InRun&&Session.Phase!=DungeonSession.RunPhase.Running)status=Session.Status;
        if(showNetworkDetails){
            status=(transport.Connected?healthy+" · queue "+(transport.PendingBytes/1024)+" KiB\n":transport.Status+"\n")+
                (Session==null?"":Session.Status)+(error.Length==0?"":"\n"+error);
        }
        if(showNetworkDetails&&Session!=null&&Session.MovementBlockReason.Length>0)
            status+="\nPlayer two controls: "+Session.MovementBlockReason;
        GUI.Label(new Rect(28,465,558,54),status,menuSmall);
        if(MenuButton(new Rect(28,534,218,30),L("DISCONNECT / FOYER"),pendingConnect||transport.Active||(Session!=null&&Session.InRun),false))ReturnToFoyer();
        if(MenuButton(new Rect(256,534,100,30),L("DETAILS"),true,false))showNetworkDetails=!showNetworkDetails;
        if(MenuButton(new Rect(470,534,116,30),L("CLOSE · Esc"),true,false))visible=false;
        if(MenuButton(new Rect(366,534,94,30),L("RULES"),true,false))showRunRules=true;
        GUI.DragWindow(new Rect(0,0,390,82));DrawMenuCursor();
    }
    void DrawRunRules(){
        GUI.Label(new Rect(28,103,558,28),L("RUN RULES"),menuValue);
        GUI.Label(new Rect(28,139,558,44),L("The host chooses before the run. Both PCs use these rules."),menuSmall);
        RunRules r=Session!=null?Session.Rules:LobbyRules;
        // Rules can be edited by the host before connecting, or by the session host before the run
        // starts; the guest always sees them read-only.
        bool editable=!pendingConnect&&(Session==null?(hostTab&&!transport.Active):(Session.IsHost&&!Session.InRun));
        bool changed=RuleRow(188,L("Separate money"),L("Enemy money goes to the last attacker. Boss money is split equally. Other coins go to the collector."),ref r.SeparateMoney,editable);
        changed|=RuleRow(286,L("Separate keys"),L("Each player keeps and spends their own keys."),ref r.SeparateKeys,editable);
        changed|=RuleRow(370,L("Personal chests and shops"),L("Open your own chest with your own payment and independent random loot. Shop stock is separate."),ref r.PersonalLoot,editable);
        GUI.Label(new Rect(28,470,558,55),L("Special quest chests, mimics and unlock shops keep native shared rules. Personal chests cannot be broken."),menuSmall);
        if(changed){
            // A copy is stored so later edits to the session's rules object do not change the
            // lobby defaults. The same three keys are rewritten to config, so the choice survives
            // a restart.
            LobbyRules=r.Copy();
            Config.Bind("RunRules","SeparateMoney",false,"Credit enemy money to the last attacking player; split boss money.").Value=r.SeparateMoney;
            Config.Bind("RunRules","SeparateKeys",false,"Separate keys for each player.").Value=r.SeparateKeys;
            Config.Bind("RunRules","PersonalLoot",false,"Separate ordinary chest openings and run shop purchases.").Value=r.PersonalLoot;
            if(Session!=null)Session.SetRules(r);
        }
        if(MenuButton(new Rect(28,534,558,30),L("BACK"),true,false))showRunRules=false;
        GUI.DragWindow(new Rect(0,0,390,82));
    }
    bool RuleRow(float y,string title,string help,ref bool value,bool editable){
        GUI.Label(new Rect(28,y,425,28),title,menuText);
        bool pressed=MenuButton(new Rect(474,y-3,112,32),L(value?"ON":"OFF"),editable,value);
        if(pressed)value=!value;
        GUI.Label(new Rect(28,y+32,558,60),help,menuSmall);
        return pressed;
    }

    void DrawMenuCursor(){
        // The cursor is painted only on repaint events and only inside the window, with a
        // one-pixel shadow drawn first beneath the cross.
        if(Event.current.type!=EventType.Repaint)return;
        Vector2 p=Event.current.mousePosition;
        if(!new Rect(0,0,614,580).Contains(p))return;
        float x=Mathf.Round(p.x),y=Mathf.Round(p.y);
        Color shadow=new Color(.025f,.020f,.015f);
        Fill(new Rect(x-7,y-2,15,5),shadow);Fill(new Rect(x-2,y-7,5,15),shadow);
        Fill(new Rect(x-6,y-1,13,3),Paper);Fill(new Rect(x-1,y-6,3,13),Paper);
        Fill(new Rect(x-1,y-1,3,3),Gold);
    }

    void ChangeGuest(int direction){
        // Adding 5 before the modulo keeps the index in 0..4 when stepping left from 0: (0 - 1 +
        // 5) % 5 = 4. The count of 5 must match the five heroes listed in the config description.
        guestChoice=(guestChoice+direction+CharacterCatalog.GuestCount)%CharacterCatalog.GuestCount;
        Config.Bind("LAN","GuestCharacter",0,"Guest run character: 0 Cultist, 1 Pilot, 2 Marine, 3 Convict, 4 Hunter.").Value=guestChoice;
        if(Session!=null)Session.ChooseGuest(guestChoice);
    }
    public void OpenMenu(){visible=true;}

    public bool IsSmoke{get{return smokeRole!=null||profileCheck;}}
    public bool UsesSeparateProfile{get;private set;}

    void Awake(){
        Instance=this;
        clientMovementPrediction=Config.Bind(
            "Network","ClientMovementPrediction",true,
            "Bounded visual prediction for normal guest walking. Disable to retain the fast authoritative player stream without speculative movement.").Value;
        // The game keeps running while unfocused, so the network keeps being polled when the other
        // player's window has focus.
        Application.runInBackground=true;
        ProfilePolicy.SaveProfileMode mode=Config.Bind("Profile","SaveProfileMode",
            ProfilePolicy.SaveProfileMode.Auto,"Auto: manager profile uses separate LAN saves; direct Steam launch keeps normal saves. Normal: LAN disabled. LAN: always use LAN saves.").Value;
        UsesSeparateProfile=ProfilePolicy.UsesSeparateProfile(Environment.GetCommandLineArgs(),BepInEx.Paths.GameRootPath,BepInEx.Paths.BepInExRootPath,mode);
        foreach(string argument in Environment.GetCommandLineArgs()) {
            if(argument=="--gt-dungeon-smoke-host")smokeRole="host";
            if(argument=="--gt-dungeon-smoke-client")smokeRole="client";
            if(argument=="--gt-profile-check")profileCheck=true;
        }
        // The menu starts hidden in normal play and opens at start only for a presentation probe
        // in a separate profile.
        visible=presentationProbe&&UsesSeparateProfile&&!profileCheck;
        if(UsesSeparateProfile&&!IsSmoke){
            string path=Path.Combine(BepInEx.Paths.GameRootPath,"BepInEx/GungeonTogetherLAN/dungeon-profile");
            try{ProfileDisplayPolicy.Initialize(Application.persistentDataPath,path,Log);}
            catch(Exception failure){Logger.LogWarning("LAN display settings could not be initialized: "+failure.Message);}
            // Save paths are redirected before the game loads any save, so co-op progress never
            // touches the normal profile.
            Directory.CreateDirectory(path);SaveManager.SavePath=path;SaveManager.OldSavePath=path;
        }
        if(IsSmoke){
            GameManager.AUDIO_ENABLED=false;AudioListener.pause=true;AudioListener.volume=0;
            string path=Path.Combine(BepInEx.Paths.GameRootPath,"BepInEx/GungeonTogetherLAN/dungeon-profile");
            // A profile check leaves the path to the mode under test (it isolates itself after checking).
            if(smokeRole!=null){Directory.CreateDirectory(path);SaveManager.SavePath=path;SaveManager.OldSavePath=path;}
            desktopSmoke=gameObject.AddComponent<DesktopSmoke>();
        }
        if(smokeRole!=null){
            // The smoke path needs a real foyer room within a bounded wait. The
            // ordinary game retains its native title/intro behavior.
            Foyer.DoIntroSequence=false;Foyer.DoMainMenu=false;visible=false;
            smokeDeadline=Time.realtimeSinceStartup+150;
        }
        harmony=new Harmony("com.gungeontogether.lan.dungeon-0.4.0");
        try{harmony.PatchAll(typeof(DungeonPlugin).Assembly);}
        catch(Exception failure){if(IsSmoke){Log("GT_DUNGEON_SMOKE_FAIL: patch initialization: "+failure);Application.Quit();}throw;}
#if GT_RUN_OWNERSHIP
        NativeRunOwnership.InitializeOptionalCompatibility(harmony,Log);
#endif
        menuLanguage="en";
        LobbyRules.SeparateMoney=Config.Bind("RunRules","SeparateMoney",false,"Credit enemy money to the last attacking player; split boss money.").Value;
        LobbyRules.SeparateKeys=Config.Bind("RunRules","SeparateKeys",false,"Separate keys for each player.").Value;
        LobbyRules.PersonalLoot=Config.Bind("RunRules","PersonalLoot",false,"Separate ordinary chest openings and run shop purchases.").Value;
        ip=Config.Bind("LAN","HostIP","127.0.0.1","Host's Radmin IPv4.").Value;
        bind=Config.Bind("LAN","BindIP","0.0.0.0","Host's own Radmin IPv4 or all interfaces.").Value;
        port=Config.Bind("LAN","Port",LanTransport.DefaultPort,"TCP port.").Value.ToString();
        guestChoice=Config.Bind("LAN","GuestCharacter",0,"Guest run character: 0 Cultist, 1 Pilot, 2 Marine, 3 Convict, 4 Hunter.").Value;
        // A stored value out of range falls back to hero 0.
        if(!CharacterCatalog.ValidGuest(guestChoice))guestChoice=0;
        foreach(string argument in Environment.GetCommandLineArgs()){
            int smokeCharacter;
            if(smokeRole!=null&&argument.StartsWith("--gt-smoke-character=",StringComparison.Ordinal)&&
                int.TryParse(argument.Substring("--gt-smoke-character=".Length),out smokeCharacter)&&
                CharacterCatalog.ValidGuest(smokeCharacter))
                guestChoice=smokeCharacter;
            int candidate;
            // Only ports 1024..65535 are accepted for tests; anything else keeps the default
            // 27639.
            if(smokeRole!=null&&argument.StartsWith("--gt-smoke-port=",StringComparison.Ordinal)&&
                int.TryParse(argument.Substring("--gt-smoke-port=".Length),out candidate)&&candidate>=1024&&candidate<=65535)
                smokePort=candidate;
        }
        // A fresh 8-hex-character room code is made on every start; the player can still edit it
        // before connecting.
        code=Guid.NewGuid().ToString("N").Substring(0,8);
        fingerprint=GameFingerprint();
        transport=new LanTransport(()=>Time.realtimeSinceStartup);
        transport.PacketReceived+=Receive; transport.ConnectedEvent+=()=>{
            // Each new connection replaces any earlier session and restarts the foyer sequence, so
            // stale state from a previous peer does not carry over.
            ClearAvatar();foyerSequence=0;
            if(Session!=null)Session.Dispose();
            Session=new DungeonSession(transport,gameObject,Log);
            Session.EnableMovementPrediction=clientMovementPrediction;
            // Rules are pushed only by the host, and the hero choice only by the guest.
            if(transport.IsHost)Session.SetRules(LobbyRules);
            if(!transport.IsHost)Session.ChooseGuest(guestChoice);
            Log("GT_DUNGEON_CONNECTED");
        };
        transport.DisconnectedEvent+=()=>{ClearAvatar();if(Session!=null)Session.Disconnected(transport.Status);Log(transport.Status);};
        Log("GT_DUNGEON_READY 0.4.0; buffered rendering, character selection; game="+fingerprint);
        Log("GT_PROFILE_MODE "+(UsesSeparateProfile?"LAN":"NORMAL"));
        RuntimeDisplayRestore.Attach(gameObject,Log);
    }
    /// <summary>
    /// Both PCs must hash the same three game assemblies to the same value. Each file is hashed
    /// separately, the digests are joined in fixed order and hashed again, so the order of the name
    /// list is part of the result. A missing file throws from Awake.
    /// </summary>
    static string GameFingerprint(){
        string managed=Path.Combine(BepInEx.Paths.GameRootPath,"EtG_Data/Managed");
        var fixedCoreNames=new[]{"Assembly-CSharp.dll","Assembly-CSharp-firstpass.dll","UnityEngine.CoreModule.dll"};
        using(var all=new MemoryStream())using(var sha=System.Security.Cryptography.SHA256.Create()){
            foreach(string name in fixedCoreNames)
                using(var stream=File.OpenRead(Path.Combine(managed,name))){
                    byte[] part=sha.ComputeHash(stream);all.Write(part,0,part.Length);
                }
            return BitConverter.ToString(sha.ComputeHash(all.ToArray())).Replace("-","").ToLowerInvariant();
        }
    }
    /// <summary>
    /// Called from outside Update so the host drains guest packets at the point the native input
    /// read happens; it only polls while hosting a running, non-loading run, so the foyer and
    /// loading screens keep the ordinary Update poll.
    /// </summary>
    internal void PollBeforeNativeInput(){
        // During a run, the gate must happen after Unity's base input update and
        // before the game traverses its input devices.
        if(transport!=null&&transport.Connected&&Session!=null&&Session.IsHost&&
            Session.Phase==DungeonSession.RunPhase.Running&&!GameManager.Instance.IsLoadingLevel)
            transport.Poll();
    }

    void Update(){
        if(transport==null)return;
        // Keep manager Ctrl+P and Escape usable.
        if(Input.GetKeyDown(KeyCode.P)&&(Input.GetKey(KeyCode.RightControl)||Input.GetKey(KeyCode.LeftControl)))visible=!visible;
        if(visible&&Input.GetKeyDown(KeyCode.Escape))visible=false;
        MainMenuEntry.Update();
        if(pendingConnect){
            // Connect waits up to 120 seconds for the title screen to hand over to a foyer with a
            // player, then runs the deferred host or join request.
            if(Time.realtimeSinceStartup>pendingConnectDeadline){
                pendingConnect=false;error="Foyer loading timed out.";
            }else if(Foyer.DoMainMenu){
                LeaveTitle();
            }
            else if(GameManager.HasInstance&&!GameManager.Instance.IsLoadingLevel&&
                GameManager.Instance.IsFoyer&&GameManager.Instance.PrimaryPlayer!=null&&!Foyer.DoMainMenu){
                pendingConnect=false;Connect(pendingHost);visible=true;
            }
        }
        UpdateMenuInput();
        // Order matters: menu input is settled first, then packets are read, the session updates,
        // and queued bytes are flushed.
        transport.Poll();
        if(Session!=null){
            // Guest input is muted while the menu is open so typing into fields does not move the
            // character.
            Session.MuteClientInput=visible;
            Session.Update();
        }
        transport.FlushPending();
        if(Session!=null&&Session.Phase==DungeonSession.RunPhase.Fault&&smokeRole==null)visible=true;
        if(profileCheck){TickProfileCheck();return;}
        if(smokeRole!=null)TickSmoke();
        // Foyer positions are sent only outside a run, at most every 0.05 seconds (about 20 per
        // second), as a latest-only packet.
        if(Session!=null&&Session.InRun)return;
        if(transport.Connected&&Time.realtimeSinceStartup>=nextPosition){
            nextPosition=Time.realtimeSinceStartup+.05f;
            GameManager manager=FindObjectOfType<GameManager>();
            if(manager!=null&&manager.IsFoyer&&manager.PrimaryPlayer!=null&&manager.PrimaryPlayer.sprite!=null){
                PlayerController player=manager.PrimaryPlayer;
                Vector3 position=player.sprite.transform.position;
                Vector3 scale=player.sprite.transform.lossyScale;
                transport.SendLatest(new LanPlayerState{InFoyer=true,Sequence=++foyerSequence,SentAt=Time.realtimeSinceStartup,
                    X=position.x,Y=position.y,Z=position.z,Height=player.sprite.HeightOffGround,
                    ScaleX=scale.x*player.sprite.scale.x,ScaleY=scale.y*player.sprite.scale.y,
                    Rotation=player.sprite.transform.eulerAngles.z,
                    SpriteId=player.sprite.spriteId,FlipX=player.sprite.FlipX,
                    Collection=player.sprite.Collection.name,
                    CollectionGuid=player.sprite.Collection.spriteCollectionGUID??"",
                    Character=CharacterCatalog.FromIdentity(player.characterIdentity.ToString())
                }.Encode());
            }
        }transport.FlushPending();
    }

    /// <summary>
    /// Packet type is the first byte: 1 is a foyer position, 3 also hides the menu and clears the
    /// foyer avatar, and every other non-empty packet goes to the session only when one exists.
    /// </summary>
    void Receive(byte[] bytes) {
        if(bytes.Length==0)return;
        if(bytes[0]==1){
            // The run is two players only. A stale foyer packet must never
            // reopen an avatar after the dungeon has replaced the room.
            if(Session!=null&&Session.InRun)return;
            LanPlayerState state=LanPlayerState.Decode(bytes);GameManager manager=FindObjectOfType<GameManager>();
            if(!state.InFoyer||manager==null||!manager.IsFoyer||manager.PrimaryPlayer==null)return;
            if(foyerAvatar==null){
                // The avatar id is the other side's player number: a host draws the guest as 2 and
                // a guest draws the host as 1.
                foyerAvatar=RemotePlayerAvatar.Create(transport.IsHost?2UL:1UL,new Vector2(state.X,state.Y),state.Rotation);
            }
            foyerAvatar.Apply(state);
            return;
        }
        if(Session!=null){
            if(bytes[0]==(byte)DungeonMessage.Level){ClearAvatar();visible=false;}
            Session.Receive(bytes);
        }
    }
    void ClearAvatar(){if(foyerAvatar!=null)Destroy(foyerAvatar.gameObject);foyerAvatar=null;}
    void LateUpdate(){if(Session!=null)Session.LateUpdate();}
    void UpdateMenuInput(){
        PlayerController current=GameManager.HasInstance?GameManager.Instance.PrimaryPlayer:null;
        // The menu input override is removed when the player object changes, the menu closes, or
        // the profile is not separate; it is added only for a real (non-test) separate profile.
        if(menuPlayer!=null&&(menuPlayer!=current||!visible||!UsesSeparateProfile))menuPlayer.ClearInputOverride("GT_Menu");
        menuPlayer=current;
        if(menuPlayer!=null&&visible&&UsesSeparateProfile&&!IsSmoke)menuPlayer.SetInputOverride("GT_Menu");
    }

    void Connect(bool host) {
        try {
            if(!UsesSeparateProfile)throw new IOException("Use Start Modded in a separate mod profile; normal saves are active.");
            // A port outside 1..65535 or non-numeric text is rejected before any socket is opened.
            int parsedPort; if(!int.TryParse(port,out parsedPort)||parsedPort<1||parsedPort>65535)throw new IOException("Invalid TCP port.");
            GameManager current=FindObjectOfType<GameManager>();
            // From the title screen, connecting is deferred: a new game is started and Update
            // completes the connect once the foyer is ready.
            if(current!=null&&Foyer.DoMainMenu){
                if(FindObjectOfType<MainMenuFoyerController>()==null)throw new IOException("Wait for the title screen to finish loading.");
                pendingHost=host;pendingConnect=true;pendingConnectDeadline=Time.realtimeSinceStartup+120;error="Entering the Breach...";
                LeaveTitle();return;
            }
            if(current==null||!current.IsFoyer||current.PrimaryPlayer==null)throw new IOException("Choose a character in the foyer before connecting.");
            if(host)transport.Host(bind.Trim(),parsedPort,code,fingerprint);
            else transport.Join(ip.Trim(),parsedPort,code,fingerprint);
            error="";
        }
        catch(Exception exception){pendingConnect=false;error=exception.GetBaseException().Message;Log("GT_CONNECT_ERROR "+exception);}
    }

    void LeaveTitle(){
        MainMenuFoyerController controller=FindObjectOfType<MainMenuFoyerController>();
        if(controller==null)return;
        // The title's private new-game handler is called by reflection with the new-game button as
        // sender.
        AccessTools.Method(typeof(MainMenuFoyerController),"OnNewGameSelected").Invoke(controller,new object[]{controller.NewGameButton,null});
        if(!Foyer.DoMainMenu)visible=false;
    }
    void ReturnToFoyer(){
        bool wasInRun=Session!=null&&Session.InRun;
        if(Session!=null){Session.Dispose();Session=null;}
        pendingConnect=false;transport.Dispose();ClearAvatar();error="";
        // Disposing the session and transport comes first; only a player who was in a run is sent
        // back to character select.
        if(wasInRun&&GameManager.HasInstance)GameManager.Instance.LoadCharacterSelect(false,true);
    }
    internal void Log(string text){Logger.LogInfo(text);if(smokeRole!=null)File.AppendAllText(Path.Combine(BepInEx.Paths.GameRootPath,"dungeon-smoke-"+smokeRole+".txt"),text+"\n");}

    internal void ProfileInitialized(){
        if(!profileCheck||profilePathChecked)return;
        // Paths are normalised and trailing separators trimmed so the comparison ignores form; the
        // compare is case-insensitive.
        profilePathChecked=true;profileObservedPath=Path.GetFullPath(SaveManager.SavePath).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        string expected=UsesSeparateProfile?Path.Combine(BepInEx.Paths.GameRootPath,
            "BepInEx/GungeonTogetherLAN/dungeon-profile"):Application.persistentDataPath;
        expected=Path.GetFullPath(expected).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);bool pass=string.Equals(profileObservedPath,expected,StringComparison.OrdinalIgnoreCase);
        string isolated=Path.Combine(BepInEx.Paths.GameRootPath,"BepInEx/GungeonTogetherLAN/profile-check-fixture");
        Directory.CreateDirectory(isolated);
        // After the check, saves are moved to a throwaway fixture folder so the check's load test
        // cannot write to either real profile.
        SaveManager.SavePath=isolated;SaveManager.OldSavePath=isolated;
        string result="GT_PROFILE_PATH_"+(pass?"PASS":"FAIL")+" mode="+(UsesSeparateProfile?"LAN":"NORMAL");
        File.WriteAllText(Path.Combine(BepInEx.Paths.GameRootPath,"profile-check-result.txt"),result+"\n");Logger.LogInfo(result);
    }

    void TickProfileCheck(){
        if(!profilePathChecked||!GameManager.HasInstance||GameManager.Instance.IsLoadingLevel)return;
        string result=Path.Combine(BepInEx.Paths.GameRootPath,"profile-check-result.txt");
        // The game-ready marker makes the save load test run once per result file.
        if(File.ReadAllText(result).IndexOf("GT_PROFILE_GAME_READY",StringComparison.Ordinal)<0){
            GameStatsManager stats;
            bool loaded=SaveManager.Load(SaveManager.GameSave,out stats);
            File.AppendAllText(result,"GT_PROFILE_SAVE_LOAD_"+(loaded&&stats!=null?"PASS":"FAIL")+"\n");
            File.AppendAllText(result,"GT_PROFILE_GAME_READY\n");Logger.LogInfo("GT_PROFILE_GAME_READY");
        }
    }

    void TickSmoke(){if(smokeComplete)return;try{
        if(Time.realtimeSinceStartup>smokeDeadline)throw new IOException("Smoke timed out: "+(Session==null?transport.Status:Session.Status));
        GameManager manager=FindObjectOfType<GameManager>();
        // Nothing is tested while the dungeon is generating or a level is loading.
        if(manager==null||manager.Dungeon==null||Dungeonator.Dungeon.IsGenerating||manager.IsLoadingLevel)return;
        if(desktopSmoke!=null&&desktopSmoke.Verified&&!smokeDesktopPassed){
            smokeDesktopPassed=true;
            Log("GT_DESKTOP_SAFE_PASS fullscreen="+Screen.fullScreen+" size="+Screen.width+"x"+Screen.height+
                " cursor="+Cursor.lockState+" background="+Application.runInBackground);
        }
        if(Time.realtimeSinceStartup>=nextSmokeDiagnostic){nextSmokeDiagnostic=Time.realtimeSinceStartup+5;
            Log("GT_SMOKE_STATE foyer="+manager.IsFoyer+" loading="+manager.IsLoadingLevel+" generating="+
                Dungeonator.Dungeon.IsGenerating+" player="+(manager.PrimaryPlayer!=null)+" scene="+(manager.GetLastLoadedLevelDefinition()==null?"null":manager.GetLastLoadedLevelDefinition().dungeonSceneName));
        }if(!InControl.InputManager.IsSetup)typeof(InControl.InputManager).GetMethod("SetupInternal",BindingFlags.Static|BindingFlags.NonPublic).Invoke(null,null);
        if(manager.IsFoyer&&manager.PrimaryPlayer==null){
            // With no player in the foyer, the test spawns one in the centre of the first room:
            // character 1 for the host, 4 for the client.
            GameObject prefab=NativeWorld.CharacterPrefab(smokeRole=="host"?1:4);
            GameManager.PlayerPrefabForNewGame=prefab;
            var room=manager.Dungeon.data.rooms[0];
            Vector3 position=new Vector3(room.area.basePosition.x+room.area.dimensions.x/2f,room.area.basePosition.y+room.area.dimensions.y/2f,0);
            manager.PrimaryPlayer=Instantiate<GameObject>(prefab,position,Quaternion.identity).GetComponent<PlayerController>();
            manager.PrimaryPlayer.PlayerIDX=0;manager.PrimaryPlayer.ForceChangeRoom(room);
        }
        if(!transport.Active&&Session==null){
            if(smokeRole=="host")transport.Host("127.0.0.1",smokePort,"dungeon-smoke",fingerprint);
            else transport.Join("127.0.0.1",smokePort,"dungeon-smoke",fingerprint);
            Log("GT_DUNGEON_SMOKE_CONNECTING");
        }
        if(transport.Connected&&manager.IsFoyer&&Session!=null&&!Session.InRun){
            if(smokeLobbyAt==0)smokeLobbyAt=Time.realtimeSinceStartup;
            float lobby=Time.realtimeSinceStartup-smokeLobbyAt;
            manager.PrimaryPlayer.usingForcedInput=lobby>.3f;
            // After 0.3 seconds the foyer player is driven left and right by the sign of a sine
            // wave so the other PC sees movement to interpolate.
            manager.PrimaryPlayer.forcedInput=new Vector2(Mathf.Sin(lobby*4)>=0?1:-1,0);
            if(lobby>1.7f&&!smokeFoyerPassed){
                if(foyerAvatar!=null&&foyerAvatar.RenderedFrames>=10&&foyerAvatar.DistanceMoved>=.2f){
                    smokeFoyerPassed=true;
                    Log("GT_FOYER_INTERPOLATION_PASS frames="+foyerAvatar.RenderedFrames+
                        " distance="+foyerAvatar.DistanceMoved+" collection="+foyerAvatar.CollectionName);
                }else if(lobby>15)throw new IOException("Foyer interpolation did not render remote movement.");
            }
            if(lobby>1.8f&&!smokeMenuRequested){smokeMenuRequested=true;StartCoroutine(CaptureSmokeMenu());}
        }
        if(smokeRole=="host"&&transport.Connected&&Session!=null&&Session.GuestChoiceReceived&&smokeFoyerPassed&&Time.realtimeSinceStartup-smokeLobbyAt>3&&!smokeRunStarted){
            manager.PrimaryPlayer.usingForcedInput=false;
            smokeRunStarted=true;Session.StartHost();Log("GT_DUNGEON_SMOKE_RUN_STARTED");
        }
        if(Session!=null&&Session.Phase==DungeonSession.RunPhase.Fault)throw new IOException(Session.Status);
        if(Session!=null&&Session.Phase==DungeonSession.RunPhase.Running&&!smokeLayout){
            smokeLayout=true;smokeStarted=Time.realtimeSinceStartup;Log("GT_DUNGEON_SMOKE_LAYOUT_PASS");
            if(smokeRole=="host"){smokeGuestStart=manager.SecondaryPlayer.transform.position;smokeStartAmmo=manager.SecondaryPlayer.CurrentGun==null?0:manager.SecondaryPlayer.CurrentGun.CurrentAmmo;}
            VerifySmokeCharacters(manager);
        }
        if(smokeRole=="client"&&Session!=null&&Session.Snapshot!=null&&!smokeSnapshot){
            smokeSnapshot=true;Log("GT_DUNGEON_SMOKE_SNAPSHOT_PASS sprites="+Session.Snapshot.Sprites.Count);
        }
        if(smokeLayout&&smokeRole=="client"){
            float elapsed=Time.realtimeSinceStartup-smokeStarted;
            Session.SmokeControls=Session.Epoch==1;
            Session.SmokeMoveX=elapsed>2&&elapsed<2.4f?1:0;
            // The guest's simulated fire toggles six times a second between 3 and 12 seconds after
            // layout.
            Session.SmokeShoot=elapsed>3&&elapsed<12&&((int)(elapsed*6)%2==0);
        }
        // The test enemy is spawned 2.5 units right of the guest with its AI disabled, so only the
        // guest's shots can lower its health.
        if(smokeLayout&&smokeRole=="host"&&Session.Epoch==1&&!smokeEnemyCreated&&
            Time.realtimeSinceStartup-smokeStarted>3){
            smokeEnemyCreated=true;
            AIActor prefab=EnemyDatabase.GetOrLoadByGuid("01972dee89fc4404a5c408d50007dad5");
            PlayerController guest=manager.SecondaryPlayer;
            Vector2 position=guest.specRigidbody.UnitCenter+Vector2.right*2.5f;
            smokeEnemy=AIActor.Spawn(prefab,position,guest.CurrentRoom,true,AIActor.AwakenAnimationType.Default,true);
            smokeEnemy.behaviorSpeculator.enabled=false;
            smokeEnemyHealth=smokeEnemy.healthHaver.GetCurrentHealth();
            Log("GT_DUNGEON_SMOKE_ENEMY_SPAWN health="+smokeEnemyHealth+" guid="+smokeEnemy.EnemyGuid);
        }
        if(smokeEnemyCreated&&!smokeDamagePassed&&
            (smokeEnemy==null||smokeEnemy.healthHaver.GetCurrentHealth()<smokeEnemyHealth)){
            smokeDamagePassed=true;
            Log("GT_DUNGEON_SMOKE_DAMAGE_PASS: native remote-player projectile damaged enemy");
        }
        if(smokeLayout&&smokeRole=="host"&&Time.realtimeSinceStartup-smokeStarted>3){
            PlayerController guest=manager.SecondaryPlayer;float distance=Vector3.Distance(smokeGuestStart,guest.transform.position);
            if(distance>.2f&&!smokeMovePassed){smokeMovePassed=true;Log("GT_DUNGEON_SMOKE_REMOTE_MOVE_PASS distance="+distance);}
            foreach(Projectile shot in FindObjectsOfType<Projectile>()){
                if(shot.Owner==guest&&!smokeShotPassed){smokeShotPassed=true;Log("GT_DUNGEON_SMOKE_REMOTE_SHOOT_PASS native projectile owned by selected guest");}
            }
            if(!smokeMovePassed||!smokeShotPassed){
                if(Time.realtimeSinceStartup>=nextControlsDiagnostic){
                    nextControlsDiagnostic=Time.realtimeSinceStartup+1;
                    Log("GT_SMOKE_CONTROLS move="+distance+" ammo="+(guest.CurrentGun==null?-1:guest.CurrentGun.CurrentAmmo)+
                        " activeShoot="+Session.Controls.Actions.ShootAction.Value+
                        " activeMove="+Session.Controls.Actions.Move.Vector+
                        " input="+guest.CurrentInputState+" override="+guest.IsInputOverridden+
                        " paused="+manager.IsPaused+" delta="+BraveTime.DeltaTime+
                        " packetSeq="+Session.Controls.LastInputSequence+
                        " packetMove="+Session.Controls.LastMoveX+
                        " attached="+Session.Controls.Device.IsAttached);
                }
            }
        }
        if(smokeLayout&&!smokeCaptureRequested&&Time.realtimeSinceStartup-smokeStarted>9){
            smokeCaptureRequested=true;
            ScreenCapture.CaptureScreenshot(Path.Combine(BepInEx.Paths.GameRootPath,"dungeon-smoke-"+smokeRole+".png"));
        }
        if(smokeLayout&&smokeRole=="host"&&!smokeSecondFloor&&Time.realtimeSinceStartup-smokeStarted>13){
            // By 13 seconds move, shot and damage must all have passed or the test fails before
            // the floor transition.
            if(!smokeMovePassed||!smokeShotPassed||!smokeDamagePassed)throw new IOException("Native remote move/fire/damage test failed.");
            smokeSecondFloor=true;Log("GT_DUNGEON_SMOKE_TRANSITION_STARTED");manager.LoadCustomLevel("tt5");
        }
        if(smokeLayout&&Session!=null&&Session.Epoch>=2&&Session.Phase==DungeonSession.RunPhase.Running){
            if(smokeRole=="host"||(Session.Snapshot!=null&&Session.Snapshot.Epoch>=2)){
                if(smokeSecondFloorAt==0){smokeSecondFloorAt=Time.realtimeSinceStartup;Log("GT_DUNGEON_SMOKE_SECOND_FLOOR_SNAPSHOT_READY");}
                // Let the second floor render multiple snapshots before exiting.
                if(Time.realtimeSinceStartup-smokeSecondFloorAt<3)return;
                VerifySmokeCharacters(manager);
                if(!smokeDesktopPassed)throw new IOException("Desktop-safe window verification did not pass.");
                if(smokeRole=="client"&&Session.InterpolatedFrames<10)
                    throw new IOException("Dungeon render interpolation did not execute.");
                if(smokeRole=="client")Log("GT_DUNGEON_INTERPOLATION_PASS renderFrames="+Session.RenderedFrames+
                    " interpolated="+Session.InterpolatedFrames);
                Log("GT_DUNGEON_SMOKE_SECOND_FLOOR_PASS");Log("GT_DUNGEON_SMOKE_PASS");smokeComplete=true;smokeDeadline=float.MaxValue;
            }
        }
    }catch(Exception failure){Log("GT_DUNGEON_SMOKE_FAIL: "+failure);Application.Quit();smokeDeadline=float.MaxValue;}}

    void VerifySmokeCharacters(GameManager manager){
        if(manager.AllPlayers.Length!=2||manager.SecondaryPlayer==null||
            CharacterCatalog.FromIdentity(manager.SecondaryPlayer.characterIdentity.ToString())!=Session.GuestCharacter)
            throw new IOException("Selected guest character was not retained across generation.");
        // In the self-test the host always plays as the Pilot.
        if(manager.PrimaryPlayer.characterIdentity!=PlayableCharacters.Pilot)
            throw new IOException("Host character identity differs between PCs.");
        if(manager.SecondaryPlayer.CurrentGun==null)
            throw new IOException("Selected guest has no starting gun.");
        Log("GT_CHARACTER_PASS epoch="+Session.Epoch+" identity="+manager.SecondaryPlayer.characterIdentity+
            " gun="+manager.SecondaryPlayer.CurrentGun.PickupObjectId);
    }
    IEnumerator CaptureSmokeMenu(){
        hostTab=smokeRole=="host";visible=true;smokeMenuVisible=true;
        // Waiting for the end of frame lets the menu be drawn before the screenshot is taken.
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(BepInEx.Paths.GameRootPath,"menu-smoke-"+smokeRole+".png"));
        yield return new WaitForEndOfFrame();visible=false;smokeMenuVisible=false;Log("GT_MENU_CAPTURED");
    }
    void OnDestroy(){
        // Cleanup releases input, session and transport before removing patches, so no patched
        // code runs against a disposed session.
        if(menuPlayer!=null)menuPlayer.ClearInputOverride("GT_Menu");
        if(Session!=null)Session.Dispose();
        if(transport!=null)transport.Dispose();
        if(harmony!=null)harmony.UnpatchSelf();
        Instance=null;ClearAvatar();
    }
}
}
