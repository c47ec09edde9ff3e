// Stand-in for the player's co-op side: the events a network layer listens to, warping, gun slots, and dropping or removing items.
using System;
using UnityEngine;

public partial class PlayerController
{
    public string ActorName = "";
    /// <summary>A player the camera leaves out when framing the players.</summary>
    public bool IgnoredByCamera { get; private set; }

    /// <summary>Raised for each projectile this player's guns fire (with the effect chance scale).</summary>
    public event Action<Projectile, float> PostProcessProjectile;
    public event Action<BeamController> PostProcessBeam;
    public event Action<PlayerController, PlayerItem> OnUsedPlayerItem;
    /// <summary>Raised after a blank is spent, with the blanks left.</summary>
    public event Action<PlayerController, int> OnUsedBlank;

    public void DoPostProcessProjectile(Projectile projectile)
    {
        if (PostProcessProjectile != null) PostProcessProjectile(projectile, 1f);
    }

    public void DoPostProcessBeam(BeamController beam)
    {
        if (PostProcessBeam != null) PostProcessBeam(beam);
    }

    internal void DidUsePlayerItem(PlayerItem item)
    {
        if (OnUsedPlayerItem != null) OnUsedPlayerItem(this, item);
    }

    internal void DidUseBlank()
    {
        if (OnUsedBlank != null) OnUsedBlank(this, Blanks);
    }

    /// <summary>Spends a blank as if its button was pressed, when one is left.</summary>
    public void ForceConsumableBlank()
    {
        if (Blanks > 0) DoBlank();
    }

    /// <summary>Puts the player at a point at once, at rest, in the room there.</summary>
    public void WarpToPoint(Vector2 targetPoint, bool useDefaultOffset = false, bool doFollowers = false)
    {
        transform.position = new Vector3(targetPoint.x, targetPoint.y, transform.position.z);
        if (specRigidbody != null) specRigidbody.Velocity = Vector2.zero;
        UpdateCurrentRoom();
    }

    /// <summary>Faces (and aims) the player in a direction.</summary>
    public void ForceStaticFaceDirection(Vector2 forcedDirection)
    {
        if (forcedDirection.sqrMagnitude > 0.0001f) m_lastAim = forcedDirection.normalized;
    }

    public void ChangeToGunSlot(int slotIndex, bool overrideGunLock = false)
    {
        if (inventory == null || slotIndex < 0 || slotIndex >= inventory.AllGuns.Count) return;
        inventory.ChangeToGun(inventory.AllGuns[slotIndex]);
    }

    /// <summary>Takes the gun out of the inventory and drops it on the ground.</summary>
    public DebrisObject ForceDropGun(Gun gun)
    {
        if (gun == null || inventory == null || !inventory.AllGuns.Contains(gun)) return null;
        inventory.DestroyGun(gun);
        return LootEngine.SpawnItem(PickupObjectDatabase.GetById(gun.PickupObjectId).gameObject, transform.position, Vector2.zero, 0f);
    }

    public DebrisObject DropPassiveItem(PassiveItem item)
    {
        if (item == null || !passiveItems.Remove(item)) return null;
        DebrisObject dropped = LootEngine.SpawnItem(item.gameObject, transform.position, Vector2.zero, 0f);
        dropped.transform.SetParent(null, true);
        Destroy(item.gameObject);
        return dropped;
    }

    public DebrisObject DropActiveItem(PlayerItem item, float overrideForce = 4f, bool isDeathDrop = false)
    {
        if (item == null || !activeItems.Remove(item)) return null;
        DebrisObject dropped = LootEngine.SpawnItem(item.gameObject, transform.position, Vector2.zero, overrideForce);
        dropped.transform.SetParent(null, true);
        Destroy(item.gameObject);
        return dropped;
    }

    /// <summary>Removes (destroys) the first passive item with that id.</summary>
    public void RemovePassiveItem(int pickupId)
    {
        PassiveItem item = passiveItems.Find(p => p != null && p.PickupObjectId == pickupId);
        if (item == null) return;
        passiveItems.Remove(item);
        Destroy(item.gameObject);
    }

    public void RemoveActiveItem(int pickupId)
    {
        PlayerItem item = activeItems.Find(p => p != null && p.PickupObjectId == pickupId);
        if (item == null) return;
        activeItems.Remove(item);
        Destroy(item.gameObject);
    }

    /// <summary>Sets the co-op movement restrictor up again (after the other player changed).</summary>
    public void ReinitializeMovementRestrictors()
    {
        if (specRigidbody == null) return;
        specRigidbody.MovementRestrictor -= CameraBoundsMovementRestrictor;
        specRigidbody.MovementRestrictor += CameraBoundsMovementRestrictor;
    }
}
