// Stand-in for the game's camera rig: follows the players' midpoint (or override positions) with the main orthographic camera.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CameraController : MonoBehaviour
{
    /// <summary>Half the world extent the shared co-op view shows.</summary>
    public const float SharedViewHalfWidth = 15f;
    public const float SharedViewHalfHeight = 8.5f;
    public static bool SuperSmoothCamera;

    public bool ManualControl;
    public bool UseOverridePlayerOnePosition;
    public Vector2 OverridePlayerOnePosition;
    public bool UseOverridePlayerTwoPosition;
    public Vector2 OverridePlayerTwoPosition;
    public float CurrentZOffset = -10f;
    public Vector3 FINAL_CAMERA_POSITION_OFFSET = Vector3.zero;
    private Camera m_camera;

    public Camera Camera
    {
        get
        {
            if (m_camera == null) m_camera = GetComponent<Camera>();
            return m_camera;
        }
    }

    private void Awake()
    {
        if (GetComponent<Camera>() == null) gameObject.AddComponent<Camera>();
        Camera.orthographic = true;
        Camera.orthographicSize = SharedViewHalfHeight;
        gameObject.tag = "MainCamera";
    }

    /// <summary>Where the camera centres: the players' midpoint, or the override positions when set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetCoreCurrentBasePosition()
    {
        GameManager manager = GameManager.Instance;
        PlayerController one = manager.PrimaryPlayer, two = manager.SecondaryPlayer;
        Vector2 first = UseOverridePlayerOnePosition ? OverridePlayerOnePosition : one != null ? (SuperSmoothCamera ? one.SmoothedCameraCenter : one.CenterPosition) : transform.position.XY();
        if (two == null || !two.gameObject.activeInHierarchy) return first;
        Vector2 second = UseOverridePlayerTwoPosition ? OverridePlayerTwoPosition : two.CenterPosition;
        return (first + second) / 2f;
    }

    /// <summary>Forget the players it follows; this camera reads them from the game manager each frame, so it holds none.</summary>
    public void ClearPlayerCache() { }

    private void LateUpdate()
    {
        if (ManualControl) return;
        transform.position = GetCoreCurrentBasePosition().ToVector3ZUp(CurrentZOffset) + FINAL_CAMERA_POSITION_OFFSET;
    }
}
