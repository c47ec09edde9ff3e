/*
 * The host's generation-relevant statistics are carried to a client so that the client can run the
 * same floor generation. Afterwards the generated layout is fingerprinted, and native primary and
 * secondary players are set up for LAN coop. ExportGenerationContext serializes a detached copy of
 * GameStatsManager together with private session fields. ImportGenerationContext validates that
 * packet, restores the fields and installs the copy as the singleton before generation; LayoutHash
 * then digests the result. PrepareClientPlayers replaces the primary when needed and then calls
 * EnsureGuest. NetworkTiming and AdaptiveSnapshotRate decide when periodic sends are due and at
 * what rate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FullInspector;
using UnityEngine;

namespace GungeonTogether.Lan
{
    public static class NativeWorld
    {
        /// <summary>
        /// Wire envelope for the generation context. An import is rejected unless Version is
        /// exactly 2.
        /// </summary>
        [Serializable]
        public sealed class GenerationState
        {
            public int Version = 2;
            public int PrimaryMasteryTokens;
            public GameStatsManager PersistentStats;
            public GameStats SessionStats, SavedSessionStats;
            public PlayableCharacters SessionCharacter;
            public HashSet<int> SessionSynergies;
            public List<string> ProcessedTrackables;
            public bool ForceEarlyChest;
        }
        /// <summary>
        /// Written only by ImportGenerationContext, and it holds the host primary player's
        /// mastery-token count for this run.
        /// </summary>
        internal static int GenerationPrimaryMasteryTokens { get; private set; }
        /// <summary>
        /// A missing field surfaces as an IOException, the same error type used for every other
        /// invalid context.
        /// </summary>
        private static FieldInfo StatsField(string name)
        {
            FieldInfo field = typeof(GameStatsManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field == null) throw new IOException("Required generation field is missing: " + name);
            return field;
        }
        public static string ExportGenerationContext()
        {
            GameStatsManager manager = GameStatsManager.Instance;
            // Serializing and then deserializing produces a separate manager, so clearing
            // savedSystemHash and midGameSaveGuid below leaves the live instance untouched.
            string raw = SerializationHelpers.SerializeToContent<GameStatsManager, FullSerializerSerializer>(manager);
            GameStatsManager persistent = SerializationHelpers.DeserializeFromContent<GameStatsManager, FullSerializerSerializer>(raw);
            persistent.savedSystemHash = 0;
            persistent.midGameSaveGuid = "";
            // The private session fields are read by reflection from the live manager and travel
            // beside the copy. The token count is 0 when there is no GameManager or no primary
            // player.
            string packet = SerializationHelpers.SerializeToContent<GenerationState, FullSerializerSerializer>(new GenerationState{
                PersistentStats = persistent,
                SessionStats = (GameStats)StatsField("m_sessionStats").GetValue(manager),
                SavedSessionStats = (GameStats)StatsField("m_savedSessionStats").GetValue(manager),
                SessionCharacter = (PlayableCharacters)StatsField("m_sessionCharacter").GetValue(manager),
                SessionSynergies = (HashSet<int>)StatsField("m_sessionSynergies").GetValue(manager),
                ProcessedTrackables = (List<string>)StatsField("m_singleProcessedEncounterTrackables").GetValue(manager),
                ForceEarlyChest = Dungeonator.MetaInjectionData.ForceEarlyChest,
                PrimaryMasteryTokens = GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null ? GameManager.Instance.PrimaryPlayer.MasteryTokensCollectedThisRun : 0});
            // The cap is checked against the serialized string's length, so oversized contexts
            // fail on export rather than on the wire.
            if (packet.Length > 131072) throw new IOException("Generation context exceeds alpha protocol limit.");
            return packet;
        }
        public static void ImportGenerationContext(string context)
        {
            GenerationState state = SerializationHelpers.DeserializeFromContent<GenerationState, FullSerializerSerializer>(context);
            // Rejects a null envelope, a wrong version, a negative token count, or a character
            // value outside the PlayableCharacters enum.
            if (state == null || state.Version != 2 || state.PrimaryMasteryTokens < 0 || !Enum.IsDefined(typeof(PlayableCharacters), state.SessionCharacter)) throw new IOException("Invalid generation envelope.");
            GameStatsManager persistent = state.PersistentStats;
            if (persistent == null || persistent.m_flags == null || persistent.m_encounteredRooms == null || persistent.m_characterStats == null) throw new IOException("Invalid host generation context.");
            // The session fields are restored onto the imported copy before it replaces the
            // singleton at the end, so the installed instance is already complete.
            StatsField("m_sessionStats").SetValue(persistent, state.SessionStats);
            StatsField("m_savedSessionStats").SetValue(persistent, state.SavedSessionStats);
            StatsField("m_sessionCharacter").SetValue(persistent, state.SessionCharacter);
            StatsField("m_sessionSynergies").SetValue(persistent, state.SessionSynergies);
            StatsField("m_singleProcessedEncounterTrackables").SetValue(persistent, state.ProcessedTrackables);
            Dungeonator.MetaInjectionData.ForceEarlyChest = state.ForceEarlyChest;
            GenerationPrimaryMasteryTokens = state.PrimaryMasteryTokens;
            // Native GenerateFloor reads this private singleton. This intentionally does not touch
            // compendium persistence; its save selector performs the complete native load later.
            typeof(GameStatsManager).GetField("m_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, persistent);
        }
        /// <summary>
        /// Hashes the width and height, then every cell type with x as the outer loop and y as the
        /// inner loop, writing -1 for null cells. Next come the room strings, each in the form
        /// name|x|y|width|height, for example "A|4|6|10|12". The rooms are sorted ordinally, so
        /// their list order does not change the result. The output is 64 lowercase hex characters
        /// from SHA-256.
        /// </summary>
        public static string LayoutHash(Dungeonator.Dungeon dungeon)
        {
            if (dungeon == null || dungeon.data == null) throw new IOException("Dungeon has not generated.");
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(dungeon.data.Width); w.Write(dungeon.data.Height);
                for (int x = 0; x < dungeon.data.Width; x++) for (int y = 0; y < dungeon.data.Height; y++)
                {
                    Dungeonator.CellData cell = dungeon.data.cellData[x][y];
                    w.Write(cell == null ? -1 : (int)cell.type);
                }
                List<string> rooms = new List<string>();
                foreach (Dungeonator.RoomHandler r in dungeon.data.rooms)
                {
                    rooms.Add(r.GetRoomName() + "|" + r.area.basePosition.x + "|" + r.area.basePosition.y + "|" + r.area.dimensions.x + "|" + r.area.dimensions.y);
                }
                rooms.Sort(StringComparer.Ordinal);
                // BinaryWriter writes each string with a length prefix, so neighbouring room
                // strings cannot run together into the same bytes.
                foreach (string room in rooms) w.Write(room);
                using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(ms.ToArray())).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Throws unless the loaded prefab exists and carries a PlayerController, so callers always
        /// receive a usable player prefab.
        /// </summary>
        public static GameObject CharacterPrefab(int character)
        {
            GameObject prefab = BraveResources.Load(CharacterCatalog.Prefab(character), ".prefab") as GameObject;
            if (prefab == null || prefab.GetComponent<PlayerController>() == null) throw new IOException("Native character prefab was not found: " + CharacterCatalog.Prefab(character));
            return prefab;
        }
        public static void PrepareClientPlayers(int host, int guest)
        {
            GameManager manager = GameManager.Instance;
            // PrepareCleanState instantiates the native foyer primary for the local client's
            // character. A remote primary would instead guide the client's hand and rebuild the
            // item-shop HUD from the wrong inventory.
            GameObject hostPrefab = CharacterPrefab(host);
            GameManager.PlayerPrefabForNewGame = hostPrefab;
            PlayerController old = manager.PrimaryPlayer;
            // An existing primary with the same character identity is kept as is. Only a missing
            // or different primary is replaced.
            if (old == null || old.characterIdentity != hostPrefab.GetComponent<PlayerController>().characterIdentity)
            {
                // The new primary spawns where the old one stood, or at the origin when there was
                // none.
                var oldPosition = old == null ? Vector3.zero : old.transform.position;
                // Do not use the collision/animation-preserving character switcher in the foyer;
                // it is asynchronous, and a null Nevernamed successor tears down both CharacterSelect HUDs.
                PlayerController primary = UnityEngine.Object.Instantiate(hostPrefab, oldPosition, Quaternion.identity).GetComponent<PlayerController>();
                primary.PlayerIDX = 0;
                manager.PrimaryPlayer = primary;
                // Destroy takes effect later in the frame, so deactivating first stops the old
                // primary from acting in the meantime.
                if (old != null) { old.gameObject.SetActive(false); UnityEngine.Object.Destroy(old.gameObject); }
            }
            EnsureGuest(guest);
        }
        /// <summary>
        /// An existing secondary is reused only when its identity matches the requested character;
        /// a mismatch throws rather than replacing it. A new guest is recorded as both the
        /// last-used and the new-game coop prefab. The game type switches to two-player coop, the
        /// guest spawns one unit to the right of the primary on x with index 1, and the core UI is
        /// converted to coop mode.
        /// </summary>
        public static PlayerController EnsureGuest(int character)
        {
            GameManager manager = GameManager.Instance;
            if (manager.SecondaryPlayer != null)
            {
                int existingCharacter = CharacterCatalog.FromIdentity(manager.SecondaryPlayer.characterIdentity.ToString());
                if (existingCharacter != character) throw new IOException("The native second player differs from the LAN selection: expected " + CharacterCatalog.Identity(character) + ", actual " + manager.SecondaryPlayer.characterIdentity.ToString() + ". Return to the foyer and reconnect.");
                RunEconomy.EnsureWallets();
                return manager.SecondaryPlayer;
            }
            // The primary is required because the guest's spawn position is derived from it.
            if (manager.PrimaryPlayer == null) throw new IOException("Choose a character in the foyer first.");
            GameObject selected = CharacterPrefab(character);
            GameManager.LastUsedCoopPlayerPrefab = selected;
            GameManager.CoopPlayerPrefabForNewGame = selected;
            manager.CurrentGameType = GameManager.GameType.COOP_2_PLAYER;
            GameObject guestObject = UnityEngine.Object.Instantiate(selected, manager.PrimaryPlayer.transform.position + new Vector3(1f,0f,0f), Quaternion.identity);
            guestObject.SetActive(true);
            PlayerController guest = guestObject.GetComponent<PlayerController>();
            if (guest == null) throw new IOException("Guest character lacks PlayerController.");
            guest.PlayerIDX = 1;
            manager.SecondaryPlayer = guest;
            GameUIRoot.Instance.ConvertCoreUIToCoopMode();
            return guest;
        }
        public static void WarmAssets()
        {
            // Each listed prefab is loaded, and the result is discarded.
            string[] all = {"PlayerRogue","PlayerMarine","PlayerConvict","PlayerGuide","PlayerCoopCultist"};
            foreach (string path in all) BraveResources.Load(path, ".prefab");
        }
        /// <summary>
        /// Clears the foyer flag. For every non-null player it lifts ForceNoGun and shows the
        /// current gun.
        /// </summary>
        public static void DepartFoyer()
        {
            GameManager manager = GameManager.Instance;
            manager.IsFoyer = false;
            foreach (PlayerController player in manager.AllPlayers)
            {
                if (player == null) continue;
                if (player.inventory != null) player.inventory.ForceNoGun = false;
                if (player.CurrentGun != null) player.CurrentGun.gameObject.SetActive(true);
            }
        }

        public static void EnableWeapons()
        {
            foreach (PlayerController player in GameManager.Instance.AllPlayers)
            {
                if (player == null) continue;
                // A player whose inventory is missing or holds no guns gets the private
                // InitializeInventory before its gun flags are set.
                if (player.inventory == null || player.inventory.AllGuns.Count == 0)
                    typeof(PlayerController).GetMethod("InitializeInventory", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(player, null);
                player.inventory.ForceNoGun = false;
                if (player.CurrentGun != null) player.CurrentGun.gameObject.SetActive(true);
            }
        }
    }
    public static class NetworkTiming
    {
        public static bool Due(ref double next, double now, double interval)
        {
            // The 1e-6 tolerance lets a tick that lands a hair before its deadline still count as
            // due.
            if (now + 0.000001d < next) return false;
            // Preserve the cadence under a stable frame rate. Only a real
            // scheduling overrun moves the next deadline to now.
            next = now - next > interval ? now + interval : next + interval;
            return true;
        }
    }

    /// <summary>Monotonic producer cadence: 60 Hz by default, degrading to 30 Hz during sustained capture cost.</summary>
    public sealed class AdaptiveSnapshotRate
    {
        /// <summary>
        /// cost is a moving average of capture time, and nextReview limits rate decisions to one
        /// per unit of now.
        /// </summary>
        private double nextReview, cost;
        public int Hertz { get; private set; }
        public AdaptiveSnapshotRate() { Hertz = 60; }
        public void Observe(double now, double captureMilliseconds, int pendingBytes, double pendingMilliseconds)
        {
            // Each sample moves the average 20% of the way toward the new value: from a cost of 0,
            // a 10 ms capture gives 2. Negative captures count as 0.
            cost += (Math.Max(0d, captureMilliseconds) - cost) * 0.2d;
            if (now < nextReview) return;
            // Any one bad signal drops the rate to 30 Hz, but returning to 60 Hz needs all three
            // lower thresholds met. Between the two bands the rate stays unchanged, which keeps it
            // from flapping.
            if (captureMilliseconds > 8d || cost > 5d || pendingBytes > 49152 || pendingMilliseconds > 50d) Hertz = 30;
            else if (cost < 3d && pendingBytes < 8192 && pendingMilliseconds < 20d) Hertz = 60;
            nextReview = now + 1d;
        }
    }
}
