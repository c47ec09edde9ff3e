// Stand-in for the sound engine's static API: events get a fresh playing id and are recorded per game object; switches are recorded per object; nothing is audible.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class AkSoundEngine {
    public sealed class PlayingEvent {
        public uint PlayingId;
        public uint EventId;
        public string EventName;
        public GameObject Target;
    }

    private static uint nextPlayingId = 1;
    private static readonly List<PlayingEvent> playing = new List<PlayingEvent>();
    private static readonly Dictionary<GameObject, Dictionary<uint, uint>> switches = new Dictionary<GameObject, Dictionary<uint, uint>>();

    /// <summary>Events posted and not stopped since (at most the latest 1024), oldest first.</summary>
    public static IList<PlayingEvent> Playing { get { return playing.AsReadOnly(); } }
    public static int PostedCount { get; private set; }

    /// <summary>32-bit FNV-1 hash of the lower-cased name, as the sound engine derives ids from names.</summary>
    public static uint GetIDFromString(string name) {
        if (string.IsNullOrEmpty(name)) return 0;
        uint hash = 2166136261;
        foreach (char c in name.ToLowerInvariant()) { hash *= 16777619; hash ^= (byte)c; }
        return hash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID) {
        return Record(GetIDFromString(in_pszEventName), in_pszEventName, in_gameObjectID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID) {
        return Record(in_eventID, null, in_gameObjectID);
    }

    private static uint Record(uint eventId, string name, GameObject target) {
        if (eventId == 0) return 0;
        PlayingEvent item = new PlayingEvent { PlayingId = nextPlayingId++, EventId = eventId, EventName = name, Target = target };
        if (nextPlayingId == 0) nextPlayingId = 1;
        playing.Add(item);
        PostedCount++;
        // Nothing here ever finishes on its own, so the record keeps the latest 1024 events.
        if (playing.Count > 1024) playing.RemoveAt(0);
        // Events whose name starts with Stop_ end what the same object plays of the matching Play_ event.
        if (name != null && name.StartsWith("Stop_", System.StringComparison.OrdinalIgnoreCase)) {
            uint played = GetIDFromString("Play_" + name.Substring(5));
            playing.RemoveAll(p => p.Target == target && (p.EventId == played || p == item));
        }
        return item.PlayingId;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint SetSwitch(string in_pszSwitchGroup, string in_pszSwitchState, GameObject in_gameObjectID) {
        return SetSwitch(GetIDFromString(in_pszSwitchGroup), GetIDFromString(in_pszSwitchState), in_gameObjectID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint SetSwitch(uint in_switchGroup, uint in_switchState, GameObject in_gameObjectID) {
        if (in_gameObjectID == null) return 0;
        Dictionary<uint, uint> groups;
        if (!switches.TryGetValue(in_gameObjectID, out groups)) switches[in_gameObjectID] = groups = new Dictionary<uint, uint>();
        groups[in_switchGroup] = in_switchState;
        return 1;
    }

    /// <summary>The state last set for a switch group on an object, or 0 when none was set.</summary>
    public static uint GetSwitch(string group, GameObject target) {
        Dictionary<uint, uint> groups;
        uint state;
        return target != null && switches.TryGetValue(target, out groups) && groups.TryGetValue(GetIDFromString(group), out state) ? state : 0;
    }

    /// <summary>Stops everything playing on the object and forgets its switches.</summary>
    public static void StopAll(GameObject in_gameObjectID) {
        playing.RemoveAll(p => p.Target == in_gameObjectID);
        if (in_gameObjectID != null) switches.Remove(in_gameObjectID);
    }

    /// <summary>Stops everything playing on every object.</summary>
    public static void StopAll() {
        playing.Clear();
        switches.Clear();
    }
}
