// Stand-in for the mod loader's item database: items that mods add, by their mod key.
using System.Collections.Generic;

public static class ETGMod
{
    public static class Databases
    {
        public static readonly ItemDB Items = new ItemDB();
    }

    public class ItemDB
    {
        /// <summary>Items added by mods, keyed "modprefix:name".</summary>
        public readonly Dictionary<string, PickupObject> ModItemMap = new Dictionary<string, PickupObject>();

        public PickupObject this[string key]
        {
            get { PickupObject item; return key != null && ModItemMap.TryGetValue(key, out item) ? item : null; }
        }

        public void Add(string key, PickupObject item) { ModItemMap[key] = item; }
    }
}
