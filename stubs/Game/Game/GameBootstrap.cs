// Stand-in for the game's start-up: creates the managers, physics, camera, HUD and input, starts the save system and enters the foyer with the primary player.
using UnityEngine;

public static class GameBootstrap
{
    /// <summary>The character the primary player starts as when the main menu runs.</summary>
    public static string DefaultCharacterPrefab = "PlayerRogue";

    /// <summary>
    /// Boots the game after the plugins have loaded: manager, input, physics, camera with pixelator, HUD,
    /// minimap and cursor; SaveManager.Init; then the foyer floor is loaded. With the main menu on, the
    /// primary player is spawned there from DefaultCharacterPrefab and the title screen is shown over the
    /// foyer until New Game is chosen; with it off, no player is made.
    /// </summary>
    public static void Boot()
    {
        GameManager manager = GameManager.Instance;
        StandInArt.LoadAll();
        if (Foyer.DoMainMenu && Object.FindObjectOfType<InControl.InControlManager>() == null)
            Object.DontDestroyOnLoad(new GameObject("InControl").AddComponent<InControl.InControlManager>().gameObject);
        if (!PhysicsEngine.HasInstance) { PhysicsEngine physics = PhysicsEngine.Instance; }
        if (manager.MainCameraController == null)
        {
            GameObject camera = new GameObject("MainCamera");
            Object.DontDestroyOnLoad(camera);
            manager.MainCameraController = camera.AddComponent<CameraController>();
            GameObject pixelator = new GameObject("Pixelator");
            pixelator.transform.SetParent(camera.transform, false);
            pixelator.AddComponent<Pixelator>();
        }
        if (GameUIRoot.Instance == null) GameUIRoot.Create();
        if (Minimap.Instance == null) Object.DontDestroyOnLoad(new GameObject("Minimap").AddComponent<Minimap>().gameObject);
        if (Object.FindObjectOfType<GameCursorController>() == null) Object.DontDestroyOnLoad(new GameObject("GameCursor").AddComponent<GameCursorController>().gameObject);
        SaveManager.Init();
        if (Foyer.DoMainMenu && GameManager.PlayerPrefabForNewGame == null)
        {
            GameObject prefab = BraveResources.Load(DefaultCharacterPrefab, ".prefab") as GameObject;
            GameManager.PlayerPrefabForNewGame = prefab;
            GameManager.LastUsedPlayerPrefab = prefab;
        }
        manager.LoadCharacterSelect(false, true);
    }
}
