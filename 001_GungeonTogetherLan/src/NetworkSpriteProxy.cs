/*
 * An empty Unity component with no fields or methods of its own.
 */
using UnityEngine;

namespace GungeonTogether.Lan
{
    internal sealed class NetworkSpriteProxy : MonoBehaviour {}
}
