// Stand-in for the game's pixel physics: rigidbodies with box colliders moved by their velocity each LateUpdate, stopped by walls, with projectile hits; shots and players' bodies break the small props they touch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

public enum CollisionLayer { PlayerCollider = 0, EnemyCollider = 1, PlayerHitBox = 2, EnemyHitBox = 3, Projectile = 4, HighObstacle = 5, LowObstacle = 6, BulletBlocker = 7, EnemyBulletBlocker = 8, TileBlocker = 9, Pickup = 10, Trap = 11 }

public static class CollisionMask
{
    public static int LayerToMask(CollisionLayer layer) { return 1 << (int)layer; }
    public static int LayerToMask(CollisionLayer layer1, CollisionLayer layer2) { return LayerToMask(layer1) | LayerToMask(layer2); }
    public static int LayerToMask(params CollisionLayer[] layers) { int mask = 0; foreach (CollisionLayer layer in layers) mask |= LayerToMask(layer); return mask; }
}

public interface ICollidableObject
{
    bool CanCollideWith(int mask);
}

/// <summary>A box collider in pixels (16 per unit), offset from the owner's position.</summary>
public class PixelCollider
{
    public int ManualOffsetX;
    public int ManualOffsetY;
    public int ManualWidth = 12;
    public int ManualHeight = 12;
    public bool IsTrigger;
    public CollisionLayer CollisionLayer = CollisionLayer.PlayerCollider;

    public Vector2 UnitDimensions { get { return new Vector2(ManualWidth / PhysicsEngine.PixelsPerUnit, ManualHeight / PhysicsEngine.PixelsPerUnit); } }
    public Vector2 UnitOffset { get { return new Vector2(ManualOffsetX / PhysicsEngine.PixelsPerUnit, ManualOffsetY / PhysicsEngine.PixelsPerUnit); } }
}

public class SpeculativeRigidbody : BraveBehaviour, ICollidableObject
{
    public delegate void MovementRestrictorDelegate(SpeculativeRigidbody specRigidbody, IntVector2 prevPixelOffset, IntVector2 pixelOffset, ref bool validLocation);
    public delegate void OnPreRigidbodyCollisionDelegate(SpeculativeRigidbody myRigidbody, PixelCollider myPixelCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherPixelCollider);

    public Vector2 Velocity;
    public bool CollideWithOthers = true;
    public bool CollideWithTileMap = true;
    public PixelCollider PrimaryPixelCollider = new PixelCollider();
    public MovementRestrictorDelegate MovementRestrictor;
    /// <summary>Told before a contact is handled; setting PhysicsEngine.SkipCollision ignores the contact.</summary>
    public OnPreRigidbodyCollisionDelegate OnPreRigidbodyCollision;
    /// <summary>Asks for triggers to be tested again after a move that the body did not make itself.</summary>
    public bool RecheckTriggers;

    /// <summary>Rebuilds the body after its flags changed: its own collider again, at rest.</summary>
    public void Reinitialize()
    {
        Awake();
        Velocity = Vector2.zero;
    }

    public Vector2 UnitBottomLeft { get { return transform.position.XY() + PrimaryPixelCollider.UnitOffset; } }
    public Vector2 UnitTopRight { get { return UnitBottomLeft + PrimaryPixelCollider.UnitDimensions; } }
    public Vector2 UnitCenter { get { return UnitBottomLeft + PrimaryPixelCollider.UnitDimensions / 2f; } }
    public Vector2 UnitDimensions { get { return PrimaryPixelCollider.UnitDimensions; } }

    private void Awake()
    {
        // The collider is this body's own, not shared with the prefab it was copied from.
        PixelCollider shared = PrimaryPixelCollider ?? new PixelCollider();
        PrimaryPixelCollider = new PixelCollider { ManualOffsetX = shared.ManualOffsetX, ManualOffsetY = shared.ManualOffsetY, ManualWidth = shared.ManualWidth, ManualHeight = shared.ManualHeight, IsTrigger = shared.IsTrigger, CollisionLayer = shared.CollisionLayer };
    }

    public bool CanCollideWith(int mask) { return (mask & CollisionMask.LayerToMask(PrimaryPixelCollider.CollisionLayer)) != 0; }

    public bool Overlaps(Vector2 min, Vector2 max)
    {
        Vector2 a = UnitBottomLeft, b = UnitTopRight;
        return a.x < max.x && b.x > min.x && a.y < max.y && b.y > min.y;
    }
}

