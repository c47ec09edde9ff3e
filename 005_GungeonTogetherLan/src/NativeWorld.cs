/*
 * Carries the host's generation-relevant stats to the guest and checks that both sides built the
 * same dungeon, and creates the native player objects for a two-player session.
 * ExportGenerationContext on the host produces a serialized string, which ImportGenerationContext
 * on the guest installs as the game's stats manager. LayoutHash reduces a generated dungeon to a
 * hash both sides can compare. The player helpers instantiate character prefabs and switch the
 * game to two-player mode, and the weapon helpers make guns usable again after leaving the foyer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>Shares the host's native generation context and hashes generated layouts.</summary>
    public static class NativeWorld
    {
        /// <summary>
        /// Envelope written with FullInspector's serializer; Version must be 1 on import. The
        /// session fields mirror private GameStatsManager fields, which are copied separately by
        /// reflection.
        /// </summary>
        [Serializable]
        public sealed class GenerationState
        {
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
        /// Finds an instance field of any visibility by name and throws IOException instead of
        /// returning null, so a game build without the field fails with a clear message.
        /// </summary>
        private static FieldInfo StatsField(string name)
        {
            FieldInfo field = typeof(GameStatsManager).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null)
                throw new IOException("Required generation field is missing: " + name);
            return field;
        }

        /// <summary>Export only values the host game consults while generating the lobby.</summary>
        public static string ExportGenerationContext()
        {
            GameStatsManager manager = GameStatsManager.Instance;
            // A round trip through the serializer produces a separate copy, so the two fields
            // cleared below change only the exported object and not the live manager.
            GameStatsManager persistent = FullInspector.SerializationHelpers.DeserializeFromContent<GameStatsManager, FullInspector.FullSerializerSerializer>(
                FullInspector.SerializationHelpers.SerializeToContent<GameStatsManager, FullInspector.FullSerializerSerializer>(manager));
            persistent.savedSystemHash = 0;
            persistent.midGameSaveGuid = "";   // do not export the host's save/profile identity
            // The session values are read from the live manager by reflection and stored by
            // reference in the state.
            GenerationState state = new GenerationState
            {
                PersistentStats = persistent,
                SessionStats = (GameStats)StatsField("m_sessionStats").GetValue(manager),
                SavedSessionStats = (GameStats)StatsField("m_savedSessionStats").GetValue(manager),
                SessionCharacter = (PlayableCharacters)StatsField("m_sessionCharacter").GetValue(manager),
                SessionSynergies = (HashSet<int>)StatsField("m_sessionSynergies").GetValue(manager),
                ProcessedTrackables = (List<string>)StatsField("m_singleProcessedEncounterTrackables").GetValue(manager),
                ForceEarlyChest = Dungeonator.MetaInjectionData.ForceEarlyChest
            };
            string content = FullInspector.SerializationHelpers.SerializeToContent<GenerationState, FullInspector.FullSerializerSerializer>(state);
            if (content.Length > 128 * 1024)
                throw new IOException("Generation context exceeds alpha protocol limit.");
            return content;
        }

        /// <summary>
        /// Validates the envelope and the collections the game relies on, copies the session fields
        /// into the received manager by reflection, then stores that manager in the static
        /// m_instance field. After this, the guest's stats manager is the host's exported one.
        /// </summary>
        public static void ImportGenerationContext(string context)
        {
            GenerationState state = FullInspector.SerializationHelpers.DeserializeFromContent<GenerationState, FullInspector.FullSerializerSerializer>(context);
            if (state == null || state.Version != 1 || !Enum.IsDefined(typeof(PlayableCharacters), state.SessionCharacter))
                throw new IOException("Invalid generation envelope.");
            GameStatsManager incoming = state.PersistentStats;
            if (incoming == null || incoming.m_flags == null || incoming.m_encounteredRooms == null || incoming.m_characterStats == null)
                throw new IOException("Invalid host generation context.");
            StatsField("m_sessionStats").SetValue(incoming, state.SessionStats);
            StatsField("m_savedSessionStats").SetValue(incoming, state.SavedSessionStats);
            StatsField("m_sessionCharacter").SetValue(incoming, state.SessionCharacter);
            StatsField("m_sessionSynergies").SetValue(incoming, state.SessionSynergies);
            StatsField("m_singleProcessedEncounterTrackables").SetValue(incoming, state.ProcessedTrackables);
            Dungeonator.MetaInjectionData.ForceEarlyChest = state.ForceEarlyChest;
            FieldInfo instance = typeof(GameStatsManager).GetField("m_instance", BindingFlags.Static | BindingFlags.NonPublic);
            instance.SetValue(null, incoming);
        }

        /// <summary>
        /// Hashes the cell grid and room list into a 64-character lowercase SHA-256 hex string,
        /// which both sides compute to confirm identical layouts. Cells are written column by
        /// column, x outer, with -1 for a missing cell. Room lines hold the name, position and
        /// size, and are sorted ordinally so the order of dungeon.data.rooms does not affect the
        /// result.
        /// </summary>
        public static string LayoutHash(Dungeonator.Dungeon dungeon)
        {
            if (dungeon == null || dungeon.data == null)
                throw new IOException("Dungeon has not generated.");
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(dungeon.data.Width);
                w.Write(dungeon.data.Height);
                for (int x = 0; x < dungeon.data.Width; x++)
                    for (int y = 0; y < dungeon.data.Height; y++)
                    {
                        Dungeonator.CellData cell = dungeon.data.cellData[x][y];
                        w.Write(cell == null ? -1 : (int)cell.type);
                    }
                var rooms = new List<string>();
                foreach (Dungeonator.RoomHandler room in dungeon.data.rooms)
                    rooms.Add(room.GetRoomName() + "|" + room.area.basePosition.x + "|" + room.area.basePosition.y
                        + "|" + room.area.dimensions.x + "|" + room.area.dimensions.y);
                rooms.Sort(StringComparer.Ordinal);
                foreach (string room in rooms)
                    w.Write(room);
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(ms.ToArray())).Replace("-", "").ToLowerInvariant();
            }
        }

        public static GameObject CharacterPrefab(int character)
        {
            // Loads the prefab at the path CharacterCatalog.Prefab gives and throws unless it
            // carries a PlayerController.
            GameObject prefab = BraveResources.Load(CharacterCatalog.Prefab(character), ".prefab") as GameObject;
            if (prefab == null || prefab.GetComponent<PlayerController>() == null)
                throw new IOException("Native character prefab was not found: " + CharacterCatalog.Prefab(character));
            return prefab;
        }

        /// <summary>
        /// Uses the host's character as the primary player, replacing the existing
        /// primary when it differs, and then ensures the guest as player 2.
        /// </summary>
        public static void PrepareClientPlayers(int host, int guest)
        {
            GameManager manager = GameManager.Instance;
            GameObject hostPrefab = CharacterPrefab(host);
            GameManager.PlayerPrefabForNewGame = hostPrefab;
            PlayerController oldPrimary = manager.PrimaryPlayer;
            // A replacement is needed when there is no primary player or its characterIdentity
            // differs from the prefab's.
            bool replace = oldPrimary == null || oldPrimary.characterIdentity != hostPrefab.GetComponent<PlayerController>().characterIdentity;
            if (replace)
            {
                Vector3 position = oldPrimary == null ? Vector3.zero : oldPrimary.transform.position;
                var replacement = UnityEngine.Object.Instantiate(hostPrefab, position, Quaternion.identity).GetComponent<PlayerController>();
                replacement.PlayerIDX = 0;
                manager.PrimaryPlayer = replacement;
                if (oldPrimary != null)
                {
                    // Deactivated first because Destroy only takes effect at the end of the frame.
                    oldPrimary.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(oldPrimary.gameObject);
                }
            }
            EnsureGuest(guest);
        }

        /// <summary>
        /// Must run on the main Unity thread after the foyer is loaded.
        /// </summary>
        public static PlayerController EnsureGuest(int character)
        {
            // Returns an existing second player when it matches the requested character; a
            // mismatch throws instead of replacing it. Player one must already exist.
            GameManager manager = GameManager.Instance;
            if (manager.SecondaryPlayer != null)
            {
                if (CharacterCatalog.FromIdentity(manager.SecondaryPlayer.characterIdentity.ToString()) != character)
                    throw new IOException("The native second player differs from the LAN selection. Return to the foyer and reconnect.");
                return manager.SecondaryPlayer;
            }
            if (manager.PrimaryPlayer == null)
                throw new IOException("Choose a character in the foyer first.");
            GameObject prefab = CharacterPrefab(character);
            // Records the prefab as the co-op prefab and switches the game type before spawning
            // player two one unit to the right of player one.
            GameManager.LastUsedCoopPlayerPrefab = prefab;
            GameManager.CoopPlayerPrefabForNewGame = prefab;
            manager.CurrentGameType = GameManager.GameType.COOP_2_PLAYER;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, manager.PrimaryPlayer.transform.position + new Vector3(1f, 0f, 0f), Quaternion.identity);
            instance.SetActive(true);
            PlayerController guest = instance.GetComponent<PlayerController>();
            if (guest == null)
                throw new IOException("Guest character lacks PlayerController.");
            guest.PlayerIDX = 1;
            manager.SecondaryPlayer = guest;
            GameUIRoot.Instance.ConvertCoreUIToCoopMode();
            return guest;
        }

        /// <summary>Player two as the Cultist, the guest's only character in 0.2.2.</summary>
        public static PlayerController EnsureCultist() { return EnsureGuest(0); }

        /// <summary>Resolve known player resources on the main Unity thread before foyer departure.</summary>
        public static void WarmAssets()
        {
            // The loaded results are discarded; only the loads themselves matter here.
            string[] prefabs =
            {
                "PlayerRogue",
                "PlayerMarine",
                "PlayerConvict",
                "PlayerGuide",
                "PlayerCoopCultist"
            };
            foreach (string prefab in prefabs)
                BraveResources.Load(prefab, ".prefab");
        }

        /// <summary>
        /// Leaves the foyer and makes each player's current gun usable and visible again.
        /// </summary>
        public static void DepartFoyer()
        {
            var manager = GameManager.Instance;
            manager.IsFoyer = false;
            foreach (PlayerController player in manager.AllPlayers)
            {
                if (player == null)
                    continue;
                if (player.inventory != null)
                    player.inventory.ForceNoGun = false;
                if (player.CurrentGun != null)
                    player.CurrentGun.gameObject.SetActive(true);
            }
        }

        public static void EnableWeapons()
        {
            foreach (PlayerController player in GameManager.Instance.AllPlayers)
            {
                if (player == null)
                    continue;
                // A player with no inventory or no guns first gets the private
                // InitializeInventory, invoked by reflection, so the lines below have an inventory
                // to use.
                if (player.inventory == null || player.inventory.AllGuns.Count == 0)
                    typeof(PlayerController).GetMethod("InitializeInventory", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(player, null);
                player.inventory.ForceNoGun = false;
                if (player.CurrentGun != null)
                {
                    player.CurrentGun.gameObject.SetActive(true);
                }
            }
        }
    }
}
