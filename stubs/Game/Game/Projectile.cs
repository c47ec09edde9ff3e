// Stand-in for the game's projectiles: a body moving at a set velocity that damages the first opposing actor it touches, owned by whoever fired it.
using UnityEngine;

public partial class Projectile : BraveBehaviour
{
    public ProjectileData baseData = new ProjectileData();
    public float range = 30f;
    private GameActor m_owner;
    private float m_travelled;

    public GameActor Owner { get { return m_owner; } set { m_owner = value; } }

    /// <summary>Makes a projectile at a position moving with the velocity, owned by the shooter.</summary>
    public static Projectile Create(GameActor owner, Vector2 position, Vector2 velocity, float damage, float range)
    {
        GameObject go = new GameObject("Projectile");
        go.transform.position = new Vector3(position.x, position.y, position.y);
        go.SetActive(false);
        tk2dSprite.AddComponent(go, StandInArt.Collection("ProjectileCollection"), 0);
        SpeculativeRigidbody body = go.AddComponent<SpeculativeRigidbody>();
        body.PrimaryPixelCollider = new PixelCollider { ManualWidth = 4, ManualHeight = 4, CollisionLayer = CollisionLayer.Projectile };
        body.Velocity = velocity;
        Projectile projectile = go.AddComponent<Projectile>();
        projectile.m_owner = owner;
        projectile.baseDamage = damage;
        projectile.range = range;
        go.SetActive(true);
        return projectile;
    }

    /// <summary>Whether this projectile may hit the actor: players' shots hit enemies, enemies' shots hit players.</summary>
    public bool CanHit(GameActor target)
    {
        if (target == null || target == m_owner) return false;
        bool fromPlayer = m_owner is PlayerController;
        return fromPlayer ? target is AIActor : target is PlayerController;
    }

    /// <summary>Called by the physics step on contact: damages the target, then the projectile is gone.</summary>
    public void HandleHit(GameActor target)
    {
        HealthHaver health = target.healthHaver;
        if (health != null)
        {
            float before = health.GetCurrentHealth();
            health.ApplyDamage(baseDamage, specRigidbody != null ? specRigidbody.Velocity.normalized : Vector2.zero, m_owner == null ? "projectile" : m_owner.name);
            PlayerController shooter = m_owner as PlayerController;
            if (shooter != null && health.GetCurrentHealth() < before) shooter.OnDidDamage(before - health.GetCurrentHealth(), health.IsDead, health);
        }
        Destroy(gameObject);
    }

    /// <summary>Called by the physics step when the projectile hits a wall.</summary>
    public void HandleWall() { Destroy(gameObject); }

    /// <summary>Counts the distance flown; past its range the projectile is gone.</summary>
    public void Travelled(float distance)
    {
        m_travelled += distance;
        if (m_travelled >= range) Destroy(gameObject);
    }
}
