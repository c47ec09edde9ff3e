// Stand-in for the game's asset content: character, pickup and enemy prefabs kept under an inactive holder (so they never tick), their blank sprite collections, and the shared goop bundles.
using System.Collections.Generic;
using UnityEngine;

public static class StandInArt
{
    /// <summary>A blank placeholder collection with the usual frames of its kind.</summary>
    public static tk2dSpriteCollectionData Collection(string name)
    {
        return tk2dSpriteCollectionData.GetOrCreate(name, "idle", "run", "dodge");
    }

    /// <summary>Every collection the content uses, as an install holds them all from the start.</summary>
    public static void LoadAll()
    {
        foreach (string name in new[] { "PlayerCoopCultist", "PlayerRogue", "PlayerMarine", "PlayerConvict", "PlayerGuide", "PlayerRobot", "PlayerBullet", "PlayerGunslinger", "PlayerEevee" })
            Collection(name + "Collection");
        foreach (string name in new[] { "GunCollection", "ProjectileCollection", "BulletSoldierCollection", "ShotgunSoldierCollection", "BatCollection", "GatlingWardenCollection", "PickupCollection", "ChestCollection", "ShopCollection", "BreakableCollection" })
            Collection(name);
    }
}

internal static class StandInPrefabs
{
    private static GameObject m_root;

    /// <summary>A new prefab object under the inactive holder: it can be copied, but never runs itself.</summary>
    internal static GameObject Create(string name)
    {
        if (m_root == null)
        {
            m_root = new GameObject("StandIn.Prefabs");
            m_root.SetActive(false);
            Object.DontDestroyOnLoad(m_root);
        }
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(m_root.transform, false);
        return prefab;
    }

    /// <summary>A body-sized sprite, rigidbody and health for an actor prefab.</summary>
    internal static void AddBody(GameObject prefab, string collection, float health, CollisionLayer layer)
    {
        tk2dSprite.AddComponent(prefab, StandInArt.Collection(collection), 0);
        SpeculativeRigidbody body = prefab.AddComponent<SpeculativeRigidbody>();
        body.PrimaryPixelCollider = new PixelCollider { ManualOffsetX = -6, ManualOffsetY = 0, ManualWidth = 12, ManualHeight = 12, CollisionLayer = layer };
        HealthHaver hh = prefab.AddComponent<HealthHaver>();
        hh.maximumHealth = health;
    }
}

public static class BraveResources
{
    private sealed class Character
    {
        public PlayableCharacters Identity; public int[] Guns; public int[] Items; public float Health; public float Armor;
    }

    private static readonly Dictionary<string, Character> characters = new Dictionary<string, Character> {
        // The pilot also carries the beam gun, added first so that the sidearm is the gun held at the start.
        { "PlayerRogue", new Character { Identity = PlayableCharacters.Pilot, Guns = new[] { PickupObjectDatabase.BeamGunId, 1 }, Items = new[] { 20 }, Health = 3f } },
        { "PlayerMarine", new Character { Identity = PlayableCharacters.Soldier, Guns = new[] { 0 }, Items = new[] { 21 }, Health = 3f, Armor = 1f } },
        { "PlayerConvict", new Character { Identity = PlayableCharacters.Convict, Guns = new[] { 2, 3 }, Items = new[] { 22 }, Health = 3f } },
        { "PlayerGuide", new Character { Identity = PlayableCharacters.Guide, Guns = new[] { 4 }, Items = new int[0], Health = 3f } },
        { "PlayerCoopCultist", new Character { Identity = PlayableCharacters.CoopCultist, Guns = new[] { 5 }, Items = new int[0], Health = 3f } },
        { "PlayerRobot", new Character { Identity = PlayableCharacters.Robot, Guns = new[] { 6 }, Items = new int[0], Health = 1f, Armor = 6f } },
        { "PlayerBullet", new Character { Identity = PlayableCharacters.Bullet, Guns = new[] { 7 }, Items = new int[0], Health = 3f } },
        { "PlayerGunslinger", new Character { Identity = PlayableCharacters.Gunslinger, Guns = new[] { 8 }, Items = new int[0], Health = 3f } },
        { "PlayerEevee", new Character { Identity = PlayableCharacters.Eevee, Guns = new[] { 9 }, Items = new int[0], Health = 3f } },
    };

    private static readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();

