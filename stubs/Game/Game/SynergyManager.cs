// Stand-in for the game's synergy table: each entry names a synergy and the pickups that make it up; co-op partners complete them together.
using System.Runtime.CompilerServices;
public class AdvancedSynergyEntry
{
    public string NameKey;
    public int[] MandatoryItemIds = new int[0];
    /// <summary>The movement speed factor that the synergy gives while active.</summary>
    public float SpeedMultiplier = 1f;

    public AdvancedSynergyEntry(string nameKey, params int[] mandatoryItemIds) { NameKey = nameKey; MandatoryItemIds = mandatoryItemIds; }

    /// <summary>True when the two players (either may be null) together hold every pickup of the synergy.</summary>
    public bool SynergyIsActive(PlayerController p, PlayerController p2) { return SynergyIsAvailable(p, p2, -1); }

    /// <summary>True when every pickup of the synergy is held by one of the two players or is the additional id.</summary>
    public bool SynergyIsAvailable(PlayerController p, PlayerController p2, int additionalID)
    {
        foreach (int id in MandatoryItemIds)
            if (id != additionalID && !Holds(p, id) && !Holds(p2, id)) return false;
        return true;
    }

    private static bool Holds(PlayerController player, int id)
    {
        if (player == null) return false;
        bool held = false;
        if (player.inventory != null) foreach (Gun gun in player.inventory.AllGuns) held |= gun != null && gun.PickupObjectId == id;
        foreach (PlayerItem item in player.activeItems) held |= item != null && item.PickupObjectId == id;
        foreach (PassiveItem item in player.passiveItems) held |= item != null && item.PickupObjectId == id;
        return held;
    }
}

public class AdvancedSynergyDatabase
{
    public AdvancedSynergyEntry[] synergies = {
        new AdvancedSynergyEntry("#SYNERGY_STEADY_HAND", 1, 20),
        new AdvancedSynergyEntry("#SYNERGY_FIRST_AID", 21, 30) { SpeedMultiplier = 1.1f },
        new AdvancedSynergyEntry("#SYNERGY_DOUBLE_DRAW", 2, 3)
    };

    /// <summary>
    /// Writes into the player's ActiveExtraSynergies the synergies that its pickups complete, together with
    /// its co-op partner's and one more pickup id (-1 for none).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildSynergies(PlayerController player, int additionalID = -1)
    {
        PlayerController partner = GameManager.HasInstance ? GameManager.Instance.GetOtherPlayer(player) : null;
        player.ActiveExtraSynergies.Clear();
        for (int i = 0; i < synergies.Length; i++) if (synergies[i].SynergyIsAvailable(player, partner, additionalID)) player.ActiveExtraSynergies.Add(i);
    }
}
