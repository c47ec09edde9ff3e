// Stand-in for the game's chests: a chest in a room that a player opens with a key, rolling its contents and spewing them onto the floor.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

/// <summary>Something big that breaks when damaged enough, unless made invulnerable for a while.</summary>
public class MajorBreakable : BraveBehaviour
{
    public float HitPoints = 30f;
    public bool TemporarilyInvulnerable;
    public bool IsDestroyed { get; private set; }

    public event System.Action OnBreak;

    public void ApplyDamage(float damage, Vector2 sourceDirection, bool isSourceEnemy)
    {
        if (IsDestroyed || TemporarilyInvulnerable || damage <= 0f) return;
        HitPoints -= damage;
        if (HitPoints > 0f) return;
        Break(sourceDirection);
    }

    /// <summary>Breaks at once, whatever its hit points.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(Vector2 sourceDirection)
    {
        if (IsDestroyed) return;
        IsDestroyed = true;
        if (OnBreak != null) OnBreak();
    }
}

public class Chest : BraveBehaviour, IPlayerInteractable
{
    public enum SpecialChestIdentifier { NORMAL, SECRET_RAINBOW, RAT }

    public SpecialChestIdentifier ChestIdentifier = SpecialChestIdentifier.NORMAL;
    public List<PickupObject> contents;
    public List<int> forceContentIds = new List<int>();
    public bool ForceGlitchChest;
    public bool IsLocked = true;
    public bool IsMimic;
    public bool IsRainbowChest;
    public bool IsMirrorChest;
    public bool IsTruthChest;
    public int ItemCount = 1;
    private RoomHandler m_room;
    private bool m_isOpen;
    private bool m_isBroken;
    private static Chest m_prefab;

    public bool IsOpen { get { return m_isOpen; } }
    public bool IsBroken { get { return m_isBroken; } }
    public bool IsGlitched { get { return ForceGlitchChest; } }
    public MajorBreakable majorBreakable { get { return GetComponent<MajorBreakable>(); } }
    public RoomHandler ParentRoom { get { return m_room; } }

    /// <summary>The plain chest prefab.</summary>
    public static Chest Prefab
    {
        get
        {
            if (m_prefab != null) return m_prefab;
            GameObject prefab = StandInPrefabs.Create("Chest_Normal");
            tk2dSprite.AddComponent(prefab, StandInArt.Collection("ChestCollection"), 0);
            prefab.AddComponent<MajorBreakable>();
            m_prefab = prefab.AddComponent<Chest>();
            return m_prefab;
        }
    }

    /// <summary>A copy of the chest placed at the position in the room.</summary>
    public static Chest Spawn(Chest chestPrefab, Vector3 basePosition, RoomHandler room, bool ForceNoMimic = false)
    {
        if (chestPrefab == null) return null;
        Chest chest = Instantiate(chestPrefab, basePosition, Quaternion.identity);
        chest.m_room = room;
        chest.m_isOpen = false;
        if (ForceNoMimic) chest.IsMimic = false;
        chest.gameObject.SetActive(true);
        return chest;
    }

    private void Awake()
    {
        StaticReferenceManager.AllChests.Add(this);
        MajorBreakable breakable = majorBreakable;
        if (breakable != null) breakable.OnBreak += Break;
    }

    private void OnDestroy() { StaticReferenceManager.AllChests.Remove(this); }

    public float GetDistanceToPoint(Vector2 point) { return m_isOpen || m_isBroken ? float.MaxValue : Vector2.Distance(transform.position.XY(), point); }

    /// <summary>Opens the chest for the player, spending a key when it is locked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(PlayerController player)
    {
        // This stub opens a chest without reading IsMimic, IsRainbowChest or the other special
        // flags, whereas in the game a mimic chest turns into an enemy instead of opening.
        if (m_isOpen || m_isBroken || player == null) return;
        if (IsLocked && !player.carriedConsumables.TrySpendKey()) return;
        Open(player);
    }

    private void Open(PlayerController player)
    {
        m_isOpen = true;
        DetermineContents(player, 0);
        SpewContentsOntoGround(new List<Transform>());
    }

    private void Break()
    {
        if (m_isOpen) return;
        m_isBroken = true;
        m_isOpen = true;
        DetermineContents(GameManager.Instance.PrimaryPlayer, -1);
        SpewContentsOntoGround(new List<Transform>());
    }

    /// <summary>Rolls the contents once: forced ids if any, else items generated from the generation random.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DetermineContents(PlayerController player, int tierShift = 0)
    {
        if (contents != null && contents.Count > 0) return;
        if (forceContentIds != null && forceContentIds.Count > 0)
        {
            contents = new List<PickupObject>();
            foreach (int id in forceContentIds) { PickupObject item = PickupObjectDatabase.GetById(id); if (item != null) contents.Add(item); }
            return;
        }
        contents = GenerateContents(player, tierShift, new System.Random(BraveRandom.GenerationRandomRange(1, int.MaxValue)));
    }

    /// <summary>Picks ItemCount pickups (guns, actives and passives) from the database with the random.</summary>
    private List<PickupObject> GenerateContents(PlayerController player, int tierShift, System.Random random)
    {
        List<PickupObject> candidates = new List<PickupObject>();
        // Candidates are the non-currency pickups among database ids 0 to 63, and each roll draws
        // one uniformly, so repeats can happen; in the game, chest loot is instead rolled from its
        // loot tables by quality.
        for (int id = 0; id < 64; id++)
        {
            PickupObject item = PickupObjectDatabase.GetById(id);
            if (item != null && !(item is CurrencyPickup)) candidates.Add(item);
        }
        List<PickupObject> rolled = new List<PickupObject>();
        for (int i = 0; i < Mathf.Max(1, ItemCount + tierShift) && candidates.Count > 0; i++) rolled.Add(candidates[random.Next(candidates.Count)]);
        return rolled;
    }

    /// <summary>Drops the contents in front of the chest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpewContentsOntoGround(List<Transform> spawnTransforms)
    {
        if (contents == null) return;
        List<GameObject> items = new List<GameObject>();
        foreach (PickupObject item in contents) if (item != null) items.Add(item.gameObject);
        LootEngine.SpewLoot(items, transform.position + new Vector3(0.5f, -1f, 0f));
    }
}
