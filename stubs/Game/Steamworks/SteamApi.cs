// Stand-in for Steamworks' static API: init, the local user, persona names and P2P packets.
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        /// <summary>
        /// Always true, unlike Steamworks, whose Init fails when the Steam client isn't running.
        /// </summary>
        public static bool Init() { SteamBackend.Start(); return true; }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() { SteamBackend.Start(); return new CSteamID(SteamBackend.LocalId); }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() { SteamBackend.Start(); return SteamBackend.LocalName; }

        /// <summary>Like Steam, an unknown user's name is "[unknown]".</summary>
        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            return SteamBackend.NameOf(steamIDFriend.m_SteamID) ?? "[unknown]";
        }
    }

    public static class SteamNetworking
    {
        private static KeyValuePair<ulong, byte[]>? _next;

        /// <summary>
        /// Send type and channel are ignored here: packets always arrive, in order, on one shared
        /// queue, unlike Steam, which keeps channels apart and may drop unreliable sends.
        /// </summary>
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
        {
            return SteamBackend.Send(steamIDRemote.m_SteamID, pubData, (int)cubData);
        }

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
        {
            SteamBackend.Start();
            if (_next == null && SteamBackend.Inbox.TryDequeue(out var item)) _next = item;
            pcubMsgSize = _next.HasValue ? (uint)_next.Value.Value.Length : 0u;
            return _next.HasValue;
        }

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            pcubMsgSize = 0;
            psteamIDRemote = CSteamID.Nil;
            if (!IsP2PPacketAvailable(out uint size, nChannel) || pubDest == null || cubDest < size || pubDest.Length < size) return false;
            var item = _next.Value;
            _next = null;
            System.Buffer.BlockCopy(item.Value, 0, pubDest, 0, item.Value.Length);
            pcubMsgSize = size;
            psteamIDRemote = new CSteamID(item.Key);
            return true;
        }

        public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote)
        {
            SteamBackend.Close(steamIDRemote.m_SteamID);
            return true;
        }
    }
}
