// Stand-in for the game's resource cache: resources by name, as the game's loader holds them.
using UnityEngine;

public static class ResourceCache
{
    /// <summary>The resource of that name (a prefab), as the game's loader has it.</summary>
    public static Object Acquire(string resourceName)
    {
        return BraveResources.Load(resourceName, ".prefab");
    }
}
