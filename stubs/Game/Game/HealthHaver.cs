// Stand-in for the game's health component: health, armor, invulnerability and death, lowered by damage.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HealthHaver : BraveBehaviour
{
    public float maximumHealth = 3f;
    public float currentHealth = -1f;
    public float currentArmor;
    public bool PreventAllDamage;
    public bool IsBoss;
    public bool IsVulnerable = true;
    public float invulnerabilityPeriod;
    private float m_invulnerableRemaining;

    public event Action<Vector2> OnDeath;
    public event Action<float, float> OnHealthChanged;

    public bool IsDead { get { return currentHealth <= 0f; } }
    public bool IsAlive { get { return !IsDead; } }

    public float Armor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return currentArmor; }
        set { currentArmor = Mathf.Max(0f, value); }
    }

    private void Awake() { if (currentHealth < 0f) currentHealth = maximumHealth; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetCurrentHealth() { return currentHealth; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxHealth() { return maximumHealth; }

    /// <summary>Sets health outright (kept within 0 and the maximum), as networked co-op does for remote bodies.</summary>
    public void ForceSetCurrentHealth(float value) { currentHealth = Mathf.Clamp(value, 0f, maximumHealth); }

    public void ApplyHealing(float amount)
    {
        if (IsDead) return;
        currentHealth = Mathf.Min(maximumHealth, currentHealth + amount);
        if (OnHealthChanged != null) OnHealthChanged(currentHealth, maximumHealth);
    }

    public void ApplyDamage(float damage, Vector2 direction, string sourceName)
    {
        ApplyDamageDirectional(damage, direction, sourceName);
    }

    /// <summary>
    /// Takes damage unless damage is prevented, the target is invulnerable or dead: armor absorbs a whole
    /// hit first, else health drops; at zero health the actor dies (an enemy is removed).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamageDirectional(float damage, Vector2 direction, string damageSource, CoreDamageTypes damageTypes = CoreDamageTypes.None, DamageCategory damageCategory = DamageCategory.Normal)
    {
        if (PreventAllDamage || !IsVulnerable || IsDead || m_invulnerableRemaining > 0f || damage <= 0f) return;
        if (currentArmor > 0f) currentArmor = Mathf.Max(0f, currentArmor - 1f);
        else currentHealth = Mathf.Max(0f, currentHealth - damage);
        m_invulnerableRemaining = invulnerabilityPeriod;
        if (OnHealthChanged != null) OnHealthChanged(currentHealth, maximumHealth);
        if (IsDead) Die(direction);
    }

    /// <summary>The actor dies: death is announced and an enemy drops its loot and is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(Vector2 finalDamageDirection)
    {
        if (OnDeath != null) OnDeath(finalDamageDirection);
        AIActor actor = GetComponent<AIActor>();
        if (actor != null) { actor.HandleLootPinata(actor.CurrencyDrop); Destroy(gameObject); }
    }

    private void Update()
    {
        if (m_invulnerableRemaining > 0f) m_invulnerableRemaining = Mathf.Max(0f, m_invulnerableRemaining - BraveTime.DeltaTime);
    }
}
