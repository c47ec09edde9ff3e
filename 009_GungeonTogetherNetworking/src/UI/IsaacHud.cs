/*
 * During a connected co-op session, a persistent singleton MonoBehaviour hides the game's core HUD
 * and draws its own per-player panels with IMGUI. Update works on timers: every 0.25 s it
 * re-checks whether the session warrants the HUD, shows or hides the native HUD under a keyed
 * reason, rebuilds the ordered player list, and checks whether the game has hidden its UI itself.
 * On repaint events, OnGUI builds a View snapshot for each entry and places up to four panels in
 * the screen corners. The local player's snapshot comes from its live controller; a remote
 * player's comes from its latest synced vitals plus any controller in the scene. Icon textures are
 * generated from text masks on first draw, and reflected GameUIRoot fields are looked up once and
 * cached statically.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GungeonTogether.Networking;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Steam;
using GungeonTogether.Networking.Sync;
using UnityEngine;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.UI
{
    // Co-op oturumunda oyunun cekirdek HUD'u gizlenir ve her oyuncu icin
    // Binding of Isaac tarzi bir panel cizilir: kalpler, kalkan, blank/anahtar/para,
    // silah + mermi, aktif esya ve pasifler. F8 ile acilip kapatilir.
    public class IsaacHud : MonoBehaviour
    {
        /// <summary>
        /// Key passed to HideCoreUI and ShowCoreUI. IsHiddenByGame treats any override carrying a
        /// different key as the game's own hiding, so this value must match in both places.
        /// </summary>
        private const string HideReason = "gungeon-together-hud";
        /// <summary>
        /// RefreshEntries drops a remote player whose vitals are older than this and who has no
        /// controller in the scene.
        /// </summary>
        private const float RemoteForgetSeconds = 20f;
        /// <summary>
        /// Used both to wrap heart icons and to count heart rows. With the 18-point cap this gives
        /// at most three rows.
        /// </summary>
        private const int HeartsPerRow = 6;
        /// <summary>
        /// A passive grid of 10 per row with at most 2 rows holds 20 cells. When there are more
        /// passives, the last cell shows a "+N" counter instead of an icon.
        /// </summary>
        private const int PassivesPerRow = 10;
        private const int MaxPassiveRows = 2;

        /// <summary>
        /// Layout sizes are in unscaled units for a 1080-pixel-high screen and are multiplied by
        /// the scale s at draw time. MeasurePanel must follow the same vertical steps as DrawPanel,
        /// or panels will be sized wrong.
        /// </summary>
        private const float PanelWidth = 248f;
        private const float Pad = 8f;
        private const float NameH = 22f;
        private const float HeartSize = 20f;
        private const float HeartRowH = 23f;
        private const float ConsH = 20f;
        private const float GearH = 36f;
        private const float PassiveSize = 21f;
        private const float PassiveRowH = 23f;

        /// <summary>
        /// Text centers horizontally only for AlignCenter; any other value is drawn left-aligned.
        /// </summary>
        private const int AlignLeft = 0;
        private const int AlignCenter = 1;

        /// <summary>
        /// Indexed by panel slot (i % 4). A color therefore follows the player's position in the
        /// ordered list, not the player id.
        /// </summary>
        private static readonly Color[] PlayerColors =
        {
            new Color(0.96f, 0.66f, 0.24f),
            new Color(0.35f, 0.69f, 1f),
            new Color(0.48f, 0.85f, 0.48f),
            new Color(0.85f, 0.42f, 0.85f),
        };

        /// <summary>
        /// Toggled by F8 and starts enabled. The HUD shows only when this and the session check are
        /// both true.
        /// </summary>
        private bool _userEnabled = true;
        /// <summary>
        /// Records whether this component has asked GameUIRoot to hide the core UI. SetNativeHidden
        /// compares against it so Hide/Show are called only on a change, and OnDestroy uses it to
        /// restore the UI.
        /// </summary>
        private bool _nativeHidden;
        private bool _active;
        /// <summary>
        /// Cached at each refresh. While it is true, OnGUI draws nothing, even though the native
        /// HUD stays hidden.
        /// </summary>
        private bool _hiddenByGame;
        /// <summary>
        /// The timers below hold Time.realtimeSinceStartup values, so they keep running when
        /// timeScale is zero during pause.
        /// </summary>
        private float _nextRefresh;
        private float _nextSessionCheck;
        private bool _sessionWantsHud;
        private float _nextNameRefresh;
        /// <summary>
        /// The F8 hint banner is shown until this time. It is set 12 s ahead each time the HUD
        /// turns on.
        /// </summary>
        private float _hintUntil;
        private float _nextErrorLog;

        /// <summary>
        /// Rebuilt from scratch every 0.25 s while active, and read by OnGUI on each repaint.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Display names cached by Steam id. The cache is cleared every 10 s so name changes
        /// eventually show up.
        /// </summary>
        private readonly Dictionary<ulong, string> _names = new Dictionary<ulong, string>();

        private GUIStyle _label;
        private Texture2D _white;
        private Texture2D _heartFull;
        private Texture2D _heartHalf;
        private Texture2D _heartEmpty;
        private Texture2D _shield;
        private Texture2D _blank;
        private Texture2D _key;
        private Texture2D _coin;

        /// <summary>
        /// Reflection results are static and resolved once. The Tried flags stop repeated lookups
        /// even when a field is not found, and later code then falls back to defaults.
        /// </summary>
        private static FieldInfo _coreHiddenField;
        private static FieldInfo _overridesField;
        private static FieldInfo _baseValueField;
        private static FieldInfo _overrideKeyField;
        private static bool _reflectionTried;
        private static FieldInfo _reloadBarsField;
        private static bool _reloadBarsTried;

        /// <summary>
        /// One panel slot. Controller can be null for a remote player whose character is not in the
        /// scene.
        /// </summary>
        private class Entry
        {
            public ulong Id;
            public string Name;
            public bool Local;
            public PlayerController Controller;
            public Color Color;
        }

        /// <summary>
        /// Per-repaint snapshot for one panel. Age is seconds since the last vitals packet: 0 for
        /// the local player and float.MaxValue when no vitals exist. PingMs of -1 means no
        /// measurement.
        /// </summary>
        private class View
        {
            public float Health;
            public float MaxHealth;
            public float Armor;
            public int Blanks;
            public int Keys;
            public int Currency;
            public int Ammo;
            public int MaxAmmo;
            public bool InfiniteAmmo;
            public bool Downed;
            public bool HasData;
            public float Age;
            public Gun Gun;
            public PlayerItem Active;
            public List<PassiveItem> Passives;
            public int PingMs = -1;
        }

        private static IsaacHud _instance;
        public static IsaacHud Instance
        {
            get
            {
                // Unity's overloaded == also treats a destroyed component as null, so a new HUD
                // object is created on the next access after destruction. The object survives
                // scene loads.
                if (_instance == null)
                {
                    GameObject go = new GameObject("GungeonTogetherHud");
                    _instance = go.AddComponent<IsaacHud>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        private void Update()
        {
            try
            {
                // GetKeyDown is true only on the frame the key goes down, so holding F8 flips the
                // toggle once.
                if (Input.GetKeyDown(KeyCode.F8))
                {
                    _userEnabled = !_userEnabled;
                    Debug.Log("[Hud] Isaac-style HUD " + (_userEnabled ? "enabled" : "disabled"));
                }
                if (Time.realtimeSinceStartup >= _nextSessionCheck)
                {
                    _nextSessionCheck = Time.realtimeSinceStartup + 0.25f;
                    // The session check reads several managers, so it runs at most four times per
                    // second instead of every frame.
                    _sessionWantsHud = ShouldBeActive();
                }
                bool desired = _userEnabled && _sessionWantsHud;
                if (desired != _active)
                {
                    _active = desired;
                    // The hint timer is restarted only on the transition from inactive to active.
                    if (desired) _hintUntil = Time.realtimeSinceStartup + 12f;
                }
                // Called every frame, but it returns immediately unless the state changed. When
                // _active drops, the core UI is shown again.
                SetNativeHidden(_active);
                if (_active && Time.realtimeSinceStartup >= _nextRefresh)
                {
                    _nextRefresh = Time.realtimeSinceStartup + 0.25f;
                    RefreshEntries();
                    _hiddenByGame = IsHiddenByGame();
                    // Hiding the core UI also hides the reload bars. They are made visible again
                    // only while the game is not hiding its own UI.
                    if (_nativeHidden && !_hiddenByGame) RestoreReloadBars();
                }
            }
            catch (Exception e) { LogErrorThrottled("update", e); }
        }

        // Yalnizca bagli bir co-op oturumunda, oyun icinde ve en az bir baska
        // oyuncu biliniyorsa panel acilir.
        private static bool ShouldBeActive()
        {
            // The HUD requires all of these: host or client role, a connected client object or an
            // existing host object, an in-game (non-foyer) scene with a primary player, and at
            // least one known player id other than the local one.
            NetworkManager net = NetworkManager.Instance;
            if (!net.IsHost && !net.IsClient) return false;
            if (net.IsClient && (net.Client == null || !net.Client.IsConnected)) return false;
            if (net.IsHost && net.Host == null) return false;
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.IsFoyer || gm.PrimaryPlayer == null) return false;

            ulong local = SteamReflectionHelper.GetLocalSteamId();
            foreach (ulong id in GameplaySyncManager.Instance.GetKnownPlayerIds())
            {
                if (id != local) return true;
            }
            return false;
        }

        private void SetNativeHidden(bool hide)
        {
            // If the root is missing, _nativeHidden stays unchanged, so the hide or show is
            // retried on a later frame.
            if (hide == _nativeHidden) return;
            GameUIRoot root = GameUIRoot.Instance;
            if (root == null) return;
            try
            {
                if (hide) root.HideCoreUI(HideReason);
                else root.ShowCoreUI(HideReason);
                _nativeHidden = hide;
            }
            catch (Exception e)
            {
                LogErrorThrottled("native-hud", e);
                // The state is recorded even on failure, so later calls return early instead of
                // retrying and logging each frame.
                _nativeHidden = hide;
            }
        }

        // CoreUI gizlenince reload barlari da kaybolur; oyun kendi ekranini
        // acmadiysa onlari tekrar gorunur yapariz.
        private static void RestoreReloadBars()
        {
            GameUIRoot root = GameUIRoot.Instance;
            if (root == null) return;
            try
            {
                // The private reload-bar list is looked up once. If the field does not exist, the
                // method returns without effect from then on.
                if (!_reloadBarsTried)
                {
                    _reloadBarsTried = true;
                    _reloadBarsField = typeof(GameUIRoot).GetField("m_extantReloadBars",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                var bars = _reloadBarsField != null
                    ? _reloadBarsField.GetValue(root) as List<GameUIReloadBarController> : null;
                if (bars == null) return;
                for (int i = 0; i < bars.Count; i++)
                {
                    // Each bar is asked to drop its invisibility under the "CoreUI" reason key;
                    // null entries are skipped.
                    if (bars[i] != null) bars[i].SetInvisibility(false, "CoreUI");
                }
            }
            catch (Exception) { }
        }

        private void OnDestroy()
        {
            try
            {
                // The core UI is shown again on destruction only if this component had hidden it,
                // so the game's UI is not left hidden.
                if (_nativeHidden && GameUIRoot.Instance != null)
                    GameUIRoot.Instance.ShowCoreUI(HideReason);
            }
            catch (Exception) { }
        }

        // Gercek oyun sahnesi degil: menu, yukleme, duraklatma ya da oyunun
        // kendi gizledigi bir ekran icindeysek panel cizilmez.
        private bool IsHiddenByGame()
        {
            // Paused, loading, main menu or a missing UI root all count as hidden, and no panel is
            // drawn.
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.IsPaused || gm.IsLoadingLevel) return true;
            if (Foyer.DoMainMenu) return true;
            GameUIRoot root = GameUIRoot.Instance;
            if (root == null) return true;
            try
            {
                // The CoreUIHidden field's own type is inspected for its override list and base
                // value, because those members are not reached through a public API.
                if (!_reflectionTried)
                {
                    _reflectionTried = true;
                    _coreHiddenField = typeof(GameUIRoot).GetField("CoreUIHidden",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (_coreHiddenField != null)
                    {
                        Type coreHiddenType = _coreHiddenField.FieldType;
                        _overridesField = coreHiddenType.GetField("m_overrides", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        _baseValueField = coreHiddenType.GetField("BaseValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                }
                // If reflection fails, the method assumes the game is not hiding its UI, so panels
                // keep drawing.
                if (_coreHiddenField == null) return false;
                object coreHidden = _coreHiddenField.GetValue(root);
                if (coreHidden == null) return false;
                // BaseValue true ise oyun UI'yi kendisi gizlemistir.
                if (_baseValueField != null && (bool)_baseValueField.GetValue(coreHidden)) return true;
                var overrides = _overridesField != null ? _overridesField.GetValue(coreHidden) as IEnumerable : null;
                if (overrides == null) return false;
                foreach (object ov in overrides)
                {
                    if (ov == null) continue;
                    // The key field is resolved from the first non-null override object and then
                    // reused for all later objects.
                    if (_overrideKeyField == null) _overrideKeyField = ov.GetType().GetField("key", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    string key = _overrideKeyField != null ? _overrideKeyField.GetValue(ov) as string : null;
                    // The override added under HideReason is ignored. The first override with any
                    // other key, including a null key, means something else hid the UI.
                    if (key != HideReason) return true;
                }
            }
            catch (Exception e) { LogErrorThrottled("hidden-check", e); }
            return false;
        }

        private void RefreshEntries()
        {
            NetworkManager net = NetworkManager.Instance;
            ulong local = SteamReflectionHelper.GetLocalSteamId();
            // The host id is the local id when hosting, the client's HostId when a client object
            // exists, and otherwise 0.
            ulong host = net.IsHost ? local : (net.Client != null ? net.Client.HostId : 0UL);

            List<ulong> order = new List<ulong> { local };
            List<ulong> others = new List<ulong>();
            foreach (ulong id in GameplaySyncManager.Instance.GetKnownPlayerIds())
            {
                if (id == local || id == 0UL) continue;
                // Uzun suredir veri gelmeyen ve sahnede karakteri olmayan oyuncu unutulur.
                PlayerVitalsPacket stale; float staleAge;
                // The boolean result is ignored; only the age is used. The stale test also needs a
                // missing scene controller, so a player whose character is present is kept
                // regardless of age.
                GameplaySyncManager.Instance.TryGetVitals(id, out stale, out staleAge);
                bool forgotten = staleAge > RemoteForgetSeconds && PlayerManager.Instance.GetRemotePlayerController(id) == null;
                if (!forgotten) others.Add(id);
            }
            // Ordering is by ascending Steam id, which keeps panel positions stable between
            // refreshes.
            others.Sort();
            // The host is moved to the very front, ahead of the local player. Example: local 5,
            // host 9, known ids {3, 7, 9} gives order [9, 5, 3, 7]. If the host was forgotten,
            // Remove returns false and the host is not inserted.
            if (host != 0UL && host != local && others.Remove(host)) order.Insert(0, host);
            order.AddRange(others);

            if (Time.realtimeSinceStartup >= _nextNameRefresh)
            {
                _nextNameRefresh = Time.realtimeSinceStartup + 10f;
                _names.Clear();
            }

            _entries.Clear();
            // At most four panels, matching the four colors and four screen corners.
            for (int i = 0; i < order.Count && i < 4; i++)
            {
                ulong id = order[i];
                string name;
                if (!_names.TryGetValue(id, out name))
                {
                    // A failing or empty lookup falls back to a slot-numbered name. That fallback
                    // is also cached until the next clear.
                    try { name = SteamReflectionHelper.GetPlayerName(id); }
                    catch (Exception) { name = null; }
                    if (string.IsNullOrEmpty(name)) name = "Oyuncu " + (i + 1);
                    _names[id] = name;
                }
                _entries.Add(new Entry
                {
                    Id = id,
                    Name = name,
                    Local = id == local,
                    Controller = id == local
                        ? GameManager.Instance.PrimaryPlayer
                        : PlayerManager.Instance.GetRemotePlayerController(id),
                    Color = PlayerColors[i % PlayerColors.Length],
                });
            }
        }

        /// <summary>
        /// Local entries with a health component read everything live and return early. Otherwise
        /// the latest vitals packet fills the numbers, and the scene controller, when present,
        /// supplies gun and passives. A remote player without a controller therefore shows no gun
        /// sprite or passives.
        /// </summary>
        private static View BuildView(Entry entry)
        {
            View view = new View();
            PlayerController pc = entry.Controller;
            // A local entry whose controller or healthHaver is missing falls through to the vitals
            // lookup below.
            if (entry.Local && pc != null && pc.healthHaver != null)
            {
                view.HasData = true;
                view.Health = pc.healthHaver.GetCurrentHealth();
                view.MaxHealth = pc.healthHaver.GetMaxHealth();
                view.Armor = pc.healthHaver.Armor;
                view.Blanks = pc.Blanks;
                if (pc.carriedConsumables != null)
                {
                    view.Keys = pc.carriedConsumables.KeyBullets;
                    view.Currency = pc.carriedConsumables.Currency;
                }
                view.Gun = pc.CurrentGun;
                if (view.Gun != null)
                {
                    view.Ammo = view.Gun.CurrentAmmo;
                    view.MaxAmmo = view.Gun.AdjustedMaxAmmo;
                    view.InfiniteAmmo = view.Gun.InfiniteAmmo;
                }
                view.Active = pc.CurrentItem;
                view.Passives = pc.passiveItems;
                view.Age = 0f;
                view.PingMs = NetworkManager.Instance.GetLocalPingMs();
                return view;
            }
            PlayerVitalsPacket vitals; float age;
            if (GameplaySyncManager.Instance.TryGetVitals(entry.Id, out vitals, out age))
            {
                view.HasData = true;
                view.Age = age;
                // When this machine is a client and the entry is the host, the locally measured
                // ping to the host is used instead of the ping value reported in the packet.
                view.PingMs = NetworkManager.Instance.IsClient
                    && NetworkManager.Instance.Client != null
                    && entry.Id == NetworkManager.Instance.Client.HostId
                    ? NetworkManager.Instance.GetLocalPingMs()
                    : vitals.PingMs;
                view.Health = vitals.Health;
                view.MaxHealth = vitals.MaxHealth;
                view.Armor = vitals.Armor;
                view.Blanks = vitals.Blanks;
                view.Keys = vitals.Keys;
                view.Currency = vitals.Currency;
                view.Ammo = vitals.CurrentGunAmmo;
                view.MaxAmmo = vitals.MaxAmmo;
                view.InfiniteAmmo = vitals.InfiniteAmmo;
                view.Downed = vitals.IsDowned;
                // The active item is resolved only when a key or a non-negative id is present. A
                // pickup that is not a PlayerItem becomes null through the as-cast.
                if (!string.IsNullOrEmpty(vitals.ActiveItemKey) || vitals.ActiveItemId >= 0)
                    view.Active = ModCompatibility.ResolvePickup(vitals.ActiveItemKey, vitals.ActiveItemId) as PlayerItem;
            }
            else view.Age = float.MaxValue;

            if (pc != null)
            {
                view.Gun = pc.CurrentGun;
                view.Passives = pc.passiveItems;
            }
            return view;
        }

        private void OnGUI()
        {
            // IMGUI calls OnGUI several times per frame for layout and input events. Drawing only
            // on Repaint avoids redundant work.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (!_active || _hiddenByGame || _entries.Count == 0) return;

            try
            {
                EnsureResources();
                // The scale is relative to a 1080-pixel height, clamped: 1440 gives 1.333, and 720
                // would give 0.667 but is raised to 0.75.
                float s = Mathf.Clamp(Screen.height / 1080f, 0.75f, 1.6f);
                float margin = 12f * s;

                // Ilk iki panel ustte, sonrakiler altta; cift sirali paneller solda, tekler sagda.
                for (int i = 0; i < _entries.Count; i++)
                {
                    Entry entry = _entries[i];
                    // Snapshots are rebuilt on every repaint, so numbers are current each frame,
                    // while the entry list itself changes only four times per second.
                    View view = BuildView(entry);
                    float width = PanelWidth * s;
                    float height = MeasurePanel(view, s);
                    // Slots map to corners: 0 top-left, 1 top-right, 2 bottom-left, 3
                    // bottom-right. Bottom panels are placed upward from their measured height.
                    float x = i % 2 == 0 ? margin : Screen.width - margin - width;
                    float y = i < 2 ? margin : Screen.height - margin - height;
                    DrawPanel(new Rect(x, y, width, height), entry, view, s);
                }

                if (Time.realtimeSinceStartup < _hintUntil)
                {
                    float w = 360f * s;
                    Rect box = new Rect((Screen.width - w) / 2f, margin, w, 24f * s);
                    Fill(box, new Color(0f, 0f, 0f, 0.55f));
                    Text(box, "F8: Isaac HUD / oyunun HUD'u", new Color(1f, 0.9f, 0.5f), Mathf.RoundToInt(15f * s), AlignCenter);
                }
            }
            catch (Exception e) { LogErrorThrottled("draw", e); }
        }

        // ------------------------------------------------------------------ metrics

        private static int HeartRows(View view)
        {
            // Points are ceil(max health) plus ceil(armor), clamped to 1–18, then divided into
            // rows with ceiling division. Example: MaxHealth 3.5 and armor 2 gives 4 + 2 = 6, one
            // row; a seventh point makes two rows.
            int points = Mathf.Clamp(
                Mathf.CeilToInt(Mathf.Max(view.MaxHealth, 0f))
                + Mathf.CeilToInt(Mathf.Max(view.Armor, 0f)), 1, 18);
            return (points + HeartsPerRow - 1) / HeartsPerRow;
        }

        private static int PassiveRows(View view)
        {
            int count = CountPassives(view);
            if (count == 0) return 0;
            // The row count is capped, so extra passives do not grow the panel. Example: 13
            // passives give 2 rows, and 25 also give 2.
            return Mathf.Min(MaxPassiveRows, (count + PassivesPerRow - 1) / PassivesPerRow);
        }

        private static int CountPassives(View view)
        {
            if (view.Passives == null) return 0;
            int count = 0;
            for (int i = 0; i < view.Passives.Count; i++)
            {
                // Only items with a non-null sprite count. DrawPassives uses the same filter, so
                // its overflow number agrees with this count.
                if (view.Passives[i] != null && view.Passives[i].sprite != null)
                    count++;
            }
            return count;
        }

        private static float MeasurePanel(View view, float s)
        {
            // Follows DrawPanel's vertical steps: pad, 26-unit name row, heart rows, 2, counters,
            // 4, gear, optional 6 plus passive rows, pad. With one heart row and no passives:
            // 8+26+23+2+20+4+36+8 = 127 units, times s.
            float h = Pad + 26f + HeartRows(view) * HeartRowH + 2f + ConsH
                      + 4f + GearH;
            int passive = PassiveRows(view);
            if (passive > 0) h += 6f + passive * PassiveRowH;
            return (h + Pad) * s;
        }

        // ------------------------------------------------------------------ drawing

        private void DrawPanel(Rect panel, Entry entry, View view, float s)
        {
            // Only remote panels can be stale: no vitals, or vitals older than 6 s. Stale panels
            // are faded and overlaid with a notice.
            bool stale = !entry.Local && (!view.HasData || view.Age > 6f);
            float fade = stale ? 0.45f : 1f;

            // Background alpha is 0.82 normally and 0.424 when stale (0.72 × 0.45 + 0.1).
            Fill(panel, new Color(0.04f, 0.03f, 0.05f, 0.72f * fade + 0.1f));
            Color border = entry.Color;
            border.a = entry.Local ? 1f : 0.75f * fade;
            // Border thickness scales with s but never drops below 2 px for the local panel or 1
            // px for others.
            Border(panel, border, Mathf.Max(entry.Local ? 2f : 1f, (entry.Local ? 3f : 2f) * s));

            float x = panel.x + Pad * s;
            float y = panel.y + Pad * s;
            float w = panel.width - 2f * Pad * s;

            // Isim ve (uzak oyuncular icin) ping isareti.
            string name = entry.Local ? entry.Name + " (SEN)" : entry.Name;
            // The name area is narrowed by 44 units to leave room for the signal bars drawn at the
            // panel's right edge.
            Text(new Rect(x, y, w - 44f * s, NameH * s), name, entry.Color, Mathf.RoundToInt(17f * s), AlignLeft);
            if (!entry.Local)
                DrawSignal(new Rect(panel.xMax - 42f * s, y + 3f * s, 30f * s, 16f * s), view.PingMs);

            y += 26f * s;
            // A downed player gets a single text row instead of hearts. The panel height is still
            // measured for the full heart rows.
            if (view.Downed)
            {
                Text(new Rect(x, y, w, HeartRowH * s), "YERDE - canlandir!", new Color(1f, 0.35f, 0.35f), Mathf.RoundToInt(16f * s), AlignLeft);
                y += HeartRowH * s;
            }
            else
            {
                DrawHearts(x, y, view, s);
                y += HeartRows(view) * HeartRowH * s;
            }
            y += 2f * s;

            float cx = x;
            // Each counter returns the x at which the next one starts, placing blanks, keys and
            // coins side by side.
            cx = DrawCounter(cx, y, _blank, view.Blanks, s);
            cx = DrawCounter(cx, y, _key, view.Keys, s);
            DrawCounter(cx, y, _coin, view.Currency, s);
            y += (ConsH + 4f) * s;

            DrawGear(new Rect(x, y, w, GearH * s), view, s);
            y += GearH * s;

            int passiveRows = PassiveRows(view);
            if (passiveRows > 0)
            {
                y += 6f * s;
                DrawPassives(x, y, view, passiveRows, s);
            }

            if (stale)
                Text(panel, "bağlantı yok", new Color(1f, 0.5f, 0.4f), Mathf.RoundToInt(16f * s), AlignCenter);
        }

        /// <summary>
        /// Red containers come first (at least one), then one shield icon per armor point, with at
        /// most 18 icons in total.
        /// </summary>
        private void DrawHearts(float x0, float y0, View view, float s)
        {
            int red = Mathf.Max(1, Mathf.CeilToInt(view.MaxHealth));
            int shield = Mathf.CeilToInt(Mathf.Max(view.Armor, 0f));
            int count = Mathf.Min(red + shield, 18);

            for (int i = 0; i < count; i++)
            {
                Texture2D icon;
                if (i < red)
                {
                    // Kalan can: >= 1 dolu, >= 0.5 yarim, aksi halde bos kalp.
                    float left = view.Health - i;
                    icon = left >= 1f ? _heartFull : left >= 0.5f ? _heartHalf : _heartEmpty;
                }
                else
                {
                    icon = _shield;
                }
                // Icons are 20 units wide on a 23-unit grid, leaving a 3-unit gap, and wrap every
                // six.
                float cx = x0 + (i % HeartsPerRow) * HeartRowH * s;
                float cy = y0 + (i / HeartsPerRow) * HeartRowH * s;
                DrawPixelIcon(icon, new Rect(cx, cy, HeartSize * s, HeartSize * s));
            }
        }

        private float DrawCounter(float x, float y, Texture2D icon, int value, float s)
        {
            DrawPixelIcon(icon, new Rect(x, y + 1f * s, 16f * s, 16f * s));
            Text(new Rect(x + 19f * s, y, 44f * s, ConsH * s), value.ToString(),
                Color.white, Mathf.RoundToInt(16f * s), AlignLeft);
            // A fixed 76-unit step, so wide numbers can run into the next counter's icon.
            return x + 76f * s;
        }

        private void DrawGear(Rect area, View view, float s)
        {
            // The gun sits in a 64-unit box on the left, and the active item in a square box on
            // the right edge with the gear row's height.
            Rect gunBox = new Rect(area.x, area.y, 64f * s, area.height);
            Fill(gunBox, new Color(1f, 1f, 1f, 0.07f));
            DrawTk2dSprite(view.Gun != null ? view.Gun.sprite : null, gunBox);

            string ammo;
            // The ammo text is "INF" for infinite ammo, "-" for a negative count, "ammo/max" when
            // a positive max is known, and the bare count otherwise.
            if (view.InfiniteAmmo) ammo = "INF";
            else if (view.Ammo < 0) ammo = "-";
            else ammo = view.MaxAmmo > 0 ? view.Ammo + "/" + view.MaxAmmo : view.Ammo.ToString();
            // The text width leaves 48 units on the right so the ammo string stays clear of the
            // active item box.
            Text(new Rect(gunBox.xMax + 6f * s, area.y, area.width - gunBox.width - 48f * s, area.height),
                ammo, Color.white, Mathf.RoundToInt(16f * s), AlignLeft);

            // Aktif esya
            Rect activeBox = new Rect(area.xMax - area.height, area.y, area.height, area.height);
            Fill(activeBox, new Color(1f, 1f, 1f, 0.07f));
            if (view.Active != null)
                DrawTk2dSprite(view.Active.sprite, activeBox);
        }

        private void DrawPassives(float x0, float y0, View view, int rows, float s)
        {
            int capacity = rows * PassivesPerRow;
            int count = CountPassives(view);
            int shown = 0;
            // When items overflow, one cell is kept for the counter. Example: 25 passives in 2
            // rows (capacity 20) draw 19 icons, then "+6" in the twentieth cell.
            int drawable = count > capacity ? capacity - 1 : capacity;
            for (int i = 0; i < view.Passives.Count && shown < drawable; i++)
            {
                PassiveItem item = view.Passives[i];
                if (item == null || item.sprite == null) continue;
                // Cells step NameH horizontally and PassiveRowH vertically, in the same order as
                // the count, skipping items without sprites.
                float px = x0 + (shown % PassivesPerRow) * NameH * s;
                float py = y0 + (shown / PassivesPerRow) * PassiveRowH * s;
                DrawTk2dSprite(item.sprite, new Rect(px, py, PassiveSize * s, PassiveSize * s));
                shown++;
            }

            if (count > shown)
            {
                float px = x0 + (shown % PassivesPerRow) * NameH * s;
                float py = y0 + (shown / PassivesPerRow) * PassiveRowH * s;
                Text(new Rect(px, py, PassiveSize * 1.6f * s, PassiveSize * s), "+" + (count - shown),
                    Color.white, Mathf.RoundToInt(15f * s), AlignLeft);
            }
        }

        private void DrawSignal(Rect r, int pingMs)
        {
            // -1 = hic olcum yok
            int bars = pingMs < 0 ? 0 : pingMs < 70 ? 4 : pingMs < 130 ? 3 : pingMs < 220 ? 2 : pingMs < 400 ? 1 : 0;
            // Lit bars are green at 3–4, yellow at 2, and red otherwise. With 0 bars nothing is
            // lit, so the color is not visible.
            Color lit = bars >= 3 ? new Color(0.35f, 0.9f, 0.35f) : bars == 2 ? new Color(0.95f, 0.85f, 0.25f) : new Color(0.95f, 0.3f, 0.25f);
            float bw = r.width / 4f - 2f;
            for (int i = 0; i < 4; i++)
            {
                // Bars are bottom-aligned and grow left to right to about 51%, 68%, 84% and 100%
                // of the rect height, with 2-pixel gaps.
                float bh = r.height * (0.35f + 0.65f * (i + 1) / 4f);
                Rect bar = new Rect(r.x + i * (bw + 2f), r.yMax - bh, bw, bh);
                Fill(bar, i < bars ? lit : new Color(1f, 1f, 1f, 0.15f));
            }
        }

        private void Fill(Rect r, Color c)
        {
            // The 1×1 white texture is tinted through GUI.color, and the old color is restored so
            // later GUI calls are not tinted.
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = old;
        }

        private void Border(Rect r, Color c, float t)
        {
            // All four strips lie inside the rect, so the border covers the panel's outer edge and
            // does not enlarge it.
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        private void Text(Rect r, string text, Color color, int size, int align)
        {
            // One shared style is changed on every call. Font size is never below 8, and size and
            // color must be set before each GUI.Label.
            _label.fontSize = Mathf.Max(8, size);
            Vector2 dim = _label.CalcSize(new GUIContent(text));
            float x = r.x;
            if (align == AlignCenter) x = r.x + (r.width - dim.x) / 2f;
            // The text is centered vertically in r, and the width grows to the measured text width
            // so a long string is not clipped.
            Rect pos = new Rect(x, r.y + (r.height - dim.y) / 2f, Mathf.Max(r.width, dim.x), dim.y);

            // A dark copy drawn 1 px down-right acts as a drop shadow behind the colored text.
            _label.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            GUI.Label(new Rect(pos.x + 1f, pos.y + 1f, pos.width, pos.height), text, _label);
            _label.normal.textColor = color;
            GUI.Label(pos, text, _label);
        }

        private static void DrawPixelIcon(Texture2D icon, Rect box)
        {
            if (icon == null) return;
            // Integer scaling of at least 1 keeps pixel icons crisp. Example: a 7×6 heart in a
            // 20×20 box gets min(2.86, 3.33) = 2.86, floored to 2, and draws 14×12, centered.
            float scale = Mathf.Max(1f, Mathf.Floor(Mathf.Min(box.width / icon.width, box.height / icon.height)));
            float width = icon.width * scale;
            float height = icon.height * scale;
            GUI.DrawTexture(new Rect(box.x + (box.width - width) / 2f, box.y + (box.height - height) / 2f, width, height), icon);
        }

        /// <summary>
        /// Draws one sprite from its atlas through UV coordinates. Returns false, drawing nothing,
        /// when the collection, definition, UVs or texture is missing or the region is under one
        /// pixel.
        /// </summary>
        private static bool DrawTk2dSprite(tk2dBaseSprite sprite, Rect box)
        {
            if (sprite == null || sprite.Collection == null) return false;
            tk2dSpriteDefinition[] definitions = sprite.Collection.spriteDefinitions;
            int id = sprite.spriteId;
            if (definitions == null || id < 0 || id >= definitions.Length) return false;
            tk2dSpriteDefinition definition = definitions[id];
            if (definition == null || definition.uvs == null || definition.uvs.Length < 4) return false;

            Material material = definition.materialInst != null ? definition.materialInst : definition.material;
            Texture texture = material != null ? material.mainTexture : null;
            if (texture == null) return false;

            // The sprite's UV bounding box gives the atlas sub-rectangle, and its pixel size
            // follows from the texture dimensions.
            float minU = float.MaxValue;
            float minV = float.MaxValue;
            float maxU = float.MinValue;
            float maxV = float.MinValue;
            for (int i = 0; i < definition.uvs.Length; i++)
            {
                minU = Mathf.Min(minU, definition.uvs[i].x);
                maxU = Mathf.Max(maxU, definition.uvs[i].x);
                minV = Mathf.Min(minV, definition.uvs[i].y);
                maxV = Mathf.Max(maxV, definition.uvs[i].y);
            }
            Rect uv = Rect.MinMaxRect(minU, minV, maxU, maxV);
            float textureWidth = uv.width * texture.width;
            float textureHeight = uv.height * texture.height;
            if (textureWidth < 1f || textureHeight < 1f) return false;

            // A sprite packed rotated in the atlas has its width and height swapped for fitting.
            // The quad is laid out in atlas orientation and then turned ±90° about the box center.
            bool rotated = definition.flipped != tk2dSpriteDefinition.FlipMode.None;
            float sourceWidth = rotated ? textureHeight : textureWidth;
            float sourceHeight = rotated ? textureWidth : textureHeight;
            float spriteScale = Mathf.Min(box.width / sourceWidth, box.height / sourceHeight);
            // Upscaling is rounded down to whole multiples for sharp pixels; downscaling stays
            // fractional so large sprites still fit.
            float scale = spriteScale >= 1f ? Mathf.Floor(spriteScale) : spriteScale;
            if (scale <= 0f) return false;

            Vector2 center = box.center;
            Rect quad = new Rect(center.x - textureWidth * scale / 2f, center.y - textureHeight * scale / 2f,
                textureWidth * scale, textureHeight * scale);
            Matrix4x4 old = GUI.matrix;
            try
            {
                if (rotated)
                {
                    GUIUtility.RotateAroundPivot(
                        definition.flipped == tk2dSpriteDefinition.FlipMode.TPackerCW ? 90f : -90f, center);
                }
                GUI.DrawTextureWithTexCoords(quad, texture, uv, true);
            }
            finally { GUI.matrix = old; }
            return true;
        }

        // ------------------------------------------------------------------ icons

        private void EnsureResources()
        {
            // Called from OnGUI because GUI.skin may only be read there. HideAndDontSave keeps
            // these textures alive across scene loads.
            if (_white == null)
            {
                _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
                _white.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label);
                _label.wordWrap = false;
            }
            // All seven icons are built together, so _heartFull being set means every icon exists.
            if (_heartFull != null) return;

            // Piksel ikonlar (Isaac'in sprite'larinin cok basitlestirilmis hali).
            // # = dolu, . = bos.
            string[] full = {
                ".##.##.",
                "#######",
                "#######",
                ".#####.",
                "..###..",
                "...#...",
            };
            string[] shield = {
                "#######",
                "#######",
                "#######",
                "#######",
                ".#####.",
                "..###..",
                "...#...",
            };
            string[] round = {
                "..###..",
                ".#####.",
                "#######",
                "#######",
                "#######",
                ".#####.",
                "..###..",
            };
            string[] key = {
                ".###.....",
                "##.######",
                ".###.#.#.",
                ".........",
            };

            Color red = new Color(0.86f, 0.12f, 0.14f);
            Color grey = new Color(0.22f, 0.20f, 0.24f);

            _heartFull = MakeIcon(full, (x, row) => red, new Color(1f, 0.6f, 0.62f));
            // The half heart colors mask columns 0–3 red and the rest grey.
            _heartHalf = MakeIcon(full, (x, row) => x <= 3 ? red : grey, new Color(1f, 0.6f, 0.62f));
            _heartEmpty = MakeIcon(full, (x, row) => grey, new Color(0.38f, 0.36f, 0.4f));
            _shield = MakeIcon(shield, (x, row) => new Color(0.30f, 0.62f, 1f), new Color(0.75f, 0.9f, 1f));
            _blank = MakeIcon(round, (x, row) => new Color(0.35f, 0.75f, 1f), new Color(0.85f, 0.95f, 1f));
            _key = MakeIcon(key, (x, row) => new Color(0.78f, 0.80f, 0.86f), Color.white);
            _coin = MakeIcon(round, (x, row) => new Color(1f, 0.82f, 0.20f), new Color(1f, 0.97f, 0.7f));
        }

        /// <summary>
        /// Maps a mask column and row to the fill color for that pixel.
        /// </summary>
        private delegate Color PixelColor(int x, int y);

        private static Texture2D MakeIcon(string[] mask, PixelColor color, Color highlight)
        {
            // The width comes from the first row, so every mask row must have the same length.
            // Point filtering keeps edges hard when the icon is scaled up.
            int w = mask[0].Length;
            int h = mask.Length;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;

            Color32[] pixels = new Color32[w * h];
            for (int row = 0; row < h; row++)
            {
                for (int x = 0; x < w; x++)
                {
                    bool on = mask[row][x] == '#';
                    Color c = new Color(0, 0, 0, 0);
                    if (on)
                    {
                        c = color(x, row);
                        // Kenarlari koyulastir + tek parlak piksel
                        bool edge = x == 0 || row == h - 1 || x == w - 1 || row == 0
                                    || mask[row][x - 1] != '#' || mask[row][x + 1] != '#'
                                    || mask[row - 1][x] != '#' || (row + 1 < h && mask[row + 1][x] != '#');
                        if (edge) c = Color.Lerp(c, Color.black, 0.35f);
                        // The filled pixel at column 1, row 1 is replaced by the highlight color.
                        if (x == 1 && row == 1) c = highlight;
                    }
                    // Texture row 0 is the bottom row, so mask row 0 is written to the last
                    // texture row.
                    pixels[(h - 1 - row) * w + x] = c; // Texture satirlari ters
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        // ------------------------------------------------------------------ util

        private void LogErrorThrottled(string where, Exception e)
        {
            // One timer is shared by all call sites, so a warning from one place suppresses
            // warnings from every other place for 10 s.
            if (Time.realtimeSinceStartup < _nextErrorLog) return;
            _nextErrorLog = Time.realtimeSinceStartup + 10f;
            Debug.LogWarning("[Hud] " + where + " failed: " + e);
        }
    }
}
