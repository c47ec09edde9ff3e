// Stand-in for the game's room doors: a door on an exit that blocks bodies while closed and opens when a player walks into it, unless it is locked or sealed.
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

public class DungeonDoorController : BraveBehaviour
{
    /// <summary>Door kinds; REGULAR is the later name of STANDARD.</summary>
    public enum DungeonDoorMode { STANDARD = 0, REGULAR = 0, COMPLEX = 1, BOSS_DOOR_ONLY_UNSEALS = 2, ONE_WAY_DOOR_ONLY_UNSEALS = 3, FINAL_BOSS_DOOR = 4 }

    public DungeonDoorMode Mode = DungeonDoorMode.STANDARD;
    public bool northSouth = true;
    public bool isLocked;
    public RuntimeExitDefinition exitDefinition;
    private bool m_isSealed;
    private bool m_open;
    private bool m_openedFromNorth;

    public bool IsSealed { get { return m_isSealed; } }
    public bool IsOpen { get { return m_open; } }
    public bool OpenedFromNorth { get { return m_openedFromNorth; } }

    /// <summary>Places a closed door at a cell of an exit.</summary>
    public static DungeonDoorController Create(RuntimeExitDefinition exit, IntVector2 cell, bool northSouth)
    {
        GameObject go = new GameObject("Door");
        go.transform.position = new Vector3(cell.x, cell.y, 0f);
        SpeculativeRigidbody body = go.AddComponent<SpeculativeRigidbody>();
        body.PrimaryPixelCollider = new PixelCollider { ManualWidth = 32, ManualHeight = 32, CollisionLayer = CollisionLayer.HighObstacle };
        DungeonDoorController door = go.AddComponent<DungeonDoorController>();
        door.exitDefinition = exit;
        door.northSouth = northSouth;
        if (exit != null) exit.linkedDoor = door;
        return door;
    }

    public void Open(bool flipped = false)
    {
        if (m_open || m_isSealed || isLocked) return;
        m_open = true;
        m_openedFromNorth = flipped;
        if (specRigidbody != null) specRigidbody.CollideWithOthers = false;
    }

    /// <summary>How far the body's box is from the door's box (0 when they touch).</summary>
    public float GetDistanceToPlayer(SpeculativeRigidbody playerRigidbody)
    {
        if (playerRigidbody == null || specRigidbody == null) return float.MaxValue;
        Vector2 a0 = specRigidbody.UnitBottomLeft, a1 = specRigidbody.UnitTopRight, b0 = playerRigidbody.UnitBottomLeft, b1 = playerRigidbody.UnitTopRight;
        float dx = Mathf.Max(0f, Mathf.Max(a0.x - b1.x, b0.x - a1.x)), dy = Mathf.Max(0f, Mathf.Max(a0.y - b1.y, b0.y - a1.y));
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    public void Close() { m_open = false; if (specRigidbody != null) specRigidbody.CollideWithOthers = true; }

    public void DoSeal(RoomHandler sourceRoom) { Close(); m_isSealed = true; }

    public void DoUnseal(RoomHandler sourceRoom) { m_isSealed = false; }

    public void Unlock() { isLocked = false; }

    /// <summary>
    /// A player pushing into a closed standard door opens it from the side it pushes from; in co-op the
    /// door waits until the other player is near too, so both go through together.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckForPlayerCollision(SpeculativeRigidbody otherRigidbody, Vector2 normal)
    {
        if (m_open || m_isSealed || isLocked || Mode != DungeonDoorMode.STANDARD || otherRigidbody == null) return;
        PlayerController player = otherRigidbody.GetComponent<PlayerController>();
        if (player == null) return;
        PlayerController other = GameManager.Instance.GetOtherPlayer(player);
        if (other != null && other.gameObject.activeInHierarchy && (other.CenterPosition - transform.position.XY()).magnitude > CameraController.SharedViewHalfHeight) return;
        Open(northSouth ? normal.y < 0f : normal.x < 0f);
    }

    /// <summary>Called by the physics step when a player's body pushes into this closed door; the normal points from the door to the player.</summary>
    internal void PlayerContact(SpeculativeRigidbody otherRigidbody, Vector2 normal) { CheckForPlayerCollision(otherRigidbody, normal); }
}
