/*
 * Splits a co-op run's money and keys between host and guest according to host-chosen rules,
 * acting only on the host during a run. EnsureWallets gives the guest either the host's own
 * consumables object or a separate one. Prefixes on the consumables properties send reads and
 * writes of a shared resource back to the host wallet. Enemy loot and boss-clear rewards are
 * tracked while they run, so spawned coins get tagged with their source; hits record which player
 * last damaged each target, and the patched coin pickup asks CoinReceiver whom to credit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// Attached to spawned reward coins: Source holds the instance ID of the dropping enemy's
    /// health component, or 0 when there is none, and Boss marks coins from a boss or a boss-clear
    /// reward.
    /// </summary>
    internal sealed class CoinCredit : MonoBehaviour
    {
        internal int Source;
        internal bool Boss;
    }

    public sealed class RunRules
    {
        public bool SeparateMoney;
        public bool SeparateKeys;
        public bool PersonalLoot;
        public bool AnyWallet { get { return SeparateMoney || SeparateKeys; } }
        /// <summary>
        /// Packs the rules into bits 1, 2 and 4; for example, separate money plus personal loot
        /// gives 5, which Decode unpacks back into the same three flags.
        /// </summary>
        public byte Flags
        {
            get
            {
                return (byte)((SeparateMoney ? 1 : 0) | (SeparateKeys ? 2 : 0) | (PersonalLoot ? 4 : 0));
            }
        }
        public RunRules Copy()
        {
            return new RunRules { SeparateMoney = SeparateMoney, SeparateKeys = SeparateKeys, PersonalLoot = PersonalLoot };
        }

        public byte[] Encode()
        {
            return Wire.Write(DungeonMessage.Rules, w => w.Write(Flags));
        }

        public static RunRules Decode(byte[] bytes)
        {
            return Wire.Read(bytes, DungeonMessage.Rules, r =>
            {
                byte flags = r.ReadByte();
                // Any bit above the three known ones, such as a flags byte of 8, rejects the whole
                // message rather than being ignored.
                if ((flags & ~7) != 0)
                {
                    throw new System.IO.IOException("Invalid host run rules.");
                }
                return new RunRules
                {
                    SeparateMoney = (flags & 1) != 0,
                    SeparateKeys = (flags & 2) != 0,
                    PersonalLoot = (flags & 4) != 0
                };
            });
        }

        /// <summary>
        /// Returns the host share at index 0 and the guest share at index 1, and the flag picks who
        /// gets the odd coin. For 7 with the flag false, half is 3, so the host gets 4 and the
        /// guest 3; with the flag true, the host gets 3 and the guest 4.
        /// </summary>
        public static int[] SplitBossMoney(int amount, bool guestGetsRemainder)
        {
            if (amount < 0) throw new ArgumentOutOfRangeException("amount");
            int half = amount / 2;
            return new int[] { half + (guestGetsRemainder ? 0 : amount % 2), half + (guestGetsRemainder ? amount % 2 : 0) };
        }
    }

    internal static class RunEconomy
    {
        /// <summary>
        /// guestWallet survives repeated EnsureWallets calls, so the guest keeps its balance until
        /// Reset clears it.
        /// </summary>
        private static PlayerConsumables hostWallet, guestWallet;
        /// <summary>
        /// Enemy whose loot drop is currently running, so SpawnCoin can tag the coins it spawns.
        /// </summary>
        private static AIActor rewardSource;
        /// <summary>
        /// Maps a damaged target's health-component instance ID to 0 for the host or 1 for the
        /// guest, whichever hit it last; cleared on each new floor and on Reset.
        /// </summary>
        private static readonly Dictionary<int, int> damageOwners = new Dictionary<int, int>();
        /// <summary>
        /// oddGuest flips after each boss coin, so uneven remainders alternate between the players.
        /// </summary>
        private static bool bossReward, oddGuest;

        internal static DungeonSession Session { get { return DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session; } }
        internal static bool Active { get { return Session != null && Session.IsHost && Session.InRun; } }
        internal static RunRules Rules { get { return Active ? Session.Rules : null; } }

        internal static void EnsureWallets()
        {
            if (!GameManager.HasInstance) return;
            PlayerController host = GameManager.Instance.PrimaryPlayer;
            PlayerController guest = GameManager.Instance.SecondaryPlayer;
            if (host == null || guest == null || host.carriedConsumables == null) return;
            RunRules rules = Rules;
            // Without separate money or keys, both players point at the same consumables object,
            // so every balance is shared directly.
            if (rules == null || !rules.AnyWallet)
            {
                guest.carriedConsumables = host.carriedConsumables;
                return;
            }
            hostWallet = host.carriedConsumables;
            if (guestWallet == null)
            {
                guestWallet = new PlayerConsumables();
                // A new guest wallet starts with one key, written straight into the private field
                // behind the key count.
                AccessTools.Field(typeof(PlayerConsumables), "m_keyBullets").SetValue(guestWallet, 1);
            }
            guest.carriedConsumables = guestWallet;
        }

        internal static void Reset()
        {
            guestWallet = null; hostWallet = null;
            damageOwners.Clear(); rewardSource = null; bossReward = oddGuest = false;
        }

        internal static void NewFloor()
        {
            damageOwners.Clear();
        }

        /// <summary>
        /// When a resource is not separate, a read or write on the guest wallet is redirected to
        /// the host wallet. So with only money separate, the guest's keys still come from the host.
        /// </summary>
        internal static void Shared(ref PlayerConsumables wallet, bool separate)
        {
            if (Active && !separate && guestWallet != null && wallet == guestWallet && hostWallet != null)
            {
                wallet = hostWallet;
            }
        }

        internal static int Owner(PlayerController player)
        {
            return player != null && player.IsPrimaryPlayer ? 0 : 1;
        }

        internal static PlayerController Player(int owner)
        {
            return owner == 0 ? GameManager.Instance.PrimaryPlayer : GameManager.Instance.SecondaryPlayer;
        }

        /// <summary>
        /// Replaces the primary-player lookup inside CurrencyPickup.Pickup, so the player returned
        /// is the one credited. Boss coins are split on the spot: the guest share goes straight
        /// into the guest wallet, and the coin's value is cut to the host share until
        /// CreditPickup's finalizer restores it. Other coins go to whoever last damaged their
        /// source, then the collector, then the host.
        /// </summary>
        internal static PlayerController CoinReceiver(PlayerController collector, CurrencyPickup coin)
        {
            if (!Active || !Rules.SeparateMoney || coin == null || coin.IsMetaCurrency)
                return GameManager.Instance.PrimaryPlayer;
            CoinCredit credit = coin.GetComponent<CoinCredit>();
            if (credit != null && credit.Boss)
            {
                int[] split = RunRules.SplitBossMoney(coin.currencyValue, oddGuest);
                oddGuest = !oddGuest;
                PlayerController guest = Player(1);
                // With no guest present, the host takes the whole amount.
                if (guest != null) guest.carriedConsumables.Currency += split[1]; else split[0] += split[1];
                coin.currencyValue = split[0];
                return Player(0);
            }
            int owner;
            if (credit != null && damageOwners.TryGetValue(credit.Source, out owner) && Player(owner) != null)
                return Player(owner);
            return collector ?? Player(0);
        }

        [HarmonyPatch(typeof(PlayerConsumables), "Currency", MethodType.Getter)]
        private static class CashGet
        {
            /// <summary>
            /// Taking the instance by ref lets the prefix change which consumables object the
            /// original accessor works on.
            /// </summary>
            private static void Prefix(ref PlayerConsumables __instance)
            {
                Shared(ref __instance, Rules != null && Rules.SeparateMoney);
            }
        }

        [HarmonyPatch(typeof(PlayerConsumables), "Currency", MethodType.Setter)]
        private static class CashSet
        {
            private static void Prefix(ref PlayerConsumables __instance)
            {
                Shared(ref __instance, Rules != null && Rules.SeparateMoney);
            }
        }

        [HarmonyPatch(typeof(PlayerConsumables), "KeyBullets", MethodType.Getter)]
        private static class KeysGet
        {
            private static void Prefix(ref PlayerConsumables __instance)
            {
                Shared(ref __instance, Rules != null && Rules.SeparateKeys);
            }
        }

        [HarmonyPatch(typeof(PlayerConsumables), "KeyBullets", MethodType.Setter)]
        private static class KeysSet
        {
            private static void Prefix(ref PlayerConsumables __instance)
            {
                Shared(ref __instance, Rules != null && Rules.SeparateKeys);
            }
        }

        [HarmonyPatch(typeof(PlayerConsumables), "ResourcefulRatKeys", MethodType.Getter)]
        private static class RatGet
        {
            private static void Prefix(ref PlayerConsumables __instance)
            {
                Shared(ref __instance, Rules != null && Rules.SeparateKeys);
            }
        }

        [HarmonyPatch(typeof(PlayerConsumables), "ResourcefulRatKeys", MethodType.Setter)]
        private static class RatSet
        {
            private static void Prefix(ref PlayerConsumables __instance)
            {
                Shared(ref __instance, Rules != null && Rules.SeparateKeys);
            }
        }

        [HarmonyPatch(typeof(PlayerConsumables), "InfiniteKeys", MethodType.Getter)]
        private static class InfiniteGet
        {
            private static bool Prefix(PlayerConsumables __instance, ref bool __result)
            {
                // Shared keys, or any wallet other than these two, fall through to the original
                // getter.
                if (!Active || !Rules.SeparateKeys ||
                    (__instance != hostWallet && __instance != guestWallet))
                    return true;
                PlayerController owner = Player(__instance == hostWallet ? 0 : 1);
                // Keys count as infinite when the wallet's private flag is set or its owner holds
                // the gun named AKey-47; returning false skips the original getter.
                bool infinite = (bool)AccessTools.Field(typeof(PlayerConsumables), "m_infiniteKeys")
                    .GetValue(__instance);
                __result = infinite || (owner != null && owner.CurrentGun != null &&
                    owner.CurrentGun.gunName == "AKey-47");
                return false;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "OnDidDamage")]
        private static class DamageCredit
        {
            /// <summary>
            /// Each hit overwrites the previous owner, so the last player to hit a target is
            /// credited with its coins.
            /// </summary>
            private static void Prefix(PlayerController __instance, HealthHaver target)
            {
                if (Active && Rules.SeparateMoney && target != null)
                    damageOwners[target.GetInstanceID()] = Owner(__instance);
            }
        }

        [HarmonyPatch(typeof(AIActor), "HandleLootPinata")]
        private static class EnemyReward
        {
            /// <summary>
            /// The previous source travels in __state, and the finalizer puts it back even when the
            /// drop throws, so nested drops restore the outer one. Returning the exception rethrows
            /// it unchanged.
            /// </summary>
            private static void Prefix(AIActor __instance, out AIActor __state)
            {
                __state = rewardSource;
                rewardSource = __instance;
            }

            private static Exception Finalizer(Exception __exception, AIActor __state)
            {
                rewardSource = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Dungeonator.RoomHandler), "HandleBossClearReward")]
        private static class BossReward
        {
            /// <summary>
            /// Same save-and-restore pattern as EnemyReward, keeping bossReward true only while
            /// HandleBossClearReward runs.
            /// </summary>
            private static void Prefix(out bool __state)
            {
                __state = bossReward;
                bossReward = true;
            }

            private static Exception Finalizer(Exception __exception, bool __state)
            {
                bossReward = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(SpawnManager), "SpawnDebris", new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) })]
        private static class SpawnCoin
        {
            // Only coins spawned during an enemy loot drop or a boss-clear reward get tagged; meta
            // currency is left alone.
            private static void Postfix(GameObject __result)
            {
                if (!Active || !Rules.SeparateMoney || __result == null ||
                    (rewardSource == null && !bossReward)) return;
                CurrencyPickup coin = __result.GetComponent<CurrencyPickup>();
                if (coin == null || coin.IsMetaCurrency) return;
                CoinCredit credit = __result.GetComponent<CoinCredit>() ?? __result.AddComponent<CoinCredit>();
                credit.Source = rewardSource != null && rewardSource.healthHaver != null ? rewardSource.healthHaver.GetInstanceID() : 0;
                // A coin counts as a boss coin either inside a boss-clear reward or when its
                // source enemy is a boss.
                credit.Boss = bossReward || (rewardSource != null && rewardSource.healthHaver != null && rewardSource.healthHaver.IsBoss);
            }
        }

        [HarmonyPatch(typeof(CurrencyPickup), "Pickup")]
        private static class CreditPickup
        {
            /// <summary>
            /// Saves the coin's value so the finalizer can undo the boss split that CoinReceiver
            /// applies during the call.
            /// </summary>
            private static void Prefix(CurrencyPickup __instance, out int __state)
            {
                __state = __instance.currencyValue;
            }

            private static Exception Finalizer(Exception __exception, CurrencyPickup __instance, int __state)
            {
                if (__instance != null) __instance.currencyValue = __state;
                return __exception;
            }

            /// <summary>
            /// Each PrimaryPlayer getter call becomes: pop the GameManager instance it would have
            /// used, push the collecting player (argument 1) and the coin (argument 0), then call
            /// CoinReceiver. Labels and exception blocks move onto the pop, so branches into the
            /// old call still land on its replacement.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
            {
                MethodInfo primary = AccessTools.PropertyGetter(typeof(GameManager), "PrimaryPlayer");
                foreach (CodeInstruction inst in original)
                {
                    if (inst.Calls(primary))
                    {
                        CodeInstruction pop = new CodeInstruction(OpCodes.Pop);
                        pop.labels.AddRange(inst.labels);
                        pop.blocks.AddRange(inst.blocks);
                        yield return pop;
                        yield return new CodeInstruction(OpCodes.Ldarg_1);
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(RunEconomy), "CoinReceiver"));
                    }
                    else
                    {
                        yield return inst;
                    }
                }
            }
        }
    }
}
