// Stand-in for the game's guns: modules with clips and cooldowns, ammo, reloading, and firing projectiles that the gun's owner owns, or a beam held out while the trigger is.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class ProjectileModule
{
    /// <summary>How the module fires: a shot per cooldown while the trigger is held, or one beam held out while it is.</summary>
    public enum ShootStyle { Automatic, Beam }

    public ShootStyle shootStyle;
    public int numberOfShotsInClip = 6;
    public float cooldownTime = 0.15f;
    public float angleVariance = 3f;
    public float projectileSpeed = 18f;
    public float projectileDamage = 5f;
    public float projectileRange = 30f;
    public int ammoCost = 1;
    /// <summary>Projectile prefabs this module fires, when it has its own; charge and final shots likewise.</summary>
    public List<Projectile> projectiles = new List<Projectile>();
    public List<ChargeProjectile> chargeProjectiles = new List<ChargeProjectile>();
    public bool usesOptionalFinalProjectile;
    public Projectile finalProjectile;

    /// <summary>The clip size of this module for the owner; a size of 0 or less means the whole ammo.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetModNumberOfShotsInClip(GameActor owner)
    {
        return numberOfShotsInClip;
    }
}

[Serializable]
public class ChargeProjectile
{
    public float ChargeTime;
    public Projectile Projectile;
}

public class ProjectileVolleyData : ScriptableObject
{
    public List<ProjectileModule> projectiles = new List<ProjectileModule>();
}

/// <summary>Per-module firing state of a gun.</summary>
public class ModuleShootData
{
    public int numberShotsFired;
    public bool onCooldown;
    public float cooldownTime;
}

public class Gun : PickupObject
{
    public ProjectileModule singleModule = new ProjectileModule();
    public int ammo = 100;
    public int maxAmmo = 100;
    public bool infiniteAmmo;
    public float reloadTime = 1f;
    public string gunSwitchGroup = "";
    private ProjectileVolleyData rawVolley;
    private GameActor m_owner;
    private Dictionary<ProjectileModule, ModuleShootData> m_moduleData;
    private float m_reloadRemaining;
    private BeamController m_beam;
    /// <summary>How long a beam stays out after the last frame its trigger was held.</summary>
    public const float BeamHoldTime = 0.15f;

    public ProjectileVolleyData Volley { get { return rawVolley; } }
    public Dictionary<ProjectileModule, ModuleShootData> RuntimeModuleData { get { return m_moduleData; } }
    public GameActor CurrentOwner { get { return m_owner; } }
    public int CurrentAmmo { get { return ammo; } set { ammo = Mathf.Clamp(value, 0, AdjustedMaxAmmo); } }
    public int AdjustedMaxAmmo { [MethodImpl(MethodImplOptions.NoInlining)] get { return maxAmmo; } }
    public string gunName { get { return itemName; } }
    public ProjectileModule DefaultModule { get { return Volley != null && Volley.projectiles.Count > 0 ? Volley.projectiles[0] : singleModule; } }
    private List<ProjectileModule> Modules { get { return Volley != null ? Volley.projectiles : new List<ProjectileModule> { singleModule }; } }

