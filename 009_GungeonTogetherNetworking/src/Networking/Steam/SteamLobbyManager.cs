/*
 * Tracks the set of remote Steam ids in the session; 0 and the local id are never added, and
 * duplicates collapse in the set. InLobby holds whenever at least one member is kept. Removing one
 * member closes the P2P session with it only if it was a member.
 */
using System.Collections.Generic;
using GungeonTogether.Systems.Logging;

namespace GungeonTogether.Networking.Steam
{
    /// <summary>
    /// The players this machine shares a session with. Leaving the lobby closes the P2P session
    /// with each of them.
    /// </summary>
    public class SteamLobbyManager
    {
        private static SteamLobbyManager _instance;
        public static SteamLobbyManager Instance { get { return _instance ?? (_instance = new SteamLobbyManager()); } }

        private readonly HashSet<ulong> _members = new HashSet<ulong>();

        public bool InLobby { get { return _members.Count > 0; } }

        public void AddMember(ulong steamId)
        {
            if (steamId != 0 && steamId != SteamReflectionHelper.GetLocalSteamId()) _members.Add(steamId);
        }

        public void RemoveMember(ulong steamId)
        {
            if (_members.Remove(steamId)) SteamReflectionHelper.CloseP2P(steamId);
        }

        public void LeaveLobby()
        {
            if (_members.Count == 0) return;
            foreach (ulong id in _members) SteamReflectionHelper.CloseP2P(id);
            // The count is logged before Clear empties the set.
            Debug.Info("[Steam] Left the lobby (" + _members.Count + " member(s)).");
            _members.Clear();
        }
    }
}
