/*
 * Draws the game's own first-player HUD from a received WorldSnapshot instead of from the local
 * character while the session is mirroring. Harmony prefixes block the GameUIRoot and reload-bar
 * writers unless the thread-static drawing flag is set. Getter prefixes on HealthHaver, Gun,
 * ProjectileModule and PlayerItem return snapshot values while the thread-static reading field
 * holds a snapshot. Update rebuilds inactive copies of the snapshot's gun and item when their ids
 * change, sets both statics, calls the UI writers itself, and clears the statics in a finally
 * block. Dispose destroys the copies and shows the core UI again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
public sealed class NativeHud : IDisposable
{
    /// <summary>
    /// Snapshot that the getter prefixes answer from. It is non-null only inside Update's drawing
    /// block and only on the thread running it, so every other caller gets the real game values.
    /// </summary>
    [ThreadStatic] static WorldSnapshot reading;
    /// <summary>
    /// Lets the blocked UI writers run. It is set only together with reading, so calls that Update
    /// makes go through while the game's own per-frame calls are skipped.
    /// </summary>
    [ThreadStatic] static bool drawing;

    GameUIRoot root;
    /// <summary>
    /// Inactive copy built by Copy from the snapshot's gun id; null when the id is negative or does
    /// not name a gun.
    /// </summary>
    Gun gun;
    /// <summary>
    /// Inactive copy built by Copy from the snapshot's item id; null when the id is negative or
    /// does not name a PlayerItem.
    /// </summary>
    PlayerItem item;
    GunInventory inventory;
    /// <summary>
    /// Volley created here when the copied gun has none; kept so it is destroyed together with the
    /// gun it was made for.
    /// </summary>
    ProjectileVolleyData ownedVolley;
    /// <summary>
    /// Item list handed to the item controller; it holds the copied item or nothing.
    /// </summary>
    readonly List<PlayerItem> items = new List<PlayerItem>();
    readonly PlayerConsumables consumables = new PlayerConsumables();
    /// <summary>
    /// Counts Update calls that got through every drawing step; an early return or an exception
    /// leaves it unchanged.
    /// </summary>
    public int DrawnFrames { get; private set; }
    /// <summary>
    /// Id the current gun copy was built for; -1 means none, and Dispose resets it so the next
    /// Update rebuilds.
    /// </summary>
    public int GunId { get; private set; } = -1;

    public int ItemId { get; private set; } = -1;

    /// <summary>
    /// True only when the plugin instance and its session both exist and the session's Mirroring
    /// flag is set.
    /// </summary>
    internal static bool Mirroring
    {
        get
        {
            DungeonSession session = DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session;
            return session != null && session.Mirroring;
        }
    }

    /// <summary>
    /// Returns null for a negative id or when the database entry is not a T, a null entry included.
    /// Otherwise it clones the prefab, deactivates it, tags it with NetworkHudAsset and disables
    /// every MonoBehaviour in the tree, including inactive children and the marker itself, so the
    /// copy serves only as data for the HUD.
    /// </summary>
    static T Copy<T>(int id) where T : PickupObject
    {
        PickupObject original = id < 0 ? null : PickupObjectDatabase.GetById(id);
        if (!(original is T))
            return null;
        GameObject copy = UnityEngine.Object.Instantiate(original.gameObject);
        copy.name = "GT_HudData_" + id;
        copy.SetActive(false);
        copy.AddComponent<NetworkHudAsset>();
        foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            behaviour.enabled = false;
        return copy.GetComponent<T>();
    }

    [HarmonyPatch]
    static class NativeWriters
    {
        /// <summary>
        /// Yields every public GameUIRoot method bearing each of the five names, so all overloads
        /// get patched; a name with no match adds nothing.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names = { "UpdatePlayerHealthUI", "UpdatePlayerBlankUI",
                                "UpdatePlayerConsumables", "UpdateGunData", "UpdateItemData" };
            foreach (string name in names)
            {
                MethodInfo[] candidates = typeof(GameUIRoot).GetMethods();
                for (int i = 0; i < candidates.Length; i++)
                    if (candidates[i].Name == name)
                        yield return candidates[i];
            }
        }
        /// <summary>
        /// Skips the original while mirroring unless Update is drawing, so the game's own writes
        /// cannot overwrite the mirrored HUD; without mirroring everything runs as usual.
        /// </summary>
        static bool Prefix()
        {
            return !Mirroring || drawing;
        }
    }

    [HarmonyPatch(typeof(GameUIRoot), "ConvertCoreUIToCoopMode")]
    static class OriginalLayout
    {
        /// <summary>
        /// Lets the coop layout conversion run when there is no session, on the host, or outside a
        /// run. A guest in a run keeps the single-player layout, whose first-slot controllers
        /// Update draws into.
        /// </summary>
        static bool Prefix()
        {
            DungeonSession session = DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session;
            return session == null || session.IsHost || !session.InRun;
        }
    }

    [HarmonyPatch(typeof(GameUIReloadBarController), "UpdateStatusBars")]
    static class StatusWriter
    {
        static bool Prefix() { return !Mirroring || drawing; }
    }

    [HarmonyPatch(typeof(GameUIItemController), "UpdateItemSprite")]
    static class ItemAvailability
    {
        /// <summary>
        /// Swaps each call to PlayerItem.CanBeUsed(PlayerController) in UpdateItemSprite for a
        /// static call to CanUse. The stack layout stays valid because the instance the virtual
        /// call would use becomes CanUse's first argument.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo original = AccessTools.Method(typeof(PlayerItem), "CanBeUsed",
                new Type[] { typeof(PlayerController) });
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(original))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(NativeHud), "CanUse");
                }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(HealthHaver), "GetCurrentHealth")]
    static class Health
    {
        /// <summary>
        /// Each getter prefix below follows one pattern. With no snapshot being read, the original
        /// runs. Otherwise the prefix returns the snapshot field and skips the original, for every
        /// instance of the type and not only the HUD copies.
        /// </summary>
        static bool Prefix(ref float __result)
        {
            if (reading == null)
                return true;
            __result = reading.Health;
            return false;
        }
    }

    [HarmonyPatch(typeof(HealthHaver), "GetMaxHealth")]
    static class Maximum
    {
        static bool Prefix(ref float __result)
        {
            if (reading == null)
                return true;
            __result = reading.MaxHealth;
            return false;
        }
    }

    [HarmonyPatch(typeof(HealthHaver), "get_Armor")]
    static class Armor
    {
        static bool Prefix(ref float __result)
        {
            if (reading == null)
                return true;
            __result = reading.Armor;
            return false;
        }
    }

    [HarmonyPatch(typeof(Gun), "get_ClipCapacity")]
    static class Capacity
    {
        static bool Prefix(ref int __result)
        {
            if (reading == null)
                return true;
            __result = reading.ClipCapacity;
            return false;
        }
    }

    [HarmonyPatch(typeof(Gun), "get_ClipShotsRemaining")]
    static class Clip
    {
        static bool Prefix(ref int __result)
        {
            if (reading == null)
                return true;
            __result = reading.ClipAmmo;
            return false;
        }
    }

    [HarmonyPatch(typeof(Gun), "get_InfiniteAmmo")]
    static class Infinite
    {
        static bool Prefix(ref bool __result)
        {
            if (reading == null)
                return true;
            __result = reading.InfiniteAmmo;
            return false;
        }
    }

    [HarmonyPatch(typeof(Gun), "get_IsReloading")]
    static class Reload
    {
        static bool Prefix(ref bool __result)
        {
            if (reading == null)
                return true;
            __result = reading.Reloading;
            return false;
        }
    }

    [HarmonyPatch(typeof(ProjectileModule), "GetModNumberOfShotsInClip")]
    static class ModuleClip
    {
        /// <summary>
        /// Every module reports the snapshot's clip capacity as its clip size.
        /// </summary>
        static bool Prefix(ref int __result)
        {
            if (reading == null)
                return true;
            __result = reading.ClipCapacity;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerItem), "get_IsOnCooldown")]
    static class Cooldown
    {
        static bool Prefix(ref bool __result)
        {
            if (reading == null)
                return true;
            // A cooldown of 0 or less counts as not on cooldown.
            __result = reading.ActiveItemCooldown > 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerItem), "get_CooldownPercentage")]
    static class CooldownAmount
    {
        static bool Prefix(ref float __result)
        {
            if (reading == null)
                return true;
            __result = reading.ActiveItemCooldown;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerItem), "get_IsActive")]
    static class Active
    {
        static bool Prefix(ref bool __result)
        {
            if (reading == null)
                return true;
            __result = reading.ActiveItemActive;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerItem), "get_ActivePercentage")]
    static class ActiveAmount
    {
        static bool Prefix(ref float __result)
        {
            if (reading == null)
                return true;
            __result = reading.ActiveItemCooldown;
            return false;
        }
    }

    /// <summary>
    /// Target of the transpiled call: it returns the snapshot's readiness while drawing and the
    /// real CanBeUsed result otherwise.
    /// </summary>
    static bool CanUse(PlayerItem item, PlayerController player)
    {
        if (reading != null)
            return reading.ActiveItemReady;
        return item.CanBeUsed(player);
    }

    public void Update(WorldSnapshot state)
    {
        // Nothing is drawn for a null snapshot, when not mirroring, or during a level load;
        // earlier copies stay in place.
        if (state == null || !Mirroring || GameManager.Instance.IsLoadingLevel)
            return;
        PlayerController player = GameManager.Instance.PrimaryPlayer;
        root = GameUIRoot.Instance;
        if (root == null || player == null)
            return;
        // Rebuilds when the id changes, or when an id is set but the copy is gone, for example
        // after Unity destroyed it, since a destroyed object compares equal to null.
        if (GunId != state.GunId || (state.GunId >= 0 && gun == null))
        {
            if (gun != null)
            {
                // Clears the owner before destroying the old copy so it no longer refers to the
                // local player.
                AccessTools.Field(typeof(Gun), "m_owner").SetValue(gun, null);
                UnityEngine.Object.Destroy(gun.gameObject);
            }
            if (ownedVolley != null)
                UnityEngine.Object.Destroy(ownedVolley);
            ownedVolley = null;
            GunId = state.GunId;
            gun = Copy<Gun>(GunId);
            // A fresh inventory is made on every rebuild, even when no gun was copied, so the old
            // gun never lingers in it.
            inventory = new GunInventory(player);
            if (gun != null)
            {
                AccessTools.Field(typeof(Gun), "m_owner").SetValue(gun, player);
                // A gun without a volley gets a one-module volley built from its single module and
                // written into rawVolley, so the loop over Volley.projectiles below has modules to
                // fill.
                if (gun.Volley == null)
                {
                    ownedVolley = ScriptableObject.CreateInstance<ProjectileVolleyData>();
                    ownedVolley.projectiles = new List<ProjectileModule>();
                    ownedVolley.projectiles.Add(gun.singleModule);
                    AccessTools.Field(typeof(Gun), "rawVolley").SetValue(gun, ownedVolley);
                }
                // Makes sure the per-module data dictionary exists before the drawing step adds
                // entries to it.
                if (gun.RuntimeModuleData == null)
                    AccessTools.Field(typeof(Gun), "m_moduleData")
                        .SetValue(gun, new Dictionary<ProjectileModule, ModuleShootData>());
                inventory.AllGuns.Add(gun);
                // Sets the copy as the inventory's current gun, so the inventory later passed to
                // UpdateUIGun carries it.
                AccessTools.Field(typeof(GunInventory), "m_currentGun").SetValue(inventory, gun);
            }
        }
        // Follows the same rebuild rule as the gun; afterwards the items list holds the new copy
        // or nothing.
        if (ItemId != state.ItemId || (state.ItemId >= 0 && item == null))
        {
            if (item != null)
            {
                item.LastOwner = null;
                UnityEngine.Object.Destroy(item.gameObject);
            }
            ItemId = state.ItemId;
            item = Copy<PlayerItem>(ItemId);
            items.Clear();
            if (item != null)
            {
                items.Add(item);
                item.LastOwner = player;
            }
        }

        // Until the finally block, the getter prefixes answer from state and the blocked writers
        // run; the finally clears both flags even if a writer throws.
        reading = state;
        drawing = true;
        try
        {
            if (gun != null)
            {
                gun.ammo = state.Ammo;
                foreach (ProjectileModule module in gun.Volley.projectiles)
                {
                    ModuleShootData data;
                    if (!gun.RuntimeModuleData.TryGetValue(module, out data))
                    {
                        data = new ModuleShootData();
                        gun.RuntimeModuleData.Add(module, data);
                    }
                    // Records shots fired as capacity minus clip ammo. For example, a capacity of
                    // 12 with 5 left gives 7, and ammo above capacity gives 0 instead of a
                    // negative count.
                    data.numberShotsFired = Math.Max(0, state.ClipCapacity - state.ClipAmmo);
                }
            }
            root.ShowCoreUI("GT_NetworkHUD");
            root.ToggleAllDefaultLabels(true, "GT_NetworkHUD");
            root.ToggleLowerPanels(true, false, "GT_NetworkHUD");
            // An open inventory book or a game over hides the HUD under its own reason key;
            // otherwise the same key is shown again, which undoes an earlier hide.
            if (InventoryBook.BookOpen || state.GameOver)
            {
                root.HideCoreUI("GT_NetworkBook");
                root.ToggleLowerPanels(false, false, "GT_NetworkBook");
            }
            else
            {
                root.ShowCoreUI("GT_NetworkBook");
                root.ToggleLowerPanels(true, false, "GT_NetworkBook");
            }
            // Health, maximum and armor come from the snapshot through the getter prefixes,
            // whichever HealthHaver is passed.
            root.heartControllers[0].UpdateHealth(GameManager.Instance.SecondaryPlayer.healthHaver);
            root.blankControllers[0].UpdateBlanks(state.Blanks);
            // The reused consumables object carries the snapshot's currency and keys into the
            // normal consumables writer.
            consumables.Currency = state.Currency;
            consumables.KeyBullets = state.Keys;
            consumables.InfiniteKeys = state.InfiniteKeys;
            root.UpdatePlayerConsumables(consumables);
            if (inventory != null)
                root.ammoControllers[0].UpdateUIGun(inventory, 0);
            // When the snapshot has no item, a null item and an empty list are passed.
            root.itemControllers[0].UpdateItem(item, items);
            // Status meters come from the last scene-effects state rather than the snapshot; if no
            // state has been received yet, the bars are left untouched.
            EffectsState effects = DungeonPlugin.Instance.Session.SceneEffects.LastState;
            if (effects != null)
            {
                float oldFire = player.CurrentFireMeterValue;
                float oldPoison = player.CurrentPoisonMeterValue;
                float oldCurse = player.CurrentCurseMeterValue;
                float oldDrain = player.CurrentDrainMeterValue;
                // The on-fire flag is written by reflection through m_isOnFire.
                FieldInfo burning = AccessTools.Field(typeof(PlayerController), "m_isOnFire");
                bool oldBurning = player.IsOnFire;
                try
                {
                    player.CurrentFireMeterValue = effects.Fire;
                    player.CurrentPoisonMeterValue = effects.Poison;
                    player.CurrentCurseMeterValue = effects.Curse;
                    player.CurrentDrainMeterValue = effects.Drain;
                    burning.SetValue(player, effects.Burning);
                    // Draw the remote meters, then restore the local player's real values.
                    root.p_playerReloadBar.UpdateStatusBars(player);
                }
                finally
                {
                    player.CurrentFireMeterValue = oldFire;
                    player.CurrentPoisonMeterValue = oldPoison;
                    player.CurrentCurseMeterValue = oldCurse;
                    player.CurrentDrainMeterValue = oldDrain;
                    burning.SetValue(player, oldBurning);
                }
            }
            // Keep the controllers of the other player slots hidden.
            for (int i = 1; i < root.heartControllers.Count; i++)
            {
                root.heartControllers[i].Panel.IsVisible = false;
                foreach (dfSprite heart in root.heartControllers[i].extantHearts)
                    if (heart != null) heart.IsVisible = false;
                foreach (dfSprite armor in root.heartControllers[i].extantArmors)
                    if (armor != null) armor.IsVisible = false;
            }
            for (int i = 1; i < root.blankControllers.Count; i++)
            {
                root.blankControllers[i].Panel.IsVisible = false;
                foreach (dfSprite blank in root.blankControllers[i].extantBlanks)
                    if (blank != null) blank.IsVisible = false;
                foreach (dfControl child in root.blankControllers[i].GetComponentsInChildren<dfControl>())
                    child.IsVisible = false;
            }
            for (int i = 1; i < root.ammoControllers.Count; i++)
            {
                root.ammoControllers[i].ToggleRenderers(false);
                root.ammoControllers[i].GetComponent<dfPanel>().IsVisible = false;
            }
            for (int i = 1; i < root.itemControllers.Count; i++)
            {
                root.itemControllers[i].ToggleRenderers(false);
                root.itemControllers[i].GetComponent<dfPanel>().IsVisible = false;
            }
            // Reached only when every step above has finished.
            DrawnFrames++;
        }
        finally
        {
            reading = null;
            drawing = false;
        }
    }

    /// <summary>
    /// Destroys both copies and the created volley, and resets the ids to -1 so a later Update
    /// rebuilds them. It also shows the core UI and lower panels again under the book key, in case
    /// the last frame hid them.
    /// </summary>
    public void Dispose()
    {
        if (gun != null)
        {
            AccessTools.Field(typeof(Gun), "m_owner").SetValue(gun, null);
            UnityEngine.Object.Destroy(gun.gameObject);
        }
        if (item != null)
        {
            item.LastOwner = null;
            UnityEngine.Object.Destroy(item.gameObject);
        }
        if (ownedVolley != null)
            UnityEngine.Object.Destroy(ownedVolley);
        ownedVolley = null;
        gun = null;
        item = null;
        inventory = null;
        items.Clear();
        GunId = ItemId = -1;
        if (root != null)
        {
            root.ShowCoreUI("GT_NetworkBook");
            root.ToggleLowerPanels(true, false, "GT_NetworkBook");
        }
        root = null;
    }

}

// Marker for copied gun/item trees.
internal sealed class NetworkHudAsset : MonoBehaviour { }
}
