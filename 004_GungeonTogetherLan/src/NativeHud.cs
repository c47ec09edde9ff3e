/*
 * Mirrors another player's HUD state, delivered as a WorldSnapshot, onto the local game's
 * first-player HUD panels. Harmony prefixes block the game's own HUD writers while mirroring,
 * except while Update has set the drawing flag. During that same window the static reading
 * snapshot makes the patched health, gun and item getters return snapshot values instead of live
 * ones. Update keeps disabled clones of the reported gun and active item, rebuilt only when their
 * ids change, and pushes them and the snapshot through the native UI controllers. It then hides
 * the other players' panels and nudges the ammo panel back on screen, while Dispose destroys the
 * clones and reshows the book panel group.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
namespace GungeonTogether.Lan {
    public sealed class NativeHud : IDisposable {
        /// <summary>
        /// Passed to UpdateItem as the item list; holds at most the single cloned item.
        /// </summary>
        private readonly List<PlayerItem> items = new List<PlayerItem>();
        /// <summary>
        /// Reused every frame; only currency, keys and infinite keys are set from the snapshot.
        /// </summary>
        private readonly PlayerConsumables consumables = new PlayerConsumables();
        /// <summary>
        /// Non-null only inside Update's try block. Every getter prefix below runs the original
        /// when this is null, so the snapshot overrides apply only while Update draws. Being
        /// thread-static, other threads never see it.
        /// </summary>
        [ThreadStatic] private static WorldSnapshot reading;
        /// <summary>
        /// Lets the blocked HUD writers run only when Update itself calls them.
        /// </summary>
        [ThreadStatic] private static bool drawing;
        private GameUIRoot root;
        private Gun gun;
        private PlayerItem item;
        private GunInventory inventory;
        /// <summary>
        /// Volley created for a cloned gun that had none; tracked so it is destroyed together with
        /// that gun.
        /// </summary>
        private ProjectileVolleyData ownedVolley;
        /// <summary>
        /// -1 means no gun; Update compares this with the snapshot's id to decide whether to
        /// rebuild the clone.
        /// </summary>
        public int GunId { get; private set; } = -1;
        public int ItemId { get; private set; } = -1;
        public int DrawnFrames { get; private set; }
        internal static bool Mirroring {
            get { return DungeonPlugin.Instance != null && DungeonPlugin.Instance.Session != null && DungeonPlugin.Instance.Session.Mirroring; }
        }
        /// <summary>
        /// Returns null for a negative id or when the database entry is not a T. Otherwise the
        /// prefab is cloned, deactivated, marked with NetworkHudAsset, and every MonoBehaviour on
        /// it, including inactive children, is disabled, so the clone only feeds data to the UI.
        /// </summary>
        private static T Copy<T>(int id) where T : PickupObject {
            PickupObject source = id < 0 ? null : PickupObjectDatabase.GetById(id);
            if (!(source is T)) return null;
            GameObject clone = UnityEngine.Object.Instantiate(source.gameObject);
            clone.name = "GT_HudData_" + id;
            clone.SetActive(false);
            clone.AddComponent<NetworkHudAsset>();
            foreach (MonoBehaviour component in clone.GetComponentsInChildren<MonoBehaviour>(true)) component.enabled = false;
            return clone.GetComponent<T>();
        }
        [HarmonyPatch]
        private static class NativeWriters {
            /// <summary>
            /// Yields every public overload carrying each listed name, so all variants are blocked
            /// together.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() {
                foreach (string name in new[] {
                    "UpdatePlayerHealthUI", "UpdatePlayerBlankUI", "UpdatePlayerConsumables",
                    "UpdateGunData", "UpdateItemData" }) {
                    foreach (MethodInfo method in typeof(GameUIRoot).GetMethods()) if (method.Name == name) yield return method;
                }
            }
            /// <summary>
            /// Returning false skips the original: while mirroring, the game's own calls are
            /// dropped, but Update's calls pass because drawing is true.
            /// </summary>
            private static bool Prefix() { return !Mirroring || drawing; }
        }
        [HarmonyPatch(typeof(GameUIRoot), "ConvertCoreUIToCoopMode")]
        private static class OriginalLayout {
            /// <summary>
            /// The co-op layout conversion runs with no session, for the host, or outside a run; a
            /// client inside a run keeps the single-player layout that Update fills.
            /// </summary>
            private static bool Prefix() {
                DungeonSession session = DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session;
                return session == null || session.IsHost || !session.InRun;
            }
        }
        [HarmonyPatch(typeof(GameUIReloadBarController), "UpdateStatusBars")]
        private static class StatusWriter { private static bool Prefix() { return !Mirroring || drawing; } }
        [HarmonyPatch(typeof(GameUIItemController), "UpdateItemSprite")]
        private static class ItemAvailability {
            /// <summary>
            /// Each call to CanBeUsed becomes a static call to CanUse. The stack shape is
            /// unchanged, because the instance receiver becomes CanUse's first argument. The opcode
            /// is forced to Call because CanUse is static.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
                MethodInfo original = AccessTools.Method(typeof(PlayerItem), "CanBeUsed", new[] { typeof(PlayerController) });
                foreach (CodeInstruction code in instructions) {
                    if (code.Calls(original)) { code.opcode = OpCodes.Call; code.operand = AccessTools.Method(typeof(NativeHud), "CanUse"); }
                    yield return code;
                }
            }
        }
        /// <summary>
        /// Each getter prefix below follows one rule: with no snapshot it returns true so the
        /// original runs; otherwise it writes the snapshot value to __result and skips the
        /// original.
        /// </summary>
        [HarmonyPatch(typeof(HealthHaver), "GetCurrentHealth")]
        private static class Health { private static bool Prefix(ref float __result) { if (reading == null) return true; __result = reading.Health; return false; } }
        [HarmonyPatch(typeof(HealthHaver), "GetMaxHealth")]
        private static class Maximum { private static bool Prefix(ref float __result) { if (reading == null) return true; __result = reading.MaxHealth; return false; } }
        [HarmonyPatch(typeof(HealthHaver), "get_Armor")]
        private static class Armor { private static bool Prefix(ref float __result) { if (reading == null) return true; __result = reading.Armor; return false; } }
        [HarmonyPatch(typeof(Gun), "get_ClipCapacity")]
        private static class Capacity { private static bool Prefix(ref int __result) { if (reading == null) return true; __result = reading.ClipCapacity; return false; } }
        [HarmonyPatch(typeof(Gun), "get_ClipShotsRemaining")]
        private static class Clip { private static bool Prefix(ref int __result) { if (reading == null) return true; __result = reading.ClipAmmo; return false; } }
        [HarmonyPatch(typeof(Gun), "get_InfiniteAmmo")]
        private static class Infinite { private static bool Prefix(ref bool __result) { if (reading == null) return true; __result = reading.InfiniteAmmo; return false; } }
        /// <summary>
        /// Infinite ammo reports int.MaxValue as the maximum; otherwise the snapshot's MaxAmmo.
        /// </summary>
        [HarmonyPatch(typeof(Gun), "get_AdjustedMaxAmmo")]
        private static class AmmoMaximum { private static bool Prefix(ref int __result) { if (reading == null) return true; __result = reading.InfiniteAmmo ? int.MaxValue : reading.MaxAmmo; return false; } }
        [HarmonyPatch(typeof(Gun), "get_IsReloading")]
        private static class Reload { private static bool Prefix(ref bool __result) { if (reading == null) return true; __result = reading.Reloading; return false; } }
        [HarmonyPatch(typeof(ProjectileModule), "GetModNumberOfShotsInClip")]
        private static class ModuleClip { private static bool Prefix(ref int __result) { if (reading == null) return true; __result = reading.ClipCapacity; return false; } }
        /// <summary>
        /// On cooldown whenever the snapshot cooldown is above zero; CooldownAmount and
        /// ActiveAmount both report that same cooldown value.
        /// </summary>
        [HarmonyPatch(typeof(PlayerItem), "get_IsOnCooldown")]
        private static class Cooldown { private static bool Prefix(ref bool __result) { if (reading == null) return true; __result = reading.ActiveItemCooldown > 0f; return false; } }
        [HarmonyPatch(typeof(PlayerItem), "get_CooldownPercentage")]
        private static class CooldownAmount { private static bool Prefix(ref float __result) { if (reading == null) return true; __result = reading.ActiveItemCooldown; return false; } }
        [HarmonyPatch(typeof(PlayerItem), "get_IsActive")]
        private static class Active { private static bool Prefix(ref bool __result) { if (reading == null) return true; __result = reading.ActiveItemActive; return false; } }
        [HarmonyPatch(typeof(PlayerItem), "get_ActivePercentage")]
        private static class ActiveAmount { private static bool Prefix(ref float __result) { if (reading == null) return true; __result = reading.ActiveItemCooldown; return false; } }
        /// <summary>
        /// Returns early with no snapshot, when not mirroring, while a level loads, or without a UI
        /// root or primary player. In those cases DrawnFrames is not advanced.
        /// </summary>
        public void Update(WorldSnapshot state) {
            if (state == null || !Mirroring || GameManager.Instance.IsLoadingLevel) return;
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            root = GameUIRoot.Instance;
            if (root == null || player == null) return;
            // Rebuilds when the id changes, or when the id is unchanged and valid but the clone
            // reads as null, for example after Unity destroyed it.
            if (GunId != state.GunId || state.GunId >= 0 && gun == null) {
                // The owner is cleared before the old clone is destroyed.
                if (gun != null) { AccessTools.Field(typeof(Gun), "m_owner").SetValue(gun, null); UnityEngine.Object.Destroy(gun.gameObject); }
                if (ownedVolley != null) UnityEngine.Object.Destroy(ownedVolley);
                ownedVolley = null;
                GunId = state.GunId;
                gun = Copy<Gun>(GunId);
                // A fresh inventory per rebuild; its only gun and current gun is the clone, which
                // is what UpdateUIGun reads.
                inventory = new GunInventory(player);
                if (gun != null) {
                    AccessTools.Field(typeof(Gun), "m_owner").SetValue(gun, player);
                    // A gun with no volley gets one wrapping its single module, so the per-module
                    // loop in the drawing step always has a list.
                    if (gun.Volley == null) {
                        ownedVolley = ScriptableObject.CreateInstance<ProjectileVolleyData>();
                        ownedVolley.projectiles = new List<ProjectileModule>();
                        ownedVolley.projectiles.Add(gun.singleModule);
                        AccessTools.Field(typeof(Gun), "rawVolley").SetValue(gun, ownedVolley);
                    }
                    // An empty module-data dictionary is supplied when missing, so the TryGetValue
                    // and Add calls below work.
                    if (gun.RuntimeModuleData == null) AccessTools.Field(typeof(Gun), "m_moduleData").SetValue(gun, new Dictionary<ProjectileModule, ModuleShootData>());
                    inventory.AllGuns.Add(gun);
                    AccessTools.Field(typeof(GunInventory), "m_currentGun").SetValue(inventory, gun);
                }
            }
            // Same rebuild rule as the gun; an id that does not resolve to a PlayerItem leaves
            // item null and the list empty.
            if (ItemId != state.ItemId || state.ItemId >= 0 && item == null) {
                if (item != null) { item.LastOwner = null; UnityEngine.Object.Destroy(item.gameObject); }
                ItemId = state.ItemId;
                item = Copy<PlayerItem>(ItemId);
                items.Clear();
                if (item != null) { items.Add(item); item.LastOwner = player; }
            }
            // From here until the finally block, patched getters return snapshot values and the
            // blocked writers are allowed through.
            reading = state;
            drawing = true;
            try {
                if (gun != null) {
                    gun.ammo = state.Ammo;
                    foreach (ProjectileModule module in gun.Volley.projectiles) {
                        ModuleShootData data;
                        if (!gun.RuntimeModuleData.TryGetValue(module, out data)) gun.RuntimeModuleData.Add(module, data = new ModuleShootData());
                        // Shots fired are derived from the clip. Example: capacity 12 with 5
                        // remaining gives 7; remaining above capacity clamps to 0.
                        data.numberShotsFired = Math.Max(0, state.ClipCapacity - state.ClipAmmo);
                    }
                }
                // The tag strings group show and hide requests. The book group is hidden while the
                // inventory book is open or the game is over, and shown otherwise.
                root.ShowCoreUI("GT_NetworkHUD");
                root.ToggleAllDefaultLabels(true, "GT_NetworkHUD");
                root.ToggleLowerPanels(true, false, "GT_NetworkHUD");
                if (InventoryBook.BookOpen || state.GameOver) { root.HideCoreUI("GT_NetworkBook"); root.ToggleLowerPanels(false, false, "GT_NetworkBook"); }
                else { root.ShowCoreUI("GT_NetworkBook"); root.ToggleLowerPanels(true, false, "GT_NetworkBook"); }
                // Health and armor getters are patched, so the hearts show the snapshot's values
                // whichever HealthHaver is passed.
                root.heartControllers[0].UpdateHealth(GameManager.Instance.SecondaryPlayer.healthHaver);
                root.blankControllers[0].UpdateBlanks(state.Blanks);
                consumables.Currency = state.Currency;
                consumables.KeyBullets = state.Keys;
                consumables.InfiniteKeys = state.InfiniteKeys;
                root.UpdatePlayerConsumables(consumables);
                if (inventory != null) { root.ammoControllers[0].UpdateUIGun(inventory, 0); FitAmmo(root.ammoControllers[0]); }
                root.itemControllers[0].UpdateItem(item, items);
                // Status bars are drawn only once an effects state has arrived.
                EffectsState e = DungeonPlugin.Instance.Session.SceneEffects.LastState;
                if (e != null) {
                    // The local player's meters and burning flag are saved, replaced by the remote
                    // values for one status-bar draw, and restored in finally so the local state
                    // survives even if the draw throws.
                    float fire = player.CurrentFireMeterValue, poison = player.CurrentPoisonMeterValue, curse = player.CurrentCurseMeterValue, drain = player.CurrentDrainMeterValue;
                    FieldInfo flame = AccessTools.Field(typeof(PlayerController), "m_isOnFire");
                    bool burning = player.IsOnFire;
                    try {
                        player.CurrentFireMeterValue = e.Fire;
                        player.CurrentPoisonMeterValue = e.Poison;
                        player.CurrentCurseMeterValue = e.Curse;
                        player.CurrentDrainMeterValue = e.Drain;
                        flame.SetValue(player, e.Burning);
                        root.p_playerReloadBar.UpdateStatusBars(player);
                    }
                    finally {
                        player.CurrentFireMeterValue = fire;
                        player.CurrentPoisonMeterValue = poison;
                        player.CurrentCurseMeterValue = curse;
                        player.CurrentDrainMeterValue = drain;
                        flame.SetValue(player, burning);
                    }
                }
                // Only slot 0 shows the mirrored HUD; every later heart, blank, ammo and item
                // controller is hidden along with its sprites.
                for (int i = 1; i < root.heartControllers.Count; i++) {
                    root.heartControllers[i].Panel.IsVisible = false;
                    foreach (dfSprite heart in root.heartControllers[i].extantHearts) if (heart != null) heart.IsVisible = false;
                    foreach (dfSprite armor in root.heartControllers[i].extantArmors) if (armor != null) armor.IsVisible = false;
                }
                for (int i = 1; i < root.blankControllers.Count; i++) {
                    root.blankControllers[i].Panel.IsVisible = false;
                    foreach (dfSprite sprite in root.blankControllers[i].extantBlanks) if (sprite != null) sprite.IsVisible = false;
                    foreach (dfControl control in root.blankControllers[i].GetComponentsInChildren<dfControl>()) control.IsVisible = false;
                }
                for (int i = 1; i < root.ammoControllers.Count; i++) {
                    root.ammoControllers[i].ToggleRenderers(false);
                    root.ammoControllers[i].GetComponent<dfPanel>().IsVisible = false;
                }
                for (int i = 1; i < root.itemControllers.Count; i++) {
                    root.itemControllers[i].ToggleRenderers(false);
                    root.itemControllers[i].GetComponent<dfPanel>().IsVisible = false;
                }
                // Counts only draws that got this far.
                DrawnFrames++;
            }
            finally { reading = null; drawing = false; }
        }
        public int ViewportCorrections { get; private set; }

        /// <summary>
        /// Finds the rightmost edge, in viewport coordinates, of the visible non-panel controls,
        /// skipping those below 1% opacity. It shifts the controller left if that edge passes a
        /// 6-pixel margin; at 1920 pixels wide the limit is 1 - 6/1920 = 0.996875.
        /// </summary>
        private void FitAmmo(GameUIAmmoController controller) {
            Camera camera = controller.GunBoxSprite.GetManager().RenderCamera;
            if (camera == null) return;
            float right = 0f;
            foreach (dfControl control in controller.GetComponentsInChildren<dfControl>()) {
                if (control is dfPanel || !control.IsVisible || control.Opacity < .01f) continue;
                right = Mathf.Max(right, camera.WorldToViewportPoint(control.GetBounds().max).x);
            }
            float limit = 1f - 6f / Math.Max(1, Screen.width);
            if (right > limit + .001f) {
                // An orthographic viewport spans 2 × orthographicSize × aspect world units.
                // Example: size 1, aspect 16/9 and an overshoot of 0.01 give a leftward shift of
                // about 0.036.
                controller.transform.position -= Vector3.right * ((right - limit) * camera.orthographicSize * 2f * camera.aspect);
                ViewportCorrections++;
            }
        }

        /// <summary>
        /// Clears owners and destroys both clones and any owned volley, then resets the ids to -1.
        /// Reshowing the book group undoes a hide left by the last Update.
        /// </summary>
        public void Dispose() {
            if (gun != null) { AccessTools.Field(typeof(Gun), "m_owner").SetValue(gun, null); UnityEngine.Object.Destroy(gun.gameObject); }
            if (item != null) { item.LastOwner = null; UnityEngine.Object.Destroy(item.gameObject); }
            if (ownedVolley != null) UnityEngine.Object.Destroy(ownedVolley);
            ownedVolley = null; gun = null; item = null; inventory = null; items.Clear(); GunId = ItemId = -1;
            if (root != null) { root.ShowCoreUI("GT_NetworkBook"); root.ToggleLowerPanels(true, false, "GT_NetworkBook"); }
            root = null;
        }
        /// <summary>
        /// While drawing, readiness comes from the snapshot; at any other time the original check
        /// runs.
        /// </summary>
        private static bool CanUse(PlayerItem item, PlayerController player) { return reading != null ? reading.ActiveItemReady : item.CanBeUsed(player); }
    }
    /// <summary>
    /// Empty marker component that tags the HUD clones made by Copy.
    /// </summary>
    internal sealed class NetworkHudAsset : MonoBehaviour {}
}
