// Stand-in for the game's time scaling: each source object holds its own multiplier and the engine's time scale is their product.
using System.Collections.Generic;
using UnityEngine;

public static class BraveTime
{
    private static readonly Dictionary<GameObject, float> multipliers = new Dictionary<GameObject, float>();

    public static float DeltaTime { get { return Time.deltaTime; } }

    public static void SetTimeScaleMultiplier(float multiplier, GameObject source)
    {
        if (source == null) return;
        multipliers[source] = multiplier;
        Apply();
    }

    private static void Apply()
    {
        float scale = 1f;
        List<GameObject> gone = new List<GameObject>();
        foreach (KeyValuePair<GameObject, float> pair in multipliers)
            if (pair.Key == null) gone.Add(pair.Key); else scale *= pair.Value;
        foreach (GameObject key in gone) multipliers.Remove(key);
        Time.timeScale = scale;
    }
}
