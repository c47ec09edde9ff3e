// Stand-in for the game's save-progress keys: flags, tracked maxima, and the encounter records of rooms and items.
using System;
using UnityEngine;

public enum GungeonFlags
{
    NONE = 0,
    TUTORIAL_COMPLETED,
    BLACKSMITH_MET,
    SHOP_UNLOCKED_MERCHANT,
    SECRET_FLOOR_UNLOCKED,
    ELEVATOR_SHORTCUT_UNLOCKED,
    BOSS_KILLED_FIRST_FLOOR,
    BOSS_KILLED_FINAL
}

public enum TrackedMaximums { HIGHEST_FLOOR_REACHED, MOST_MONEY_HELD, MOST_KEYS_HELD, LONGEST_RUN_SECONDS }

[Serializable]
public class EncounteredObjectData
{
    public int encounterCount;
}

/// <summary>A room template; GUID names it in the save's encountered rooms.</summary>
public class PrototypeDungeonRoom
{
    public string GUID = "";
    public PrototypeDungeonRoom() { }
    public PrototypeDungeonRoom(string guid) { GUID = guid ?? ""; }
}

/// <summary>Marks an object whose encounters the save counts.</summary>
public class EncounterTrackable : MonoBehaviour
{
    public string EncounterGuid = "";
}

/// <summary>The database record of a trackable object.</summary>
public class EncounterDatabaseEntry
{
    public string myGuid = "";
    public EncounterDatabaseEntry() { }
    public EncounterDatabaseEntry(string guid) { myGuid = guid ?? ""; }
}
