// Stand-in for tk2d sprite collections: named sprite definitions sharing a placeholder material; GetOrCreate makes one collection per name with a GUID derived from the name.
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public class tk2dSpriteDefinition {
    public enum FlipMode { None, Tk2d, TPackerCW }
    public string name;
    /// <summary>Texture coordinates of the four corners: lower-left, lower-right, upper-left, upper-right.</summary>
    public Vector2[] uvs;
    /// <summary>Local positions of the same four corners.</summary>
    public Vector3 position0, position1, position2, position3;
    public FlipMode flipped = FlipMode.None;
    public Material material;
    public Material materialInst;
    /// <summary>Centre and half-size of the sprite in local units.</summary>
    public Vector3 boundsDataCenter;
    public Vector3 boundsDataExtents;
    public bool Valid { get { return !string.IsNullOrEmpty(name); } }
}

public class tk2dSpriteCollectionData : MonoBehaviour {
    private static readonly Dictionary<string, tk2dSpriteCollectionData> byName = new Dictionary<string, tk2dSpriteCollectionData>();
    public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];
    public string spriteCollectionName;
    public string spriteCollectionGUID;
    public string assetName;
    public Material[] materials = new Material[0];

    /// <summary>The collection to draw with on this platform: this one.</summary>
    public tk2dSpriteCollectionData inst { get { return this; } }
    public int Count { get { return spriteDefinitions.Length; } }

    public int GetSpriteIdByName(string name) {
        for (int i = 0; i < spriteDefinitions.Length; i++) if (spriteDefinitions[i] != null && spriteDefinitions[i].name == name) return i;
        return -1;
    }

    public bool IsValidSpriteId(int id) { return id >= 0 && id < spriteDefinitions.Length && spriteDefinitions[id] != null; }

    /// <summary>Lower-case hex of the MD5 of the name, so every machine gives a collection the same GUID.</summary>
    public static string GuidFor(string collectionName) {
        using (MD5 md5 = MD5.Create()) {
            StringBuilder text = new StringBuilder();
            foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(collectionName))) text.Append(b.ToString("x2"));
            return text.ToString();
        }
    }

    /// <summary>
    /// The collection with this name, made on first use on a kept object: one 1x1-unit definition per
    /// sprite name, all sharing one blank placeholder material.
    /// </summary>
    public static tk2dSpriteCollectionData GetOrCreate(string collectionName, params string[] spriteNames) {
        tk2dSpriteCollectionData existing;
        if (byName.TryGetValue(collectionName, out existing) && existing != null) return existing;
        GameObject holder = new GameObject(collectionName);
        DontDestroyOnLoad(holder);
        tk2dSpriteCollectionData collection = holder.AddComponent<tk2dSpriteCollectionData>();
        collection.spriteCollectionName = collectionName;
        collection.spriteCollectionGUID = GuidFor(collectionName);
        collection.assetName = collectionName;
        Material material = new Material(Shader.Find("tk2d/BlendVertexColor"));
        material.name = collectionName + " material";
        material.mainTexture = Texture2D.whiteTexture;
        collection.materials = new[] { material };
        collection.spriteDefinitions = new tk2dSpriteDefinition[spriteNames.Length];
        for (int i = 0; i < spriteNames.Length; i++)
            collection.spriteDefinitions[i] = new tk2dSpriteDefinition {
                name = spriteNames[i], material = material, materialInst = material,
                boundsDataCenter = new Vector3(0f, 0.5f, 0f), boundsDataExtents = new Vector3(0.5f, 0.5f, 0f),
                uvs = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
                position0 = new Vector3(-0.5f, 0f, 0f), position1 = new Vector3(0.5f, 0f, 0f),
                position2 = new Vector3(-0.5f, 1f, 0f), position3 = new Vector3(0.5f, 1f, 0f)
            };
        byName[collectionName] = collection;
        return collection;
    }

    /// <summary>Every live collection made so far, by GUID.</summary>
    internal static tk2dSpriteCollectionData FindByGuid(string guid) {
        foreach (tk2dSpriteCollectionData collection in byName.Values)
            if (collection != null && collection.spriteCollectionGUID == guid) return collection;
        foreach (tk2dSpriteCollectionData collection in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
            if (collection != null && collection.spriteCollectionGUID == guid) return collection;
        return null;
    }
}

public static class tk2dSystem {
    /// <summary>Loads the resource with this GUID: a sprite collection known to this process, else null.</summary>
    public static T LoadResourceByGUID<T>(string guid) where T : Object {
        if (string.IsNullOrEmpty(guid)) return null;
        return tk2dSpriteCollectionData.FindByGuid(guid) as T;
    }
}
