/*
 * Maps tk2d sprite collections to the enemy GUID of the AIActor that uses them, and caches enemy
 * prefabs loaded by GUID. Owner answers from the cache first, then from the sprite's parent actor.
 * Failing both, it registers every AIActor Unity has loaded, at most once per frame, before
 * returning an empty string. Register scans each actor instance only once, so repeated scans add
 * only newly seen actors.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    internal sealed class EnemySpriteAssets
    {
        private readonly Dictionary<int, string> owners = new Dictionary<int, string>();
        private readonly HashSet<int> inspected = new HashSet<int>();
        private readonly Dictionary<string, AIActor> loaded = new Dictionary<string, AIActor>();
        /// <summary>
        /// Starts at -1 so that it never matches Time.frameCount on the first miss, which therefore
        /// always scans.
        /// </summary>
        private int discoveryFrame = -1;
        private void Register(AIActor actor)
        {
            // Actors without a usable GUID are rejected before inspected.Add runs, so they are not
            // marked as seen. inspected.Add returns false for an actor that was already scanned,
            // so each instance is scanned at most once.
            if (actor == null || !EnemyAssetIdentity.Valid(actor.EnemyGuid) || actor.EnemyGuid.Length == 0 || !inspected.Add(actor.GetInstanceID())) return;
            foreach (tk2dBaseSprite sprite in actor.GetComponentsInChildren<tk2dBaseSprite>(true))
            {
                if (sprite == null || sprite.Collection == null) continue;
                tk2dSpriteCollectionData collection = sprite.Collection.inst;
                // Later registrations overwrite earlier ones, so a collection shared by several
                // enemies maps to whichever actor was scanned last.
                if (collection != null) owners[collection.GetInstanceID()] = actor.EnemyGuid;
            }
        }
        internal string Owner(tk2dBaseSprite sprite, tk2dSpriteCollectionData collection)
        {
            if (owners.TryGetValue(collection.GetInstanceID(), out string guid)) return guid;
            AIActor parent = sprite.GetComponentInParent<AIActor>();
            if (parent != null && EnemyAssetIdentity.Valid(parent.EnemyGuid) && parent.EnemyGuid.Length != 0)
            {
                owners[collection.GetInstanceID()] = parent.EnemyGuid;
                return parent.EnemyGuid;
            }
            // A miss scans all loaded actors, at most once per frame.
            if (discoveryFrame != Time.frameCount)
            {
                discoveryFrame = Time.frameCount;
                foreach (AIActor actor in Resources.FindObjectsOfTypeAll<AIActor>()) Register(actor);
            }
            owners.TryGetValue(collection.GetInstanceID(), out guid);
            // An empty string, never null, means no owner was found, even after a scan.
            return guid ?? "";
        }
        internal AIActor Load(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            // A cached actor that Unity has destroyed compares equal to null, so it falls through
            // and is reloaded and replaced.
            if (loaded.TryGetValue(guid, out AIActor actor) && actor != null) return actor;
            actor = EnemyDatabase.GetOrLoadByGuid(guid);
            if (actor != null) loaded[guid] = actor;
            return actor;
        }
    }
}
