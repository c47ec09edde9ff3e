// Stand-in for the game's central manager: the players, game type, foyer flag, current floor, camera, and the level loader that builds floors from the run's seed.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

/// <summary>A level the loader can build; the scene name selects the floor.</summary>
public class GameLevelDefinition
{
    public string dungeonSceneName;
    public string dungeonPrefabPath;
    public GameLevelDefinition() { }
    public GameLevelDefinition(string sceneName) { dungeonSceneName = sceneName; dungeonPrefabPath = "Base_" + sceneName; }
}

public class GameManager : MonoBehaviour
{
    public enum GameType { SINGLE_PLAYER, COOP_2_PLAYER }

    public const string FoyerSceneName = "tt_foyer";
    /// <summary>The floors of a run in order; LoadNextLevel walks this list.</summary>
    public static readonly string[] LevelSequence = { "tt_castle", "tt5", "tt_mines", "tt_catacombs", "tt_forge", "tt_bullethell" };

    private static GameManager m_instance;
    private static GameOptions m_options;
    private static GameObject m_coopPlayerPrefabForNewGame;

    public static bool AUDIO_ENABLED = true;
    public static bool IsReturningToBreach;
    public static GameObject PlayerPrefabForNewGame;
    public static GameObject LastUsedPlayerPrefab;
    public static GameObject LastUsedCoopPlayerPrefab;

    private bool m_applicationHasFocus = true;
    private PlayerController m_player;
    private PlayerController m_secondaryPlayer;
    private Dungeon m_dungeon;
    private GameLevelDefinition m_lastLoadedLevelDefinition;
    private string m_injectedLevelName;
    private int m_nextLevelIndex;
    private bool m_paused;
    private bool m_pausedForFocus;
    private readonly AdvancedSynergyDatabase m_synergyManager = new AdvancedSynergyDatabase();

    public GameType CurrentGameType = GameType.SINGLE_PLAYER;
    public bool IsFoyer;
    public int LastPausingPlayerID = -1;
    public int CurrentRunSeed;
    public CameraController MainCameraController;

