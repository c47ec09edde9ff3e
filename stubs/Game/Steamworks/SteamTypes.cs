// Stand-in for Steamworks: the id type and send modes of Steam's P2P calls.
namespace Steamworks
{
    public struct CSteamID : System.IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public static readonly CSteamID Nil = new CSteamID(0);
        public CSteamID(ulong id) { m_SteamID = id; }
        /// <summary>
        /// Any nonzero id counts as valid here, unlike Steamworks, which also checks the account
        /// type and universe held in the id.
        /// </summary>
        public bool IsValid() { return m_SteamID != 0; }
        public bool Equals(CSteamID other) { return m_SteamID == other.m_SteamID; }
        public override bool Equals(object obj) { return obj is CSteamID other && Equals(other); }
        public override int GetHashCode() { return m_SteamID.GetHashCode(); }
        public override string ToString() { return m_SteamID.ToString(); }
        public static bool operator ==(CSteamID a, CSteamID b) { return a.m_SteamID == b.m_SteamID; }
        public static bool operator !=(CSteamID a, CSteamID b) { return a.m_SteamID != b.m_SteamID; }
        public static explicit operator ulong(CSteamID id) { return id.m_SteamID; }
    }

    public enum EP2PSend
    {
        k_EP2PSendUnreliable = 0,
        k_EP2PSendUnreliableNoDelay = 1,
        k_EP2PSendReliable = 2,
        k_EP2PSendReliableWithBuffering = 3
    }
}
