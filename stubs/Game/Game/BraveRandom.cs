// Stand-in for the game's random sources: a seeded generation stream for level building and the engine's random for everything else.
using UnityEngine;

public static class BraveRandom
{
    private static System.Random m_generationRandom = new System.Random();
    public static bool IgnoreGenerationDifferentiator;
    /// <summary>Added to the seed unless IgnoreGenerationDifferentiator is set, so run and generation streams differ.</summary>
    public static int GenerationDifferentiator = 0;

    public static void InitializeWithSeed(int seed)
    {
        m_generationRandom = new System.Random(seed + (IgnoreGenerationDifferentiator ? 0 : GenerationDifferentiator));
    }

    public static void InitializeRandom() { m_generationRandom = new System.Random(); }

    /// <summary>A value in [0, 1) from the generation stream.</summary>
    public static float GenerationRandomValue() { return (float)m_generationRandom.NextDouble(); }

    /// <summary>A value in [min, max) from the generation stream.</summary>
    public static int GenerationRandomRange(int min, int max) { return max <= min ? min : m_generationRandom.Next(min, max); }

    public static float GenerationRandomRange(float min, float max) { return min + (float)m_generationRandom.NextDouble() * (max - min); }

    public static float RandomValue() { return Random.value; }

    public static int RandomRange(int min, int max) { return Random.Range(min, max); }

    public static float RandomRange(float min, float max) { return Random.Range(min, max); }
}
