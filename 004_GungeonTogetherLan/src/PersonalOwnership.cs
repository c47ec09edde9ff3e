using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>Marks a host-created object as belonging to exactly one runner.</summary>
    internal sealed class PersonalOwnership : MonoBehaviour
    {
        /// <summary>
        /// Index of the runner this object belongs to.
        /// </summary>
        internal int Owner;
    }

    internal sealed class PersonalShopStock : MonoBehaviour
    {
        internal int SoldMask;
    }
}
