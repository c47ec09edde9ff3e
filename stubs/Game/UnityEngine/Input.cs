// Stand-in for UnityEngine.Input: keys scripted by the host, each pressed for one frame; mouse position fixed by the host.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> queued = new HashSet<KeyCode>(), held = new HashSet<KeyCode>(), released = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => held.Count > 0;
        public static string inputString => "";

        internal static void Press(KeyCode[] keys) { foreach (KeyCode k in keys) queued.Add(k); }
        internal static void BeginFrame()
        {
            released.Clear();
            released.UnionWith(held);
            held.Clear();
            held.UnionWith(queued);
            queued.Clear();
            released.ExceptWith(held);
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => released.Contains(key);
        public static bool GetKey(string name) => TryKey(name, out KeyCode k) && GetKey(k);
        public static bool GetKeyDown(string name) => TryKey(name, out KeyCode k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => TryKey(name, out KeyCode k) && GetKeyUp(k);
        /// <summary>
        /// Unknown names give false here, while Unity throws an ArgumentException; spaces are
        /// removed and case is ignored, so "left shift" parses as LeftShift.
        /// </summary>
        static bool TryKey(string name, out KeyCode key) => System.Enum.TryParse(name.Replace(" ", ""), true, out key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => released.Contains(KeyCode.Mouse0 + button);
    }
}
