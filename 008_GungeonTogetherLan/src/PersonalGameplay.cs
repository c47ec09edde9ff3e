/*
 * Marker components holding an owner number and a sold mask.
 */
using UnityEngine;

namespace GungeonTogether.Lan
{
    internal sealed class PersonalOwnership : MonoBehaviour { internal int Owner; }
    internal sealed class PersonalShopStock : MonoBehaviour { internal int SoldMask; }
}
