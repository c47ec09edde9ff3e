// Stand-in for the game's secret rooms: a hidden room behind breakable door objects, with a ceiling that hides it until it opens.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

/// <summary>The collider part of a secret door.</summary>
public class SecretRoomExitData
{
    public GameObject colliderObject;
}

/// <summary>A breakable wall between a secret room and the room it hides from.</summary>
public class SecretRoomDoorBeer : MonoBehaviour
{
    public RuntimeExitDefinition exitDef;
    public RoomHandler linkedRoom;
    public SecretRoomExitData collider = new SecretRoomExitData();
    public SecretRoomManager manager;

    /// <summary>A player's shot or a blank nearby breaks the wall open.</summary>
    public void BreakOpen() { if (manager != null) manager.HandleDoorBrokenOpen(this); }
}

public class SecretRoomManager : MonoBehaviour
{
    public RoomHandler room;
    public List<SecretRoomDoorBeer> doorObjects = new List<SecretRoomDoorBeer>();
    public List<IntVector2> ceilingCells = new List<IntVector2>();
    public Renderer ceilingRenderer;
    public Renderer borderRenderer;
    public Renderer aoRenderer;
    private bool m_isOpen;

    public bool IsOpen { get { return m_isOpen; } }

    /// <summary>Makes a secret room manager for the room: its cells become secret, its ceiling covers them.</summary>
    public static SecretRoomManager Create(RoomHandler room, DungeonData data)
    {
        GameObject go = new GameObject("SecretRoomManager_" + room.GetRoomName());
        SecretRoomManager manager = go.AddComponent<SecretRoomManager>();
        manager.room = room;
        manager.ceilingRenderer = Part(go, "Ceiling");
        manager.borderRenderer = Part(go, "Border");
        manager.aoRenderer = Part(go, "AO");
        for (int x = 0; x < room.area.dimensions.x; x++)
            for (int y = 0; y < room.area.dimensions.y; y++)
            {
                IntVector2 cell = room.area.basePosition + new IntVector2(x, y);
                manager.ceilingCells.Add(cell);
                if (data.CheckInBoundsAndValid(cell)) data[cell].isSecretRoomCell = true;
            }
        foreach (RuntimeExitDefinition exit in room.exits)
        {
            GameObject door = new GameObject("SecretDoor");
            door.transform.SetParent(go.transform, false);
            SecretRoomDoorBeer beer = door.AddComponent<SecretRoomDoorBeer>();
            beer.exitDef = exit;
            beer.linkedRoom = exit.upstreamRoom == room ? exit.downstreamRoom : exit.upstreamRoom;
            beer.manager = manager;
            beer.collider.colliderObject = door;
            // The wall closes the corridor where it meets the secret room (two cells wide, as doors are).
            if (exit.downstreamCells.Count >= 2) door.transform.position = exit.downstreamCells[exit.downstreamCells.Count - 2].ToVector2();
            SpeculativeRigidbody body = door.AddComponent<SpeculativeRigidbody>();
            body.PrimaryPixelCollider = new PixelCollider { ManualWidth = 32, ManualHeight = 32, CollisionLayer = CollisionLayer.HighObstacle };
            manager.doorObjects.Add(beer);
        }
        room.secretRoomManager = manager;
        return manager;
    }

    private static Renderer Part(GameObject owner, string name)
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(owner.transform, false);
        return part.AddComponent<MeshRenderer>();
    }

    /// <summary>Opens the room: the ceiling lifts and its cells stop being secret.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenDoor()
    {
        if (m_isOpen) return;
        m_isOpen = true;
        if (ceilingRenderer != null) ceilingRenderer.enabled = false;
        if (aoRenderer != null) aoRenderer.enabled = false;
        if (GameManager.HasInstance && GameManager.Instance.Dungeon != null)
        {
            DungeonData data = GameManager.Instance.Dungeon.data;
            foreach (IntVector2 cell in ceilingCells) if (data.CheckInBoundsAndValid(cell)) data[cell].isSecretRoomCell = false;
        }
        if (room != null && room.visibility == RoomHandler.VisibilityStatus.OBSCURED) room.visibility = RoomHandler.VisibilityStatus.VISITED;
    }

    /// <summary>A secret door was broken: it disappears and the room opens.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDoorBrokenOpen(SecretRoomDoorBeer doorBroken)
    {
        if (doorBroken != null)
        {
            SpeculativeRigidbody body = doorBroken.collider.colliderObject == null ? null : doorBroken.collider.colliderObject.GetComponent<SpeculativeRigidbody>();
            if (body != null) body.enabled = false;
            doorBroken.gameObject.SetActive(false);
        }
        OpenDoor();
        if (borderRenderer != null) borderRenderer.enabled = false;
        if (Minimap.Instance != null && room != null) Minimap.Instance.RevealMinimapRoom(room, true, true, false);
    }
}