public class PhysicsEngine : MonoBehaviour
{
    public const float PixelsPerUnit = 16f;
    private static PhysicsEngine m_instance;
    /// <summary>Set by a pre-collision handler to ignore the contact being handled.</summary>
    public static bool SkipCollision;

    public static PhysicsEngine Instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = FindObjectOfType<PhysicsEngine>();
                if (m_instance == null) new GameObject("PhysicsEngine").AddComponent<PhysicsEngine>();
            }
            return m_instance;
        }
    }

    public static bool HasInstance { get { return m_instance != null; } }

    private void Awake() { if (m_instance == null || m_instance == this) m_instance = this; DontDestroyOnLoad(gameObject); }

    /// <summary>Lets a body that spawns overlapping others pass through them; bodies here never block each other, so none need it.</summary>
    public void RegisterOverlappingGhostCollisionExceptions(SpeculativeRigidbody specRigidbody, int? overrideCollisionMask = null) { }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    /// <summary>
    /// The physics step: every enabled body moves by its velocity over the frame's time. Walls (cells
    /// that are not floor) and the body's movement restrictors stop a move; a projectile that reaches a
    /// wall or an actor it may hit ends there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        float delta = BraveTime.DeltaTime;
        if (delta <= 0f) return;
        SpeculativeRigidbody[] bodies = FindObjectsOfType<SpeculativeRigidbody>();
        m_props = FindObjectsOfType<MinorBreakable>();
        foreach (SpeculativeRigidbody body in bodies)
        {
            if (body == null || !body.enabled || body.Velocity.sqrMagnitude < 1e-8f) continue;
            Vector2 step = body.Velocity * delta;
            Projectile projectile = body.GetComponent<Projectile>();
            if (projectile != null && !projectile.enabled) continue;
            if (projectile != null) { MoveProjectile(body, projectile, step, bodies); continue; }
            // Each axis moves on its own, so a body slides along a wall.
            TryMove(body, new Vector2(step.x, 0f), bodies);
            TryMove(body, new Vector2(0f, step.y), bodies);
        }
        TouchPickups();
        BreakTouchedProps();
    }

    private MinorBreakable[] m_props = new MinorBreakable[0];

    /// <summary>A player whose body touches a small prop breaks it.</summary>
    private void BreakTouchedProps()
    {
        if (m_props.Length == 0 || !GameManager.HasInstance) return;
        foreach (PlayerController player in GameManager.Instance.AllPlayers)
        {
            SpeculativeRigidbody body = player == null ? null : player.specRigidbody;
            if (body == null || !body.enabled) continue;
            foreach (MinorBreakable prop in m_props)
                if (prop != null && prop.Overlaps(body.UnitBottomLeft, body.UnitTopRight)) prop.Break();
        }
    }

    /// <summary>Players touching a pickup's body hand it their body; the pickup decides whether it is taken.</summary>
    private void TouchPickups()
    {
        if (!GameManager.HasInstance) return;
        TouchPickup[] pickups = FindObjectsOfType<TouchPickup>();
        if (pickups.Length == 0) return;
        foreach (PlayerController player in GameManager.Instance.AllPlayers)
        {
            SpeculativeRigidbody body = player == null ? null : player.specRigidbody;
            if (body == null || !body.enabled) continue;
            foreach (TouchPickup pickup in pickups)
            {
                SpeculativeRigidbody other = pickup == null ? null : pickup.specRigidbody;
                if (other == null || !other.enabled || !other.Overlaps(body.UnitBottomLeft, body.UnitTopRight)) continue;
                SkipCollision = false;
                pickup.Touched(body, body.PrimaryPixelCollider);
            }
        }
        SkipCollision = false;
    }

    private void TryMove(SpeculativeRigidbody body, Vector2 step, SpeculativeRigidbody[] bodies)
    {
        if (step.sqrMagnitude < 1e-10f) return;
        Vector2 min = body.UnitBottomLeft + step, max = body.UnitTopRight + step;
        if (body.CollideWithTileMap && !IsOpen(min, max)) return;
        SpeculativeRigidbody obstacle = Obstacle(body, min, max, bodies);
        if (obstacle != null)
        {
            // A player pushing into a closed door tells the door, which may open for it.
            DungeonDoorController door = obstacle.GetComponent<DungeonDoorController>();
            if (door != null && body.GetComponent<PlayerController>() != null) door.PlayerContact(body, (body.UnitCenter - obstacle.UnitCenter).normalized);
            return;
        }
        bool valid = true;
        if (body.MovementRestrictor != null)
            body.MovementRestrictor(body, IntVector2.Zero, new IntVector2(Mathf.RoundToInt(step.x * PixelsPerUnit), Mathf.RoundToInt(step.y * PixelsPerUnit)), ref valid);
        if (!valid) return;
        body.transform.position += new Vector3(step.x, step.y, 0f);
    }

    /// <summary>A closed obstacle (a door, a secret wall) that a box would enter and that the body is not already inside.</summary>
    private static SpeculativeRigidbody Obstacle(SpeculativeRigidbody body, Vector2 min, Vector2 max, SpeculativeRigidbody[] bodies)
    {
        if (!body.CollideWithOthers) return null;
        foreach (SpeculativeRigidbody other in bodies)
            if (other != null && other != body && other.enabled && other.CollideWithOthers && other.PrimaryPixelCollider.CollisionLayer == CollisionLayer.HighObstacle
                && other.Overlaps(min, max) && !other.Overlaps(body.UnitBottomLeft, body.UnitTopRight)) return other;
        return null;
    }

    private void MoveProjectile(SpeculativeRigidbody body, Projectile projectile, Vector2 step, SpeculativeRigidbody[] bodies)
    {
        body.transform.position += new Vector3(step.x, step.y, 0f);
        // A closed door or secret wall stops the shot; a player's shot breaks a secret wall open.
        SpeculativeRigidbody obstacle = Obstacle(body, body.UnitBottomLeft, body.UnitTopRight, bodies);
        if (obstacle != null)
        {
            SecretRoomDoorBeer secret = obstacle.GetComponent<SecretRoomDoorBeer>();
            if (secret != null && projectile.Owner is PlayerController) secret.BreakOpen();
            projectile.HandleWall();
            return;
        }
        // A shot breaks the small props it passes over and flies on.
        foreach (MinorBreakable prop in m_props)
            if (prop != null && prop.Overlaps(Vector2.Min(body.UnitBottomLeft - step, body.UnitBottomLeft), Vector2.Max(body.UnitTopRight - step, body.UnitTopRight))) prop.Break();
        // An actor the projectile reaches this step is hit before the wall behind it.
        foreach (SpeculativeRigidbody other in bodies)
        {
            if (other == null || other == body || !other.enabled || !other.CollideWithOthers) continue;
            GameActor actor = other.GetComponent<GameActor>();
            // The box swept over this step, so a fast shot cannot pass through a thin body.
            if (actor == null || !projectile.CanHit(actor) || !other.Overlaps(Vector2.Min(body.UnitBottomLeft - step, body.UnitBottomLeft), Vector2.Max(body.UnitTopRight - step, body.UnitTopRight))) continue;
            projectile.HandleHit(actor);
            return;
        }
        if (!IsOpen(body.UnitBottomLeft, body.UnitTopRight)) { projectile.HandleWall(); return; }
        projectile.Travelled(step.magnitude);
    }

    /// <summary>True when every cell under the box is floor; with no floor built, everything is open.</summary>
    internal static bool IsOpen(Vector2 min, Vector2 max)
    {
        if (!GameManager.HasInstance || GameManager.Instance.Dungeon == null || GameManager.Instance.Dungeon.data == null) return true;
        DungeonData data = GameManager.Instance.Dungeon.data;
        for (int x = Mathf.FloorToInt(min.x); x <= Mathf.FloorToInt(max.x - 0.001f); x++)
            for (int y = Mathf.FloorToInt(min.y); y <= Mathf.FloorToInt(max.y - 0.001f); y++)
            {
                IntVector2 cell = new IntVector2(x, y);
                if (!data.CheckInBoundsAndValid(cell) || data[cell].type != CellType.FLOOR) return false;
            }
        return true;
    }

    /// <summary>The bodies (and, when asked, wall cells are not objects here) whose boxes overlap the area and match the mask.</summary>
    public List<ICollidableObject> GetOverlappingCollidableObjects(Vector2 min, Vector2 max, bool collideWithTiles = true, bool collideWithRigidbodies = true, int? overrideCollisionMask = null, bool ignoreTriggers = false)
    {
        List<ICollidableObject> found = new List<ICollidableObject>();
        if (!collideWithRigidbodies) return found;
        foreach (SpeculativeRigidbody body in FindObjectsOfType<SpeculativeRigidbody>())
        {
            if (body == null || !body.enabled) continue;
            if (ignoreTriggers && body.PrimaryPixelCollider.IsTrigger) continue;
            if (overrideCollisionMask.HasValue && !body.CanCollideWith(overrideCollisionMask.Value)) continue;
            if (body.Overlaps(min, max)) found.Add(body);
        }
        return found;
    }
}
