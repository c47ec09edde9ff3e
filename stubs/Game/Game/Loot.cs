// Stand-in for the game's loot: world pickups lying on the floor (coins, keys, hearts, ammo), picked up by touch or by interacting, and the engines that spawn and spew them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something in the world a player can interact with when near.</summary>
public interface IPlayerInteractable
{
    float GetDistanceToPoint(Vector2 point);
    void Interact(PlayerController player);
}

/// <summary>Scene-wide lists the game keeps of certain objects.</summary>
public static class StaticReferenceManager
{
    public static List<Chest> AllChests = new List<Chest>();
    public static List<DebrisObject> AllDebris = new List<DebrisObject>();
}

/// <summary>A loose object on the floor: it slides out with the force it was thrown with and comes to rest.</summary>
public class DebrisObject : BraveBehaviour
{
    public Vector2 velocity;
    public bool onGround;

    private void Awake() { StaticReferenceManager.AllDebris.Add(this); }
    private void OnDestroy() { StaticReferenceManager.AllDebris.Remove(this); }

    private void Update()
    {
        if (onGround) return;
        transform.position += (Vector3)(velocity * BraveTime.DeltaTime);
        velocity *= Mathf.Max(0f, 1f - 6f * BraveTime.DeltaTime);
        if (velocity.sqrMagnitude < 0.01f) { onGround = true; velocity = Vector2.zero; }
    }
}

public static class LootEngine
{
    /// <summary>A copy of the item in the world at the position, thrown along the direction, as loose debris a player can pick up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static DebrisObject SpawnItem(GameObject item, Vector3 spawnPosition, Vector2 spawnDirection, float force, bool invalidUntilGrounded = true, bool doDefaultItemPoof = false, bool disablePostprocessing = false)
    {
        if (item == null) return null;
        GameObject copy = Object.Instantiate(item, spawnPosition, Quaternion.identity);
        copy.SetActive(true);
        PickupObject pickup = copy.GetComponent<PickupObject>();
        if (pickup != null) pickup.MakeWorldPickup();
        DebrisObject debris = copy.GetComponent<DebrisObject>() ?? copy.AddComponent<DebrisObject>();
        debris.velocity = spawnDirection.normalized * force;
        return debris;
    }

    /// <summary>Gives the player a copy of the gun prefab; null when it is not a gun.</summary>
    public static Gun TryGiveGunToPlayer(GameObject gunPrefab, PlayerController player, bool attemptForce = false)
    {
        Gun gun = gunPrefab != null ? gunPrefab.GetComponent<Gun>() : null;
        if (gun == null || player == null || player.inventory == null) return null;
        return player.inventory.AddGunToInventory(gun, true);
    }

    /// <summary>Gives the player what the prefab is: a gun, an active item or a passive item.</summary>
    public static void GivePrefabToPlayer(GameObject item, PlayerController player)
    {
        if (item == null || player == null) return;
        if (item.GetComponent<Gun>() != null) { TryGiveGunToPlayer(item, player); return; }
        if (item.GetComponent<PickupObject>() == null) return;
        GameObject copy = Object.Instantiate(item, player.transform.position, Quaternion.identity);
        copy.SetActive(true);
        PlayerItem active = copy.GetComponent<PlayerItem>();
        if (active != null) { active.Pickup(player); return; }
        PassiveItem passive = copy.GetComponent<PassiveItem>();
        if (passive != null) passive.Pickup(player);
    }

    /// <summary>Drops the item at the position with a small push.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static DebrisObject SpewLoot(GameObject itemToSpawn, Vector3 spawnPosition)
    {
        return SpawnItem(itemToSpawn, spawnPosition, Random.insideUnitCircle, 2f);
    }

    /// <summary>Drops each item at the position, spread around it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<DebrisObject> SpewLoot(List<GameObject> itemsToSpawn, Vector3 spawnPosition)
    {
        List<DebrisObject> spawned = new List<DebrisObject>();
        for (int i = 0; i < itemsToSpawn.Count; i++)
        {
            float angle = i * Mathf.PI * 2f / Mathf.Max(1, itemsToSpawn.Count);
            spawned.Add(SpawnItem(itemsToSpawn[i], spawnPosition, new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)), 2f));
        }
        return spawned;
    }

    /// <summary>Drops coins worth the amount at the position, in the largest coin sizes.</summary>
    public static void SpawnCurrency(Vector2 position, int amount)
    {
        foreach (int value in new[] { 50, 10, 5, 1 })
            for (; amount >= value; amount -= value)
            {
                GameObject coin = SpawnManager.SpawnDebris(CurrencyPickup.Prefab(value).gameObject, position, Quaternion.identity);
                coin.GetComponent<DebrisObject>().velocity = Random.insideUnitCircle * 3f;
            }
    }
}

public static class SpawnManager
{
    /// <summary>A live copy of a projectile prefab at the position.</summary>
    public static GameObject SpawnProjectile(GameObject prefab, Vector3 position, Quaternion rotation, bool ignoresPools = true)
    {
        if (prefab == null) return null;
        GameObject copy = Object.Instantiate(prefab, position, rotation);
        copy.SetActive(true);
        return copy;
    }

    /// <summary>A copy of the prefab in the world as loose debris.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject SpawnDebris(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject copy = Object.Instantiate(prefab, position, rotation);
        copy.SetActive(true);
        PickupObject pickup = copy.GetComponent<PickupObject>();
        if (pickup != null) pickup.MakeWorldPickup();
        if (copy.GetComponent<DebrisObject>() == null) copy.AddComponent<DebrisObject>();
        return copy;
    }
}

/// <summary>A pickup collected by touch: the physics step hands it the player's body.</summary>
public abstract class TouchPickup : PickupObject
{
    protected abstract void Collect(PlayerController player);

