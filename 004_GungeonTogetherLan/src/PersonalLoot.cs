/*
 * Splits loot between the two runners when the personal-loot rule is active. A periodic scan
 * copies each eligible chest: the original is claimed for owner 0 and the copy for owner 1, and
 * each rolls its own seeded contents. Items spilled from an owned chest inherit its owner. Harmony
 * patches use the ownership and shop sold masks to filter interaction distance, chest opening,
 * pickup and pickup collisions. Shop purchases leave the item in place for the other runner.
 * During main-camera rendering, objects owner 0 may not see have their renderers disabled and
 * re-enabled afterwards, and labels hidden for that reason are remembered so LabelVisible can
 * still report them for owner 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    internal static class PersonalLoot
    {
        /// <summary>
        /// Real time at which Tick may scan chests again. Setting it to 0 forces the next Tick to
        /// scan.
        /// </summary>
        private static float nextScan;
        /// <summary>
        /// Renderers disabled for the main camera frame in progress. Restore re-enables them and
        /// empties the list.
        /// </summary>
        private static readonly List<Renderer> hidden = new List<Renderer>();
        /// <summary>
        /// Live ownership markers and shop stock markers. BeforeRender walks them, pruning
        /// destroyed entries before use.
        /// </summary>
        private static readonly List<PersonalOwnership> owned = new List<PersonalOwnership>();
        private static readonly List<PersonalShopStock> stocks = new List<PersonalShopStock>();
        /// <summary>
        /// Instance ids of labels ShopLabels hid because their target is not visible to owner 0.
        /// </summary>
        private static readonly HashSet<int> hiddenLabels = new HashSet<int>();
        /// <summary>
        /// The shop item whose buy or steal call is in progress, or null. Buy's finalizer restores
        /// the value it had before the call.
        /// </summary>
        private static ShopItemController purchasing;
        private static bool hooked;
        /// <summary>
        /// Owner assigned to loot spawned while an owned chest spills, or -1 when nothing is
        /// spilling.
        /// </summary>
        private static int dropOwner = -1;
        internal static bool Active => RunEconomy.Active && RunEconomy.Rules.PersonalLoot;

        /// <summary>
        /// Null things and null players always pass. Otherwise the thing must be visible to the
        /// player's owner index.
        /// </summary>
        internal static bool Allowed(Component thing, PlayerController player)
        {
            return thing == null || player == null || VisibleTo(thing, RunEconomy.Owner(player));
        }

        /// <summary>
        /// Fails when the thing or a parent has another owner, or when its shop stock has the
        /// owner's bit set. For example, SoldMask 2 means owner 1 bought it: owner 0 still sees it
        /// (2 &amp; 1 = 0) and owner 1 does not (2 &amp; 2 ≠ 0).
        /// </summary>
        internal static bool VisibleTo(Component thing, int owner)
        {
            if (!Active || thing == null) return true;
            var ownership = thing.GetComponentInParent<PersonalOwnership>();
            if (ownership != null && ownership.Owner != owner) return false;
            var stock = thing.GetComponentInParent<PersonalShopStock>();
            return stock == null || (stock.SoldMask & 1 << owner) == 0;
        }

        /// <summary>
        /// Adds the marker if absent and registers it once. Calling again with another owner
        /// reassigns the object.
        /// </summary>
        internal static void Claim(GameObject go, int owner)
        {
            if (go == null) return;
            var ownership = go.GetComponent<PersonalOwnership>();
            if (ownership == null) ownership = go.AddComponent<PersonalOwnership>();
            if (!owned.Contains(ownership)) owned.Add(ownership);
            ownership.Owner = owner;
        }

        /// <summary>
        /// The camera hooks are attached once, on the first active Tick. After that, chests are
        /// scanned at most every 0.25 seconds of real time.
        /// </summary>
        internal static void Tick()
        {
            if (!Active) return;
            if (!hooked)
            {
                Camera.onPreCull += BeforeRender;
                Camera.onPostRender += AfterRender;
                hooked = true;
            }
            if (Time.realtimeSinceStartup < nextScan) return;
            nextScan = Time.realtimeSinceStartup + 0.25f;
            // Iterates a snapshot array, so spawning a copy inside the loop cannot change the
            // sequence being enumerated.
            foreach (var chest in StaticReferenceManager.AllChests.ToArray())
            {
                if (chest == null || !chest.gameObject.activeInHierarchy) continue;
                // Chests that are already owned only have their invulnerability renewed on each
                // scan.
                if (chest.GetComponent<PersonalOwnership>() != null)
                {
                    if (chest.majorBreakable != null) chest.majorBreakable.TemporarilyInvulnerable = true;
                    continue;
                }
                if (!Eligible(chest)) continue;
                var room = (Dungeonator.RoomHandler)AccessTools.Field(typeof(Chest), "m_room").GetValue(chest);
                if (room == null) continue;
                // The original becomes owner 0's chest and a fresh spawn at the same spot becomes
                // owner 1's. The copy is emptied and its forced ids cleared, so RollChest
                // generates its contents separately.
                Claim(chest.gameObject, 0);
                var copy = Chest.Spawn(chest, chest.transform.position, room, true);
                if (copy == null) throw new InvalidOperationException("Personal chest copy failed.");
                copy.contents = null;
                copy.forceContentIds = new List<int>();
                Claim(copy.gameObject, 1);
                if (chest.majorBreakable != null) chest.majorBreakable.TemporarilyInvulnerable = true;
                if (copy.majorBreakable != null) copy.majorBreakable.TemporarilyInvulnerable = true;
            }
        }

        /// <summary>
        /// Only closed, intact, ordinary chests qualify: mimic, glitched, rainbow, mirror and truth
        /// chests, non-NORMAL identifiers and chests with forced contents are all excluded.
        /// </summary>
        private static bool Eligible(Chest chest)
        {
            return !chest.IsOpen && !chest.IsBroken && !chest.IsMimic && !chest.IsGlitched && !chest.ForceGlitchChest &&
                   !chest.IsRainbowChest && !chest.IsMirrorChest && !chest.IsTruthChest &&
                   chest.ChestIdentifier == Chest.SpecialChestIdentifier.NORMAL && (chest.forceContentIds == null || chest.forceContentIds.Count == 0);
        }

        /// <summary>
        /// Resourceful Rat keys, meta-currency items and items that already persist on purchase are
        /// left to the game's normal shop handling.
        /// </summary>
        private static bool Eligible(ShopItemController item)
        {
            return Active && item != null && item.item != null && !item.IsResourcefulRatKey &&
                   item.CurrencyType != ShopItemController.ShopCurrencyType.META_CURRENCY && !item.item.PersistsOnPurchase;
        }

        [HarmonyPatch(typeof(Dungeonator.RoomHandler), nameof(Dungeonator.RoomHandler.GetNearestInteractable))]
        private static class Interactions
        {
            /// <summary>
            /// Replaces each GetDistanceToPoint call with a call to InteractDistance. The item and
            /// position are already on the stack, and Ldarg_3 adds the method's argument 3, which
            /// InteractDistance takes as the player. The call's labels and exception blocks move
            /// onto the new first instruction, so jumps that targeted the call still land there.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
            {
                var distance = AccessTools.Method(typeof(IPlayerInteractable), nameof(IPlayerInteractable.GetDistanceToPoint));
                foreach (var instruction in original)
                {
                    if (instruction.Calls(distance))
                    {
                        var copy = new CodeInstruction(OpCodes.Ldarg_3);
                        copy.labels.AddRange(instruction.labels);
                        copy.blocks.AddRange(instruction.blocks);
                        yield return copy;
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PersonalLoot), nameof(InteractDistance)));
                    }
                    else yield return instruction;
                }
            }
        }
        [HarmonyPatch(typeof(Chest), nameof(Chest.Interact))]
        private static class OpenChest
        {
            /// <summary>
            /// An unsplit but eligible chest is split immediately before it opens, then opening is
            /// allowed only for a player whose owner may see the chest.
            /// </summary>
            private static bool Prefix(Chest __instance, PlayerController player)
            {
                if (Active && __instance.GetComponent<PersonalOwnership>() == null && Eligible(__instance))
                {
                    nextScan = 0;
                    Tick();
                }
                return Allowed(__instance, player);
            }
        }

        [HarmonyPatch(typeof(Chest), nameof(Chest.DetermineContents))]
        private static class RollChest
        {
            /// <summary>
            /// For owned chests the game's own roll is always skipped. Empty contents are generated
            /// from a seed, and an empty result throws.
            /// </summary>
            private static bool Prefix(Chest __instance, PlayerController player, int tierShift)
            {
                var ownership = Active ? __instance.GetComponent<PersonalOwnership>() : null;
                if (ownership == null) return true;
                if (__instance.contents == null || __instance.contents.Count == 0)
                {
                    // Multiplication binds before XOR, so this is Seed ^ (id * 397) ^ ((owner + 1)
                    // * 7919). Owner 0 mixes in 7919 and owner 1 mixes in 15838, so the two copies
                    // draw from different streams.
                    var seed = RunEconomy.Session.Seed ^ __instance.GetInstanceID() * 397 ^ (ownership.Owner + 1) * 7919;
                    __instance.contents = (List<PickupObject>)AccessTools.Method(typeof(Chest), "GenerateContents")
                        .Invoke(__instance, new object[] { player, tierShift, new System.Random(seed) });
                    if (__instance.contents == null || __instance.contents.Count == 0) throw new InvalidOperationException("Personal chest generated no items.");
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Chest), nameof(Chest.SpewContentsOntoGround))]
        private static class ChestDrops
        {
            /// <summary>
            /// Saves the previous drop owner in __state and sets the chest's owner, or -1 when the
            /// chest is not owned, for the duration of the spill.
            /// </summary>
            private static void Prefix(Chest __instance, out int __state)
            {
                __state = dropOwner;
                var ownership = Active ? __instance.GetComponent<PersonalOwnership>() : null;
                dropOwner = ownership == null ? -1 : ownership.Owner;
            }
            /// <summary>
            /// Runs whether or not the spill threw, restoring the saved owner and passing any
            /// exception on unchanged.
            /// </summary>
            private static Exception Finalizer(Exception __exception, int __state)
            {
                dropOwner = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(LootEngine), nameof(LootEngine.SpawnItem))]
        private static class SpawnDrop
        {
            /// <summary>
            /// Loot spawned during an owned chest's spill is claimed for that chest's owner.
            /// </summary>
            private static void Postfix(DebrisObject __result)
            {
                if (Active && dropOwner >= 0 && __result != null) Claim(__result.gameObject, dropOwner);
            }
        }

        [HarmonyPatch(typeof(LootEngine), nameof(LootEngine.SpewLoot), new[] { typeof(GameObject), typeof(Vector3) })]
        private static class SpewDrop
        {
            // The single-object spew overload is claimed the same way as SpawnItem.
            private static void Postfix(DebrisObject __result)
            {
                if (Active && dropOwner >= 0 && __result != null) Claim(__result.gameObject, dropOwner);
            }
        }

        [HarmonyPatch(typeof(LootEngine), nameof(LootEngine.SpewLoot), new[] { typeof(List<GameObject>), typeof(Vector3) })]
        private static class SpewDrops
        {
            // The list overload claims each non-null spawned object.
            private static void Postfix(List<DebrisObject> __result)
            {
                if (Active && dropOwner >= 0 && __result != null)
                    foreach (var item in __result) if (item != null) Claim(item.gameObject, dropOwner);
            }
        }

        internal static void Reset()
        {
            // Re-enables renderers first, so nothing stays hidden once the camera hooks are gone.
            // Then every registry and flag returns to its initial value.
            Restore();
            if (hooked)
            {
                Camera.onPreCull -= BeforeRender;
                Camera.onPostRender -= AfterRender;
                hooked = false;
            }
            owned.Clear();
            stocks.Clear();
            hiddenLabels.Clear();
            purchasing = null;
            dropOwner = -1;
            nextScan = 0;
        }

        internal static bool LabelVisible(DefaultLabelController label, int owner)
        {
            // A label counts as visible when its target is visible to the owner and either its
            // panel is shown or ShopLabels hid it for owner 0. This lets NativeInterface.Capture
            // send labels for owner 1 that this screen hides.
            return VisibleTo(label.targetObject, owner) && (label.panel.IsVisible || Active && hiddenLabels.Contains(label.GetInstanceID()));
        }

        [HarmonyPatch(typeof(DefaultLabelController), "LateUpdate")]
        private static class ShopLabels
        {
            private static void Postfix(DefaultLabelController __instance)
            {
                // Hides each frame any label whose target owner 0 may not see, remembering its id
                // only when it was visible before.
                if (Active && __instance.targetObject != null && !VisibleTo(__instance.targetObject, 0) && __instance.panel != null)
                {
                    if (__instance.panel.IsVisible) hiddenLabels.Add(__instance.GetInstanceID());
                    __instance.panel.IsVisible = false;
                }
            }
        }
        [HarmonyPatch]
        private static class PickupGuard
        {
            /// <summary>
            /// Patches the declared Pickup(PlayerController) of each listed type that has one.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var type in new[] { typeof(Gun), typeof(PassiveItem), typeof(PlayerItem), typeof(HealthPickup), typeof(AmmoPickup), typeof(KeyBulletPickup), typeof(CurrencyPickup) })
                {
                    var method = AccessTools.DeclaredMethod(type, "Pickup", new[] { typeof(PlayerController) });
                    if (method != null) yield return method;
                }
            }

            /// <summary>
            /// __state records whether an allowed pickup was personally owned. A refused pickup
            /// skips the game's code.
            /// </summary>
            private static bool Prefix(PickupObject __instance, PlayerController player, out bool __state)
            {
                __state = false;
                if (Allowed(__instance, player))
                {
                    __state = Active && __instance.GetComponentInParent<PersonalOwnership>() != null;
                    return true;
                }
                // The game's picked-up flag is reset on a refused pickup, when the type has that
                // field.
                var field = AccessTools.Field(__instance.GetType(), "m_hasBeenPickedUp");
                if (field != null) field.SetValue(__instance, false);
                return false;
            }

            /// <summary>
            /// After a personally owned pickup, strips ownership markers from every gun, passive
            /// and active item the player holds, so carried items are no longer filtered or hidden.
            /// </summary>
            private static void Postfix(PlayerController player, bool __state)
            {
                if (!__state || !Active || player == null) return;
                if (player.inventory != null) foreach (var gun in player.inventory.AllGuns) Release(gun);
                foreach (var item in player.passiveItems) Release(item);
                foreach (var item in player.activeItems) Release(item);
            }
        }

        [HarmonyPatch]
        private static class CollisionGuard
        {
            /// <summary>
            /// Patches the declared OnPreCollision of each listed type that has one.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var type in new[] { typeof(CurrencyPickup), typeof(KeyBulletPickup), typeof(HealthPickup), typeof(AmmoPickup) })
                {
                    var method = AccessTools.DeclaredMethod(type, "OnPreCollision");
                    if (method != null) yield return method;
                }
            }
            /// <summary>
            /// Scans every argument for a player's rigidbody. If that player may not have the
            /// pickup, the physics engine is told to skip this collision and the game's handler
            /// does not run.
            /// </summary>
            private static bool Prefix(Component __instance, object[] __args)
            {
                foreach (var arg in __args)
                {
                    var body = arg as SpeculativeRigidbody;
                    if (body == null) continue;
                    var player = body.GetComponent<PlayerController>();
                    if (player != null && !Allowed(__instance, player))
                    {
                        PhysicsEngine.SkipCollision = true;
                        return false;
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(ShopItemController), nameof(ShopItemController.Interact))]
        private static class Buy
        {
            /// <summary>
            /// A disallowed player cannot buy. For an eligible item, the stock marker is created
            /// and registered, and the item is marked as being purchased, so Persists and
            /// RemoveLabel keep it in the shop.
            /// </summary>
            internal static bool Prefix(ShopItemController __instance, PlayerController player, out ShopItemController __state)
            {
                __state = purchasing;
                if (!Allowed(__instance, player)) return false;
                if (Eligible(__instance))
                {
                    var stock = __instance.GetComponent<PersonalShopStock>();
                    if (stock == null)
                    {
                        stock = __instance.gameObject.AddComponent<PersonalShopStock>();
                        stocks.Add(stock);
                    }
                    purchasing = __instance;
                }
                return true;
            }
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original) => KeepStock(original);
            /// <summary>
            /// Restores the previous purchasing value after the call, whether or not it threw.
            /// </summary>
            internal static Exception Finalizer(Exception __exception, ShopItemController __state)
            {
                purchasing = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ShopItemController), nameof(ShopItemController.ForceSteal))]
        private static class Steal
        {
            private static bool Prefix(ShopItemController __instance, PlayerController player, out ShopItemController __state) => Buy.Prefix(__instance, player, out __state);
            /// <summary>
            /// Clears the picked-up flag on personal stock after a steal, so the item can still be
            /// taken by the other runner.
            /// </summary>
            private static void Postfix(ShopItemController __instance)
            {
                if (Active && __instance != null && __instance.GetComponent<PersonalShopStock>() != null)
                    AccessTools.Field(typeof(ShopItemController), "pickedUp").SetValue(__instance, false);
            }
            private static Exception Finalizer(Exception __exception, ShopItemController __state) => Buy.Finalizer(__exception, __state);
            /// <summary>
            /// Redirects the label removal inside ForceSteal to RemoveLabel. That static method
            /// takes the same root and target from the stack, so the label stays while a personal
            /// purchase is in progress.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
            {
                var remove = AccessTools.Method(typeof(GameUIRoot), nameof(GameUIRoot.DeregisterDefaultLabel));
                foreach (var instruction in original)
                {
                    if (instruction.Calls(remove))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(PersonalLoot), nameof(RemoveLabel));
                    }
                    yield return instruction;
                }
            }
        }

        [HarmonyPatch(typeof(BaseShopController), "PurchaseItem")]
        private static class BaseBuy
        {
            /// <summary>
            /// The base shop's purchase routine gets the same persistence rewrite as Buy.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original) => KeepStock(original);
        }
        [HarmonyPatch(typeof(ShopController), "PurchaseItem")]
        private static class OldBuy
        {
            /// <summary>
            /// The older shop controller's purchase routine gets the same rewrite.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original) => KeepStock(original);
        }

        /// <summary>
        /// Swaps each read of the PersistsOnPurchase field for a call to Persists. The item
        /// reference the field read would consume becomes the call's argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> KeepStock(IEnumerable<CodeInstruction> original)
        {
            var persists = AccessTools.Field(typeof(PickupObject), "PersistsOnPurchase");
            foreach (var instruction in original)
            {
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, persists))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PersonalLoot), nameof(Persists));
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Items the player may not have report the largest distance, so they are never chosen as
        /// the nearest interactable.
        /// </summary>
        internal static float InteractDistance(IPlayerInteractable item, Vector2 position, PlayerController player)
        {
            if (!Allowed(item as Component, player)) return float.MaxValue;
            return item.GetDistanceToPoint(position);
        }

        internal static bool Persists(PickupObject item)
        {
            // True when the item truly persists, or when it is the item currently being bought
            // under personal loot, which keeps it on the shelf for the other runner.
            return item.PersistsOnPurchase || Active && purchasing != null && purchasing.item == item;
        }

        /// <summary>
        /// Drops the ownership marker from both the registry and the object.
        /// </summary>
        private static void Release(Component item)
        {
            if (item == null) return;
            var ownership = item.GetComponent<PersonalOwnership>();
            if (ownership != null)
            {
                owned.Remove(ownership);
                UnityEngine.Object.Destroy(ownership);
            }
        }

        internal static void RemoveLabel(GameUIRoot root, Transform target)
        {
            // Removes the label unless a personal purchase is in progress.
            if (!Active || purchasing == null) root.DeregisterDefaultLabel(target);
        }

        [HarmonyPatch]
        private static class Bought
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(PlayerController), "HandleItemPurchased");
                yield return AccessTools.Method(typeof(PlayerController), "HandleItemStolen");
            }

            /// <summary>
            /// Runs after a purchase or theft of the item currently being bought and sets the
            /// buyer's bit. It then places a sold-out sign over the item, matched to its height,
            /// and claims the sign for the buyer so only the buyer's view shows it.
            /// </summary>
            private static void Postfix(PlayerController __instance, ShopItemController __0)
            {
                if (!Active || purchasing == null || __0 != purchasing) return;
                var stock = purchasing.GetComponent<PersonalShopStock>();
                if (stock == null) return;
                int buyer = RunEconomy.Owner(__instance);
                // Owner index becomes a bit position; owner 0 is bit 0 (value 1), owner 1 is bit 1 (value 2).
                stock.SoldMask |= 1 << buyer;
                var prefabObject = BraveResources.Load("Global Prefabs/Sign_SoldOut", ".prefab");
                if (!(UnityEngine.Object.Instantiate(prefabObject) is GameObject copy) || copy == null) return;
                var sprite = copy.GetComponent<tk2dBaseSprite>();
                sprite.PlaceAtPositionByAnchor(purchasing.sprite.WorldCenter, tk2dBaseSprite.Anchor.MiddleCenter);
                sprite.HeightOffGround = purchasing.sprite.HeightOffGround;
                sprite.UpdateZDepth();
                Claim(copy, buyer);
            }
        }

        /// <summary>
        /// Only renderers that were enabled are disabled and recorded, so Restore does not switch
        /// on any that were already off.
        /// </summary>
        private static void Hide(Component component)
        {
            foreach (var renderer in component.GetComponentsInChildren<Renderer>(true))
                if (renderer != null && renderer.enabled) { renderer.enabled = false; hidden.Add(renderer); }
        }

        /// <summary>
        /// Acts only for the main camera. It re-enables the previous set, prunes destroyed markers,
        /// then hides objects owned by anyone other than 0 and stock already sold to owner 0.
        /// </summary>
        private static void BeforeRender(Camera camera)
        {
            if (!Active || GameManager.Instance.MainCameraController == null || camera != GameManager.Instance.MainCameraController.Camera) return;
            Restore();
            owned.RemoveAll(p => p == null);
            stocks.RemoveAll(p => p == null);
            foreach (var item in owned) if (item.Owner != 0) Hide(item);
            foreach (var item in stocks) if ((item.SoldMask & 1) != 0) Hide(item);
        }

        /// <summary>
        /// Renderers come back after each camera finishes, so they are hidden only while the main
        /// camera draws.
        /// </summary>
        private static void AfterRender(Camera camera) => Restore();

        private static void Restore()
        {
            foreach (var renderer in hidden) if (renderer != null) renderer.enabled = true;
            hidden.Clear();
        }
    }
}
