/*
 * Gives the host and one guest their own camera focus, screen bounds, door opening and room
 * sealing while a hosted run is in progress. Every patch checks ActiveHost first; when it is
 * false, the game's native method runs unchanged. A regular door opens only when every living,
 * non-ghost player is close to it. A SealRoom call made while some but not all such players are
 * inside is held in pendingSeals instead of running. TickEntry replays each held seal once every
 * living player stands in that room, and ResetEntry discards them. GuestPosition and GuestFrustum
 * work out the guest's view from the shared camera.
 */
using System.Collections.Generic;
using System.Reflection;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>Separate camera/door geometry for exactly one host and one guest.</summary>
    internal static class PlayerCamera
    {
        /// <summary>
        /// Null until the plugin instance exists; ActiveHost treats that as not hosting.
        /// </summary>
        private static DungeonSession Session { get { return DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session; } }
        private static bool ActiveHost
        {
            get
            {
                var current = Session;
                // True only for the host of a running session while no level is loading.
                return current != null && current.IsHost && current.Phase == DungeonSession.RunPhase.Running && !GameManager.Instance.IsLoadingLevel;
            }
        }
        /// <summary>
        /// Seal calls held back by SealAfterBothEnter, at most one per room because its prefix
        /// checks Exists before adding; TickEntry replays and removes them, ResetEntry clears them
        /// without replaying.
        /// </summary>
        private static readonly List<DeferredSeal> pendingSeals = new List<DeferredSeal>();

        internal static void ResetEntry() { pendingSeals.Clear(); }
        internal static void TickEntry()
        {
            if (!ActiveHost) return;
            // Walks backwards so RemoveAt(i) doesn't shift entries that haven't been visited yet.
            for (int i = pendingSeals.Count - 1; i >= 0; i--)
            {
                var item = pendingSeals[i];
                bool bothEntered = true;
                foreach (var player in GameManager.Instance.AllPlayers)
                {
                    // Null slots, ghosts and dead players are ignored, so one surviving player in
                    // the room is enough to release the seal.
                    if (player != null && !player.IsGhost && !player.healthHaver.IsDead && player.CurrentRoom != item.Room) bothEntered = false;
                }
                if (bothEntered)
                {
                    // Removed before invoking, so even if Invoke throws, the same seal is not
                    // replayed on a later tick.
                    pendingSeals.RemoveAt(i);
                    item.Method.Invoke(item.Room, item.Args);
                }
            }
        }

        /// <summary>
        /// Computes player two's camera position. With manual control or no player, it keeps the
        /// current camera position. Otherwise it lifts the override or player centre into 3D at the
        /// current Z offset and adds the final camera offset.
        /// </summary>
        internal static Vector3 GuestPosition(CameraController controller, PlayerController player)
        {
            if (player == null || controller.ManualControl) return controller.Camera.transform.position;
            var position = controller.UseOverridePlayerTwoPosition ? controller.OverridePlayerTwoPosition : player.CenterPosition;
            return position.ToVector3ZUp(controller.CurrentZOffset) + controller.FINAL_CAMERA_POSITION_OFFSET;
        }

        /// <summary>
        /// Builds culling planes as if the camera stood at position with the guest's aspect ratio.
        /// The view is shifted by the gap between the real and guest positions. The projection's
        /// horizontal scale is multiplied by camera.aspect / aspect: a 16:9 camera (1.778) and a
        /// 4:3 guest (1.333) give a factor of about 1.33, which narrows the horizontal extent.
        /// </summary>
        internal static Plane[] GuestFrustum(Camera camera, Vector3 position, float aspect)
        {
            var view = camera.worldToCameraMatrix * Matrix4x4.Translate(camera.transform.position - position);
            var projection = camera.projectionMatrix;
            projection[0, 0] *= camera.aspect / aspect;
            var planes = GeometryUtility.CalculateFrustumPlanes(projection * view);
            // Moves every plane outward by 2 units, so objects just off the guest's screen still
            // count as inside.
            for (int i = 0; i < planes.Length; i++) planes[i].distance += 2f;
            return planes;
        }

        [HarmonyPatch(typeof(CameraController), "GetCoreCurrentBasePosition")]
        private static class HostFocus
        {
            private static bool Prefix(CameraController __instance, ref Vector2 __result)
            {
                // Only the main camera controller of an active host is redirected; returning true
                // runs the native base-position code.
                if (!ActiveHost || __instance != GameManager.Instance.MainCameraController) return true;
                var player = GameManager.Instance.PrimaryPlayer;
                if (player == null) return true;
                // Centres the host camera on the primary player alone, honouring the player-one
                // override and the smooth-camera setting; returning false skips the native
                // calculation.
                __result = __instance.UseOverridePlayerOnePosition ? __instance.OverridePlayerOnePosition :
                    CameraController.SuperSmoothCamera ? player.SmoothedCameraCenter : player.CenterPosition;
                return false;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "CameraBoundsMovementRestrictor")]
        private static class SeparateScreenBounds
        {
            private static bool Prefix() { return !ActiveHost; }
        }

        [HarmonyPatch(typeof(DungeonDoorController), "CheckForPlayerCollision")]
        private static class SeparateDoorEntry
        {
            private static bool Prefix(DungeonDoorController __instance, SpeculativeRigidbody otherRigidbody, Vector2 normal)
            {
                // Only closed, unlocked, unsealed regular doors touched by a player are handled
                // here; everything else falls through to native collision.
                if (!ActiveHost || __instance.Mode != DungeonDoorController.DungeonDoorMode.REGULAR) return true;
                if (__instance.IsSealed || __instance.isLocked || __instance.IsOpen || otherRigidbody == null) return true;
                if (otherRigidbody.GetComponent<PlayerController>() == null) return true;
                foreach (var player in GameManager.Instance.AllPlayers)
                {
                    // If any living player is farther than 0.8 from the door, the door stays shut
                    // and the native handler is skipped.
                    if (player != null && !player.IsGhost && !player.healthHaver.IsDead && __instance.GetDistanceToPlayer(player.specRigidbody) > 0.8f) return false;
                }
                // A north-south door opens in the entry direction when the contact normal's y is
                // negative; an east-west door does so when its x is negative.
                bool entryDirection = (__instance.northSouth && normal.y < 0f) || (!__instance.northSouth && normal.x < 0f);
                __instance.Open(entryDirection);
                return false;
            }
        }

        /// <summary>Dynamic so absence of any concrete overload cannot prevent Harmony from installing this patch.</summary>
        [HarmonyPatch]
        private static class SealAfterBothEnter
        {
            /// <summary>
            /// Yields every instance method named SealRoom, public or non-public, so each overload
            /// gets the same prefix.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                var methods = typeof(RoomHandler).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (var method in methods)
                {
                    if (method.Name == "SealRoom") yield return method;
                }
            }

            /// <summary>
            /// Defers sealing only when at least one living player is inside and at least one is
            /// outside. With nobody inside or everybody inside, the native seal runs. The original
            /// method and its arguments are kept so TickEntry can call the same overload later.
            /// </summary>
            private static bool Prefix(RoomHandler __instance, MethodBase __originalMethod, object[] __args)
            {
                if (!ActiveHost) return true;
                bool anyEntered = false;
                bool allEntered = true;
                foreach (var player in GameManager.Instance.AllPlayers)
                {
                    if (player == null || player.IsGhost || player.healthHaver.IsDead) continue;
                    if (player.CurrentRoom == __instance) anyEntered = true; else allEntered = false;
                }
                if (!anyEntered || allEntered) return true;
                // A second seal request for a room already queued is dropped. Clone copies the
                // argument array, so the stored call doesn't share the array Harmony passed in.
                if (!pendingSeals.Exists(entry => entry.Room == __instance)) pendingSeals.Add(new DeferredSeal { Room = __instance, Method = __originalMethod, Args = (object[])__args.Clone() });
                return false;
            }
        }

        private sealed class DeferredSeal
        {
            internal RoomHandler Room;
            internal MethodBase Method;
            internal object[] Args;
        }
    }
}
