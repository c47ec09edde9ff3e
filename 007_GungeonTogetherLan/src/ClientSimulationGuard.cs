using System.Reflection;
using HarmonyLib;

namespace GungeonTogether.Lan;

// Once a LAN client is mirroring, native game code is no longer its authority.
// Keep one guard here so boss intros and the physics step do not run locally
// on a mirroring client.
internal static class ClientSimulationGuard
{
    private static readonly FieldInfo CurrentRoomField=
        AccessTools.Field(typeof(PlayerController),"m_currentRoom");
    private static readonly FieldInfo CurrentlyVisibleField=
        AccessTools.Field(typeof(Dungeonator.RoomHandler),"m_currentlyVisible");

    /// <summary>
    /// False whenever the plugin or its session is absent, so the patches below let native code run
    /// normally.
    /// </summary>
    private static bool Mirroring
    {
        get{var session=DungeonPlugin.Instance==null?null:DungeonPlugin.Instance.Session;
            return session!=null&&session.Mirroring;}
    }

    // Put a local placeholder player at a world position, keeping its depth; physics is skipped
    // while mirroring, so nothing simulates it from there.
    internal static void MovePlaceholder(PlayerController player,UnityEngine.Vector2 position)
    {
        if(player!=null)player.transform.position=new UnityEngine.Vector3(position.x,position.y,player.transform.position.z);
    }

    // Move the given player into a room by setting the native room fields directly,
    // then refresh visibility and occlusion for the old and new rooms.
    internal static void UpdatePlaceholderRoom(PlayerController player,Dungeonator.RoomHandler room)
    {
        // Does nothing for null input or when the player is already in that room.
        if(player==null||room==null||player.CurrentRoom==room)return;
        // Fails loudly if the private fields are missing, instead of leaving the player half
        // moved.
        if(CurrentRoomField==null||CurrentlyVisibleField==null)
            throw new System.MissingFieldException("The native client room fields are missing from this game build.");
        var old=player.CurrentRoom;
        CurrentRoomField.SetValue(player,room);
        if(old!=null)
        {
            CurrentlyVisibleField.SetValue(old,false);
            old.visibility=Dungeonator.RoomHandler.VisibilityStatus.VISITED;
        }
        CurrentlyVisibleField.SetValue(room,true);
        room.visibility=Dungeonator.RoomHandler.VisibilityStatus.CURRENT;
        if(Pixelator.Instance!=null)
        {
            var tile=player.transform.position.IntXY(VectorConversions.Round);
            // The old room fades partially, at 0.3, while the new room is fully revealed at 1,
            // both around the player's rounded tile.
            if(old!=null)Pixelator.Instance.ProcessOcclusionChange(tile,0.3f,old,false);
            Pixelator.Instance.ProcessOcclusionChange(tile,1f,room,false);
            Pixelator.Instance.ProcessRoomAdditionalExits(tile,room,false);
        }
    }

    [HarmonyPatch(typeof(GenericIntroDoer),"TriggerSequence")]
    private static class ClientBossIntro
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original, so boss intros run only when
        /// not mirroring.
        /// </summary>
        private static bool Prefix()=>!Mirroring;
    }

    [HarmonyPatch(typeof(PhysicsEngine),"LateUpdate")]
    private static class ClientPhysics
    {
        /// <summary>
        /// Skips the local physics step while mirroring.
        /// </summary>
        private static bool Prefix()=>!Mirroring;
    }
}