    /// <summary>The prefab at the path (a character's player object or a sprite collection's holder); null when there is none.</summary>
    public static Object Load(string path, string extension = ".prefab")
    {
        string name = System.IO.Path.GetFileNameWithoutExtension(path ?? "");
        GameObject prefab;
        if (loaded.TryGetValue(name, out prefab) && prefab != null) return prefab;
        Character character;
        if (characters.TryGetValue(name, out character))
        {
            prefab = StandInPrefabs.Create(name);
            StandInPrefabs.AddBody(prefab, name + "Collection", character.Health, CollisionLayer.PlayerCollider);
            prefab.GetComponent<HealthHaver>().currentArmor = character.Armor;
            prefab.GetComponent<HealthHaver>().invulnerabilityPeriod = 1f;
            prefab.AddComponent<PlayerStats>();
            PlayerController player = prefab.AddComponent<PlayerController>();
            player.characterIdentity = character.Identity;
            player.startingGunIds = new List<int>(character.Guns);
            player.startingActiveItemIds = new List<int>(character.Items);
            loaded[name] = prefab;
            return prefab;
        }
        foreach (tk2dSpriteCollectionData collection in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
            if (collection != null && (collection.assetName == name || collection.spriteCollectionName == name)) return collection.gameObject;
        return null;
    }
}

public static class ResourceManager
{
    private static readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();

    /// <summary>The shared bundles: the first holds the goop definitions, the second the enemy prefabs.</summary>
    public static AssetBundle LoadAssetBundle(string path)
    {
        AssetBundle bundle;
        if (bundles.TryGetValue(path, out bundle) && bundle != null) return bundle;
        if (path == "shared_auto_001")
        {
            bundle = new AssetBundle(path);
            foreach (string goop in new[] { "water goop", "oil goop", "fire goop", "poison goop" })
            {
                GoopDefinition definition = ScriptableObject.CreateInstance<GoopDefinition>();
                definition.name = goop;
                Texture2D texture = new Texture2D(16, 16);
                texture.name = goop.Replace(' ', '_') + "_tex";
                definition.goopTexture = texture;
                definition.CanBeIgnited = goop != "water goop";
                bundle.Add(definition);
            }
        }
        else if (path == "shared_auto_002")
        {
            bundle = new AssetBundle(path);
            foreach (AIActor enemy in EnemyDatabase.AllEnemies()) bundle.Add(enemy.gameObject);
        }
        else return null;
        bundles[path] = bundle;
        return bundle;
    }
}

public static class PickupObjectDatabase
{
    private static Dictionary<int, PickupObject> m_objects;

    private static void Build()
    {
        m_objects = new Dictionary<int, PickupObject>();
        string[] guns = { "Marine Sidearm", "Pilot Special", "Budget Revolver", "Sawed-Off", "Crossbow", "Dart Gun", "Robot Blaster", "Bullet Blade", "Slinger", "Paradox Pistol", "Magnum", "Shotgun", "Machine Pistol" };
        for (int id = 0; id < guns.Length; id++)
        {
            GameObject prefab = StandInPrefabs.Create(guns[id]);
            tk2dSprite.AddComponent(prefab, StandInArt.Collection("GunCollection"), 0);
            Gun gun = prefab.AddComponent<Gun>();
            gun.PickupObjectId = id;
            gun.itemName = guns[id];
            gun.singleModule = new ProjectileModule { numberOfShotsInClip = 6 + (id % 4) * 2, cooldownTime = 0.12f + (id % 3) * 0.06f, projectileDamage = 4f + id % 5 };
            gun.singleModule.projectiles.Add(Projectile.CreatePrefab("Bullet_" + id));
            gun.infiniteAmmo = id < 10;
            gun.maxAmmo = gun.ammo = 100 + id * 20;
            gun.gunSwitchGroup = "gun_" + id;
            m_objects[id] = gun;
        }
        // The beam gun: one beam held out while its trigger is, hurting by the second.
        GameObject beamPrefab = StandInPrefabs.Create("Beam Rifle");
        tk2dSprite.AddComponent(beamPrefab, StandInArt.Collection("GunCollection"), 0);
        Gun beamGun = beamPrefab.AddComponent<Gun>();
        beamGun.PickupObjectId = BeamGunId;
        beamGun.itemName = "Beam Rifle";
        beamGun.singleModule = new ProjectileModule { shootStyle = ProjectileModule.ShootStyle.Beam, numberOfShotsInClip = -1, cooldownTime = 0.1f, projectileDamage = 10f };
        Projectile ray = Projectile.CreatePrefab("BeamRay");
        ray.baseDamage = beamGun.singleModule.projectileDamage;
        beamGun.singleModule.projectiles.Add(ray);
        beamGun.maxAmmo = beamGun.ammo = 300;
        beamGun.gunSwitchGroup = "gun_beam";
        m_objects[BeamGunId] = beamGun;
        string[] actives = { "Supply Drop", "Medkit", "Molotov" };
        for (int i = 0; i < actives.Length; i++)
        {
            PlayerItem item = StandInPrefabs.Create(actives[i]).AddComponent<PlayerItem>();
            item.PickupObjectId = 20 + i;
            item.itemName = actives[i];
            item.damageCooldown = 5f + i * 2f;
            item.activeDuration = i == 2 ? 1f : 0f;
            item.effect = new[] { "supply", "heal", "fire" }[i];
            m_objects[item.PickupObjectId] = item;
        }
        string[] passives = { "Scope", "Armor Plate", "Ammo Belt" };
        for (int i = 0; i < passives.Length; i++)
        {
            PassiveItem item = StandInPrefabs.Create(passives[i]).AddComponent<PassiveItem>();
            item.PickupObjectId = 30 + i;
            item.itemName = passives[i];
            m_objects[item.PickupObjectId] = item;
        }
        // Floor loot (coins, the ammo box) has database ids too, so a peer can spawn it by id.
        foreach (int value in CoinValues) m_objects[CoinIdBase + System.Array.IndexOf(CoinValues, value)] = CurrencyPickup.Prefab(value);
        m_objects[AmmoId] = AmmoPickup.Prefab;
    }

