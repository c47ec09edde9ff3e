/*
 * Copies the host's run-relevant game statistics to a LAN client, checks that both machines built
 * the same dungeon, and sets up the native host and guest player objects. ExportGenerationContext
 * serializes a copy of the stats manager together with its private session fields into a
 * size-limited string. ImportGenerationContext validates that string, writes the session fields
 * back through the same reflected field lookups and installs the result as the game's stats
 * singleton. LayoutHash turns the generated cell grid and room list into a digest the two sides
 * can compare. PrepareClientPlayers replaces the primary player if needed and then calls
 * EnsureGuest, which reuses or creates player two.
 */
using FullInspector;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace GungeonTogether.Lan {
    public static class NativeWorld {
        /// <summary>
        /// Envelope that travels from host to client; import rejects it unless Version is 1 and
        /// SessionCharacter is a defined PlayableCharacters value.
        /// </summary>
        [Serializable]
        public sealed class GenerationState {
            public int Version = 1;
            public GameStatsManager PersistentStats;
            public GameStats SessionStats;
            public GameStats SavedSessionStats;
            public PlayableCharacters SessionCharacter;
            public HashSet<int> SessionSynergies;
            public List<string> ProcessedTrackables;
            public bool ForceEarlyChest;
        }

        /// <summary>
        /// Looks up an instance field on GameStatsManager whether public or private, and reports a
        /// missing field as IOException so export and import fail the same way as they do on
        /// malformed data.
        /// </summary>
        private static FieldInfo StatsField(string name) {
            FieldInfo field = typeof(GameStatsManager).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null) {
                throw new IOException("Required generation field is missing: " + name);
            }
            return field;
        }

        /// <summary>
        /// Builds the host's generation context; it must fit the 131072-character limit or the
        /// method throws instead of returning a string.
        /// </summary>
        public static string ExportGenerationContext() {
            GameStatsManager stats = GameStatsManager.Instance;
            string persistentStatsContent = SerializationHelpers.SerializeToContent<GameStatsManager, FullSerializerSerializer>(stats);
            // Serializing and then deserializing yields a separate GameStatsManager, so clearing
            // the two fields below leaves the live instance unchanged.
            GameStatsManager persistentStats = SerializationHelpers.DeserializeFromContent<GameStatsManager, FullSerializerSerializer>(persistentStatsContent);
            persistentStats.savedSystemHash = 0;
            persistentStats.midGameSaveGuid = string.Empty;
            // The session fields are read from the live instance, not the copy, and are carried as
            // their own envelope members.
            GenerationState state = new GenerationState {
                PersistentStats = persistentStats,
                SessionStats = (GameStats)StatsField("m_sessionStats").GetValue(stats),
                SavedSessionStats = (GameStats)StatsField("m_savedSessionStats").GetValue(stats),
                SessionCharacter = (PlayableCharacters)StatsField("m_sessionCharacter").GetValue(stats),
                SessionSynergies = (HashSet<int>)StatsField("m_sessionSynergies").GetValue(stats),
                ProcessedTrackables = (List<string>)StatsField("m_singleProcessedEncounterTrackables").GetValue(stats),
                ForceEarlyChest = Dungeonator.MetaInjectionData.ForceEarlyChest
            };

            string context = SerializationHelpers.SerializeToContent<GenerationState, FullSerializerSerializer>(state);
            if (context.Length > 131072) {
                throw new IOException("Generation context exceeds alpha protocol limit.");
            }
            return context;
        }

        /// <summary>
        /// Replaces the local stats singleton with the host's; any failed check throws before a
        /// field is written, so bad input leaves local state unchanged.
        /// </summary>
        public static void ImportGenerationContext(string context) {
            GenerationState state = SerializationHelpers.DeserializeFromContent<GenerationState, FullSerializerSerializer>(context);
            if (state == null || state.Version != 1 || !Enum.IsDefined(typeof(PlayableCharacters), state.SessionCharacter)) {
                throw new IOException("Invalid generation envelope.");
            }
            GameStatsManager persistentStats = state.PersistentStats;
            // These three collections must be present in the host data; a null in any of them is
            // treated as a corrupt context.
            if (persistentStats == null || persistentStats.m_flags == null || persistentStats.m_encounteredRooms == null || persistentStats.m_characterStats == null) {
                throw new IOException("Invalid host generation context.");
            }

            // Session fields go onto the deserialized manager first, so the object is complete
            // before it becomes the singleton below.
            StatsField("m_sessionStats").SetValue(persistentStats, state.SessionStats);
            StatsField("m_savedSessionStats").SetValue(persistentStats, state.SavedSessionStats);
            StatsField("m_sessionCharacter").SetValue(persistentStats, state.SessionCharacter);
            StatsField("m_sessionSynergies").SetValue(persistentStats, state.SessionSynergies);
            StatsField("m_singleProcessedEncounterTrackables").SetValue(persistentStats, state.ProcessedTrackables);
            Dungeonator.MetaInjectionData.ForceEarlyChest = state.ForceEarlyChest;

            // Writes the private static m_instance directly, so later GameStatsManager.Instance
            // reads return the host-derived object.
            FieldInfo instance = typeof(GameStatsManager).GetField("m_instance", BindingFlags.Static | BindingFlags.NonPublic);
            instance.SetValue(null, persistentStats);
        }

        /// <summary>
        /// Returns a lowercase 64-character SHA-256 hex digest of the grid size, every cell type
        /// and the room list; equal layouts give equal digests.
        /// </summary>
        public static string LayoutHash(Dungeonator.Dungeon dungeon) {
            if (dungeon == null || dungeon.data == null) {
                throw new IOException("Dungeon has not generated.");
            }
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream)) {
                writer.Write(dungeon.data.Width);
                writer.Write(dungeon.data.Height);
                // The grid is written column by column (x outer, y inner); both sides run this
                // same loop, so their byte streams line up.
                for (int x = 0; x < dungeon.data.Width; x++) {
                    for (int y = 0; y < dungeon.data.Height; y++) {
                        Dungeonator.CellData cell = dungeon.data.cellData[x][y];
                        // A missing cell is written as -1, so a hole still affects the digest.
                        writer.Write(cell == null ? -1 : (int)cell.type);
                    }
                }
                List<string> rooms = new List<string>();
                foreach (Dungeonator.RoomHandler room in dungeon.data.rooms) {
                    rooms.Add(room.GetRoomName() + "|" + room.area.basePosition.x + "|" + room.area.basePosition.y + "|" + room.area.dimensions.x + "|" + room.area.dimensions.y);
                }
                // Sorting ordinally removes any dependence on the order of dungeon.data.rooms, so
                // only room names, positions and sizes count.
                rooms.Sort(StringComparer.Ordinal);
                foreach (string room in rooms) {
                    writer.Write(room);
                }
                using (SHA256 sha = SHA256.Create()) {
                    return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// Loads the prefab named by CharacterCatalog for the character id and throws unless it
        /// exists and carries a PlayerController.
        /// </summary>
        public static UnityEngine.GameObject CharacterPrefab(int character) {
            UnityEngine.GameObject prefab = BraveResources.Load(CharacterCatalog.Prefab(character), ".prefab") as UnityEngine.GameObject;
            if (prefab == null || prefab.GetComponent<PlayerController>() == null) {
                throw new IOException("Native character prefab was not found: " + CharacterCatalog.Prefab(character));
            }
            return prefab;
        }

        /// <summary>
        /// Points the new-game player prefab at the host's character and swaps the primary player
        /// when it is missing or is a different character, then makes sure the guest matches too.
        /// </summary>
        public static void PrepareClientPlayers(int host, int guest) {
            GameManager manager = GameManager.Instance;
            UnityEngine.GameObject hostPrefab = CharacterPrefab(host);
            GameManager.PlayerPrefabForNewGame = hostPrefab;
            PlayerController primary = manager.PrimaryPlayer;
            if (primary == null || primary.characterIdentity != hostPrefab.GetComponent<PlayerController>().characterIdentity) {
                // The replacement spawns where the old primary stood, or at the origin when there
                // was none.
                UnityEngine.Vector3 position = primary == null ? UnityEngine.Vector3.zero : primary.transform.position;
                PlayerController replacement = UnityEngine.Object.Instantiate<UnityEngine.GameObject>(hostPrefab, position, UnityEngine.Quaternion.identity).GetComponent<PlayerController>();
                replacement.PlayerIDX = 0;
                manager.PrimaryPlayer = replacement;
                if (primary != null) {
                    // Deactivating first takes the old player out of play right away, because
                    // Unity's Destroy only takes effect at the end of the frame.
                    primary.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(primary.gameObject);
                }
            }
            EnsureGuest(guest);
        }

        /// <summary>
        /// Returns player two, either the existing one after checking its character or a newly
        /// spawned one; a mismatch throws rather than silently changing character.
        /// </summary>
        public static PlayerController EnsureGuest(int character) {
            GameManager manager = GameManager.Instance;
            if (manager.SecondaryPlayer != null) {
                if (CharacterCatalog.FromIdentity(manager.SecondaryPlayer.characterIdentity.ToString()) != character) {
                    throw new IOException("The native second player differs from the LAN selection. Return to the foyer and reconnect.");
                }
                // An existing guest is given the primary player's carriedConsumables value
                // whenever the primary has one.
                if (manager.PrimaryPlayer != null && manager.PrimaryPlayer.carriedConsumables != null) {
                    manager.SecondaryPlayer.carriedConsumables = manager.PrimaryPlayer.carriedConsumables;
                }
                return manager.SecondaryPlayer;
            }
            if (manager.PrimaryPlayer == null) {
                throw new IOException("Choose a character in the foyer first.");
            }
            UnityEngine.GameObject prefab = CharacterPrefab(character);
            // Both coop prefab slots and the game type are set before spawning, so the game treats
            // the new object as a second coop player.
            GameManager.LastUsedCoopPlayerPrefab = prefab;
            GameManager.CoopPlayerPrefabForNewGame = prefab;
            manager.CurrentGameType = GameManager.GameType.COOP_2_PLAYER;
            // The guest spawns one unit to the right of the primary player.
            UnityEngine.GameObject instance = UnityEngine.Object.Instantiate<UnityEngine.GameObject>(prefab, manager.PrimaryPlayer.transform.position + new UnityEngine.Vector3(1f, 0f, 0f), UnityEngine.Quaternion.identity);
            instance.SetActive(true);
            PlayerController guest = instance.GetComponent<PlayerController>();
            if (guest == null) {
                throw new IOException("Guest character lacks PlayerController.");
            }
            // Index 1 marks this controller as player two, the same slot RemoteControls binds to.
            guest.PlayerIDX = 1;
            manager.SecondaryPlayer = guest;
            GameUIRoot.Instance.ConvertCoreUIToCoopMode();
            return guest;
        }

        /// <summary>
        /// Loads each listed character prefab once and discards the result; only the side effects
        /// of loading matter here.
        /// </summary>
        public static void WarmAssets() {
            string[] prefabs = { "PlayerRogue", "PlayerMarine", "PlayerConvict", "PlayerGuide", "PlayerCoopCultist" };
            foreach (string prefab in prefabs) {
                BraveResources.Load(prefab, ".prefab");
            }
        }

        /// <summary>
        /// Marks the game as out of the foyer and re-enables the gun of each player that exists;
        /// null entries in AllPlayers are skipped.
        /// </summary>
        public static void DepartFoyer() {
            GameManager manager = GameManager.Instance;
            manager.IsFoyer = false;
            foreach (PlayerController player in manager.AllPlayers) {
                if (player == null) {
                    continue;
                }
                if (player.inventory != null) {
                    player.inventory.ForceNoGun = false;
                }
                if (player.CurrentGun != null) {
                    player.CurrentGun.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Like DepartFoyer's gun step, but first builds an inventory through the private
        /// InitializeInventory method for any player whose inventory is missing or has no guns.
        /// </summary>
        public static void EnableWeapons() {
            foreach (PlayerController player in GameManager.Instance.AllPlayers) {
                if (player == null) {
                    continue;
                }
                if (player.inventory == null || player.inventory.AllGuns.Count == 0) {
                    typeof(PlayerController).GetMethod("InitializeInventory", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(player, null);
                }
                player.inventory.ForceNoGun = false;
                if (player.CurrentGun != null) {
                    player.CurrentGun.gameObject.SetActive(true);
                }
            }
        }
    }
}
