using System;
using System.IO;
using System.Linq;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GungeonTogether.Lan.Tests
{
    public class RunOwnershipTests
    {
        /// <summary>
        /// The port lies in 28000 to 28999; a process id of 12345 gives 28345.
        /// </summary>
        static readonly int Port = 28000 + System.Environment.ProcessId % 1000;
        static void Boot()
        {
            World.Start("[Profile]\nSaveProfileMode = LAN\n[LAN]\nBindIP = 127.0.0.1\nPort = " + Port + "\n");
            Assert.True(World.RunUntil(() => GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null && !GameManager.Instance.IsLoadingLevel, 20));
        }

        /// <summary>The host carries the scope (30), its partner the medkit (21): together the first-aid synergy (index 1).</summary>
        internal static void SplitFirstAid(PlayerController host, PlayerController partner)
        {
            // Items are only added when missing, so a second call within the same world does not
            // give a duplicate.
            if (!host.passiveItems.Any(i => i.PickupObjectId == 30))
                UnityEngine.Object.Instantiate(PickupObjectDatabase.GetById(30).gameObject).GetComponent<PassiveItem>().Pickup(host);
            if (!partner.activeItems.Any(i => i.PickupObjectId == 21))
                UnityEngine.Object.Instantiate(PickupObjectDatabase.GetById(21).gameObject).GetComponent<PlayerItem>().Pickup(partner);
            // The medkit must not also sit with the host, or the synergy would not depend on the
            // partner.
            Assert.DoesNotContain(host.activeItems, i => i.PickupObjectId == 21);
        }

        static PlayerController Guest()
        {
            PlayerController guest = GameManager.Instance.SecondaryPlayer;
            // A second player from an earlier test is reused instead of being created again.
            return guest != null ? guest : NativeWorld.EnsureGuest(1);
        }

        [Fact]
        public void GenerationContextCarriesTheHostsMasteryTokens()
        {
            Boot();
            // The count is changed after export, so the 2 read back below can only come from the
            // imported context.
            GameManager.Instance.PrimaryPlayer.MasteryTokensCollectedThisRun = 2;
            GameStatsManager before = GameStatsManager.Instance;
            string context = NativeWorld.ExportGenerationContext();
            GameManager.Instance.PrimaryPlayer.MasteryTokensCollectedThisRun = 0;
            NativeWorld.ImportGenerationContext(context);
            Assert.Equal(2, NativeWorld.GenerationPrimaryMasteryTokens);
            // Import replaces the GameStatsManager instance instead of editing the old one.
            Assert.NotSame(before, GameStatsManager.Instance);
        }

        [Fact]
        public void AGenerationContextOfAnotherVersionOrTooLargeIsRefused()
        {
            Boot();
            GameManager.Instance.PrimaryPlayer.MasteryTokensCollectedThisRun = 1;
            string context = NativeWorld.ExportGenerationContext();
            // The replacements below depend on the exported JSON holding these exact keys with no
            // spaces around the colons.
            Assert.Contains("\"Version\":2", context);
            Assert.Throws<IOException>(() => NativeWorld.ImportGenerationContext(context.Replace("\"Version\":2", "\"Version\":3")));
            // A negative token count is refused just like an unknown version.
            Assert.Throws<IOException>(() => NativeWorld.ImportGenerationContext(context.Replace("\"PrimaryMasteryTokens\":1", "\"PrimaryMasteryTokens\":-1")));
        }

        [Fact]
        public void OneSeedGivesOneLayoutHash()
        {
            Boot();
            string first = NativeWorld.LayoutHash(Dungeon.Build(4242, "tt_castle"));
            string again = NativeWorld.LayoutHash(Dungeon.Build(4242, "tt_castle"));
            string other = NativeWorld.LayoutHash(Dungeon.Build(4243, "tt_castle"));
            // The hash is 64 characters long; seed 4242 gives the same hash twice, while seed 4243
            // gives a different one.
            Assert.Equal(64, first.Length);
            Assert.Equal(first, again);
            Assert.NotEqual(first, other);
            Assert.Throws<IOException>(() => NativeWorld.LayoutHash(null));
            // Goes back to the foyer so later tests do not start on the floor built here.
            GameManager.Instance.LoadCustomLevel("tt_foyer");
            World.RunUntil(() => !GameManager.Instance.IsLoadingLevel, 20);
        }

        [Fact]
        public void TheGuestIsCreatedAsTheChosenCharacterAndAnotherChoiceIsRefused()
        {
            Boot();
            bool fresh = GameManager.Instance.SecondaryPlayer == null;
            PlayerController guest = Guest();
            int character = CharacterCatalog.FromIdentity(guest.characterIdentity.ToString());
            // Only a guest created by this test must be character 1; one left by an earlier test
            // may be another.
            if (fresh) Assert.Equal(1, character);
            Assert.Same(guest, GameManager.Instance.SecondaryPlayer);
            Assert.Equal(1, guest.PlayerIDX);
            Assert.Equal(GameManager.GameType.COOP_2_PLAYER, GameManager.Instance.CurrentGameType);
            // Asking again for the same character returns the existing guest; asking for a
            // different one throws.
            Assert.Same(guest, NativeWorld.EnsureGuest(character));
            Assert.Throws<IOException>(() => NativeWorld.EnsureGuest(character == 1 ? 2 : 1));
            Assert.Throws<IOException>(() => NativeWorld.CharacterPrefab(99));
        }

        [Fact]
        public void PacingSkipsAheadAfterAStallAndTheSnapshotRateFollowsTheBacklog()
        {
            double next = 0;
            // Due with next 0 at time 1.0 fires; at 1.05 it does not, because the next time became
            // 1.1.
            Assert.True(NetworkTiming.Due(ref next, 1.0, 0.1));
            Assert.False(NetworkTiming.Due(ref next, 1.05, 0.1));
            Assert.True(NetworkTiming.Due(ref next, 1.1, 0.1));
            Assert.Equal(1.2, next, 6);
            // After the stall from 1.2 to 2.0 one call fires and next becomes 2.1, not 1.3, so no
            // burst of late sends follows.
            Assert.True(NetworkTiming.Due(ref next, 2.0, 0.1));
            Assert.Equal(2.1, next, 6);
            AdaptiveSnapshotRate rate = new AdaptiveSnapshotRate();
            Assert.Equal(60, rate.Hertz);
            // An observation with 64 * 1024 in its third argument halves the rate from 60 to 30.
            rate.Observe(0, 1, 64 * 1024, 0);
            Assert.Equal(30, rate.Hertz);
            // A clear observation at 0.5 keeps 30; only the one at 1.0 restores 60.
            rate.Observe(0.5, 1, 0, 0);
            Assert.Equal(30, rate.Hertz);
            rate.Observe(1.0, 1, 0, 0);
            Assert.Equal(60, rate.Hertz);
        }

        [Fact]
        public void OwnershipPatchesApplyAndKeepTheGamesBehaviourOutsideALanRun()
        {
            Boot();
            // Each target must carry a transpiler from the assembly that holds NativeRunOwnership.
            foreach (var target in new[] { AccessTools.Method(typeof(Dungeon), "GeneratePlayerIfNecessary"),
                AccessTools.Method(typeof(AdvancedSynergyDatabase), "RebuildSynergies"), AccessTools.Method(typeof(PlayerStats), "RecalculateStatsInternal") })
                Assert.Contains(Harmony.GetPatchInfo(target).Transpilers, p => p.PatchMethod.DeclaringType.Assembly == typeof(NativeRunOwnership).Assembly);
            Assert.False(NativeRunOwnership.Active);

            // Outside a LAN run co-op partners complete synergies together.
            PlayerController host = GameManager.Instance.PrimaryPlayer, guest = Guest();
            // Scope on the host and medkit on the guest: synergy 1 must still be found for the
            // host while no LAN run is active.
            SplitFirstAid(host, guest);
            GameManager.Instance.SynergyManager.RebuildSynergies(host, -1);
            Assert.Contains(1, host.ActiveExtraSynergies);
            host.stats.RecalculateStatsInternal(host);
            // The synergy's effect shows in the recomputed stats as a movement multiplier of 1.1.
            Assert.Equal(1.1f, host.stats.MovementSpeedMultiplier, 3);

            // A lost second player is generated again from the game's choice.
            UnityEngine.Object.Destroy(guest.gameObject);
            // Cleared by hand so GeneratePlayerIfNecessary finds no second player and builds one
            // from the prefab set next.
            GameManager.Instance.SecondaryPlayer = null;
            World.Frames(1);
            GameManager.CoopPlayerPrefabForNewGame = NativeWorld.CharacterPrefab(2);
            GameManager.Instance.Dungeon.GeneratePlayerIfNecessary(null);
            // The new second player is character 2, the prefab chosen in
            // CoopPlayerPrefabForNewGame.
            Assert.Equal(2, CharacterCatalog.FromIdentity(GameManager.Instance.SecondaryPlayer.characterIdentity.ToString()));
        }

        [Fact]
        public void TheOtherPluginsGenerationHookIsAdaptedAndPassesThroughOutsideALanRun()
        {
            Boot();
            var hook = AccessTools.Method(typeof(Gunfiguration.QoLConfig), "OnGeneratePlayerIfNecessary");
            // This prefix comes from NativeRunOwnership itself, not just from its assembly.
            Assert.Contains(Harmony.GetPatchInfo(hook).Prefixes, p => p.PatchMethod.DeclaringType == typeof(NativeRunOwnership));
            Assert.Contains("GT_COMPAT_GUNFIG: LAN character generation uses the native selected-player path.", World.Text);
            GameObject chosen = NativeWorld.CharacterPrefab(3);
            Gunfiguration.QoLConfig.CoopCharacterOverride = chosen;
            int calls = 0;
            // The delegate stands for the original hook; it must run exactly once, and the
            // override must land in CoopPlayerPrefabForNewGame.
            Gunfiguration.QoLConfig.OnGeneratePlayerIfNecessary((d, m) => calls++, GameManager.Instance.Dungeon, null);
            // Reset before the assertions so a failure does not leave the override set for later
            // tests.
            Gunfiguration.QoLConfig.CoopCharacterOverride = null;
            Assert.Equal(1, calls);
            Assert.Same(chosen, GameManager.CoopPlayerPrefabForNewGame);
        }

        [Fact]
        public void OwnershipMarkersHoldTheirData()
        {
            Boot();
            GameObject go = new GameObject("Loot");
            go.AddComponent<PersonalOwnership>().Owner = 1;
            go.AddComponent<PersonalShopStock>().SoldMask = 0b10;
            Assert.Equal(1, go.GetComponent<PersonalOwnership>().Owner);
            // 0b10 written as a mask reads back as 2.
            Assert.Equal(2, go.GetComponent<PersonalShopStock>().SoldMask);
            UnityEngine.Object.Destroy(go);
        }
    }
}
