// Stand-in for the game's speech bubbles: one text box per speaking transform, shown at a world position and scaled away when cleared.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TextBoxManager : MonoBehaviour
{
    public enum BoxSlideOrientation { NO_ADJUSTMENT, FORCE_LEFT, FORCE_RIGHT }

    private static Dictionary<Transform, GameObject> extantTextBoxMap = new Dictionary<Transform, GameObject>();
    private Vector3 m_basePosition;
    private float m_scaleDownRemaining;

    public string Text { get; private set; }
    public string Style { get; private set; }
    public bool IsScalingDown { get { return m_scaleDownRemaining > 0f; } }

    public static bool HasTextBox(Transform parent) { GameObject box; return parent != null && extantTextBoxMap.TryGetValue(parent, out box) && box != null; }

    public static void ShowTextBox(Vector3 worldPosition, Transform parent, float duration, string text, string overrideAudioTag = "", bool instant = true)
    {
        ShowBoxInternal(worldPosition, parent, duration, text, "TextBox", 0.5f, overrideAudioTag, instant, BoxSlideOrientation.NO_ADJUSTMENT, false, false);
    }

    /// <summary>Shows (or replaces) the box of the speaker; a positive duration clears it after that time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowBoxInternal(Vector3 worldPosition, Transform parent, float duration, string text, string prefabName, float padding, string audioTag, bool instant, BoxSlideOrientation slideOrientation, bool showContinueText, bool useAlienLanguage)
    {
        // This stub builds a bare object and ignores padding, audio tag, instant, slide
        // orientation, continue text and alien language, whereas the game instantiates the prefab
        // named by prefabName and uses those settings.
        ClearTextBoxImmediate(parent);
        GameObject box = new GameObject("TextBox_" + prefabName);
        box.transform.position = worldPosition;
        TextBoxManager manager = box.AddComponent<TextBoxManager>();
        manager.m_basePosition = worldPosition;
        manager.Text = text;
        manager.Style = prefabName;
        if (parent != null) { box.transform.SetParent(parent, true); extantTextBoxMap[parent] = box; }
        if (duration > 0f) manager.StartCoroutine(manager.ClearAfter(parent, duration));
    }

    private System.Collections.IEnumerator ClearAfter(Transform parent, float duration)
    {
        float until = Time.time + duration;
        while (Time.time < until) yield return null;
        ClearTextBox(parent);
    }

    /// <summary>Starts the speaker's box scaling away; it is gone a moment later.</summary>
    public static void ClearTextBox(Transform parent)
    {
        GameObject box;
        if (parent == null || !extantTextBoxMap.TryGetValue(parent, out box)) return;
        extantTextBoxMap.Remove(parent);
        if (box == null) return;
        TextBoxManager manager = box.GetComponent<TextBoxManager>();
        if (manager != null) manager.m_scaleDownRemaining = 0.2f;
        Destroy(box, 0.2f);
    }

    public static void ClearTextBoxImmediate(Transform parent)
    {
        GameObject box;
        if (parent == null || !extantTextBoxMap.TryGetValue(parent, out box)) return;
        extantTextBoxMap.Remove(parent);
        if (box != null) Destroy(box);
    }

    private void Update() { if (m_scaleDownRemaining > 0f) m_scaleDownRemaining -= Time.deltaTime; }

    /// <summary>
    /// Here the box is only a fixed screen label of style and text, hidden while scaling down,
    /// unlike the game's world-space speech bubble.
    /// </summary>
    private void OnGUI() { if (!IsScalingDown) GUI.Label(new Rect(8, 60, 600, 20), Style + ": " + Text); }
}
