// Stand-in for the game's pickups: the PickupObject base (database id, name, world pickup that a player takes by interacting), active items with cooldowns, and passive items.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PickupObject : BraveBehaviour, IPlayerInteractable
{
    public int PickupObjectId = -1;
    public string itemName = "";
    public int purchasePrice = 20;
    /// <summary>Set on stock that stays in the shop after being bought.</summary>
    public bool PersistsOnPurchase;
    protected bool m_hasBeenPickedUp;

    public string DisplayName { get { return itemName; } }
    public string EncounterNameOrDisplayName { get { return itemName; } }

    /// <summary>Makes this object a pickup lying in the world: it gets a small trigger body players can touch.</summary>
    public void MakeWorldPickup()
    {
        m_hasBeenPickedUp = false;
        SpeculativeRigidbody body = specRigidbody ?? gameObject.AddComponent<SpeculativeRigidbody>();
        body.PrimaryPixelCollider.IsTrigger = true;
        body.PrimaryPixelCollider.CollisionLayer = CollisionLayer.Pickup;
        body.PrimaryPixelCollider.ManualOffsetX = body.PrimaryPixelCollider.ManualOffsetY = -4;
        body.PrimaryPixelCollider.ManualWidth = body.PrimaryPixelCollider.ManualHeight = 8;
        body.CollideWithOthers = false;
        body.CollideWithTileMap = false;
        if (sprite == null) tk2dSprite.AddComponent(gameObject, StandInArt.Collection("PickupCollection"), 0);
    }

    /// <summary>Ends this object's time in the world: it no longer lies on the floor as loose debris.</summary>
    protected void LeaveWorld()
    {
        m_hasBeenPickedUp = true;
        DebrisObject debris = GetComponent<DebrisObject>();
        if (debris != null) Destroy(debris);
        SpeculativeRigidbody body = specRigidbody;
        if (body != null && body.PrimaryPixelCollider.CollisionLayer == CollisionLayer.Pickup) Destroy(body);
    }

    public float GetDistanceToPoint(Vector2 point)
    {
        return m_hasBeenPickedUp || transform.parent != null ? float.MaxValue : Vector2.Distance(transform.position.XY(), point);
    }

    /// <summary>A player interacting with a gun or item on the floor picks it up.</summary>
    public void Interact(PlayerController player)
    {
        if (m_hasBeenPickedUp || player == null) return;
        Gun gun = this as Gun;
        if (gun != null) { gun.Pickup(player); return; }
        PlayerItem item = this as PlayerItem;
        if (item != null) { item.Pickup(player); return; }
        PassiveItem passive = this as PassiveItem;
        if (passive != null) passive.Pickup(player);
    }
}

public class PlayerItem : PickupObject
{
    public float damageCooldown = 6f;
    public float activeDuration = 0f;
    /// <summary>What using the item does: "heal" restores a heart, "fire" leaves burning goop, "supply" drops ammo.</summary>
    public string effect = "";
    public PlayerController LastOwner;
    private float m_cooldownRemaining;
    private float m_activeRemaining;

    public bool IsOnCooldown { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_cooldownRemaining > 0f; } }
    /// <summary>Share of the cooldown still to run, 1 just after use.</summary>
    public float CooldownPercentage { [MethodImpl(MethodImplOptions.NoInlining)] get { return damageCooldown <= 0f ? 0f : Mathf.Clamp01(m_cooldownRemaining / damageCooldown); } }
    public bool IsActive { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_activeRemaining > 0f; } }
    public bool IsCurrentlyActive { get { return m_activeRemaining > 0f; } }
    public float ActivePercentage { [MethodImpl(MethodImplOptions.NoInlining)] get { return activeDuration <= 0f ? 0f : Mathf.Clamp01(m_activeRemaining / activeDuration); } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool CanBeUsed(PlayerController user)
    {
        return user != null && !IsOnCooldown && !IsCurrentlyActive;
    }

    /// <summary>Uses the item: its effect runs for activeDuration, then the cooldown starts.</summary>
    public void Use(PlayerController user)
    {
        if (!CanBeUsed(user)) return;
        LastOwner = user;
        m_activeRemaining = activeDuration;
        m_cooldownRemaining = damageCooldown;
        DoEffect(user);
        user.DidUsePlayerItem(this);
    }

    private void DoEffect(PlayerController user)
    {
        Vector2 at = user.CenterPosition + user.AimDirection * 1.5f;
        if (effect == "heal") user.healthHaver.ApplyHealing(1f);
        else if (effect == "supply") LootEngine.SpewLoot(AmmoPickup.Prefab.gameObject, at);
        else if (effect == "fire")
            foreach (GoopDefinition goop in ResourceManager.LoadAssetBundle("shared_auto_001").LoadAllAssets<GoopDefinition>())
            {
                if (goop.name != "fire goop") continue;
                DeadlyDeadlyGoopManager manager = DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(goop);
                manager.AddGoopCircle(at, 1.5f);
                manager.IgniteGoopCircle(at, 1.5f);
            }
    }

    /// <summary>Uses the item; false when it cannot be used now. destroyTime is -1: the item stays.</summary>
    public bool Use(PlayerController user, out float destroyTime)
    {
        destroyTime = -1f;
        if (!CanBeUsed(user)) return false;
        Use(user);
        return true;
    }

    /// <summary>The player takes this item: it joins the player's active items and is carried by the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(PlayerController player)
    {
        if (m_hasBeenPickedUp) return;
        LeaveWorld();
        transform.SetParent(player.transform, false);
        transform.localPosition = Vector3.zero;
        if (sprite != null && sprite.Renderer != null) sprite.Renderer.enabled = false;
        LastOwner = player;
        player.activeItems.Add(this);
        player.m_selectedItemIndex = player.activeItems.Count - 1;
    }

    private void Update()
    {
        float delta = BraveTime.DeltaTime;
        if (m_activeRemaining > 0f) m_activeRemaining = Mathf.Max(0f, m_activeRemaining - delta);
        else if (m_cooldownRemaining > 0f) m_cooldownRemaining = Mathf.Max(0f, m_cooldownRemaining - delta);
    }
}

public class PassiveItem : PickupObject
{
    public PlayerController Owner;

    /// <summary>The player takes this item: it joins the player's passive items and is carried by the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(PlayerController player)
    {
        if (m_hasBeenPickedUp) return;
        LeaveWorld();
        transform.SetParent(player.transform, false);
        transform.localPosition = Vector3.zero;
        if (sprite != null && sprite.Renderer != null) sprite.Renderer.enabled = false;
        Owner = player;
        player.passiveItems.Add(this);
    }
}