    public int ClipCapacity
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { int size = DefaultModule.GetModNumberOfShotsInClip(m_owner); return size <= 0 ? ammo : size; }
    }

    public int ClipShotsRemaining
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Mathf.Min(ammo, ClipCapacity - ShotsFired(DefaultModule)); }
    }

    public bool InfiniteAmmo { [MethodImpl(MethodImplOptions.NoInlining)] get { return infiniteAmmo; } }

    public bool IsReloading { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_reloadRemaining > 0f; } }

    private void Awake()
    {
        m_moduleData = new Dictionary<ProjectileModule, ModuleShootData>();
        foreach (ProjectileModule module in Modules) m_moduleData[module] = new ModuleShootData();
    }

    public void SetOwner(GameActor owner) { m_owner = owner; }

    /// <summary>A player takes this gun off the floor: a copy joins the player's guns and this one leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(PlayerController player)
    {
        if (m_hasBeenPickedUp || player.inventory == null) return;
        LeaveWorld();
        player.inventory.AddGunToInventory(this, true);
        Destroy(gameObject);
    }

    private int ShotsFired(ProjectileModule module)
    {
        ModuleShootData data;
        return m_moduleData != null && m_moduleData.TryGetValue(module, out data) ? data.numberShotsFired : 0;
    }

    /// <summary>
    /// Fires every module that is off cooldown and has shots left in its clip, spending ammo; an empty
    /// clip starts a reload instead.
    /// </summary>
    public bool Attack(Vector2 direction)
    {
        if (IsReloading || m_owner == null || (ammo <= 0 && !infiniteAmmo)) return false;
        if (ClipShotsRemaining <= 0) { Reload(); return false; }
        if (DefaultModule.shootStyle == ProjectileModule.ShootStyle.Beam) return FireBeam(DefaultModule, direction);
        bool fired = false;
        foreach (ProjectileModule module in Modules)
        {
            ModuleShootData data;
            if (!m_moduleData.TryGetValue(module, out data)) { data = new ModuleShootData(); m_moduleData[module] = data; }
            if (data.onCooldown) continue;
            ShootProjectile(module, direction);
            data.numberShotsFired++;
            data.onCooldown = true;
            data.cooldownTime = module.cooldownTime;
            fired = true;
        }
        if (fired && !infiniteAmmo) ammo = Mathf.Max(0, ammo - DefaultModule.ammoCost);
        // The shot's sound: the gun's switch group picks the variant, as the sound engine expects.
        if (fired && !string.IsNullOrEmpty(gunSwitchGroup)) AkSoundEngine.SetSwitch("WPN_Guns", gunSwitchGroup, gameObject);
        if (fired) AkSoundEngine.PostEvent("Play_WPN_gun_shot_01", gameObject);
        return fired;
    }

    private void ShootProjectile(ProjectileModule module, Vector2 direction)
    {
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + UnityEngine.Random.Range(-module.angleVariance, module.angleVariance);
        Vector2 heading = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
        Vector2 origin = m_owner.CenterPosition + heading * 0.5f;
        Projectile shot = module.projectiles.Count > 0 && module.projectiles[0] != null
            ? SpawnManager.SpawnProjectile(module.projectiles[0].gameObject, origin, Quaternion.Euler(0f, 0f, angle), true).GetComponent<Projectile>()
            : Projectile.Create(m_owner, origin, heading * module.projectileSpeed, module.projectileDamage, module.projectileRange);
        shot.Owner = m_owner;
        shot.Shooter = m_owner.specRigidbody;
        shot.PossibleSourceGun = this;
        if (module.projectiles.Count > 0) { shot.baseDamage = module.projectileDamage; shot.range = module.projectileRange; shot.Speed = module.projectileSpeed; shot.SendInDirection(heading, true); }
        if (m_owner is PlayerController player) player.DoPostProcessProjectile(shot);
    }

    /// <summary>
    /// Holds the beam out from the owner in the direction for a moment more, firing it (and telling the
    /// player) when none is out; ammo is spent once per cooldown.
    /// </summary>
    private bool FireBeam(ProjectileModule module, Vector2 direction)
    {
        PlayerController player = m_owner as PlayerController;
        if (module.projectiles.Count == 0 || module.projectiles[0] == null) return false;
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        if (m_beam == null)
        {
            if (player == null) return false;
            m_beam = BeamController.FreeFireBeam(module.projectiles[0], player, angle, BeamHoldTime);
            if (m_beam == null) return false;
            m_beam.Gun = this;
            player.DoPostProcessBeam(m_beam);
        }
        m_beam.Origin = m_owner.CenterPosition;
        m_beam.Direction = direction.normalized;
        m_beam.HoldFor(BeamHoldTime);
        ModuleShootData data;
        if (!m_moduleData.TryGetValue(module, out data)) { data = new ModuleShootData(); m_moduleData[module] = data; }
        if (!data.onCooldown)
        {
            data.onCooldown = true;
            data.cooldownTime = module.cooldownTime;
            if (!infiniteAmmo) ammo = Mathf.Max(0, ammo - module.ammoCost);
        }
        return true;
    }

    /// <summary>Starts a reload when the clip is not full and ammo is left.</summary>
    public void Reload()
    {
        if (IsReloading || ClipShotsRemaining >= Mathf.Min(ClipCapacity, ammo)) return;
        m_reloadRemaining = reloadTime;
    }

    private void Update()
    {
        float delta = BraveTime.DeltaTime;
        if (m_moduleData != null)
            foreach (ModuleShootData data in m_moduleData.Values)
                if (data.onCooldown) { data.cooldownTime -= delta; if (data.cooldownTime <= 0f) data.onCooldown = false; }
        if (m_reloadRemaining > 0f)
        {
            m_reloadRemaining -= delta;
            if (m_reloadRemaining <= 0f && m_moduleData != null)
            {
                m_reloadRemaining = 0f;
                foreach (ModuleShootData data in m_moduleData.Values) data.numberShotsFired = 0;
            }
        }
    }
}

