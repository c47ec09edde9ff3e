// Stand-in for the game's vector extension methods (XY, ToVector3ZUp, IntXY) and rounding modes.
using UnityEngine;

public enum VectorConversions { Round, Floor, Ceil }

public static class BraveExtensions
{
    public static Vector2 XY(this Vector3 v) { return new Vector2(v.x, v.y); }
    public static Vector3 ToVector3ZUp(this Vector2 v, float z) { return new Vector3(v.x, v.y, z); }
    public static Vector3 ToVector3ZUp(this Vector2 v) { return new Vector3(v.x, v.y, 0f); }
    public static IntVector2 IntXY(this Vector3 v, VectorConversions mode) { return new IntVector2(Convert(v.x, mode), Convert(v.y, mode)); }
    public static IntVector2 IntXY(this Vector3 v) { return v.IntXY(VectorConversions.Floor); }
    static int Convert(float value, VectorConversions mode)
    {
        return mode == VectorConversions.Round ? Mathf.RoundToInt(value) : mode == VectorConversions.Ceil ? Mathf.CeilToInt(value) : Mathf.FloorToInt(value);
    }
}