    /// <summary>Called by the physics step when a player's body touches this pickup.</summary>
    public void Touched(SpeculativeRigidbody player, PixelCollider playerCollider)
    {
        PhysicsEngine.SkipCollision = false;
        SpeculativeRigidbody body = specRigidbody;
        if (body != null && body.OnPreRigidbodyCollision != null) body.OnPreRigidbodyCollision(body, body.PrimaryPixelCollider, player, playerCollider);
        if (PhysicsEngine.SkipCollision) return;
        PlayerController collector = player.GetComponent<PlayerController>();
        if (collector != null) Collect(collector);
    }
}

public class CurrencyPickup : TouchPickup
{
    public int currencyValue = 1;
    public bool IsMetaCurrency;
    private static readonly Dictionary<int, CurrencyPickup> prefabs = new Dictionary<int, CurrencyPickup>();

    /// <summary>The coin prefab of that value.</summary>
    public static CurrencyPickup Prefab(int value)
    {
        CurrencyPickup coin;
        if (prefabs.TryGetValue(value, out coin) && coin != null) return coin;
        GameObject prefab = StandInPrefabs.Create("Coin_" + value);
        tk2dSprite.AddComponent(prefab, StandInArt.Collection("PickupCollection"), 0);
        coin = prefab.AddComponent<CurrencyPickup>();
        coin.currencyValue = value;
        coin.itemName = value + " casings";
        coin.PickupObjectId = PickupObjectDatabase.CoinIdBase + System.Array.IndexOf(PickupObjectDatabase.CoinValues, value);
        prefabs[value] = coin;
        return coin;
    }

    private void Start() { if (specRigidbody != null) specRigidbody.OnPreRigidbodyCollision += OnPreCollision; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnPreCollision(SpeculativeRigidbody myRigidbody, PixelCollider myCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherCollider)
    {
        if (m_hasBeenPickedUp) PhysicsEngine.SkipCollision = true;
    }

    protected override void Collect(PlayerController player) { Pickup(player); }

    /// <summary>Coins go to the shared wallet, held by the primary player; meta currency goes to the stats.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(PlayerController player)
    {
        if (m_hasBeenPickedUp) return;
        m_hasBeenPickedUp = true;
        if (IsMetaCurrency) GameStatsManager.Instance.RegisterStatChange(TrackedStats.MONEY_COLLECTED, currencyValue);
        else GameManager.Instance.PrimaryPlayer.carriedConsumables.Currency += currencyValue;
        Destroy(gameObject);
    }
}

public class KeyBulletPickup : TouchPickup
{
    private void Start() { if (specRigidbody != null) specRigidbody.OnPreRigidbodyCollision += OnPreCollision; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnPreCollision(SpeculativeRigidbody myRigidbody, PixelCollider myCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherCollider)
    {
        if (m_hasBeenPickedUp) PhysicsEngine.SkipCollision = true;
    }

    protected override void Collect(PlayerController player) { Pickup(player); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(PlayerController player)
    {
        if (m_hasBeenPickedUp) return;
        m_hasBeenPickedUp = true;
        player.carriedConsumables.KeyBullets += 1;
        Destroy(gameObject);
    }
}

public class HealthPickup : TouchPickup
{
    public float healAmount = 1f;

    private void Start() { if (specRigidbody != null) specRigidbody.OnPreRigidbodyCollision += OnPreCollision; }

    /// <summary>A player at full health walks over the heart without taking it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnPreCollision(SpeculativeRigidbody myRigidbody, PixelCollider myCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherCollider)
    {
        PlayerController player = otherRigidbody.GetComponent<PlayerController>();
        if (m_hasBeenPickedUp || player == null || player.healthHaver.GetCurrentHealth() >= player.healthHaver.GetMaxHealth()) PhysicsEngine.SkipCollision = true;
    }

    protected override void Collect(PlayerController player) { Pickup(player); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(PlayerController player)
    {
        if (m_hasBeenPickedUp) return;
        m_hasBeenPickedUp = true;
        player.healthHaver.ApplyHealing(healAmount);
        Destroy(gameObject);
    }
}

public class AmmoPickup : TouchPickup
{
    private static AmmoPickup m_prefab;

    /// <summary>The ammo box prefab.</summary>
    public static AmmoPickup Prefab
    {
        get
        {
            if (m_prefab != null) return m_prefab;
            GameObject prefab = StandInPrefabs.Create("AmmoBox");
            tk2dSprite.AddComponent(prefab, StandInArt.Collection("PickupCollection"), 0);
            m_prefab = prefab.AddComponent<AmmoPickup>();
            m_prefab.itemName = "Ammo";
            m_prefab.PickupObjectId = PickupObjectDatabase.AmmoId;
            return m_prefab;
        }
    }

    private void Start() { if (specRigidbody != null) specRigidbody.OnPreRigidbodyCollision += OnPreCollision; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnPreCollision(SpeculativeRigidbody myRigidbody, PixelCollider myCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherCollider)
    {
        PlayerController player = otherRigidbody.GetComponent<PlayerController>();
        if (m_hasBeenPickedUp || player == null || player.CurrentGun == null || player.CurrentGun.CurrentAmmo >= player.CurrentGun.AdjustedMaxAmmo) PhysicsEngine.SkipCollision = true;
    }

    protected override void Collect(PlayerController player) { Pickup(player); }

    /// <summary>Fills the held gun's ammo.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(PlayerController player)
    {
        if (m_hasBeenPickedUp || player.CurrentGun == null) return;
        m_hasBeenPickedUp = true;
        player.CurrentGun.ammo = player.CurrentGun.AdjustedMaxAmmo;
        Destroy(gameObject);
    }
}
