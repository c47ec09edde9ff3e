// Stand-in for the game's cursor: hides the hardware cursor and draws its own at the mouse, confining the mouse to the window while focused.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCursorController : MonoBehaviour
{
    public Vector2 DrawnAt { get; private set; }
    public bool Clipped { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Cursor.visible = false;
        ToggleClip(Application.isFocused);
    }

    /// <summary>The game's cursor sits where the mouse is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DrawCursor()
    {
        DrawnAt = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ToggleClip(bool clip)
    {
        Clipped = clip;
        Cursor.lockState = clip ? CursorLockMode.Confined : CursorLockMode.None;
    }

    private void Update() { if (Clipped != Application.isFocused) ToggleClip(Application.isFocused); }

    private void OnGUI() { DrawCursor(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
    }
}
