// Stand-in for the game's floor goop: per-type managers holding goop cells (a quarter unit each) that age, burn, electrify or freeze, and affect actors standing in them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GoopDefinition : ScriptableObject
{
    public Texture2D goopTexture;
    public float lifespan = 10f;
    public bool CanBeIgnited = true;
    public bool CanBeElectrified = true;
    public bool CanBeFrozen;
    public bool fireDamageToPlayer = true;
    public float damagePerSecondToEnemies = 1f;
}

public class DeadlyDeadlyGoopManager : MonoBehaviour
{
    public const float GOOP_GRID_SIZE = 0.25f;
    private const int CHUNK_SIZE = 8;

    public static Dictionary<IntVector2, DeadlyDeadlyGoopManager> allGoopPositionMap = new Dictionary<IntVector2, DeadlyDeadlyGoopManager>();
    private static readonly List<DeadlyDeadlyGoopManager> m_registeredManagers = new List<DeadlyDeadlyGoopManager>();

    public GoopDefinition goopDefinition;
    private Dictionary<IntVector2, GoopPositionData> m_goopedCells = new Dictionary<IntVector2, GoopPositionData>();
    private HashSet<IntVector2> m_goopedPositions = new HashSet<IntVector2>();
    private ParticleSystem m_fireSystem;
    /// <summary>Chunks whose mesh was rebuilt since the last frame, as RebuildMeshUvsAndColors marked them.</summary>
    public readonly HashSet<IntVector2> RebuiltChunks = new HashSet<IntVector2>();

    private class GoopPositionData
    {
        public IntVector2 goopPosition;
        public bool IsOnFire;
        public bool IsElectrified;
        public bool IsFrozen;
        public float remainingLifespan;
        public float totalOnFireTime;
        public float remainingFireTimer;

        public GoopPositionData(IntVector2 position, Dictionary<IntVector2, GoopPositionData> goopData, float lifespan)
        {
            goopPosition = position;
            remainingLifespan = lifespan;
        }
    }

    public int CellCount { get { return m_goopedPositions.Count; } }

    /// <summary>The manager of that goop type, made on first use.</summary>
    public static DeadlyDeadlyGoopManager GetGoopManagerForGoopType(GoopDefinition goopDef)
    {
        foreach (DeadlyDeadlyGoopManager manager in m_registeredManagers)
            if (manager != null && manager.goopDefinition == goopDef) return manager;
        GameObject go = new GameObject("Goop_" + (goopDef == null ? "none" : goopDef.name));
        DeadlyDeadlyGoopManager created = go.AddComponent<DeadlyDeadlyGoopManager>();
        created.goopDefinition = goopDef;
        return created;
    }

    private void Awake() { m_registeredManagers.Add(this); }

    private void OnDestroy()
    {
        m_registeredManagers.Remove(this);
        foreach (IntVector2 position in new List<IntVector2>(m_goopedPositions)) RemoveGoopedPosition(position);
    }

    /// <summary>Covers the cells within the radius of the centre with fresh goop.</summary>
    public void AddGoopCircle(Vector2 center, float radius)
    {
        int reach = Mathf.CeilToInt(radius / GOOP_GRID_SIZE);
        IntVector2 middle = new IntVector2(Mathf.FloorToInt(center.x / GOOP_GRID_SIZE), Mathf.FloorToInt(center.y / GOOP_GRID_SIZE));
        for (int x = -reach; x <= reach; x++)
            for (int y = -reach; y <= reach; y++)
            {
                if (x * x + y * y > reach * reach) continue;
                IntVector2 position = middle + new IntVector2(x, y);
                DeadlyDeadlyGoopManager owner;
                if (allGoopPositionMap.TryGetValue(position, out owner) && owner != null && owner != this) owner.RemoveGoopedPosition(position);
                GoopPositionData data;
                if (!m_goopedCells.TryGetValue(position, out data)) { data = new GoopPositionData(position, m_goopedCells, goopDefinition == null ? 10f : goopDefinition.lifespan); m_goopedCells.Add(position, data); }
                data.remainingLifespan = goopDefinition == null ? 10f : goopDefinition.lifespan;
                m_goopedPositions.Add(position);
                allGoopPositionMap[position] = this;
                // In this stub, rebuilding a chunk only records the chunk index in RebuiltChunks;
                // nothing is drawn or recomputed, whereas the game's goop manager rebuilds that
                // chunk's goop mesh.
                RebuildMeshUvsAndColors(position.x / (CHUNK_SIZE * 4), position.y / (CHUNK_SIZE * 4));
            }
    }