/// <summary>A player's guns and which one is held.</summary>
public class GunInventory
{
    private readonly PlayerController m_owner;
    private readonly List<Gun> m_guns = new List<Gun>();
    private Gun m_currentGun;
    private bool m_forceNoGun;

    public GunInventory(PlayerController owner) { m_owner = owner; }

    public List<Gun> AllGuns { get { return m_guns; } }
    public int GunCountModified { get { return m_guns.Count; } }
    public Gun CurrentGun { get { return m_forceNoGun ? null : m_currentGun; } }

    /// <summary>Hides the held gun (in the foyer) while set.</summary>
    public bool ForceNoGun
    {
        get { return m_forceNoGun; }
        set { m_forceNoGun = value; if (m_currentGun != null && m_currentGun.transform.parent == m_owner.transform) m_currentGun.gameObject.SetActive(!value); }
    }

    /// <summary>Adds a copy of the gun prefab, held by the owner as a child, and optionally equips it.</summary>
    public Gun AddGunToInventory(Gun prefab, bool makeActive)
    {
        foreach (Gun held in m_guns) if (held != null && held.PickupObjectId == prefab.PickupObjectId) return held;
        Gun gun = UnityEngine.Object.Instantiate(prefab);
        foreach (DebrisObject debris in gun.GetComponents<DebrisObject>()) UnityEngine.Object.Destroy(debris);
        if (gun.specRigidbody != null) UnityEngine.Object.Destroy(gun.specRigidbody);
        gun.transform.SetParent(m_owner.transform, false);
        gun.transform.localPosition = Vector3.zero;
        gun.SetOwner(m_owner);
        gun.gameObject.SetActive(false);
        m_guns.Add(gun);
        if (makeActive || m_currentGun == null) ChangeToGun(gun);
        return gun;
    }

    /// <summary>Takes the gun out of the inventory and destroys it; the next gun is held.</summary>
    public void DestroyGun(Gun gun)
    {
        if (gun == null || !m_guns.Remove(gun)) return;
        if (m_currentGun == gun) { m_currentGun = null; ChangeToGun(m_guns.Count > 0 ? m_guns[0] : null); }
        UnityEngine.Object.Destroy(gun.gameObject);
    }

    public void ChangeToGun(Gun gun)
    {
        if (m_currentGun != null && m_currentGun.transform.parent == m_owner.transform) m_currentGun.gameObject.SetActive(false);
        m_currentGun = gun;
        if (gun != null && !m_forceNoGun) gun.gameObject.SetActive(true);
    }

    /// <summary>Steps through the held guns by the given amount, wrapping around.</summary>
    public void ChangeGun(int amount)
    {
        if (m_guns.Count == 0) return;
        int index = Mathf.Max(0, m_guns.IndexOf(m_currentGun));
        index = ((index + amount) % m_guns.Count + m_guns.Count) % m_guns.Count;
        ChangeToGun(m_guns[index]);
    }
}