    public static readonly int[] CoinValues = { 1, 5, 10, 50 };
    public const int CoinIdBase = 40, AmmoId = 44, BeamGunId = 13;

    /// <summary>The pickup prefab with that id, or null; prefabs destroyed with the world are made again, as the other databases do.</summary>
    public static PickupObject GetById(int id)
    {
        PickupObject pickup;
        if (m_objects == null || (m_objects.TryGetValue(id, out pickup) && pickup == null)) Build();
        return m_objects.TryGetValue(id, out pickup) ? pickup : null;
    }

}

public static class EnemyDatabase
{
    private sealed class Entry { public string Guid; public string Name; public float Health; public bool Boss; }

    private static readonly Entry[] entries = {
        new Entry { Guid = "01972dee89fc4404a5c408d50007dad5", Name = "Bullet Soldier", Health = 15f },
        new Entry { Guid = tk2dSpriteCollectionData.GuidFor("Shotgun Soldier"), Name = "Shotgun Soldier", Health = 25f },
        new Entry { Guid = tk2dSpriteCollectionData.GuidFor("Bat"), Name = "Bat", Health = 10f },
        new Entry { Guid = tk2dSpriteCollectionData.GuidFor("Gatling Warden"), Name = "Gatling Warden", Health = 120f, Boss = true },
    };

    /// <summary>The GUIDs of the regular enemies and of the boss.</summary>
    public static string[] RegularGuids { get { return new[] { entries[0].Guid, entries[1].Guid, entries[2].Guid }; } }
    public static string BossGuid { get { return entries[3].Guid; } }
    private static readonly Dictionary<string, AIActor> loaded = new Dictionary<string, AIActor>();

    /// <summary>The enemy prefab with that GUID, or null when the database has none.</summary>
    public static AIActor GetOrLoadByGuid(string guid)
    {
        AIActor actor;
        if (guid != null && loaded.TryGetValue(guid, out actor) && actor != null) return actor;
        foreach (Entry entry in entries)
        {
            if (entry.Guid != guid) continue;
            GameObject prefab = StandInPrefabs.Create(entry.Name);
            StandInPrefabs.AddBody(prefab, entry.Name.Replace(" ", "") + "Collection", entry.Health, CollisionLayer.EnemyCollider);
            prefab.AddComponent<BehaviorSpeculator>();
            actor = prefab.AddComponent<AIActor>();
            prefab.AddComponent<AIBulletBank>().Bullets.Add(new AIBulletBank.Entry { Name = AIBulletBank.DefaultBulletName, BulletObject = Projectile.CreatePrefab("EnemyBullet").gameObject });
            actor.EnemyGuid = entry.Guid;
            prefab.GetComponent<HealthHaver>().IsBoss = entry.Boss;
            if (entry.Boss) { actor.ShootCooldown = 0.6f; actor.CurrencyDrop = 0; }
            actor.ActorName = entry.Name;
            loaded[guid] = actor;
            return actor;
        }
        return null;
    }

    internal static IEnumerable<AIActor> AllEnemies()
    {
        foreach (Entry entry in entries) yield return GetOrLoadByGuid(entry.Guid);
    }
}
