// Stand-in for the game's beams: a ray from an origin in a direction that hurts what it touches each frame, until destroyed or its time is up.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BeamController : BraveBehaviour
{
    public const float Length = 12f;
    public const float Width = 0.6f;
    public Vector2 Origin;
    public Vector2 Direction = Vector2.right;
    public float DamageModifier = 1f;
    public bool HitsEnemies = true;
    public bool HitsPlayers;
    public Gun Gun;
    public Projectile projectile;
    public GameActor Owner;
    private float m_remaining;

    /// <summary>A beam of the projectile's damage per second, fired by a player at an angle for a duration.</summary>
    public static BeamController FreeFireBeam(Projectile projectileToSpawn, PlayerController source, float targetAngle, float duration, bool skipChargeTime = false)
    {
        if (projectileToSpawn == null || source == null) return null;
        var go = new GameObject("Beam_" + projectileToSpawn.name);
        var beam = go.AddComponent<BeamController>();
        beam.projectile = projectileToSpawn;
        beam.Owner = source;
        beam.Gun = source.CurrentGun;
        beam.Origin = source.CenterPosition;
        go.transform.position = beam.Origin;
        beam.Direction = new Vector2(Mathf.Cos(targetAngle * Mathf.Deg2Rad), Mathf.Sin(targetAngle * Mathf.Deg2Rad));
        beam.m_remaining = duration;
        return beam;
    }

    /// <summary>Keeps the beam out for at least that many more seconds.</summary>
    public void HoldFor(float seconds) { m_remaining = Mathf.Max(m_remaining, seconds); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyBeam() { Destroy(gameObject); }

    private void Update()
    {
        m_remaining -= BraveTime.DeltaTime;
        if (m_remaining <= 0f) { DestroyBeam(); return; }
        transform.position = Origin;
        float damage = (projectile != null ? projectile.baseDamage : 0f) * DamageModifier * BraveTime.DeltaTime;
        if (damage <= 0f) return;
        Vector2 dir = Direction.normalized;
        foreach (GameActor actor in FindObjectsOfType<GameActor>())
        {
            if (actor == null || actor == Owner || actor.healthHaver == null) continue;
            bool enemy = actor is AIActor;
            if ((enemy && !HitsEnemies) || (!enemy && (!HitsPlayers || !(actor is PlayerController)))) continue;
            Vector2 to = actor.CenterPosition - Origin;
            float along = Vector2.Dot(to, dir);
            if (along < 0f || along > Length || (to - dir * along).magnitude > Width) continue;
            actor.healthHaver.ApplyDamage(damage, dir, "beam");
        }
    }
}
