// Stand-in for the game's store-platform layer: achievements and stats set locally and stored in one batch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class SteamPlatformInterface
{
    public static readonly SteamPlatformInterface Instance = new SteamPlatformInterface();
    private readonly HashSet<string> m_achievements = new HashSet<string>();
    private readonly HashSet<string> m_storedAchievements = new HashSet<string>();
    public int StoreCount { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAchievement(string achievement) { m_achievements.Add(achievement); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearAchievement(string achievement) { m_achievements.Remove(achievement); }

    /// <summary>Makes the set achievements the stored ones.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StoreStats()
    {
        m_storedAchievements.Clear();
        m_storedAchievements.UnionWith(m_achievements);
        StoreCount++;
    }
}
