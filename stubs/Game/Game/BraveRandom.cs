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

    /// <summary>A value in [min, max) from the generation stream.</summary>
    public static int GenerationRandomRange(int min, int max) { return max <= min ? min : m_generationRandom.Next(min, max); }

    public static float GenerationRandomRange(float min, float max) { return min + (float)m_generationRandom.NextDouble() * (max - min); }
}
