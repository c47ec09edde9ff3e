/*
 * Keeps world interactions and breakable objects consistent between a host and its clients by
 * hooking the game's concrete Interact and Break methods with Harmony. On a client, a hooked call
 * is turned into a packet for the host and the local original is skipped. On the host, the
 * original runs and the postfix records and broadcasts the event. Incoming packets are replayed
 * through ApplyInteraction and ApplyBreak with a reentrancy flag set, so the hooks let those calls
 * through without sending them again. The host keeps a per-world history of persistent events so a
 * joining peer can be sent a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GungeonTogether.Networking;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Steam;
using GungeonTogether.Systems.Logging;
using HarmonyLib;
using UnityEngine;
using Debug = GungeonTogether.Systems.Logging.Debug;

namespace GungeonTogether.Networking.Sync
{
    /// <summary>
    /// Multiplayer-safe interaction and breakable state for the current world.
    /// </summary>
    public class WorldEventSyncManager : MonoBehaviour
    {
        private static WorldEventSyncManager _instance;
        /// <summary>
        /// The first access creates a persistent GameObject, and AddComponent runs Awake at once,
        /// so the Harmony patches are installed the first time anything touches Instance.
        /// </summary>
        public static WorldEventSyncManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("WorldEventSyncManager");
                    _instance = go.AddComponent<WorldEventSyncManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Set only while a network event is being replayed locally. Every hook checks it first, so
        /// replayed interactions and breaks are neither re-sent nor recorded twice.
        /// </summary>
        private bool _applyingNetworkEvent;
        /// <summary>
        /// Holds the key built by EnsureHistoryWorld; when the key changes, all three history
        /// collections are cleared.
        /// </summary>
        private string _historyWorld = "";
        private readonly List<InteractableUsedPacket> _interactionHistory = new List<InteractableUsedPacket>();
        private readonly List<BreakableStatePacket> _breakHistory = new List<BreakableStatePacket>();
        /// <summary>
        /// Position-quantized keys from EventKey, so each broken object is recorded and broadcast
        /// at most once per world.
        /// </summary>
        private readonly HashSet<string> _breakKeys = new HashSet<string>();

        private void Awake()
        {
            InstallPatches();
        }

        private void Update()
        {
            // Polling on the host clears stale history as soon as the level or run changes, not
            // only when the next event arrives.
            if (NetworkManager.Instance.IsHost)
                EnsureHistoryWorld();
        }

        private static bool IsSyncableInteractable(object target)
        {
            // A null target is never syncable, which also covers a failed lookup in
            // ApplyInteraction.
            if (target == null) return false;
            if (ETGReflectionHelper.IsInFoyer()) return false;
            var name = target.GetType().Name;
            // Rejects by case-insensitive substring of the short type name, so any type whose name
            // merely contains one of these words is excluded as well.
            if (name.IndexOf("TalkDoer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Conversation", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Foyer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Ammonomicon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Meta", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("NPC", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            return true;
        }

        private static bool IsReady()
        {
            // The host needs only its Host object. A client must also be connected and have its
            // world loaded; before that, hooks run the original locally.
            if (NetworkManager.Instance.IsHost) return NetworkManager.Instance.Host != null;
            return NetworkManager.Instance.IsClient && NetworkManager.Instance.Client != null &&
                   NetworkManager.Instance.Client.IsConnected &&
                   WorldSyncManager.Instance.IsClientWorldReady;
        }

        private void InstallPatches()
        {
            var harmony = new Harmony("com.torvonor.gungeontogether.world-events");
            var interactPrefix = new HarmonyMethod(typeof(WorldEventSyncManager).GetMethod(nameof(InteractPrefix), BindingFlags.Static | BindingFlags.NonPublic));
            var interactPostfix = new HarmonyMethod(typeof(WorldEventSyncManager).GetMethod(nameof(InteractPostfix), BindingFlags.Static | BindingFlags.NonPublic));

            // Patch concrete Interact overrides, not the interface declaration.
            // Patching every concrete Interact once gives a single
            // prefix -> original -> postfix pipeline.
            var patchedMethods = new HashSet<MethodBase>();
            foreach (var type in typeof(IPlayerInteractable).Assembly.GetTypes())
            {
                // Abstract types and types that do not implement the interface are skipped.
                if (type.IsAbstract || !typeof(IPlayerInteractable).IsAssignableFrom(type))
                    continue;

                var interact = AccessTools.Method(type, "Interact", new[] { typeof(PlayerController) });
                // Requiring DeclaringType == type patches each override once, on the class that
                // declares it, so a subclass inheriting Interact does not add a second
                // prefix/postfix pair. The set is a further guard against duplicates.
                if (interact == null || interact.IsAbstract || interact.DeclaringType != type || !patchedMethods.Add(interact))
                    continue;

                // A type that cannot be patched is logged and left unsynced; installation
                // continues.
                try { harmony.Patch(interact, prefix: interactPrefix, postfix: interactPostfix); }
                catch (Exception e) { Debug.LogWarning($"[WorldEvents] Could not patch {type.FullName}.Interact: {e.Message}"); }
            }

            PatchBreakMethods(harmony, typeof(MajorBreakable));
            PatchBreakMethods(harmony, typeof(MinorBreakable));

            Debug.Log("[WorldEvents] Interaction and breakable synchronization installed.");
        }

        private static void PatchBreakMethods(Harmony harmony, Type type)
        {
            var prefix = new HarmonyMethod(typeof(WorldEventSyncManager).GetMethod(nameof(BreakPrefix), BindingFlags.Static | BindingFlags.NonPublic));
            var postfix = new HarmonyMethod(typeof(WorldEventSyncManager).GetMethod(nameof(BreakPostfix), BindingFlags.Static | BindingFlags.NonPublic));
            // Every non-abstract Break overload that reflection returns gets the same hooks, so
            // whichever overload the game calls is covered.
            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != "Break" || method.IsAbstract) continue;
                try { harmony.Patch(method, prefix: prefix, postfix: postfix); }
                catch (Exception e) { Debug.LogWarning($"[WorldEvents] Could not patch {type.Name}.Break: {e.Message}"); }
            }
        }

        private static bool InteractPrefix(object __instance, PlayerController __0)
        {
            if (_instance == null || _instance._applyingNetworkEvent || !IsReady()) return true;
            // Only the local primary player's own interactions are synced; remote player proxies
            // and other players run the original unchanged.
            if (__0 == null || PlayerManager.Instance.IsRemotePlayer(__0) || __0 != GameManager.Instance.PrimaryPlayer) return true;
            var component = __instance as Component;
            if (component == null || __instance is PickupObject) return true;
            if (!IsSyncableInteractable(__instance)) return true;

            // Returning false skips the original, so a client never performs the interaction
            // itself. It waits for the host to apply it and send the result back.
            if (NetworkManager.Instance.IsClient)
            {
                NetworkManager.Instance.Client.SendPacket(0, CreateInteractionPacket(__instance, (Vector2)component.transform.position), true);
                return false;
            }
            return true;
        }

        private static void InteractPostfix(object __instance, PlayerController __0)
        {
            // Only the host runs this branch, after the original has already succeeded without
            // throwing.
            if (_instance == null || _instance._applyingNetworkEvent || !IsReady() || !NetworkManager.Instance.IsHost) return;
            if (__0 == null || __0 != GameManager.Instance.PrimaryPlayer) return;
            var component = __instance as Component;
            if (component == null || __instance is PickupObject) return;
            if (!IsSyncableInteractable(__instance)) return;

            var packet = CreateInteractionPacket(__instance, (Vector2)component.transform.position);
            // The order matters. The packet is prepared, then recorded so later snapshots include
            // it, then the shared economy is synced from the acting player, and only then is it
            // broadcast.
            NetworkManager.Instance.PrepareOutboundPacket(packet);
            _instance.RecordInteraction(packet);
            GameplaySyncManager.Instance.SynchronizeSharedEconomyFrom(packet.PlayerId);
            NetworkManager.Instance.Host.Broadcast(packet, 0, true);
        }

        /// <summary>
        /// Objects carry no network id. They are identified by type name plus world position, and
        /// receivers match them with FindComponent within 3 units.
        /// </summary>
        private static InteractableUsedPacket CreateInteractionPacket(object target, Vector2 position)
        {
            return new InteractableUsedPacket
            {
                PlayerId = SteamReflectionHelper.GetLocalSteamId(),
                ObjectType = target.GetType().FullName ?? target.GetType().Name,
                Position = position
            };
        }

        private static bool BreakPrefix(object __instance, ref BreakState __state)
        {
            // Harmony passes __state from prefix to postfix. A null value tells the postfix there
            // is nothing to broadcast.
            __state = null;
            if (_instance == null || _instance._applyingNetworkEvent || !IsReady()) return true;
            // Breaks in the foyer always run locally and are never sent.
            if (ETGReflectionHelper.IsInFoyer()) return true;
            var component = __instance as Component;
            if (component == null) return true;
            var packet = new BreakableStatePacket
            {
                ObjectType = __instance.GetType().FullName ?? __instance.GetType().Name,
                Position = (Vector2)component.transform.position
            };
            if (NetworkManager.Instance.IsClient)
            {
                // Never apply locally; the break is sent to the host instead.
                NetworkManager.Instance.Client.SendPacket(0, packet, true);
                return false;
            }
            // The host captures type and position before the original runs, because Break may
            // destroy or move the object before the postfix.
            __state = new BreakState { ObjectType = packet.ObjectType, Position = packet.Position, BroadcastAfter = true };
            return true;
        }

        private static void BreakPostfix(BreakState __state)
        {
            if (_instance == null || __state == null || !__state.BroadcastAfter || _instance._applyingNetworkEvent || !NetworkManager.Instance.IsHost || NetworkManager.Instance.Host == null) return;
            var packet = new BreakableStatePacket { ObjectType = __state.ObjectType, Position = __state.Position };
            NetworkManager.Instance.PrepareOutboundPacket(packet);
            // RecordBreak returns false for a key already seen, so the same object breaking twice
            // is broadcast once.
            if (_instance.RecordBreak(packet))
                NetworkManager.Instance.Host.Broadcast(packet, 0, true);
        }

        public void ApplyInteraction(InteractableUsedPacket packet)
        {
            if (packet == null) return;
            if (ETGReflectionHelper.IsInFoyer()) return;
            var target = FindInteractable(packet.ObjectType, packet.Position);
            if (!IsSyncableInteractable(target))
                return;
            // A packet carrying the local Steam id is applied to the local primary player; any
            // other id is mapped to that remote player's controller.
            var player = packet.PlayerId == SteamReflectionHelper.GetLocalSteamId()
                ? GameManager.Instance.PrimaryPlayer
                : PlayerManager.Instance.GetRemotePlayerController(packet.PlayerId);
            if (target == null || player == null)
            {
                Debug.LogWarning($"[WorldEvents] Could not resolve interaction {packet.ObjectType} at {packet.Position}");
                return;
            }

            // The flag is cleared in finally, so a throwing Interact cannot leave the hooks
            // disabled.
            try { _applyingNetworkEvent = true; target.Interact(player); }
            catch (Exception e) { Debug.LogWarning($"[WorldEvents] Interaction failed: {e.Message}"); }
            finally { _applyingNetworkEvent = false; }
        }

        public void ApplyBreak(BreakableStatePacket packet)
        {
            if (packet == null) return;
            // Breakables are matched within a tighter 1.5-unit radius than interactables (3
            // units).
            var target = FindComponent(packet.ObjectType, packet.Position, 1.5f);
            if (target == null) return;
            var method = FindBreakMethod(target.GetType());
            if (method == null) return;
            try
            {
                _applyingNetworkEvent = true;
                var parameters = method.GetParameters();
                var args = new object[parameters.Length];
                // Break is called with neutral arguments. Vector2 and Vector3 become zero, other
                // value types take their default, and reference types get null. For example,
                // Break(Vector2 direction) is invoked with Vector2.zero.
                for (int i = 0; i < parameters.Length; i++)
                {
                    var t = parameters[i].ParameterType;
                    args[i] = t == typeof(Vector2) ? Vector2.zero : t == typeof(Vector3) ? Vector3.zero : (t.IsValueType ? Activator.CreateInstance(t) : null);
                }
                method.Invoke(target, args);
            }
            catch (Exception e) { Debug.LogWarning($"[WorldEvents] Breakable apply failed: {e.Message}"); }
            finally { _applyingNetworkEvent = false; }
        }

        /// <summary>
        /// Host-side handling of a client's request. Because the reentrancy flag is set during the
        /// apply, the host's postfix does not record it, so it is recorded here afterwards.
        /// </summary>
        public void HandleHostInteraction(InteractableUsedPacket packet)
        {
            ApplyInteraction(packet);
            RecordInteraction(packet);
        }

        public void HandleHostBreak(BreakableStatePacket packet)
        {
            // The break is applied before the duplicate check, and RecordBreak's result is ignored
            // here, so a repeated request is still applied but stored only once.
            ApplyBreak(packet);
            RecordBreak(packet);
        }

        public void SendSnapshotTo(ulong targetId)
        {
            // Refreshing the world key first drops history from a previous level instead of
            // sending it to the new peer.
            EnsureHistoryWorld();
            // Interactions are replayed before breaks, each as a separate packet to one peer.
            foreach (var packet in _interactionHistory) NetworkManager.Instance.Host.SendPacket(targetId, packet, true);
            foreach (var packet in _breakHistory) NetworkManager.Instance.Host.SendPacket(targetId, packet, true);
        }

        public void ResetSession()
        {
            // Clearing the key as well means the next EnsureHistoryWorld treats any world as new.
            _historyWorld = "";
            _interactionHistory.Clear();
            _breakHistory.Clear();
            _breakKeys.Clear();
        }

        private void RecordInteraction(InteractableUsedPacket packet)
        {
            EnsureHistoryWorld();
            // Only interactions whose type name marks them as persistent are kept for snapshots.
            // The rest are broadcast live and never replayed, and interactions are not
            // de-duplicated.
            if (IsPersistentInteraction(packet.ObjectType))
                _interactionHistory.Add(packet);
        }

        private bool RecordBreak(BreakableStatePacket packet)
        {
            EnsureHistoryWorld();
            var key = EventKey(packet.ObjectType, packet.Position);
            if (!_breakKeys.Add(key)) return false;
            _breakHistory.Add(packet);
            return true;
        }

        private void EnsureHistoryWorld()
        {
            // Foyer is intentionally shared across descents, but finalized rooms are not.
            var world = ETGReflectionHelper.IsInFoyer()
                ? "foyer"
                : ETGReflectionHelper.GetCurrentLevelName() + "|" + ETGReflectionHelper.GetCurrentRunSeed();
            if (world == _historyWorld) return;
            _historyWorld = world;
            _interactionHistory.Clear();
            _breakHistory.Clear();
            _breakKeys.Clear();
        }

        private static bool IsPersistentInteraction(string type)
        {
            if (string.IsNullOrEmpty(type)) return false;
            // Case-insensitive substring test on the full type name; a null or empty name is never
            // persistent.
            return type.IndexOf("Chest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("Door", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("Shop", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("Shrine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("Elevator", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("Sell", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("Lock", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static IPlayerInteractable FindInteractable(string typeName, Vector2 position)
        {
            return FindComponent(typeName, position, 3f) as IPlayerInteractable;
        }

        private static Component FindComponent(string typeName, Vector2 position, float radius)
        {
            Component best = null;
            float bestDist = radius;
            // Scans every loaded MonoBehaviour on each call, so the cost grows with scene size.
            var all = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var behaviour in all)
            {
                if (behaviour == null) continue;
                var type = behaviour.GetType();
                // An exact match on either the full or the short type name is accepted, so packets
                // carrying either form resolve.
                if (!string.Equals(type.FullName, typeName, StringComparison.Ordinal) &&
                    !string.Equals(type.Name, typeName, StringComparison.Ordinal)) continue;
                float d = Vector2.Distance(behaviour.transform.position, position);
                // The nearest match wins, and a candidate must be strictly closer than the radius.
                // With radius 3 and matches at 1.0 and 2.5, the one at 1.0 is returned; one at
                // exactly 3.0 is rejected.
                if (d >= bestDist) continue;
                best = behaviour;
                bestDist = d;
            }
            return best;
        }

        private static MethodInfo FindBreakMethod(Type type)
        {
            // Returns the first non-abstract Break that reflection lists. When a type has several
            // overloads, the order of GetMethods decides which one is used.
            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name == "Break" && !method.IsAbstract)
                    return method;
            }
            return null;
        }

        private static string EventKey(string type, Vector2 position)
        {
            // Positions are snapped to a quarter-unit grid, so small float differences collapse to
            // one key. For example, (10.12, 3.9) becomes 40 and 16, giving "Type@40,16".
            return type + "@" + Mathf.RoundToInt(position.x * 4f) + "," + Mathf.RoundToInt(position.y * 4f);
        }

        /// <summary>
        /// Carries the captured type and position from BreakPrefix to BreakPostfix through
        /// Harmony's __state.
        /// </summary>
        private sealed class BreakState
        {
            public string ObjectType;
            public Vector2 Position;
            public bool BroadcastAfter;
        }
    }
}
