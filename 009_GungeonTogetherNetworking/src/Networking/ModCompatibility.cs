/*
 * Builds a text manifest of the loaded BepInEx plugins (as GUID@version) and the ETGMod item keys,
 * so two peers can compare their mod setups, and reports the first entry where two manifests
 * differ. It also converts a pickup to a stable mod item key and back. When no key resolves, it
 * falls back to the numeric pickup id.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GungeonTogether.Networking
{
    public static class ModCompatibility
    {
        public static string GetManifest()
        {
            List<string> values = new List<string>();
            foreach (var pair in Chainloader.PluginInfos)
            {
                if (pair.Value != null && pair.Value.Metadata != null)
                    values.Add("plugin:" + pair.Value.Metadata.GUID + "@" + pair.Value.Metadata.Version);
            }
            if (ETGMod.Databases.Items != null)
                foreach (string key in ETGMod.Databases.Items.ModItemMap.Keys)
                    values.Add("item:" + key);
            // Ordinal sorting removes any dependence on dictionary enumeration order, so two
            // identical mod sets yield byte-identical manifests.
            values.Sort(StringComparer.Ordinal);
            return string.Join(";", values.ToArray());
        }

        public static string DescribeMismatch(string remoteManifest)
        {
            // Sorted entries are compared by index. For example, local "a;b" against remote "a"
            // reports position 2, host=b, client=(none).
            string[] local = GetManifest().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            string[] remote = (remoteManifest ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            int count = Math.Max(local.Length, remote.Length);
            for (int i = 0; i < count; i++)
            {
                string localValue = i < local.Length ? local[i] : "(none)";
                string remoteValue = i < remote.Length ? remote[i] : "(none)";
                if (!string.Equals(localValue, remoteValue, StringComparison.Ordinal))
                    return "Mod mismatch at load position " + (i + 1) + ": host=" + localValue + ", client=" + remoteValue;
            }
            // Reached when every entry matches, including when both manifests are equal.
            return "Mod list or load order mismatch";
        }

        public static string GetPickupKey(PickupObject pickup)
        {
            if (pickup == null || ETGMod.Databases.Items == null)
                return "";
            // Stays empty when no mod item matches, so vanilla pickups return "".
            string best = "";
            foreach (var pair in ETGMod.Databases.Items.ModItemMap)
            {
                PickupObject candidate = pair.Value;
                if (candidate == null)
                    continue;
                // A match is the same object or the same PickupObjectId. When several keys match,
                // the ordinally smallest one wins, so the choice does not depend on map order.
                if ((object)candidate == (object)pickup || candidate.PickupObjectId == pickup.PickupObjectId)
                    if (string.IsNullOrEmpty(best) || string.CompareOrdinal(pair.Key, best) < 0)
                        best = pair.Key;
            }
            return best;
        }

        public static PickupObject ResolvePickup(string key, int fallbackId)
        {
            if (!string.IsNullOrEmpty(key) && ETGMod.Databases.Items != null)
            {
                // The indexer may throw for unknown keys. The failure is logged and resolution
                // falls through to the id lookup.
                try
                {
                    PickupObject modded = ETGMod.Databases.Items[key];
                    if (modded != null)
                        return modded;
                }
                catch (Exception ex)
                {
                    Systems.Logging.Debug.LogWarning("[ModCompatibility] Could not resolve modded pickup '" + key + "': " + ex.Message);
                }
            }
            return PickupObjectDatabase.GetById(fallbackId);
        }
    }
}
