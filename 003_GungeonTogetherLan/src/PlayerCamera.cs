/*
 * Supplies a second player's camera position and view frustum, and adds Harmony prefixes that take
 * effect only while this machine hosts a running session that is not loading a level. While
 * active, the main camera follows the primary player alone, the player is no longer held inside
 * shared camera bounds, and standard doors open as soon as a player touches them.
 */
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan {
    internal static class PlayerCamera {
        internal static Vector3 GuestPosition(CameraController controller, PlayerController player) {
            if (player == null || controller.ManualControl) {
                return controller.Camera.transform.position;
            }
            return (controller.UseOverridePlayerTwoPosition ? controller.OverridePlayerTwoPosition : player.CenterPosition)
                .ToVector3ZUp(controller.CurrentZOffset) + controller.FINAL_CAMERA_POSITION_OFFSET;
        }

        /// <summary>
        /// Builds culling planes for a view centred on position with the given aspect, reusing this
        /// camera's projection.
        /// </summary>
        internal static Plane[] GuestFrustum(Camera camera, Vector3 position, float aspect) {
            // Translating by the camera-to-guest offset moves the world so the guest position sits
            // where this camera is.
            Matrix4x4 view = camera.worldToCameraMatrix * Matrix4x4.Translate(camera.transform.position - position);
            Matrix4x4 projection = camera.projectionMatrix;
            // Rescales the horizontal projection term to the guest's aspect; with a 16:9 host
            // (1.778) and a 4:3 guest (1.333) it is multiplied by 1.333, which gives a narrower
            // view.
            projection[0, 0] *= camera.aspect / aspect;
            Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(projection * view);
            for (int i = 0; i < frustum.Length; i++) {
                // Unity's frustum planes face inward, so adding 2 to each distance pushes every
                // plane outward by 2 units and leaves a margin.
                frustum[i].distance += 2f;
            }
            return frustum;
        }

        private static DungeonSession Session {
            get {
                return DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session;
            }
        }

        private static bool ActiveHost {
            get {
                DungeonSession session = Session;
                GameManager manager = GameManager.Instance;
                return session != null && session.IsHost && session.Phase == DungeonSession.RunPhase.Running && !manager.IsLoadingLevel;
            }
        }

        [HarmonyPatch(typeof(CameraController), "GetCoreCurrentBasePosition")]
        private static class HostFocus {
            /// <summary>
            /// Returning false skips the native method and uses __result; other cameras, inactive
            /// sessions or a missing host fall through to the original.
            /// </summary>
            private static bool Prefix(CameraController __instance, ref Vector2 __result) {
                GameManager manager = GameManager.Instance;
                if (!ActiveHost || __instance != manager.MainCameraController) {
                    return true;
                }
                PlayerController host = manager.PrimaryPlayer;
                if (host == null) {
                    return true;
                }
                __result = __instance.UseOverridePlayerOnePosition
                    ? __instance.OverridePlayerOnePosition
                    : CameraController.SuperSmoothCamera ? host.SmoothedCameraCenter : host.CenterPosition;
                return false;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "CameraBoundsMovementRestrictor")]
        private static class SeparateScreenBounds {
            /// <summary>
            /// While the host is active the native restrictor never runs, so players are not held
            /// inside shared camera bounds.
            /// </summary>
            private static bool Prefix() {
                return !ActiveHost;
            }
        }

        [HarmonyPatch(typeof(DungeonDoorController), "CheckForPlayerCollision")]
        private static class SeparateDoorEntry {
            private static bool Prefix(DungeonDoorController __instance, SpeculativeRigidbody otherRigidbody, Vector2 normal) {
                if (!ActiveHost || __instance.Mode != DungeonDoorController.DungeonDoorMode.STANDARD) {
                    return true;
                }
                if (__instance.IsSealed || __instance.isLocked || __instance.IsOpen || otherRigidbody == null || otherRigidbody.GetComponent<PlayerController>() == null) {
                    return true;
                }
                // The collision normal picks the direction to open: the y sign for north-south
                // doors, the x sign for others.
                bool entryNorth = (__instance.northSouth && normal.y < 0f) || (!__instance.northSouth && normal.x < 0f);
                __instance.Open(entryNorth);
                return false;
            }
        }
    }
}
