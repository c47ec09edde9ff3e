// Stand-in for the game's damage kinds: the element of a hit and how it was dealt.
using System;

[Flags]
public enum CoreDamageTypes { None = 0, Void = 1, Magic = 2, Fire = 4, Ice = 8, Poison = 16, Water = 32, Electric = 64 }

public enum DamageCategory { Normal, DamageOverTime, Collision, Environment, Unstoppable }
