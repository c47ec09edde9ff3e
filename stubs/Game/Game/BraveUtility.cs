// Stand-in for the game's utility statics: the global loading flag the level loader sets, and camera aspect upkeep.
using UnityEngine;

public static class BraveUtility
{
    /// <summary>True while the level loader is between scenes.</summary>
    public static bool isLoadingLevel;
}

public static class BraveCameraUtility
{
    /// <summary>The aspect the game renders at; wider or taller screens are letterboxed.</summary>
    public const float ASPECT = 16f / 9f;

    /// <summary>Sets the camera's viewport rect to the largest 16:9 area that fits the screen, centred.</summary>
    public static void MaintainCameraAspect(Camera camera)
    {
        if (camera == null || Screen.width <= 0 || Screen.height <= 0) return;
        float screen = (float)Screen.width / Screen.height;
        if (screen > ASPECT)
        {
            float width = ASPECT / screen;
            camera.rect = new Rect((1f - width) / 2f, 0f, width, 1f);
        }
        else
        {
            float height = screen / ASPECT;
            camera.rect = new Rect(0f, (1f - height) / 2f, 1f, height);
        }
    }
}
