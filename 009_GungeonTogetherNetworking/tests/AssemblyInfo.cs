// The stand-in's world and the plugin's Instance fields are static: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class FreshGameRoot
{
    /// <summary>Each test run's in-process game gets a new game root, so no save of an earlier run is loaded.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Lay() { BepInEx.Paths.SetGameRoot(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gt009-test-" + System.Guid.NewGuid().ToString("N").Substring(0, 8))); }
}