    public static GameManager Instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = FindObjectOfType<GameManager>();
                if (m_instance == null) new GameObject("_GameManager").AddComponent<GameManager>();
            }
            return m_instance;
        }
    }

    public static bool HasInstance { get { return m_instance != null; } }

    public static GameOptions Options
    {
        get { if (m_options == null) m_options = GameOptions.Load(); return m_options; }
        set { m_options = value; }
    }

    /// <summary>The character a second player joins as; the co-op cultist unless one was chosen.</summary>
    public static GameObject CoopPlayerPrefabForNewGame
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (m_coopPlayerPrefabForNewGame == null) m_coopPlayerPrefabForNewGame = BraveResources.Load("PlayerCoopCultist", ".prefab") as GameObject;
            return m_coopPlayerPrefabForNewGame;
        }
        set { m_coopPlayerPrefabForNewGame = value; }
    }

    public PlayerController PrimaryPlayer
    {
        get { return m_player; }
        set { m_player = value; }
    }

    public PlayerController SecondaryPlayer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return CurrentGameType == GameType.COOP_2_PLAYER ? m_secondaryPlayer : null; }
        set { m_secondaryPlayer = value; }
    }

    /// <summary>The players the manager holds, primary first.</summary>
    public PlayerController[] AllPlayers
    {
        get
        {
            List<PlayerController> players = new List<PlayerController>();
            if (m_player != null) players.Add(m_player);
            if (m_secondaryPlayer != null && CurrentGameType == GameType.COOP_2_PLAYER) players.Add(m_secondaryPlayer);
            return players.ToArray();
        }
    }

    public Dungeon Dungeon { get { return m_dungeon; } }
    public bool IsLoadingLevel { get; private set; }
    public bool IsPaused { get { return m_paused; } }
    public AdvancedSynergyDatabase SynergyManager { get { return m_synergyManager; } }
    public bool ApplicationHasFocus { get { return m_applicationHasFocus; } }

    private void Awake()
    {
        if (m_instance != null && m_instance != this) { Destroy(gameObject); return; }
        m_instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    /// <summary>The game's menu keys: a player's equipment-menu button opens the inventory book on that player's equipment page; the same button or pause closes it.</summary>
    private void Update()
    {
        if (IsLoadingLevel) return;
        bool open = AmmonomiconController.HasInstance && (AmmonomiconController.Instance.IsOpen || AmmonomiconController.Instance.IsOpening);
        for (int id = 0; id < 2; id++)
        {
            if ((id == 0 ? m_player : SecondaryPlayer) == null) continue;
            GungeonActions actions = BraveInput.GetInstanceForPlayer(id).ActiveActions;
            if (actions == null) continue;
            if (actions.GetActionFromType(GungeonActions.GungeonActionType.EquipmentMenu).WasPressed && !open) { LastPausingPlayerID = id; AmmonomiconController.Instance.OpenAmmonomicon(false, false); return; }
            if (open && (actions.GetActionFromType(GungeonActions.GungeonActionType.EquipmentMenu).WasPressed || actions.PauseAction.WasPressed)) { AmmonomiconController.Instance.CloseAmmonomicon(); return; }
        }
    }

    /// <summary>Losing focus during a run pauses the game; it resumes when focus returns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnApplicationFocus(bool focusStatus)
    {
        if (!focusStatus && m_applicationHasFocus && !IsFoyer && !m_paused && m_player != null) { Pause(); m_pausedForFocus = true; }
        else if (focusStatus && m_pausedForFocus) { m_pausedForFocus = false; Unpause(); }
        m_applicationHasFocus = focusStatus;
    }

    /// <summary>Applies the resolution saved in the options.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadResolutionFromOptions()
    {
        GameOptions options = Options;
        int width = options.preferredResolutionX > 0 ? options.preferredResolutionX : Screen.width;
        int height = options.preferredResolutionY > 0 ? options.preferredResolutionY : Screen.height;
        DoSetResolution(width, height, options.CurrentPreferredFullscreenMode == GameOptions.PreferredFullscreenMode.FULLSCREEN);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoSetResolution(int newWidth, int newHeight, bool newFullscreen)
    {
        Screen.SetResolution(newWidth, newHeight, newFullscreen);
        if (MainCameraController != null) BraveCameraUtility.MaintainCameraAspect(MainCameraController.Camera);
    }

    /// <summary>Seeds the run: floors built after this take their layout from the seed.</summary>
    public void InitializeForRunWithSeed(int seed)
    {
        CurrentRunSeed = seed;
        BraveRandom.InitializeWithSeed(seed);
        Random.InitState(seed);
    }

    public GameLevelDefinition GetLastLoadedLevelDefinition() { return m_lastLoadedLevelDefinition; }

    /// <summary>The floor of the run the loaded level is (1 for the first); 0 in the foyer.</summary>
    public int CurrentFloor
    {
        get
        {
            if (m_lastLoadedLevelDefinition == null) return 0;
            return System.Array.IndexOf(LevelSequence, m_lastLoadedLevelDefinition.dungeonSceneName) + 1;
        }
    }

    /// <summary>Re-reads who the players are: a destroyed second player leaves the game.</summary>
    public void RefreshAllPlayers()
    {
        if (m_player == null) m_player = null;
        if (m_secondaryPlayer == null) { m_secondaryPlayer = null; if (CurrentGameType == GameType.COOP_2_PLAYER) CurrentGameType = GameType.SINGLE_PLAYER; }
    }

    public void Pause() { m_paused = true; BraveTime.SetTimeScaleMultiplier(0f, gameObject); }

    public void Unpause() { m_paused = false; BraveTime.SetTimeScaleMultiplier(1f, gameObject); }

    /// <summary>Loads the named floor next.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadCustomLevel(string custom)
    {
        m_injectedLevelName = custom;
        LoadNextLevel();
    }

    /// <summary>Starts loading the next floor: an injected one if set, else the next of the run's sequence.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNextLevel()
    {
        string scene = m_injectedLevelName;
        m_injectedLevelName = null;
        if (string.IsNullOrEmpty(scene))
        {
            scene = LevelSequence[Mathf.Min(m_nextLevelIndex, LevelSequence.Length - 1)];
            m_nextLevelIndex++;
        }
        else
        {
            int index = System.Array.IndexOf(LevelSequence, scene);
            if (index >= 0) m_nextLevelIndex = index + 1;
        }
        StartCoroutine(LoadNextLevelAsync_CR(new GameLevelDefinition(scene)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedLoadNextLevel(float delay)
    {
        StartCoroutine(DelayedLoad(delay));
    }

    private IEnumerator DelayedLoad(float delay)
    {
        float until = Time.realtimeSinceStartup + delay;
        while (Time.realtimeSinceStartup < until) yield return null;
        LoadNextLevel();
    }

    /// <summary>Back to the foyer: the run ends, the players are let go and the foyer is built again with a fresh primary player.</summary>
    public void LoadCharacterSelect(bool flattenQueue = false, bool skipFade = false)
    {
        m_nextLevelIndex = 0;
        CurrentRunSeed = 0;
        IsReturningToBreach = true;
        ClearPlayers();
        CurrentGameType = GameType.SINGLE_PLAYER;
        StartCoroutine(LoadNextLevelAsync_CR(new GameLevelDefinition(FoyerSceneName)));
    }

    /// <summary>
    /// Tears the current floor down, builds the level from the run's seed, brings the players in (spawning
    /// them from the character prefabs when there are none) and places them in the entrance room.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator LoadNextLevelAsync_CR(GameLevelDefinition levelDefinition)
    {
        IsLoadingLevel = true;
        BraveUtility.isLoadingLevel = true;
        yield return null;
        bool foyer = levelDefinition.dungeonSceneName == FoyerSceneName;
        // The level's scene replaces the last one: everything not kept across loads goes with it.
        AsyncOperation load = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(levelDefinition.dungeonSceneName);
        while (!load.isDone) yield return null;
        yield return null;
        m_dungeon = Dungeon.Build(foyer ? 0 : CurrentRunSeed, levelDefinition.dungeonSceneName);
        while (Dungeon.IsGenerating) yield return null;
        IsFoyer = foyer;
        if (!foyer) FurnishFloor(m_dungeon);
        SpawnPlayers();
        PlacePlayers();
        // Out of the foyer the players hold their guns again.
        if (!foyer) foreach (PlayerController player in AllPlayers) if (player != null && player.inventory != null) player.inventory.ForceNoGun = false;
        GameStatsManager stats = GameStatsManager.Instance;
        if (foyer && stats.IsInSession) stats.EndSession(true);
        else if (!foyer && !stats.IsInSession && PrimaryPlayer != null) stats.BeginNewSession(PrimaryPlayer);
        m_lastLoadedLevelDefinition = levelDefinition;
        yield return null;
        IsLoadingLevel = false;
        BraveUtility.isLoadingLevel = false;
        if (foyer) IsReturningToBreach = false;
        if (foyer && Foyer.DoMainMenu && FindObjectOfType<MainMenuFoyerController>() == null) new GameObject("MainMenuFoyerController").AddComponent<MainMenuFoyerController>();
        if (foyer) FrameDelayedEnteredFoyer(PrimaryPlayer);
        GameStatsManager.Save();
    }

    /// <summary>Called once a player stands in the foyer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FrameDelayedEnteredFoyer(PlayerController p)
    {
        foreach (PlayerController player in AllPlayers)
            if (player != null && player.inventory != null) player.inventory.ForceNoGun = true;
    }

    /// <summary>Creates missing players from PlayerPrefabForNewGame and, in co-op, CoopPlayerPrefabForNewGame.</summary>
    private void SpawnPlayers()
    {
        if (m_player == null)
        {
            GameObject prefab = PlayerPrefabForNewGame ?? LastUsedPlayerPrefab;
            if (prefab != null)
            {
                PlayerController player = Instantiate(prefab).GetComponent<PlayerController>();
                player.gameObject.SetActive(true);
                player.PlayerIDX = 0;
                PrimaryPlayer = player;
                LastUsedPlayerPrefab = prefab;
            }
        }
        if (CurrentGameType == GameType.COOP_2_PLAYER && m_secondaryPlayer == null)
        {
            GameObject prefab = CoopPlayerPrefabForNewGame;
            if (prefab != null)
            {
                PlayerController player = Instantiate(prefab).GetComponent<PlayerController>();
                player.gameObject.SetActive(true);
                player.PlayerIDX = 1;
                m_secondaryPlayer = player;
                LastUsedCoopPlayerPrefab = prefab;
            }
        }
    }

    /// <summary>Puts every player in the entrance room, side by side, with its body at rest.</summary>
    private void PlacePlayers()
    {
        if (m_dungeon == null || m_dungeon.data == null || m_dungeon.data.rooms.Count == 0) return;
        RoomHandler entrance = m_dungeon.data.Entrance ?? m_dungeon.data.rooms[0];
        Vector2 center = entrance.area.Center;
        PlayerController[] players = AllPlayers;
        for (int i = 0; i < players.Length; i++)
        {
            players[i].transform.position = new Vector3(center.x + i * 1.5f, center.y, center.y);
            if (players[i].specRigidbody != null) players[i].specRigidbody.Velocity = Vector2.zero;
            players[i].ForceChangeRoom(entrance);
        }
    }

    /// <summary>
    /// Puts the floor's objects in from the floor's seed: enemies in the rooms past the entrance (the boss in
    /// the boss room) that wait for a player, a chest in each room the layout marks for one and in the
    /// middle room, a few pots in every room, and a shop in the room before the exit.
    /// </summary>
    private void FurnishFloor(Dungeon dungeon)
    {
        if (dungeon == null || dungeon.data == null) return;
        List<RoomHandler> path = new List<RoomHandler>();
        foreach (RoomHandler room in dungeon.data.rooms) if (!room.IsSecretRoom) path.Add(room);
        foreach (RoomHandler room in path)
            if (room.HasChest) Chest.Spawn(Chest.Prefab, room.area.Center, room, true);
        // Two or three pots along the bottom and top rows of each room (never on a pillar, which stands further in).
        System.Random props = new System.Random(dungeon.GeneratedSeed ^ 0x9075);
        foreach (RoomHandler room in path)
            for (int n = 2 + props.Next(2); n > 0; n--)
                MinorBreakable.Spawn(room.area.basePosition.ToVector2() + new Vector2(1 + props.Next(Mathf.Max(1, room.area.dimensions.x - 2)), props.Next(2) == 0 ? 1 : room.area.dimensions.y - 2), dungeon.transform);
        int exit = Mathf.Max(0, path.IndexOf(dungeon.data.Exit));
        RoomHandler shopRoom = exit >= 2 ? path[exit - 1] : null;
        System.Random spawns = new System.Random(dungeon.GeneratedSeed ^ 0x5EED);
        string[] regulars = EnemyDatabase.RegularGuids;
        for (int i = 1; i < path.Count; i++)
        {
            RoomHandler room = path[i];
            if (room.IsBossRoom) { AIActor.Spawn(EnemyDatabase.GetOrLoadByGuid(EnemyDatabase.BossGuid), room.area.Center, room, true, AIActor.AwakenAnimationType.Spawn, false); continue; }
            if (room == shopRoom) continue;
            int count = 1 + spawns.Next(3);
            for (int n = 0; n < count; n++)
            {
                Vector2 at = room.area.basePosition.ToVector2() + new Vector2(2f + spawns.Next(Mathf.Max(1, room.area.dimensions.x - 4)), 2f + spawns.Next(Mathf.Max(1, room.area.dimensions.y - 4)));
                AIActor.Spawn(EnemyDatabase.GetOrLoadByGuid(regulars[spawns.Next(regulars.Length)]), at, room, true, AIActor.AwakenAnimationType.Spawn, false);
            }
        }
        if (shopRoom == null) return;
        RoomHandler middle = path[exit / 2];
        if (!middle.HasChest && middle != shopRoom) Chest.Spawn(Chest.Prefab, middle.area.Center, middle, true);
        GameObject shop = new GameObject("Shop_" + shopRoom.GetRoomName());
        Vector2 corner = shopRoom.area.basePosition.ToVector2() + new Vector2(3f, shopRoom.area.dimensions.y - 2f);
        shop.transform.position = new Vector3(corner.x, corner.y, corner.y);
        BaseShopController controller = shop.AddComponent<BaseShopController>();
        controller.room = shopRoom;
        System.Random stock = new System.Random(dungeon.GeneratedSeed);
        controller.StockShop(new[] { 20 + stock.Next(3), 30 + stock.Next(3), 10 + stock.Next(3) });
    }

    /// <summary>Removes the players; the next level load spawns them again from the prefabs.</summary>
    public void ClearPlayers()
    {
        foreach (PlayerController player in new[] { m_player, m_secondaryPlayer })
            if (player != null) { player.gameObject.SetActive(false); Destroy(player.gameObject); }
        m_player = null;
        m_secondaryPlayer = null;
    }

    public PlayerController GetOtherPlayer(PlayerController player)
    {
        return player == m_player ? m_secondaryPlayer : m_player;
    }
}

/// <summary>Foyer switches the game's boot path reads.</summary>
public class Foyer : MonoBehaviour
{
    public static bool DoIntroSequence = true;
    public static bool DoMainMenu = true;
    private static Foyer m_instance;
    public static Foyer Instance { get { if (m_instance == null) m_instance = FindObjectOfType<Foyer>(); return m_instance; } }

    /// <summary>A player arriving in the foyer stands there without a gun.</summary>
    public void ProcessPlayerEnteredFoyer(PlayerController p)
    {
        if (p != null && p.inventory != null) p.inventory.ForceNoGun = true;
    }
}
