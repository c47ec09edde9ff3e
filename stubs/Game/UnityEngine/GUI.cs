// Stand-in for UnityEngine IMGUI (GUI, GUILayout, GUIUtility): draws nothing, records each frame's controls as text lines and answers scripted clicks and typing.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin skinValue;
        public static GUISkin skin { get => skinValue ?? (skinValue = new GUISkin()); set => skinValue = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // The transcript of one frame; buttons drawn without text take the caption of a label drawn over the same rect.
        internal static class Recorder
        {
            public static readonly List<string> Clicks = new List<string>();
            public static readonly Dictionary<int, string> Texts = new Dictionary<int, string>();
            public static List<string> Lines = new List<string>();
            public static bool Changed;
            static List<string> current = new List<string>();
            static Dictionary<Rect, string> captions = new Dictionary<Rect, string>(), nextCaptions = new Dictionary<Rect, string>();
            static int indent, textFields, lastButtonLine = -1;
            static Rect lastButtonRect;
            static List<string> row;

            public static void BeginFrame()
            {
                current = new List<string>(); indent = 0; textFields = 0; lastButtonLine = -1; row = null;
                nextCaptions = new Dictionary<Rect, string>();
                // One Repaint event is made per frame, whereas Unity calls OnGUI once per event,
                // including Layout, mouse and key events, and its GUI.Button returns true only on
                // the mouse-up event; here buttons report scripted clicks during this single
                // Repaint pass.
                Event.current = new Event { type = EventType.Repaint, mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) };
            }
            public static void BeginBehaviour() { indent = 0; row = null; enabled = true; color = Color.white; backgroundColor = Color.white; matrix = Matrix4x4.identity; }
            public static void EndFrame()
            {
                Event.current = null;
                captions = nextCaptions;
                Changed = !SameLines(current, Lines);
                Lines = current;
            }
            static bool SameLines(List<string> a, List<string> b) { if (a.Count != b.Count) return false; for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false; return true; }

            public static string Plain(string text) => Regex.Replace(text ?? "", "<[^<>]+>", "").Trim();
            static void Add(string line)
            {
                if (row != null) { row.Add(line); return; }
                current.Add(new string(' ', indent * 2) + line.Replace("\n", "\n" + new string(' ', indent * 2 + 2)));
            }
            public static void Indent(int delta) => indent = Math.Max(0, indent + delta);
            public static void BeginRow() { if (row == null) row = new List<string>(); else row.Add("("); }
            public static void EndRow()
            {
                if (row == null) return;
                List<string> done = row; row = null;
                if (done.Count > 0) Add(string.Join(" | ", done));
            }

            public static void Window(int id, Rect r, string title) => Add("Window " + id + (Plain(title).Length > 0 ? " \"" + Plain(title) + "\"" : "") + " at " + (int)r.x + "," + (int)r.y + " " + (int)r.width + "x" + (int)r.height);
            public static void Label(Rect? r, string text, string kind = "Label")
            {
                string plain = Plain(text);
                if (plain.Length == 0) return;
                if (r.HasValue && lastButtonLine >= 0 && lastButtonLine == current.Count - 1 && r.Value == lastButtonRect && row == null)
                {
                    current[lastButtonLine] = current[lastButtonLine].Replace("Button []", "Button [" + plain + "]");
                    nextCaptions[lastButtonRect] = plain;
                    lastButtonLine = -1;
                    return;
                }
                Add(kind + ": " + plain);
            }
            public static bool Button(Rect? r, string text)
            {
                string caption = Plain(text);
                if (caption.Length == 0 && r.HasValue) captions.TryGetValue(r.Value, out caption);
                caption = caption ?? "";
                Add("Button [" + (Plain(text).Length > 0 ? caption : "") + "]" + (enabled ? "" : " (disabled)"));
                if (r.HasValue && row == null) { lastButtonLine = current.Count - 1; lastButtonRect = r.Value; } else lastButtonLine = -1;
                if (!enabled || caption.Length == 0) return false;
                int at = Clicks.FindIndex(c => c == caption);
                if (at < 0) at = Clicks.FindIndex(c => string.Equals(Plain(c), caption, StringComparison.OrdinalIgnoreCase));
                if (at < 0) return false;
                Clicks.RemoveAt(at);
                return true;
            }
            public static string TextField(string text, int maxLength)
            {
                int n = ++textFields;
                if (enabled && Texts.TryGetValue(n, out string typed))
                {
                    Texts.Remove(n);
                    text = maxLength > 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
                }
                text = text ?? "";
                Add("TextField #" + n + ": " + text + (enabled ? "" : " (disabled)"));
                lastButtonLine = -1;
                return text;
            }
        }

        public static void Label(Rect position, string text) => Recorder.Label(position, text);
        /// <summary>
        /// Styles are accepted but ignored in this stub, which records only the plain text; Unity
        /// uses the style to lay out and draw the control.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Recorder.Label(position, text);
        public static void Label(Rect position, GUIContent content) => Recorder.Label(position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Recorder.Label(position, content?.text);
        public static void Label(Rect position, Texture image) { }
        public static void Box(Rect position, string text) => Recorder.Label(position, text, "Box");
        public static void Box(Rect position, string text, GUIStyle style) => Recorder.Label(position, text, "Box");
        public static void Box(Rect position, GUIContent content) => Recorder.Label(position, content?.text, "Box");
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Recorder.Label(position, content?.text, "Box");
        public static bool Button(Rect position, string text) => Recorder.Button(position, text);
        public static bool Button(Rect position, string text, GUIStyle style) => Recorder.Button(position, text);
        public static bool Button(Rect position, GUIContent content) => Recorder.Button(position, content?.text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Recorder.Button(position, content?.text);
        /// <summary>
        /// An image button has no text here, so it takes its caption only from a label drawn over
        /// the same rect on the previous frame, and without one it never reports a click; Unity's
        /// image button is clickable regardless.
        /// </summary>
        public static bool Button(Rect position, Texture image) => Recorder.Button(position, "");
        public static bool Button(Rect position, Texture image, GUIStyle style) => Recorder.Button(position, "");
        public static string TextField(Rect position, string text) => Recorder.TextField(text, -1);
        public static string TextField(Rect position, string text, int maxLength) => Recorder.TextField(text, maxLength);
        public static string TextField(Rect position, string text, GUIStyle style) => Recorder.TextField(text, -1);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Recorder.TextField(text, maxLength);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content?.text, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) => Window(id, clientRect, func, content?.text, style);
        /// <summary>The window's contents are drawn at once, indented under its line; windows do not move.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Recorder.Window(id, clientRect, text);
            Recorder.Indent(1);
            Matrix4x4 saved = matrix;
            try { func(id); }
            finally { matrix = saved; Recorder.EndRow(); Recorder.Indent(-1); }
            return clientRect;
        }
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind; internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Layout options such as Width and Height, and any style, are ignored here, so they change
        /// neither the recorded line nor any size; Unity uses them to size the control.
        /// </summary>
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Recorder.Label(null, text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Recorder.Label(null, text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Recorder.Label(null, content?.text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Recorder.Label(null, content?.text);
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Recorder.Button(null, text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Recorder.Button(null, text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.Recorder.Button(null, content?.text);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Recorder.Button(null, content?.text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Recorder.TextField(text, -1);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.Recorder.TextField(text, maxLength);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Recorder.TextField(text, -1);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUI.Recorder.TextField(text, maxLength);
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.Recorder.BeginRow();
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUI.Recorder.BeginRow();
        public static void EndHorizontal() => GUI.Recorder.EndRow();
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Only GUI.matrix changes, and the recorder never reads it, so rotated controls are
        /// recorded as if unrotated; in Unity the matrix rotates what is drawn.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) =>
            GUI.matrix = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-pivotPoint, Quaternion.identity, Vector3.one) * GUI.matrix;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        public int button { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type <= EventType.MouseDrag;
        public void Use() => type = EventType.Used;
    }
}
