// Stand-in for the game's persistent and per-run statistics: flags, encountered rooms, per-character stats, and the session's stats, character and synergies.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public enum TrackedStats { ENEMIES_KILLED, TOTAL_DAMAGE_DEALT, SHOTS_FIRED, FLOORS_CLEARED, MONEY_COLLECTED, NUMBER_DEATHS, TIME_PLAYED }

[Serializable]
public class GameStats
{
    public Dictionary<TrackedStats, float> stats = new Dictionary<TrackedStats, float>();
    public float GetStatValue(TrackedStats stat) { float value; return stats.TryGetValue(stat, out value) ? value : 0f; }
    public void SetStat(TrackedStats stat, float value) { stats[stat] = value; }
    public void IncrementStat(TrackedStats stat, float value) { stats[stat] = GetStatValue(stat) + value; }
    public void AddStats(GameStats other) { foreach (KeyValuePair<TrackedStats, float> pair in other.stats) IncrementStat(pair.Key, pair.Value); }
}

[Serializable]
public class GameStatsManager
{
    private static GameStatsManager m_instance;

    public HashSet<GungeonFlags> m_flags = new HashSet<GungeonFlags>();
    public Dictionary<string, EncounteredObjectData> m_encounteredRooms = new Dictionary<string, EncounteredObjectData>();
    public Dictionary<string, EncounteredObjectData> m_encounteredTrackables = new Dictionary<string, EncounteredObjectData>();
    public Dictionary<TrackedMaximums, float> m_maxima = new Dictionary<TrackedMaximums, float>();
    public Dictionary<PlayableCharacters, GameStats> m_characterStats = new Dictionary<PlayableCharacters, GameStats>();
    public int savedSystemHash;
    public string midGameSaveGuid = string.Empty;

    private GameStats m_sessionStats;
    private GameStats m_savedSessionStats;
    private PlayableCharacters m_sessionCharacter;
    private HashSet<int> m_sessionSynergies = new HashSet<int>();
    private List<string> m_singleProcessedEncounterTrackables = new List<string>();

    public static GameStatsManager Instance
    {
        get { if (m_instance == null) Load(); return m_instance; }
    }

    public static bool HasInstance { get { return m_instance != null; } }

    public bool IsInSession { get { return m_sessionStats != null; } }

    /// <summary>Loads the stats save of the current slot, or starts fresh ones.</summary>
    public static void Load()
    {
        GameStatsManager loaded;
        m_instance = SaveManager.Load(SaveManager.GameSave, out loaded) && loaded != null ? loaded : new GameStatsManager();
        if (m_instance.m_flags == null) m_instance.m_flags = new HashSet<GungeonFlags>();
        if (m_instance.m_encounteredRooms == null) m_instance.m_encounteredRooms = new Dictionary<string, EncounteredObjectData>();
        if (m_instance.m_encounteredTrackables == null) m_instance.m_encounteredTrackables = new Dictionary<string, EncounteredObjectData>();
        if (m_instance.m_maxima == null) m_instance.m_maxima = new Dictionary<TrackedMaximums, float>();
        if (m_instance.m_characterStats == null) m_instance.m_characterStats = new Dictionary<PlayableCharacters, GameStats>();
    }

    /// <summary>Writes the stats to the stats save of the current slot.</summary>
    public static bool Save()
    {
        return SaveManager.Initialized && SaveManager.Save(Instance, SaveManager.GameSave);
    }

    public void BeginNewSession(PlayerController player)
    {
        m_sessionStats = new GameStats();
        m_savedSessionStats = new GameStats();
        m_sessionCharacter = player.characterIdentity;
        m_sessionSynergies = new HashSet<int>();
        m_singleProcessedEncounterTrackables = new List<string>();
    }

    /// <summary>Folds the session into the character's stats and ends it.</summary>
    public void EndSession(bool recordSessionStats)
    {
        if (m_sessionStats == null) return;
        if (recordSessionStats)
        {
            GameStats character;
            if (!m_characterStats.TryGetValue(m_sessionCharacter, out character)) m_characterStats[m_sessionCharacter] = character = new GameStats();
            character.AddStats(m_sessionStats);
        }
        m_sessionStats = null;
    }

    public void RegisterStatChange(TrackedStats stat, float value) { if (m_sessionStats != null) m_sessionStats.IncrementStat(stat, value); }

    public float GetSessionStatValue(TrackedStats stat) { return m_sessionStats == null ? 0f : m_sessionStats.GetStatValue(stat); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetFlag(GungeonFlags flag) { return m_flags.Contains(flag); }
    public void SetFlag(GungeonFlags flag, bool value) { if (value) m_flags.Add(flag); else m_flags.Remove(flag); }

    /// <summary>A stat over every character's saved runs and the current session.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetPlayerStatValue(TrackedStats stat)
    {
        float total = GetSessionStatValue(stat);
        foreach (GameStats stats in m_characterStats.Values) if (stats != null) total += stats.GetStatValue(stat);
        return total;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetPlayerMaximum(TrackedMaximums maximum) { float value; return m_maxima.TryGetValue(maximum, out value) ? value : 0f; }

    /// <summary>Keeps the highest value seen for a maximum.</summary>
    public void UpdateMaximum(TrackedMaximums maximum, float value) { if (value > GetPlayerMaximum(maximum)) m_maxima[maximum] = value; }

    public void RegisterRoomEncountered(string roomName) { Count(m_encounteredRooms, roomName); }
    public void HandleEncounteredObject(EncounterTrackable trackable) { if (trackable != null) Count(m_encounteredTrackables, trackable.EncounterGuid); }

    private static void Count(Dictionary<string, EncounteredObjectData> records, string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        EncounteredObjectData data;
        if (!records.TryGetValue(key, out data)) records[key] = data = new EncounteredObjectData();
        data.encounterCount++;
    }

    private static int CountOf(Dictionary<string, EncounteredObjectData> records, string key)
    {
        EncounteredObjectData data;
        return !string.IsNullOrEmpty(key) && records.TryGetValue(key, out data) && data != null ? data.encounterCount : 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int QueryRoomEncountered(string GUID) { return CountOf(m_encounteredRooms, GUID); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int QueryRoomEncountered(PrototypeDungeonRoom prototype) { return prototype == null ? 0 : CountOf(m_encounteredRooms, prototype.GUID); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int QueryEncounterable(string encounterGuid) { return CountOf(m_encounteredTrackables, encounterGuid); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int QueryEncounterable(EncounterTrackable et) { return et == null ? 0 : CountOf(m_encounteredTrackables, et.EncounterGuid); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int QueryEncounterable(EncounterDatabaseEntry encounteredEntry) { return encounteredEntry == null ? 0 : CountOf(m_encounteredTrackables, encounteredEntry.myGuid); }
}
