/*
 * Builds the second player's movement snapshot and bounds how far a predicted lead may move it.
 * Capture reads SecondaryPlayer's position, camera, foot offset, footprint and speed into a
 * PlayerMotion. It also decides whether prediction is allowed, from the player's state and from
 * how well the observed velocity matches the simulated input. ClipLead walks a lead in 1/16-unit
 * steps against dungeon cells and obstacle colliders, treating doors NativeInterface reports as
 * open as passable. Two Harmony postfixes on the host tell the session when player index 1 has
 * handled its input and when physics has finished its LateUpdate.
 */
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>Captures the guest runner's movement state so the remote side can predict it.</summary>
    internal static class NativeMovement
    {
        /// <summary>
        /// Null when the plugin instance is absent, which makes both patches below do nothing.
        /// </summary>
        private static DungeonSession Session { get { return DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session; } }

        internal static PlayerMotion Capture(int epoch, uint sequence, RemoteControls controls)
        {
            var gm = GameManager.Instance;
            var player = gm.SecondaryPlayer;
            var cameraController = gm.MainCameraController;
            // Returns null whenever the player, its stats, its rigidbody or collider, or the
            // camera is missing, so callers must handle a missing snapshot.
            if (player == null || player.stats == null || player.specRigidbody == null ||
                player.specRigidbody.PrimaryPixelCollider == null || cameraController == null || cameraController.Camera == null)
                return null;
            Vector3 cameraPosition = PlayerCamera.GuestPosition(cameraController, player);
            // Speed starts as the stat value clamped to 0..100. The camera only counts as
            // following the player when it is neither manually controlled nor using the player-two
            // override position.
            var motion = new PlayerMotion
            {
                Epoch = epoch,
                Sequence = sequence,
                SentAt = Time.realtimeSinceStartup,
                InputSequence = controls.SimulatedInputSequence,
                X = player.transform.position.x,
                Y = player.transform.position.y,
                CameraX = cameraPosition.x,
                CameraY = cameraPosition.y,
                CameraZ = cameraPosition.z,
                CameraSize = cameraController.Camera.orthographicSize,
                Speed = Mathf.Clamp(player.stats.MovementSpeed, 0f, 100f),
                CameraFollowsPlayer = !cameraController.ManualControl && !cameraController.UseOverridePlayerTwoPosition,
            };
            if (player.CurrentRoom != null)
            {
                motion.RoomX = player.CurrentRoom.area.basePosition.x;
                motion.RoomY = player.CurrentRoom.area.basePosition.y;
            }
            // Offset from the transform to the rigidbody centre. The receiver rebuilds the foot
            // centre as X + FootX, Y + FootY, which is the origin ClipLead starts from.
            Vector2 footOffset = player.specRigidbody.UnitCenter - player.transform.position.XY();
            motion.FootX = footOffset.x;
            motion.FootY = footOffset.y;
            Vector2 footprint = player.specRigidbody.PrimaryPixelCollider.UnitDimensions;
            // Half extents are clamped to 0.01..3, so a degenerate or huge collider still gives a
            // usable box for ClipLead.
            motion.HalfWidth = Mathf.Clamp(footprint.x / 2f, .01f, 3f);
            motion.HalfHeight = Mathf.Clamp(footprint.y / 2f, .01f, 3f);
            // Prediction needs a following camera, an unpaused game and a player with full input
            // in a room. Rolling, falling, ghost, dead, minecart, flying and overridden states
            // each turn it off.
            motion.AllowPrediction = motion.CameraFollowsPlayer && !gm.IsPaused && !player.IsDodgeRolling && !player.IsFalling && !player.IsGhost &&
                                    !player.healthHaver.IsDead && !player.IsInMinecart && !player.IsFlying && !player.IsInputOverridden &&
                                    player.CurrentInputState == PlayerInputState.AllowAllInput && player.CurrentRoom != null;
            var requested = new Vector2(controls.SimulatedMoveX, controls.SimulatedMoveY);
            var velocity = player.specRigidbody.Velocity;
            // Use the observed velocity as the predicted speed, but only while it follows the pressed direction.
            if (requested.sqrMagnitude > .01f && velocity.sqrMagnitude > .01f)
            {
                // projected is the velocity along the input direction per unit of input. For
                // example, input (0.5, 0) with velocity (3, 0.1) gives 3 / 0.5 = 6, and a sideways
                // part of 0.1 squared, 0.01, which is under 0.0625. With a stat speed of 5, 6 ≤ 8,
                // so Speed becomes 6. Moving backwards, exceeding 1.6 times the stat speed, or
                // drifting sideways more than 0.25 turns prediction off.
                float projected = Vector2.Dot(velocity, requested.normalized) / requested.magnitude;
                var tangential = velocity - requested.normalized * Vector2.Dot(velocity, requested.normalized);
                if (projected < 0f || projected > motion.Speed * 1.6f || tangential.sqrMagnitude > .0625f)
                    motion.AllowPrediction = false;
                else
                    motion.Speed = Mathf.Clamp(projected, 0f, 100f);
            }
            return motion;
        }

        /// <summary>Steps the lead in 1/16 units, checking the footprint's corners and obstacles, and stops before the first blocked step.</summary>
        internal static Vector2 ClipLead(PlayerMotion motion, Vector2 lead)
        {
            // Leads shorter than 0.001 units return zero without touching the dungeon data.
            if (lead.sqrMagnitude < .000001f)
                return Vector2.zero;
            var data = GameManager.Instance.Dungeon.data;
            var origin = new Vector2(motion.X + motion.FootX, motion.Y + motion.FootY);
            // One step per 1/16 unit, rounded up, with at least one step. For example, a lead of
            // (0.5, 0) gives 8 steps of 0.0625 each.
            int steps = Mathf.Max(1, Mathf.CeilToInt(lead.magnitude * 16f));
            Vector2 accepted = Vector2.zero;
            int mask = CollisionMask.LayerToMask(CollisionLayer.LowObstacle, CollisionLayer.HighObstacle);
            for (int step = 1; step <= steps; step++)
            {
                Vector2 delta = lead * (step / (float)steps);
                Vector2 next = origin + delta;
                Vector2 extents = new Vector2(motion.HalfWidth, motion.HalfHeight);
                // Checks nine points of the footprint box at the candidate position: four corners,
                // four edge midpoints and the centre.
                for (int sx = -1; sx <= 1; sx++)
                    for (int sy = -1; sy <= 1; sy++)
                    {
                        var point = next + new Vector2(extents.x * sx, extents.y * sy);
                        var cell = new IntVector2(Mathf.FloorToInt(point.x), Mathf.FloorToInt(point.y));
                        // Any point outside the grid, on a non-floor cell or on a cell without a
                        // parent room ends the walk at the last accepted step.
                        if (!data.CheckInBoundsAndValid(cell))
                            return accepted;
                        var square = data[cell];
                        if (square.type != CellType.FLOOR || square.parentRoom == null)
                            return accepted;
                    }
                // Any overlapping low or high obstacle collider also ends the walk, unless it is
                // disabled, does not collide with others, is inactive, belongs to a player, or is
                // a door the last snapshot marked open.
                foreach (var obstacle in PhysicsEngine.Instance.GetOverlappingCollidableObjects(
                    next - extents, next + extents, false, true, mask, false))
                {
                    var body = obstacle as SpeculativeRigidbody;
                    if (body != null && body.enabled && body.CollideWithOthers && body.gameObject.activeInHierarchy &&
                        body.GetComponent<PlayerController>() == null && !NativeInterface.OpenDoorCollider(body))
                        return accepted;
                }
                // Recorded only after every check passes, so the result is zero when the very
                // first step is blocked.
                accepted = delta;
            }
            return accepted;
        }

        /// <summary>On the host, marks the guest's input as consumed once the second player has handled it.</summary>
        [HarmonyPatch(typeof(PlayerController), "HandlePlayerInput")]
        private static class AppliedInput
        {
            /// <summary>
            /// Runs only on the host while the run is in progress, and only for the player at index
            /// 1.
            /// </summary>
            private static void Postfix(PlayerController __instance)
            {
                var session = Session;
                if (session != null && session.IsHost && session.Phase == DungeonSession.RunPhase.Running &&
                    __instance.PlayerIDX == 1 && session.Controls != null)
                    session.Controls.MarkSimulatedInput();
            }
        }

        /// <summary>On the host, runs after the physics engine's LateUpdate.</summary>
        [HarmonyPatch(typeof(PhysicsEngine), "LateUpdate")]
        private static class AfterSimulation
        {
            /// <summary>
            /// Lets the host session run its after-physics work once per physics LateUpdate.
            /// </summary>
            private static void Postfix()
            {
                var session = Session;
                if (session != null && session.IsHost) session.AfterPhysics();
            }
        }
    }
}
