/*
 * Stands in a guest's inventory, received as ID lists, for the game's own equipment page while
 * that page is built. The constructor turns each ID into a live game object and throws IOException
 * on any mismatch, so a book is either complete or never created. A Harmony patch on
 * InitializeEquipmentPageLeft rewrites that method's four inventory reads into the static Read
 * methods. Its Prefix and Finalizer then open and close a scope in which those readers return the
 * session's book. Outside that scope each reader falls through to the game's own list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>A checked copy that, for its lifetime, is THE inventory.</summary>
    internal sealed class InventoryBook
    {
        internal InventoryBook(InventoryState state)
        {
            // Each list keeps the order of the incoming IDs, and a single unresolvable ID aborts
            // construction.
            foreach (int id in state.Guns) Guns.Add(Resolve<Gun>(id));
            foreach (int id in state.Active) Active.Add(Resolve<PlayerItem>(id));
            foreach (int id in state.Passive) Passive.Add(Resolve<PassiveItem>(id));
            foreach (int id in state.Synergies)
            {
                // Only the upper bound is checked here, because InventoryState.Decode already
                // rejects negative IDs. An index past the local synergy table means the guest's
                // game data differs from this side's.
                if (id >= GameManager.Instance.SynergyManager.synergies.Length)
                    throw new IOException("Guest synergy database differs.");
                Synergies.Add(id);
            }
        }
        internal readonly List<Gun> Guns = new List<Gun>();
        internal readonly List<PlayerItem> Active = new List<PlayerItem>();
        internal readonly List<PassiveItem> Passive = new List<PassiveItem>();
        internal readonly List<int> Synergies = new List<int>();

        /// <summary>The book the page that is being built reads from, if any.</summary>
        private static InventoryBook reading;

        /// <summary>
        /// The `as T` cast makes a wrong-typed entry, such as a passive item's ID in the gun list,
        /// fail the same way as a missing one.
        /// </summary>
        private static T Resolve<T>(int id) where T : PickupObject
        {
            T item = PickupObjectDatabase.GetById(id) as T;
            if (item == null) throw new IOException("Missing or incompatible inventory entry: " + id);
            return item;
        }

        private static DungeonSession Session
        {
            get { return DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session; }
        }

        /// <summary>Invisible by design: counts pages the game itself assembled.</summary>
        internal static int NativePagesBuilt { get; private set; }

        // What the page that is being built will read:

        internal static List<Gun> ReadGuns(GunInventory inventory)
        {
            InventoryBook book = reading;   // one read, not builder-plus-accessor races
            // A null book means no mirrored page is being built, so the game's own list comes back
            // unchanged.
            return book != null ? book.Guns : inventory.AllGuns;
        }
        internal static List<PlayerItem> ReadActive(PlayerController player)
        {
            InventoryBook book = reading;
            return book != null ? book.Active : player.activeItems;
        }
        internal static List<PassiveItem> ReadPassive(PlayerController player)
        {
            InventoryBook book = reading;
            return book != null ? book.Passive : player.passiveItems;
        }
        internal static List<int> ReadSynergies(PlayerController player)
        {
            InventoryBook book = reading;
            return book != null ? book.Synergies : player.ActiveExtraSynergies;
        }

        // Cosmetic only: which character the guest is wearing.

        // The book is genuinely open (animation included). Early, on
        // purpose: IsOpen only flips on the far side of an animation, too
        // late for the caption to be there from the first frame.
        internal static bool BookOpen
        {
            get { return AmmonomiconController.HasInstance
                && (AmmonomiconController.Instance.IsOpen
                 || AmmonomiconController.Instance.IsOpening); }
        }

        // Ours alone.
        internal static void DrawCaption(DungeonSession session)
        {
            // This draws only while the book is open or opening and a guest equipment record
            // exists. It uses IMGUI calls, so it must run inside an OnGUI pass.
            if (!BookOpen || session.Equipment == null) return;
            AmmonomiconPageRenderer page = AmmonomiconController.Instance.CurrentLeftPageRenderer;
            if (page == null || page.pageType != AmmonomiconPageRenderer.PageType.EQUIPMENT_LEFT) return;
            GUIStyle style = new GUIStyle(GUI.skin.label) { fontSize = 15 };
            style.normal.textColor = new Color(0.9f, 0.81f, 0.56f);   // the game's gold
            GUI.Label(new Rect(12, 10, 400, 24),
                "PLAYER TWO · " + CharacterCatalog.Name(session.Equipment.Character), style);
        }

        [HarmonyPatch(typeof(AmmonomiconPageRenderer), "InitializeEquipmentPageLeft")]
        private static class EquipmentPage
        {
            /// <summary>
            /// A Scope is always created, so the Finalizer can read it even when nothing was
            /// swapped. Active stays false unless every condition below holds.
            /// </summary>
            private static void Prefix(out Scope __state)
            {
                __state = new Scope();
                DungeonSession session = Session;
                if (session == null || !session.Mirroring || session.Book == null) return;
                // The previous book and pausing player are saved before being overwritten, so a
                // nested or failed build gets back exactly what was there.
                __state.Previous = reading;
                __state.PausingPlayer = GameManager.Instance.LastPausingPlayerID;
                __state.Active = true;
                reading = session.Book;
                GameManager.Instance.LastPausingPlayerID = 1;
            }

            /// <summary>
            /// Harmony runs this after the original method whether or not it threw. Returning the
            /// exception unchanged rethrows it, so the swap is undone without hiding the failure.
            /// Only a build that completed increments NativePagesBuilt.
            /// </summary>
            private static Exception Finalizer(Exception __exception, Scope __state)
            {
                if (__state.Active)
                {
                    reading = __state.Previous;
                    GameManager.Instance.LastPausingPlayerID = __state.PausingPlayer;
                    if (__exception == null) NativePagesBuilt++;
                }
                return __exception;
            }

            // Four reads, four readers: guns, active items, passive items
            // and the synergies driven by active items.
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                FieldInfo active = AccessTools.Field(typeof(PlayerController), "activeItems");
                FieldInfo passive = AccessTools.Field(typeof(PlayerController), "passiveItems");
                FieldInfo synergies = AccessTools.Field(typeof(PlayerController), "ActiveExtraSynergies");
                MethodInfo allGuns = AccessTools.PropertyGetter(typeof(GunInventory), "AllGuns");
                int activeReads = 0, passiveReads = 0, synergyReads = 0, gunReads = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    string reader = null;
                    // Each rewrite keeps the stack shape. ldfld pops a PlayerController and pushes
                    // its list, and the matching static reader takes that same PlayerController
                    // and returns a list. The AllGuns getter call likewise becomes a static call
                    // that takes the GunInventory.
                    if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld)
                    {
                        if (Equals(instruction.operand, active)) { reader = "ReadActive"; activeReads++; }
                        else if (Equals(instruction.operand, passive)) { reader = "ReadPassive"; passiveReads++; }
                        else if (Equals(instruction.operand, synergies)) { reader = "ReadSynergies"; synergyReads++; }
                    }
                    else if ((instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt
                            || instruction.opcode == System.Reflection.Emit.OpCodes.Call)
                        && Equals(instruction.operand, allGuns))
                    { reader = "ReadGuns"; gunReads++; }
                    if (reader != null)
                    {
                        instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(InventoryBook), reader);
                    }
                    yield return instruction;
                }
                // Harmony enumerates this iterator while patching, so this check runs after every
                // instruction has been yielded. If any of the four reads was not found, patching
                // fails instead of letting that list bypass the book.
                if (activeReads == 0 || passiveReads == 0 || synergyReads == 0 || gunReads == 0)
                    throw new MissingMethodException("Native equipment-page inventory readers differ.");
            }
        }

        /// <summary>
        /// Carries the Prefix's saved values to the Finalizer. A default Scope has Active false,
        /// which turns the Finalizer into a pass-through.
        /// </summary>
        private struct Scope
        {
            internal InventoryBook Previous;
            internal int PausingPlayer;
            internal bool Active;
        }

    }
}
