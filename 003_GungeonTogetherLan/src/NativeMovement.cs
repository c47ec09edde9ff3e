/*
 * Capture packs the second player's position, camera, collider size, speed and a prediction
 * permission into a PlayerMotion. ClipLead shortens a predicted lead so that it stays on floor
 * cells of the recorded room and clear of obstacle bodies. Two Harmony postfixes tie the session
 * to the game loop. One marks simulated input after the host handles the second player's input,
 * and the other calls AfterPhysics after each physics LateUpdate, on the host only.
 */
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace GungeonTogether.Lan
{
static class NativeMovement
{
    /// <summary>
    /// Null whenever the plugin instance is missing.
    /// </summary>
    static DungeonSession Session => DungeonPlugin.Instance == null ? null : DungeonPlugin.Instance.Session;

    internal static PlayerMotion Capture(int epoch, uint sequence, RemoteControls controls)
    {
        GameManager manager = GameManager.Instance;
        PlayerController player = manager.SecondaryPlayer;
        CameraController camera = manager.MainCameraController;
        // Returns null while the player, its stats, rigidbody, primary collider, camera controller
        // or camera is missing.
        if (player == null || player.stats == null || player.specRigidbody == null ||
            player.specRigidbody.PrimaryPixelCollider == null || camera == null || camera.Camera == null)
        {
            return null;
        }
        Vector3 cameraPosition = PlayerCamera.GuestPosition(camera, player);
        // Speed starts as the stat speed clamped to 0–100, and the velocity check below may
        // replace it. The camera counts as following only when neither manual control nor the
        // player-two position override is on.
        PlayerMotion motion = new PlayerMotion
        {
            Epoch = epoch, Sequence = sequence, SentAt = Time.realtimeSinceStartup,
            InputSequence = controls.SimulatedInputSequence,
            X = player.transform.position.x, Y = player.transform.position.y,
            CameraX = cameraPosition.x, CameraY = cameraPosition.y, CameraZ = cameraPosition.z,
            CameraSize = camera.Camera.orthographicSize,
            Speed = Mathf.Clamp(player.stats.MovementSpeed, 0f, 100f),
            CameraFollowsPlayer = !camera.ManualControl && !camera.UseOverridePlayerTwoPosition
        };
        // Without a current room, RoomX and RoomY keep their defaults and prediction stays off.
        if (player.CurrentRoom != null)
        {
            motion.RoomX = player.CurrentRoom.area.basePosition.x;
            motion.RoomY = player.CurrentRoom.area.basePosition.y;
        }
        // Offset from the transform to the collider center, which ClipLead adds back onto X and Y.
        Vector2 center = player.specRigidbody.UnitCenter - player.transform.position.XY();
        motion.FootX = center.x; motion.FootY = center.y;
        Vector2 size = player.specRigidbody.PrimaryPixelCollider.UnitDimensions;
        // Half extents are clamped to 0.01–3 units, so the probe box is never empty or huge.
        motion.HalfWidth = Mathf.Clamp(size.x / 2f, 0.01f, 3f);
        motion.HalfHeight = Mathf.Clamp(size.y / 2f, 0.01f, 3f);
        // Prediction is allowed only during plain, unpaused walking inside a room.
        motion.AllowPrediction = motion.CameraFollowsPlayer && !manager.IsPaused &&
            !player.IsDodgeRolling && !player.IsFalling && !player.IsGhost &&
            !player.healthHaver.IsDead && !player.IsInMinecart && !player.IsFlying &&
            !player.IsInputOverridden && player.CurrentInputState == PlayerInputState.AllInput &&
            player.CurrentRoom != null;

        // Prediction is accepted only while the control velocity and body
        // velocity agree.
        Vector2 requestedVelocity = new Vector2(controls.SimulatedMoveX, controls.SimulatedMoveY);
        Vector2 bodyVelocity = player.specRigidbody.Velocity;
        // Checked only when both speeds exceed 0.1. parallel is the body speed along the requested
        // direction per unit of input. The check fails if parallel is negative, above 1.6 times
        // the stat speed, or if the sideways part exceeds 0.25. For example, input (1,0) and body
        // (7,0.1) give 7 with 0.01 sideways; this passes when the stat speed is at least 4.375,
        // and Speed becomes 7.
        if (requestedVelocity.sqrMagnitude > 0.01f && bodyVelocity.sqrMagnitude > 0.01f)
        {
            float parallel = Vector2.Dot(bodyVelocity, requestedVelocity.normalized) / requestedVelocity.magnitude;
            if (parallel < 0f || parallel > motion.Speed * 1.6f ||
                (bodyVelocity - requestedVelocity.normalized * Vector2.Dot(bodyVelocity, requestedVelocity.normalized)).sqrMagnitude > 0.0625f)
                motion.AllowPrediction = false;
            else
                motion.Speed = Mathf.Clamp(parallel, 0f, 100f);
        }
        return motion;
    }

    // Step the lead in small samples; leaving the source room's floor or
    // touching an enabled non-player solid stops it at the last safe sample.
    internal static Vector2 ClipLead(PlayerMotion motion, Vector2 lead)
    {
        // A near-zero lead comes back as zero.
        if (lead.sqrMagnitude < 0.000001f) return Vector2.zero;
        DungeonData data = GameManager.Instance.Dungeon.data;
        Vector2 start = new Vector2(motion.X + motion.FootX, motion.Y + motion.FootY);
        // Uses at least one step, each at most 1/16 unit; a lead of 0.5 is checked in 8 samples of
        // 0.0625.
        int steps = Mathf.Max(1, Mathf.CeilToInt(lead.magnitude * 16f));
        Vector2 safe = Vector2.zero;
        int mask = CollisionMask.LayerToMask(CollisionLayer.HighObstacle, CollisionLayer.LowObstacle);
        for (int i = 1; i <= steps; i++)
        {
            Vector2 displacement = lead * (i / (float)steps);
            Vector2 target = start + displacement;
            Vector2 half = new Vector2(motion.HalfWidth, motion.HalfHeight);
            // Nine probes, at the corners, edge midpoints and center of the box, must each fall in
            // a valid floor cell whose room base position matches the recorded room.
            for (int ix = -1; ix <= 1; ix++)
                for (int iy = -1; iy <= 1; iy++)
                {
                    Vector2 probe = target + new Vector2(half.x * ix, half.y * iy);
                    IntVector2 cell = new IntVector2(Mathf.FloorToInt(probe.x), Mathf.FloorToInt(probe.y));
                    if (!data.CheckInBoundsAndValid(cell)) return safe;
                    CellData tile = data[cell];
                    if (tile.type != CellType.FLOOR || tile.parentRoom == null ||
                        tile.parentRoom.area.basePosition.x != motion.RoomX ||
                        tile.parentRoom.area.basePosition.y != motion.RoomY)
                        return safe;
                }
            // Any enabled, active, colliding body on an obstacle layer that is not a player ends
            // the walk.
            foreach (ICollidableObject candidate in PhysicsEngine.Instance.GetOverlappingCollidableObjects(
                target - half, target + half, false, true, mask, false))
            {
                SpeculativeRigidbody body = candidate as SpeculativeRigidbody;
                if (body != null && body.enabled && body.CollideWithOthers &&
                    body.gameObject.activeInHierarchy && body.GetComponent<PlayerController>() == null)
                    return safe;
            }
            // A sample that passes both checks becomes the new result, so a failure on the first
            // sample yields zero.
            safe = displacement;
        }
        return safe;
    }

    // Mark input once the host has handled it for the second player.
    [HarmonyPatch(typeof(PlayerController), "HandlePlayerInput")]
    static class AppliedInput
    {
        static void Postfix(PlayerController __instance)
        {
            DungeonSession current = Session;
            // Acts only on the host, while the run is in progress, for player index 1, and only
            // when controls exist.
            if (current != null && current.IsHost && current.Phase == DungeonSession.RunPhase.Running &&
                __instance.PlayerIDX == 1 && current.Controls != null)
                current.Controls.MarkSimulatedInput();
        }
    }

    [HarmonyPatch(typeof(PhysicsEngine), "LateUpdate")]
    static class AfterSimulation
    {
        static void Postfix()
        {
            DungeonSession current = Session;
            if (current != null && current.IsHost) current.AfterPhysics();
        }
    }
}
}
