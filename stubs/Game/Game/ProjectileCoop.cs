// Stand-in for the projectile's shot data: its damage record, heading and speed, the gun it came from, and the event of its end.
using System;
using UnityEngine;

[Serializable]
public class ProjectileData
{
    public float damage = 5f;
    public ProjectileData Copy() { return new ProjectileData { damage = damage }; }
}

public partial class Projectile
{
    public Gun PossibleSourceGun;
    public bool SpawnedFromOtherPlayerProjectile;
    public SpeculativeRigidbody Shooter;
    public event Action<Projectile> OnDestruction;

    public float baseDamage { get { return baseData.damage; } set { baseData.damage = value; } }

    /// <summary>A projectile prefab (a small body on the projectile layer) that guns and bullet banks fire copies of.</summary>
    internal static Projectile CreatePrefab(string name)
    {
        GameObject prefab = StandInPrefabs.Create(name);
        tk2dSprite.AddComponent(prefab, StandInArt.Collection("ProjectileCollection"), 0);
        SpeculativeRigidbody body = prefab.AddComponent<SpeculativeRigidbody>();
        body.PrimaryPixelCollider = new PixelCollider { ManualWidth = 4, ManualHeight = 4, CollisionLayer = CollisionLayer.Projectile };
        return prefab.AddComponent<Projectile>();
    }
    public float ModifiedDamage { get { return baseData.damage; } }

    /// <summary>The heading of the body's velocity; setting it keeps the speed.</summary>
    public Vector2 Direction
    {
        get { SpeculativeRigidbody body = specRigidbody; return body != null && body.Velocity.sqrMagnitude > 0f ? body.Velocity.normalized : Vector2.right; }
        set { SpeculativeRigidbody body = specRigidbody; if (body != null) body.Velocity = value.normalized * Speed; }
    }

    /// <summary>The body's speed; setting it keeps the heading.</summary>
    public float Speed
    {
        get { SpeculativeRigidbody body = specRigidbody; return body != null ? body.Velocity.magnitude : 0f; }
        set { SpeculativeRigidbody body = specRigidbody; if (body != null) body.Velocity = Direction * Mathf.Max(0f, value); }
    }

    /// <summary>Sends the projectile off in a new direction at its speed; the range counts from here when reset.</summary>
    public void SendInDirection(Vector2 dirVec, bool resetDistance, bool updateRotation = true)
    {
        Direction = dirVec;
        if (resetDistance) m_travelled = 0f;
        if (updateRotation) transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dirVec.y, dirVec.x) * Mathf.Rad2Deg);
    }

    private void Awake()
    {
        // A copy of a prefab gets its own damage record.
        baseData = baseData != null ? baseData.Copy() : new ProjectileData();
    }

    private void OnDestroy()
    {
        if (OnDestruction != null) OnDestruction(this);
    }
}
