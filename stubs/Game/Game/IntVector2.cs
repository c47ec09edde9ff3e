// Stand-in for the game's integer grid vector: cell coordinates with the arithmetic the callers use.
using System;
using UnityEngine;

[Serializable]
public struct IntVector2 : IEquatable<IntVector2>
{
    public int x;
    public int y;
    public IntVector2(int x, int y) { this.x = x; this.y = y; }
    public static IntVector2 Zero { get { return new IntVector2(0, 0); } }
    public static IntVector2 One { get { return new IntVector2(1, 1); } }
    public static IntVector2 Up { get { return new IntVector2(0, 1); } }
    public static IntVector2 Right { get { return new IntVector2(1, 0); } }
    public static IntVector2 Down { get { return new IntVector2(0, -1); } }
    public static IntVector2 Left { get { return new IntVector2(-1, 0); } }
    public static IntVector2[] Cardinals { get { return new[] { Up, Right, Down, Left }; } }
    public int X { get { return x; } }
    public int Y { get { return y; } }
    public Vector2 ToVector2() { return new Vector2(x, y); }
    public Vector3 ToVector3() { return new Vector3(x, y, 0f); }
    public Vector3 ToVector3(float z) { return new Vector3(x, y, z); }
    public static IntVector2 operator +(IntVector2 a, IntVector2 b) { return new IntVector2(a.x + b.x, a.y + b.y); }
    public static IntVector2 operator -(IntVector2 a, IntVector2 b) { return new IntVector2(a.x - b.x, a.y - b.y); }
    public static IntVector2 operator *(IntVector2 a, int b) { return new IntVector2(a.x * b, a.y * b); }
    public static IntVector2 operator /(IntVector2 a, int b) { return new IntVector2(a.x / b, a.y / b); }
    public static bool operator ==(IntVector2 a, IntVector2 b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(IntVector2 a, IntVector2 b) { return !(a == b); }
    public bool Equals(IntVector2 other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is IntVector2 && Equals((IntVector2)obj); }
    public override int GetHashCode() { return (x * 397) ^ y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}
