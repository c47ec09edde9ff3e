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
    public int X { get { return x; } }
    public int Y { get { return y; } }
    public Vector2 ToVector2() { return new Vector2(x, y); }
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
