// Stand-in for the game's minimap and room lighting: which rooms are mapped, and the light refreshes requested per room.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap Instance { get; private set; }
    public static bool HasInstance { get { return Instance != null; } }
    public readonly HashSet<RoomHandler> MappedRooms = new HashSet<RoomHandler>();
    /// <summary>Exits drawn as unknown squares: (from room, to room) pairs, with whether the door is locked.</summary>
    public readonly Dictionary<KeyValuePair<RoomHandler, RoomHandler>, bool> UnknownExits = new Dictionary<KeyValuePair<RoomHandler, RoomHandler>, bool>();
    public readonly Dictionary<PlayerController, Vector2> PlayerPositions = new Dictionary<PlayerController, Vector2>();
    public bool IsFullscreen { get; private set; }

    /// <summary>Opens or closes the full-screen map.</summary>
    public void ToggleMinimap(bool fullscreen, bool holdOpen = false)
    {
        IsFullscreen = fullscreen;
        MinimapUIController ui = FindObjectOfType<MinimapUIController>();
        if (ui != null) ui.enabled = fullscreen;
    }

    public void UpdatePlayerPositionExact(Vector2 worldPosition, PlayerController player, bool isDead = false)
    {
        if (player != null) PlayerPositions[player] = worldPosition;
    }

    /// <summary>Marks the exit from a mapped room to a room not yet seen.</summary>
    private void DrawUnknownRoomSquare(RoomHandler current, RoomHandler adjacent, bool doBuild = true, int overrideLayer = -1, bool isLockedDoor = false)
    {
        if (current == null || adjacent == null) return;
        UnknownExits[new KeyValuePair<RoomHandler, RoomHandler>(current, adjacent)] = isLockedDoor;
    }

    private void Awake() { Instance = this; }
    private void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>Maps the room (when asked, only if the player had seen it before) and marks it revealed.</summary>
    public void RevealMinimapRoom(RoomHandler room, bool force = false, bool doBuild = true, bool isCurrentRoom = true)
    {
        if (room == null) return;
        if (!force && room.visibility == RoomHandler.VisibilityStatus.OBSCURED) return;
        MappedRooms.Add(room);
        room.RevealedOnMap = true;
        foreach (RoomHandler next in room.connectedRooms)
            if (next != null && !next.RevealedOnMap && !next.IsSecretRoom) DrawUnknownRoomSquare(room, next, doBuild, -1, false);
    }

    /// <summary>The player's current room is mapped as soon as the player stands in it.</summary>
    private void Update()
    {
        if (!GameManager.HasInstance) return;
        foreach (PlayerController player in GameManager.Instance.AllPlayers)
        {
            if (player == null) continue;
            UpdatePlayerPositionExact(player.CenterPosition, player, player.healthHaver != null && player.healthHaver.IsDead);
            if (player.CurrentRoom != null && !MappedRooms.Contains(player.CurrentRoom)) RevealMinimapRoom(player.CurrentRoom, true, true, true);
        }
    }
}

/// <summary>The full-screen map's controls: teleporting to a mapped room by choosing it.</summary>
public class MinimapUIController : MonoBehaviour
{
    public RoomHandler SelectedRoom;

    /// <summary>Teleports the primary player to the selected room when it is mapped; false otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AttemptTeleport()
    {
        PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (player == null || SelectedRoom == null || !SelectedRoom.RevealedOnMap || SelectedRoom == player.CurrentRoom) return false;
        Vector2 center = SelectedRoom.area.Center;
        player.transform.position = new Vector3(center.x, center.y, player.transform.position.z);
        player.ForceChangeRoom(SelectedRoom);
        return true;
    }
}

public static class ShadowSystem
{
    /// <summary>When each room last asked for its lights to be rebuilt, by real time, plus the delay asked for.</summary>
    public static readonly Dictionary<RoomHandler, float> PendingRoomLightUpdates = new Dictionary<RoomHandler, float>();

    public static void ForceRoomLightsUpdate(RoomHandler room, float duration)
    {
        if (room != null) PendingRoomLightUpdates[room] = Time.realtimeSinceStartup + duration;
    }
}

public static class ShaderCache
{
    private static readonly Dictionary<string, Shader> cache = new Dictionary<string, Shader>();

    public static Shader Acquire(string shaderName)
    {
        Shader shader;
        if (!cache.TryGetValue(shaderName, out shader) || shader == null) cache[shaderName] = shader = Shader.Find(shaderName);
        return shader;
    }
}