    /// <summary>Sets the goop cells within the radius on fire.</summary>
    public void IgniteGoopCircle(Vector2 center, float radius)
    {
        if (goopDefinition != null && !goopDefinition.CanBeIgnited) return;
        foreach (KeyValuePair<IntVector2, GoopPositionData> pair in m_goopedCells)
            if ((pair.Key.ToVector2() * GOOP_GRID_SIZE - center).magnitude <= radius) pair.Value.IsOnFire = true;
    }

    private void RemoveGoopedPosition(IntVector2 entry)
    {
        m_goopedCells.Remove(entry);
        m_goopedPositions.Remove(entry);
        DeadlyDeadlyGoopManager owner;
        if (allGoopPositionMap.TryGetValue(entry, out owner) && owner == this) allGoopPositionMap.Remove(entry);
    }

    /// <summary>Marks the chunk's mesh as rebuilt from its cells.</summary>
    private void RebuildMeshUvsAndColors(int chunkX, int chunkY) { RebuiltChunks.Add(new IntVector2(chunkX, chunkY)); }

    private void InitializeParticleSystems()
    {
        GameObject fire = new GameObject("GoopFire");
        fire.transform.SetParent(transform, false);
        m_fireSystem = fire.AddComponent<ParticleSystem>();
    }

    /// <summary>Ages the goop: cells whose lifespan runs out vanish, burning cells count their fire time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        float delta = BraveTime.DeltaTime;
        List<IntVector2> expired = new List<IntVector2>();
        foreach (KeyValuePair<IntVector2, GoopPositionData> pair in m_goopedCells)
        {
            GoopPositionData data = pair.Value;
            if (data.remainingLifespan >= 0f) { data.remainingLifespan -= delta; if (data.remainingLifespan <= 0f) expired.Add(pair.Key); }
            if (data.IsOnFire) { data.totalOnFireTime += delta; data.remainingFireTimer -= delta; }
        }
        foreach (IntVector2 position in expired) { RemoveGoopedPosition(position); RebuildMeshUvsAndColors(position.x / (CHUNK_SIZE * 4), position.y / (CHUNK_SIZE * 4)); }
        if (GameManager.HasInstance) foreach (PlayerController player in GameManager.Instance.AllPlayers) if (player != null) ProcessGameActor(player);
    }

    /// <summary>Applies the goop under the actor to it: burning goop sets a player on fire. True when the actor stands in goop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ProcessGameActor(GameActor actor)
    {
        Vector2 feet = actor.CenterPosition;
        IntVector2 position = new IntVector2(Mathf.FloorToInt(feet.x / GOOP_GRID_SIZE), Mathf.FloorToInt(feet.y / GOOP_GRID_SIZE));
        GoopPositionData data;
        if (!m_goopedCells.TryGetValue(position, out data)) return false;
        PlayerController player = actor as PlayerController;
        // This stub only applies burning goop, and only to players, by setting them on fire; the
        // definition's other settings, such as damage per second to enemies, are ignored here,
        // while the game's goop also affects enemies and has effects besides fire.
        if (data.IsOnFire && player != null && (goopDefinition == null || goopDefinition.fireDamageToPlayer)) player.IsOnFire = true;
        return true;
    }
}
