/*
 * Checks that a GUID string is null-free and either empty or 32 lowercase hex digits.
 */
namespace GungeonTogether.Lan
{
    internal static class EnemyAssetIdentity
    {
        internal static bool Valid(string guid)
        {
            if (guid == null) return false;
            if (guid.Length == 0) return true;
            if (guid.Length != 32) return false;
            foreach (char c in guid)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }
    }
}
