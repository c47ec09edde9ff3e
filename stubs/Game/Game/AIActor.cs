// Stand-in for the game's enemies: an actor in a room that walks toward the nearest player and shoots at it while its behaviour runs, and dies when its health runs out.
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

public class AIActor : GameActor
{
    public enum AwakenAnimationType { Default, Awaken, Spawn }

    public string EnemyGuid = "";
    public string ActorName = "";
    public float MovementSpeed = 2f;
    public float ShootRange = 8f;
    public float ShootCooldown = 1.5f;
    public float ProjectileSpeed = 8f;
    public RoomHandler ParentRoom;
    public bool HasBeenEngaged;
    public int CurrencyDrop = 3;
    public bool CanTargetPlayers = true;
    /// <summary>The player this enemy is after, if any.</summary>
    public GameActor PlayerTarget { get; private set; }
    private float m_shootRemaining;

    /// <summary>Places a copy of the enemy prefab with its centre at the position, in the room.</summary>
    public static AIActor Spawn(AIActor prefabActor, Vector2 position, RoomHandler source, bool correctForWalls = false, AwakenAnimationType awakenAnimType = AwakenAnimationType.Default, bool autoEngage = true)
    {
        if (prefabActor == null) return null;
        AIActor actor = Instantiate(prefabActor);
        SpeculativeRigidbody body = actor.specRigidbody;
        Vector2 offset = body != null ? body.UnitCenter - actor.transform.position.XY() : Vector2.zero;
        actor.transform.position = new Vector3(position.x - offset.x, position.y - offset.y, position.y - offset.y);
        // Corrected for walls: stepped toward the room's centre until the body stands on open floor.
        if (correctForWalls && body != null && source != null)
            for (int i = 0; i < 64 && !PhysicsEngine.IsOpen(body.UnitBottomLeft, body.UnitTopRight); i++)
                actor.transform.position += (Vector3)((source.area.Center - body.UnitCenter).normalized * 0.25f);
        if (correctForWalls && body != null) CorrectForWalls(actor, body);
        actor.ParentRoom = source;
        actor.HasBeenEngaged = autoEngage;
        actor.gameObject.SetActive(true);
        return actor;
    }

    /// <summary>An actor placed in a wall moves to the nearest spot, in whole cells, where its body stands on floor.</summary>
    private static void CorrectForWalls(AIActor actor, SpeculativeRigidbody body)
    {
        for (int r = 0; r <= 8; r++)
            for (int dx = -r; dx <= r; dx++)
                for (int dy = -r; dy <= r; dy++)
                {
                    Vector2 step = new Vector2(dx, dy);
                    if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != r || !PhysicsEngine.IsOpen(body.UnitBottomLeft + step, body.UnitTopRight + step)) continue;
                    actor.transform.position += new Vector3(dx, dy, 0f);
                    return;
                }
    }

    private void Awake()
    {
        m_shootRemaining = ShootCooldown;
    }

    private void Update()
    {
        BehaviorSpeculator behaviour = behaviorSpeculator;
        SpeculativeRigidbody body = specRigidbody;
        if (body == null) return;
        if (!HasBeenEngaged) Engage();
        if (behaviour == null || !behaviour.enabled || !HasBeenEngaged || (healthHaver != null && healthHaver.IsDead)) { body.Velocity = Vector2.zero; return; }
        PlayerController target = CanTargetPlayers ? NearestPlayer() : null;
        PlayerTarget = target;
        if (target == null) { body.Velocity = Vector2.zero; return; }
        Vector2 toTarget = target.CenterPosition - CenterPosition;
        body.Velocity = toTarget.magnitude > ShootRange * 0.5f ? toTarget.normalized * MovementSpeed : Vector2.zero;
        m_shootRemaining -= BraveTime.DeltaTime;
        if (m_shootRemaining <= 0f && toTarget.magnitude <= ShootRange)
        {
            m_shootRemaining = ShootCooldown;
            Projectile shot = Projectile.Create(this, CenterPosition + toTarget.normalized * 0.5f, toTarget.normalized * ProjectileSpeed, 0.5f, ShootRange * 2f);
            if (bulletBank != null) bulletBank.RaiseProjectileCreated(AIBulletBank.DefaultBulletName, shot);
        }
    }

    /// <summary>The enemy's loot on death: coins worth the amount burst from where it fell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleLootPinata(int amount)
    {
        if (amount > 0) LootEngine.SpawnCurrency(CenterPosition, amount);
    }

    /// <summary>An enemy waits until a player enters its room; a boss then shows its health bar.</summary>
    private void Engage()
    {
        if (ParentRoom == null || !GameManager.HasInstance) return;
        foreach (PlayerController player in GameManager.Instance.AllPlayers)
        {
            if (player == null || player.CurrentRoom != ParentRoom) continue;
            HasBeenEngaged = true;
            if (healthHaver != null && healthHaver.IsBoss && GameUIRoot.Instance != null)
                GameUIRoot.Instance.bossController.RegisterBossHealthHaver(healthHaver, ActorName);
            return;
        }
    }

    private PlayerController NearestPlayer()
    {
        if (!GameManager.HasInstance) return null;
        PlayerController best = null;
        float bestDistance = float.MaxValue;
        foreach (PlayerController player in GameManager.Instance.AllPlayers)
        {
            if (player == null || player.healthHaver == null || player.healthHaver.IsDead || player.IsGhost) continue;
            float distance = (player.CenterPosition - CenterPosition).sqrMagnitude;
            if (distance < bestDistance) { bestDistance = distance; best = player; }
        }
        return best;
    }
}

/// <summary>The enemy's behaviour; while disabled the enemy stands still and holds its fire.</summary>
public class BehaviorSpeculator : BraveBehaviour
{
}

/// <summary>A boss's intro; the sequence freezes the players until it has played.</summary>
public class GenericIntroDoer : BraveBehaviour
{
    public bool IsPlaying { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerSequence(PlayerController enterer)
    {
        IsPlaying = true;
        foreach (PlayerController player in GameManager.Instance.AllPlayers) if (player != null) player.SetInputOverride("BossIntro");
        StartCoroutine(Finish());
    }

    private System.Collections.IEnumerator Finish()
    {
        float until = Time.realtimeSinceStartup + 2f;
        while (Time.realtimeSinceStartup < until) yield return null;
        foreach (PlayerController player in GameManager.Instance.AllPlayers) if (player != null) player.ClearInputOverride("BossIntro");
        IsPlaying = false;
    }
}
