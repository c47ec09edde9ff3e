/*
 * Maps tk2d sprite collections to the GUID of the enemy that owns them, and caches enemy prefabs
 * loaded by GUID. Owner tries the collection cache first, then the sprite's parent AIActor, and
 * finally, at most once per frame, scans every loaded AIActor and records which collections each
 * one's sprites use. Load looks up or fetches an actor from EnemyDatabase and keeps the result by
 * GUID.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GungeonTogether.Lan
{
    internal static class EnemyAssetIdentity
    {
        internal static bool Valid(string guid)
        {
            // Null is invalid. An empty string is valid, and any other value must be exactly 32
            // lowercase hex characters.
            return guid != null && (guid.Length == 0 || (guid.Length == 32 && Regex.IsMatch(guid, "^[0-9a-f]{32}$")));
        }
    }
    internal sealed class EnemySpriteAssets
    {
        readonly Dictionary<int,string> owners=new Dictionary<int,string>();
        readonly HashSet<int> inspected=new HashSet<int>();
        readonly Dictionary<string,AIActor> loaded=new Dictionary<string,AIActor>(StringComparer.Ordinal);
        int discoveryFrame=-1;
        void Register(AIActor actor)
        {
            // Actors with an empty GUID are skipped, and the inspected set ensures each actor
            // instance's sprites are walked at most once across all scans.
            if(actor==null || !EnemyAssetIdentity.Valid(actor.EnemyGuid) || actor.EnemyGuid.Length==0 || !inspected.Add(actor.GetInstanceID()))return;
            // Passing true also includes sprites on inactive children.
            foreach(var sprite in actor.GetComponentsInChildren<tk2dBaseSprite>(true))
                if(sprite!=null && sprite.Collection!=null && sprite.Collection.inst!=null) owners[sprite.Collection.inst.GetInstanceID()]=actor.EnemyGuid;
        }
        internal string Owner(tk2dBaseSprite sprite,tk2dSpriteCollectionData collection)
        {
            string guid;
            if(owners.TryGetValue(collection.GetInstanceID(),out guid)) return guid;
            var parent=sprite.GetComponentInParent<AIActor>();
            if(parent!=null && EnemyAssetIdentity.Valid(parent.EnemyGuid) && parent.EnemyGuid.Length!=0)
            {
                owners[collection.GetInstanceID()]=parent.EnemyGuid; return parent.EnemyGuid;
            }
            // Limits the full-scene scan to one pass per frame, so repeated misses within a frame
            // do not rescan.
            if(discoveryFrame!=Time.frameCount)
            {
                discoveryFrame=Time.frameCount;
                foreach(var actor in Resources.FindObjectsOfTypeAll<AIActor>()) Register(actor);
            }
            // Returns an empty string when no owner is found after the scan.
            owners.TryGetValue(collection.GetInstanceID(),out guid); return guid ?? "";
        }
        internal AIActor Load(string guid)
        {
            if(string.IsNullOrEmpty(guid))return null;
            AIActor actor;
            // The null check also catches cached actors that Unity has since destroyed, which then
            // compare equal to null and are reloaded.
            if(loaded.TryGetValue(guid,out actor) && actor!=null)return actor;
            actor=EnemyDatabase.GetOrLoadByGuid(guid);
            if(actor!=null)loaded[guid]=actor;return actor;
        }
    }
}
