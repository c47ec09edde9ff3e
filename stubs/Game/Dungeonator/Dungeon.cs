// Stand-in for the floor generator: Build(seed, level) lays out rooms and cells from GetDungeonSeed() and the level name, so one seed gives one layout.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Dungeonator {
    public class Dungeon : MonoBehaviour {
        /// <summary>True while a floor is being generated.</summary>
        public static bool IsGenerating;
        /// <summary>The floor built last (null once destroyed).</summary>
        public static Dungeon Current { get; private set; }

        public DungeonData data;
        public string levelName;
        /// <summary>The seed the layout was generated from (what GetDungeonSeed returned).</summary>
        public int GeneratedSeed;
        private int m_runSeed;

        /// <summary>The run's seed; a floor built without one draws a fresh seed once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetDungeonSeed() {
            // Without a seed of its own the floor takes the run's; a floor that draws one makes it the run's.
            if (m_runSeed <= 0 && GameManager.HasInstance && GameManager.Instance.CurrentRunSeed > 0) m_runSeed = GameManager.Instance.CurrentRunSeed;
            if (m_runSeed <= 0) {
                m_runSeed = new System.Random().Next(1, 999999999);
                if (GameManager.HasInstance && !levelName.ToLowerInvariant().Contains("foyer")) GameManager.Instance.CurrentRunSeed = m_runSeed;
            }
            return m_runSeed;
        }

        /// <summary>
        /// Creates the second player that a co-op run lacks (after a load or a death it was cleared): from
        /// CoopPlayerPrefabForNewGame, or the default co-op character when none is chosen, next to the first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GeneratePlayerIfNecessary(MidGameSaveData midgameSave) {
            GameManager manager = GameManager.Instance;
            if (manager.CurrentGameType != GameManager.GameType.COOP_2_PLAYER || manager.SecondaryPlayer != null || manager.PrimaryPlayer == null) return;
            GameObject prefab = GameManager.CoopPlayerPrefabForNewGame;
            if (prefab == null) prefab = ResourceCache.Acquire("PlayerCoopCultist") as GameObject;
            if (prefab == null) return;
            GameObject created = Instantiate(prefab, manager.PrimaryPlayer.transform.position + new Vector3(1f, 0f, 0f), Quaternion.identity);
            created.SetActive(true);
            PlayerController player = created.GetComponent<PlayerController>();
            player.PlayerIDX = 1;
            manager.SecondaryPlayer = player;
            GameManager.LastUsedCoopPlayerPrefab = prefab;
        }

        /// <summary>
        /// Creates the floor object for a level and generates it; the floor built before is destroyed.
        /// A seed of 0 or less lets GetDungeonSeed choose one.
        /// </summary>
        public static Dungeon Build(int seed, string levelName) {
            if (Current != null) Destroy(Current.gameObject);
            GameObject holder = new GameObject("Dungeon_" + levelName);
            Dungeon dungeon = holder.AddComponent<Dungeon>();
            dungeon.levelName = levelName ?? "";
            dungeon.m_runSeed = seed;
            Current = dungeon;
            dungeon.Generate();
            return dungeon;
        }

        /// <summary>FNV-1a over the name, so a level name maps to the same number on every machine.</summary>
        private static int StableHash(string text) {
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)(hash & 0x7fffffff);
        }

        /// <summary>
        /// Lays out a chain of rooms, each one step right of or above the one before (so none overlap),
        /// joined by two-cell corridors with a door at their far end, plus a secret room off a middle room; room
        /// sizes and steps come from System.Random(seed ^ level hash), room contents from the generation random
        /// seeded with the same seed. A foyer level is one room.
        /// </summary>
        private void Generate() {
            IsGenerating = true;
            try {
                int seed = GetDungeonSeed();
                GeneratedSeed = seed;
                BraveRandom.InitializeWithSeed(seed);
                System.Random layout = new System.Random(seed ^ StableHash(levelName));
                bool foyer = levelName.ToLowerInvariant().Contains("foyer");
                int count = foyer ? 1 : 6 + layout.Next(0, 5);
                bool earlyChest = !foyer && MetaInjectionData.ForceEarlyChest;
                if (earlyChest) MetaInjectionData.ForceEarlyChest = false;
                CellArea[] areas = new CellArea[count + 1];
                bool[] stepsRight = new bool[count + 1];
                int x = 8, y = 8;
                for (int i = 0; i < count; i++) {
                    // The entrance is wide enough for both players to arrive side by side with room to move and shoot.
                    IntVector2 size = foyer ? new IntVector2(28, 18) : i == 0 ? new IntVector2(18 + layout.Next(0, 5), 10 + layout.Next(0, 5)) : new IntVector2(10 + layout.Next(0, 9), 8 + layout.Next(0, 7));
                    if (i > 0) {
                        stepsRight[i] = layout.Next(0, 2) == 0;
                        int corridor = 3 + layout.Next(0, 4);
                        if (stepsRight[i]) x = areas[i - 1].basePosition.x + areas[i - 1].dimensions.x + corridor;
                        else y = areas[i - 1].basePosition.y + areas[i - 1].dimensions.y + corridor;
                    }
                    areas[i] = new CellArea(new IntVector2(x, y), size);
                }
                // A secret room hangs off a middle room, on the side the chain does not leave by, so it overlaps nothing.
                int secretParent = count >= 3 ? 1 + layout.Next(0, count - 2) : -1;
                if (secretParent >= 0) {
                    CellArea parent = areas[secretParent];
                    bool up = stepsRight[secretParent + 1];
                    stepsRight[count] = !up;
                    areas[count] = up
                        ? new CellArea(new IntVector2(parent.basePosition.x, parent.basePosition.y + parent.dimensions.y + 3), new IntVector2(Mathf.Min(parent.dimensions.x, 8), 6))
                        : new CellArea(new IntVector2(parent.basePosition.x + parent.dimensions.x + 3, parent.basePosition.y), new IntVector2(6, Mathf.Min(parent.dimensions.y, 8)));
                }
                int right = 0, top = 0;
                foreach (CellArea area in areas) {
                    if (area == null) continue;
                    right = Mathf.Max(right, area.basePosition.x + area.dimensions.x);
                    top = Mathf.Max(top, area.basePosition.y + area.dimensions.y);
                }
                data = new DungeonData(right + 8, top + 8);
                for (int i = 0; i < count; i++) {
                    string name = foyer ? "Foyer" : i == 0 ? "Entrance" : i == count - 1 ? "Exit" : earlyChest && i == 1 ? "Chest Room 01" : "Room " + i.ToString("00");
                    RoomHandler room = new RoomHandler(i, name, areas[i]);
                    room.HasChest = earlyChest && i == 1;
                    data.rooms.Add(room);
                    room.WriteRoomData(data);
                    if (i > 0) PlaceDoor(Connect(data.rooms[i - 1], room, stepsRight[i]), !stepsRight[i]);
                }
                if (secretParent >= 0) {
                    RoomHandler secret = new RoomHandler(count, "Secret Room", areas[count]);
                    secret.IsSecretRoom = true;
                    data.rooms.Add(secret);
                    secret.WriteRoomData(data);
                    Connect(data.rooms[secretParent], secret, stepsRight[count]);
                    SecretRoomManager.Create(secret, data).transform.SetParent(transform, false);
                }
                data.Entrance = data.rooms[0];
                data.Exit = data.rooms[count - 1];
                data.Exit.IsBossRoom = !foyer && count > 1;
                // The way on: an elevator below the foyer's centre, and in the middle of a floor's exit room.
                ElevatorDepartureController.Create(transform, foyer ? data.Entrance.area.Center + new Vector2(0f, -1f) : data.Exit.area.Center);
                data.Entrance.visibility = RoomHandler.VisibilityStatus.CURRENT;
            } finally {
                IsGenerating = false;
            }
        }

        /// <summary>Carves a two-cell-wide corridor from one room to the next and records it as their exit.</summary>
        private RuntimeExitDefinition Connect(RoomHandler from, RoomHandler to, bool stepRight) {
            RuntimeExitDefinition exit = new RuntimeExitDefinition(from, to);
            CellArea a = from.area, b = to.area;
            int start = stepRight ? a.basePosition.x + a.dimensions.x : a.basePosition.y + a.dimensions.y;
            int end = stepRight ? b.basePosition.x : b.basePosition.y;
            int across = stepRight ? a.basePosition.y + 1 : a.basePosition.x + 1;
            for (int along = start; along < end; along++) {
                for (int lane = 0; lane < 2; lane++) {
                    IntVector2 cell = stepRight ? new IntVector2(along, across + lane) : new IntVector2(across + lane, along);
                    data[cell].type = CellType.FLOOR;
                    data[cell].isExitCell = true;
                    (along - start < (end - start + 1) / 2 ? exit.upstreamCells : exit.downstreamCells).Add(cell);
                }
            }
            from.connectedRooms.Add(to);
            to.connectedRooms.Add(from);
            from.exits.Add(exit);
            to.exits.Add(exit);
            return exit;
        }

        /// <summary>A door where the corridor meets the room it leads to.</summary>
        private void PlaceDoor(RuntimeExitDefinition exit, bool northSouth) {
            if (exit.downstreamCells.Count < 2) return;
            IntVector2 cell = exit.downstreamCells[exit.downstreamCells.Count - 2];
            DungeonDoorController.Create(exit, cell, northSouth).transform.SetParent(transform, false);
        }

        /// <summary>
        /// Rooms fight behind closed doors: a room with living enemies seals once a player stands in it, and
        /// unseals when the last of them dies (a boss room hands out its reward instead).
        /// </summary>
        private void Update() {
            if (data == null || !GameManager.HasInstance) return;
            Dictionary<RoomHandler, int> alive = new Dictionary<RoomHandler, int>();
            foreach (AIActor actor in FindObjectsOfType<AIActor>()) {
                if (actor == null || actor.ParentRoom == null || (actor.healthHaver != null && actor.healthHaver.IsDead)) continue;
                int count;
                alive.TryGetValue(actor.ParentRoom, out count);
                alive[actor.ParentRoom] = count + 1;
            }
            PlayerController[] players = GameManager.Instance.AllPlayers;
            foreach (RoomHandler room in data.rooms) {
                bool fighting = alive.ContainsKey(room);
                if (!room.IsSealed && fighting) {
                    foreach (PlayerController player in players)
                        if (player != null && player.CurrentRoom == room) { room.SealRoom(); break; }
                } else if (room.IsSealed && !fighting) {
                    if (room.IsBossRoom) room.HandleBossClearReward();
                    else room.UnsealRoom();
                }
            }
        }

        private void OnDestroy() {
            if (Current == this) Current = null;
        }
    }
}
