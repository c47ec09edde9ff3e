/*
 * Binds Steamworks types by name across the loaded assemblies on first use and caches the methods
 * and the two send-mode enum values. Every public method calls Resolve first and returns a neutral
 * value (0, null or false) when binding failed. Binding is tried only once, so a failure lasts for
 * the whole process. Incoming packets are read into one shared, reusable buffer and copied out.
 */
using System;
using System.Reflection;
using GungeonTogether.Systems.Logging;

namespace GungeonTogether.Networking.Steam
{
    /// <summary>
    /// Reaches the Steam API that the game ships (Steamworks) by reflection, so this plugin has no
    /// compile-time tie to it: the local id, persona names and P2P packets between ids.
    /// </summary>
    public static class SteamReflectionHelper
    {
        /// <summary>
        /// Set before the attempt, so Resolve never retries; a null _steamIdType doubles as the
        /// failure flag.
        /// </summary>
        private static bool _resolved;
        private static Type _steamIdType;
        private static FieldInfo _steamIdValue;
        private static MethodInfo _init, _getSteamId, _getPersonaName, _getFriendPersonaName;
        private static MethodInfo _send, _available, _read, _close;
        private static object _reliable, _unreliable;
        private static ulong _localId;
        /// <summary>
        /// Starts at 64 KiB and only grows, so each read allocates just the copy handed back.
        /// </summary>
        private static byte[] _buffer = new byte[64 * 1024];

        private static Type FindType(string name)
        {
            // The first loaded assembly that defines the name wins.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name, false);
                if (type != null) return type;
            }
            return null;
        }

        private static bool Resolve()
        {
            if (_resolved) return _steamIdType != null;
            _resolved = true;
            try
            {
                _steamIdType = FindType("Steamworks.CSteamID");
                Type api = FindType("Steamworks.SteamAPI");
                Type user = FindType("Steamworks.SteamUser");
                Type friends = FindType("Steamworks.SteamFriends");
                Type networking = FindType("Steamworks.SteamNetworking");
                Type sendType = FindType("Steamworks.EP2PSend");
                // SteamAPI and SteamFriends are optional: without the first Init is skipped, and
                // without the second player names come back null.
                if (_steamIdType == null || user == null || networking == null || sendType == null)
                {
                    _steamIdType = null;
                    Debug.LogError("[Steam] Steamworks was not found; the session cannot reach other players.");
                    return false;
                }
                _steamIdValue = _steamIdType.GetField("m_SteamID");
                _init = api != null ? api.GetMethod("Init", Type.EmptyTypes) : null;
                _getSteamId = user.GetMethod("GetSteamID", Type.EmptyTypes);
                _getPersonaName = friends != null ? friends.GetMethod("GetPersonaName", Type.EmptyTypes) : null;
                _getFriendPersonaName = friends != null ? friends.GetMethod("GetFriendPersonaName", new[] { _steamIdType }) : null;
                _send = networking.GetMethod("SendP2PPacket");
                _available = networking.GetMethod("IsP2PPacketAvailable");
                _read = networking.GetMethod("ReadP2PPacket");
                _close = networking.GetMethod("CloseP2PSessionWithUser");
                _reliable = Enum.Parse(sendType, "k_EP2PSendReliable");
                _unreliable = Enum.Parse(sendType, "k_EP2PSendUnreliable");
                // Init runs at most once, here; its result is not checked.
                if (_init != null) _init.Invoke(null, null);
                return true;
            }
            catch (Exception ex)
            {
                _steamIdType = null;
                Debug.LogError("[Steam] Could not bind Steamworks: " + ex.Message);
                return false;
            }
        }

        private static object ToSteamId(ulong id) { return Activator.CreateInstance(_steamIdType, id); }
        private static ulong FromSteamId(object value) { return value == null ? 0UL : (ulong)_steamIdValue.GetValue(value); }

        /// <summary>This machine's Steam id; 0 when Steam cannot be reached.</summary>
        public static ulong GetLocalSteamId()
        {
            // Cached once nonzero; while Steam reports 0, each call asks it again.
            if (_localId != 0 || !Resolve()) return _localId;
            _localId = FromSteamId(_getSteamId.Invoke(null, null));
            return _localId;
        }

        public static string GetPlayerName(ulong steamId)
        {
            if (!Resolve()) return null;
            if (steamId == GetLocalSteamId())
                return _getPersonaName != null ? _getPersonaName.Invoke(null, null) as string : null;
            return _getFriendPersonaName != null ? _getFriendPersonaName.Invoke(null, new[] { ToSteamId(steamId) }) as string : null;
        }

        public static bool SendP2P(ulong target, byte[] data, bool reliable)
        {
            if (!Resolve() || target == 0 || data == null) return false;
            // Arguments in Steamworks order: target id, bytes, length as uint, send mode, channel
            // 0. The result is Steam's own success flag.
            return (bool)_send.Invoke(null, new[] { ToSteamId(target), data, (object)(uint)data.Length, reliable ? _reliable : _unreliable, (object)0 });
        }

        /// <summary>Takes the next P2P packet that arrived, if any.</summary>
        public static bool TryReadP2P(out ulong sender, out byte[] data)
        {
            sender = 0;
            data = null;
            if (!Resolve()) return false;
            // Holds the out arguments (size, channel 0); reflection writes out values back into
            // this array, so probe[0] holds the size after the call.
            object[] probe = { 0u, 0 };
            if (!(bool)_available.Invoke(null, probe)) return false;
            uint size = (uint)probe[0];
            // Example: a 100000-byte packet replaces the 65536-byte buffer with a 100000-byte one,
            // which is kept for later reads.
            if (_buffer.Length < size) _buffer = new byte[size];
            object[] args = { _buffer, (uint)_buffer.Length, 0u, null, 0 };
            if (!(bool)_read.Invoke(null, args)) return false;
            // After the call, args[2] holds the bytes read and args[3] the sender's CSteamID.
            uint read = (uint)args[2];
            sender = FromSteamId(args[3]);
            // Copied out, so the caller keeps its data after the next read reuses the buffer.
            data = new byte[read];
            Buffer.BlockCopy(_buffer, 0, data, 0, (int)read);
            return true;
        }

        public static void CloseP2P(ulong target)
        {
            // Skipped for id 0 and when the close method was not found.
            if (Resolve() && _close != null && target != 0) _close.Invoke(null, new[] { ToSteamId(target) });
        }
    }
}
