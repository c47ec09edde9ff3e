// Stand-in for the game's pixel-perfect renderer: the damage vignette, room occlusion bookkeeping and the cameras rendering at the game's size.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

public class Pixelator : MonoBehaviour
{
    public static Pixelator Instance { get; private set; }

    public float vignettePower;
    public float damagedVignettePower = 0.5f;
    public List<Camera> slavedCameras = new List<Camera>();
    /// <summary>How revealed each room is (0 dark, 1 fully lit), as the occlusion pass last set it.</summary>
    public readonly Dictionary<RoomHandler, float> RoomOcclusion = new Dictionary<RoomHandler, float>();
    public readonly HashSet<IntVector2> RevealedExits = new HashSet<IntVector2>();
    public int RenderWidth { get; private set; }
    public int RenderHeight { get; private set; }
    private float m_damageFlash;

    private void Awake()
    {
        Instance = this;
        if (GetComponent<Camera>() == null) gameObject.AddComponent<Camera>();
        CheckSize();
    }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>Flashes the vignette for a hit; it fades back over half a second.</summary>
    public void HandleDamagedVignette(Vector2 damageDirection) { m_damageFlash = 0.5f; }

    public void SetVignettePower(float power) { vignettePower = power; }

    public float CurrentVignettePower { get { return vignettePower + (m_damageFlash > 0f ? damagedVignettePower * m_damageFlash * 2f : 0f); } }

    /// <summary>The vignette as text while it shows: its set power, and the flash of a hit.</summary>
    private void OnGUI() { if (CurrentVignettePower > 0f) GUI.Label(new Rect(0, 0, 300, 20), "Vignette " + vignettePower.ToString("0.00") + (m_damageFlash > 0f ? " · damage flash" : "")); }

    /// <summary>Records the room's new reveal level around a position.</summary>
    public void ProcessOcclusionChange(IntVector2 startPosition, float targetOcclusion, RoomHandler room, bool useFloodFill = true)
    {
        if (room == null) return;
        RoomOcclusion[room] = Mathf.Clamp01(targetOcclusion);
    }

    /// <summary>Marks the exit at a position of the room as revealed.</summary>
    public void ProcessRoomAdditionalExits(IntVector2 startPosition, RoomHandler room, bool useFloodFill = true)
    {
        if (room == null) return;
        RevealedExits.Add(startPosition);
        if (!RoomOcclusion.ContainsKey(room)) RoomOcclusion[room] = 0.3f;
    }

    /// <summary>Matches the render size to the screen at the game's aspect.</summary>
    private void CheckSize()
    {
        RenderWidth = Screen.width;
        RenderHeight = Mathf.RoundToInt(Screen.width / BraveCameraUtility.ASPECT);
    }

    private void Update()
    {
        if (m_damageFlash > 0f) m_damageFlash = Mathf.Max(0f, m_damageFlash - Time.unscaledDeltaTime);
        if (RenderWidth != Screen.width) CheckSize();
    }
}
