/*
 * Moves the state that floor generation reads from the host to the other side, and checks that
 * both sides built the same floor. ExportGenerationContext deep-copies the stats manager through
 * FullSerializer, then bundles private session fields, mastery tokens and the early-chest flag
 * into a size-capped string. ImportGenerationContext validates that string, writes the fields back
 * into the deserialized manager and installs it as the static instance, so it must run before
 * generation. LayoutHash reduces a generated floor to a SHA-256 hex string that both sides can
 * compare. The remaining helpers create or swap player objects for the chosen characters, preload
 * prefabs, leave the foyer and re-enable guns.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using FullInspector;
using Dungeonator;
using UnityEngine;

namespace GungeonTogether.Lan
{
    public static class NativeWorld
    {
        /// <summary>
        /// The envelope serialized by Export and read back by Import. Import rejects it unless
        /// Version is 2, the token count is not negative and the character is a defined enum value.
        /// </summary>
        [Serializable]
        public sealed class GenerationState
        {
            public int Version = 2;
            /// <summary>Mastery tokens the host's primary player collected this run.</summary>
            public int PrimaryMasteryTokens;
            /// <summary>
            /// A detached copy of the host's manager, with its system hash set to 0 and its
            /// mid-game save guid set to empty.
            /// </summary>
            public GameStatsManager PersistentStats;
            public GameStats SessionStats;
            public GameStats SavedSessionStats;
            public PlayableCharacters SessionCharacter;
            public HashSet<int> SessionSynergies;
            public List<string> ProcessedTrackables;
            public bool ForceEarlyChest;
        }

        /// <summary>
        /// Set only by ImportGenerationContext, from the host's primary player's token count.
        /// </summary>
        internal static int GenerationPrimaryMasteryTokens { get; private set; }

        /// <summary>
        /// Looks up public or non-public instance fields, and throws IOException rather than
        /// returning null, so Export and Import fail as a whole when a field is absent.
        /// </summary>
        private static System.Reflection.FieldInfo StatsField(string name)
        {
            var field = typeof(GameStatsManager).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (field == null)
                throw new IOException("Required generation field is missing: " + name);
            return field;
        }

        /// <summary>Serializes the host's stats, session state, mastery tokens and injection flag that floor generation depends on.</summary>
        public static string ExportGenerationContext()
        {
            var manager = GameStatsManager.Instance;
            // The serialize and deserialize round trip yields a separate object, so blanking the
            // save hash and guid leaves the live manager untouched.
            var copied = SerializationHelpers.DeserializeFromContent<GameStatsManager, FullSerializerSerializer>(
                SerializationHelpers.SerializeToContent<GameStatsManager, FullSerializerSerializer>(manager));
            copied.savedSystemHash = 0;
            copied.midGameSaveGuid = "";
            // Session fields are read by reflection from the live manager and serialized with the
            // rest of the state. Tokens are 0 when there is no game manager or primary player.
            var state = new GenerationState
            {
                PersistentStats = copied,
                SessionStats = (GameStats)StatsField("m_sessionStats").GetValue(manager),
                SavedSessionStats = (GameStats)StatsField("m_savedSessionStats").GetValue(manager),
                SessionCharacter = (PlayableCharacters)StatsField("m_sessionCharacter").GetValue(manager),
                SessionSynergies = (HashSet<int>)StatsField("m_sessionSynergies").GetValue(manager),
                ProcessedTrackables = (List<string>)StatsField("m_singleProcessedEncounterTrackables").GetValue(manager),
                ForceEarlyChest = MetaInjectionData.ForceEarlyChest,
                PrimaryMasteryTokens = GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null ? GameManager.Instance.PrimaryPlayer.MasteryTokensCollectedThisRun : 0,
            };
            var result = SerializationHelpers.SerializeToContent<GenerationState, FullSerializerSerializer>(state);
            // Rejects contexts over 128 * 1024 = 131072 characters rather than sending them.
            if (result.Length > 128 * 1024)
                throw new IOException("Generation context exceeds alpha protocol limit.");
            return result;
        }

        public static void ImportGenerationContext(string context)
        {
            // Deserializing a malformed or foreign string either throws or fails one of these
            // checks, and both end in an exception before any game state changes.
            var state = SerializationHelpers.DeserializeFromContent<GenerationState, FullSerializerSerializer>(context);
            if (state == null || state.Version != 2 || state.PrimaryMasteryTokens < 0 || !Enum.IsDefined(typeof(PlayableCharacters), state.SessionCharacter))
                throw new IOException("Invalid generation envelope.");
            var stats = state.PersistentStats;
            // The flag, room and character collections must exist before the manager is installed.
            if (stats == null || stats.m_flags == null || stats.m_encounteredRooms == null || stats.m_characterStats == null)
                throw new IOException("Invalid host generation context.");
            // The session fields go into the imported manager, not the current instance, which is
            // replaced as a whole below.
            StatsField("m_sessionStats").SetValue(stats, state.SessionStats);
            StatsField("m_savedSessionStats").SetValue(stats, state.SavedSessionStats);
            StatsField("m_sessionCharacter").SetValue(stats, state.SessionCharacter);
            StatsField("m_sessionSynergies").SetValue(stats, state.SessionSynergies);
            StatsField("m_singleProcessedEncounterTrackables").SetValue(stats, state.ProcessedTrackables);
            MetaInjectionData.ForceEarlyChest = state.ForceEarlyChest;
            GenerationPrimaryMasteryTokens = state.PrimaryMasteryTokens;
            // Replaces the static m_instance field with the imported manager, so code reading that
            // field gets the host's stats from then on.
            typeof(GameStatsManager).GetField("m_instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, stats);
        }

        /// <summary>
        /// Hashes the grid size, then every cell type, then a sorted list of room descriptors.
        /// Throws IOException if the dungeon has not generated.
        /// </summary>
        public static string LayoutHash(Dungeon dungeon)
        {
            if (dungeon == null || dungeon.data == null)
                throw new IOException("Dungeon has not generated.");
            using (var bytes = new MemoryStream())
            using (var writer = new BinaryWriter(bytes))
            {
                writer.Write(dungeon.data.Width);
                writer.Write(dungeon.data.Height);
                // Cells are written column by column, x outer and y inner, with -1 for null cells,
                // so identical grids produce identical byte streams.
                for (int x = 0; x < dungeon.data.Width; x++)
                    for (int y = 0; y < dungeon.data.Height; y++)
                    {
                        var cell = dungeon.data.cellData[x][y];
                        writer.Write(cell == null ? -1 : (int)cell.type);
                    }
                // Each room becomes name|x|y|width|height. Ordinal sorting makes the hash
                // independent of the order rooms appear in the list.
                var rooms = new List<string>();
                foreach (var room in dungeon.data.rooms)
                    rooms.Add(room.GetRoomName() + "|" + room.area.basePosition.x + "|" + room.area.basePosition.y + "|" + room.area.dimensions.x + "|" + room.area.dimensions.y);
                rooms.Sort(StringComparer.Ordinal);
                foreach (var room in rooms) writer.Write(room);
                // SHA-256 gives 32 bytes, written as 64 lowercase hex characters with the dashes
                // removed.
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(bytes.ToArray())).Replace("-", "").ToLowerInvariant();
            }
        }

        public static GameObject CharacterPrefab(int character)
        {
            // Loads the path CharacterCatalog gives for the index, and throws IOException if it is
            // missing or has no PlayerController.
            var prefab = BraveResources.Load(CharacterCatalog.Prefab(character), ".prefab") as GameObject;
            if (prefab == null || prefab.GetComponent<PlayerController>() == null)
                throw new IOException("Native character prefab was not found: " + CharacterCatalog.Prefab(character));
            return prefab;
        }

        /// <summary>Makes the primary player the host's character and ensures the guest's character exists.</summary>
        public static void PrepareClientPlayers(int host, int guest)
        {
            var gm = GameManager.Instance;
            var hostPrefab = CharacterPrefab(host);
            GameManager.PlayerPrefabForNewGame = hostPrefab;
            var primary = gm.PrimaryPlayer;
            // The primary is replaced when it is missing or its character identity differs from
            // the host's prefab. The new one spawns at the old position, or at the origin when
            // there is none, with index 0.
            if (primary == null || primary.characterIdentity != hostPrefab.GetComponent<PlayerController>().characterIdentity)
            {
                var position = primary == null ? Vector3.zero : primary.transform.position;
                var instance = UnityEngine.Object.Instantiate(hostPrefab, position, Quaternion.identity).GetComponent<PlayerController>();
                instance.PlayerIDX = 0;
                gm.PrimaryPlayer = instance;
                if (primary != null)
                {
                    // Deactivated first because Unity's Destroy only takes effect at the end of
                    // the frame, and the old player should stop acting at once.
                    primary.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(primary.gameObject);
                }
            }
            // The guest is created or checked only after the primary is settled, because
            // EnsureGuest spawns beside the primary.
            EnsureGuest(guest);
        }

        public static PlayerController EnsureGuest(int character)
        {
            var gm = GameManager.Instance;
            // An existing second player must already be the selected character, otherwise this
            // throws. When it matches, the wallets are ensured and it is returned as is.
            if (gm.SecondaryPlayer != null)
            {
                if (CharacterCatalog.FromIdentity(gm.SecondaryPlayer.characterIdentity.ToString()) != character)
                    throw new IOException("The native second player differs from the LAN selection. Return to the foyer and reconnect.");
                RunEconomy.EnsureWallets();
                return gm.SecondaryPlayer;
            }
            // A new guest needs a primary player to spawn beside.
            if (gm.PrimaryPlayer == null)
                throw new IOException("Choose a character in the foyer first.");
            var prefab = CharacterPrefab(character);
            // Records the prefab as the co-op prefab and switches the game type to two-player
            // co-op before spawning.
            GameManager.LastUsedCoopPlayerPrefab = prefab;
            GameManager.CoopPlayerPrefabForNewGame = prefab;
            gm.CurrentGameType = GameManager.GameType.COOP_2_PLAYER;
            // Spawns one unit to the right of the primary and assigns index 1.
            var guestObject = UnityEngine.Object.Instantiate(prefab, gm.PrimaryPlayer.transform.position + new Vector3(1f, 0f, 0f), Quaternion.identity);
            guestObject.SetActive(true);
            var player = guestObject.GetComponent<PlayerController>();
            if (player == null)
                throw new IOException("Guest character lacks PlayerController.");
            player.PlayerIDX = 1;
            gm.SecondaryPlayer = player;
            // Switches the core UI to its co-op layout once the second player is registered.
            GameUIRoot.Instance.ConvertCoreUIToCoopMode();
            return player;
        }

        /// <summary>Preloads the character prefabs.</summary>
        public static void WarmAssets()
        {
            // Each name is loaded once and the result is not kept.
            string[] prefabs = {
                "PlayerRogue", "PlayerMarine", "PlayerConvict", "PlayerGuide", "PlayerCoopCultist"
            };
            foreach (var prefab in prefabs) BraveResources.Load(prefab, ".prefab");
        }

        public static void DepartFoyer()
        {
            var gm = GameManager.Instance;
            // Clears the foyer flag, lifts the no-gun lock from each inventory and shows the
            // current gun of each player.
            gm.IsFoyer = false;
            foreach (var player in gm.AllPlayers)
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
            foreach (var player in GameManager.Instance.AllPlayers)
            {
                if (player == null)
                    continue;
                // A player without an inventory or guns gets the game's private
                // InitializeInventory, invoked by reflection, before the no-gun lock is lifted.
                if (player.inventory == null || player.inventory.AllGuns.Count == 0)
                    typeof(PlayerController).GetMethod("InitializeInventory", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .Invoke(player, null);
                player.inventory.ForceNoGun = false;
                if (player.CurrentGun != null)
                    player.CurrentGun.gameObject.SetActive(true);
            }
        }
    }
}
