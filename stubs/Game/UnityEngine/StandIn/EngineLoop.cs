// Stand-in for the engine's player loop: object registry, Unity messages by reflection, frame phases, coroutines and destruction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class EngineLoop
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<KeyValuePair<Object, float>> delayedDestroys = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string, int), MethodInfo> messages = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>Set by Application.Quit; the host ends its loop when it sees it.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>Live GameObjects in creation order.</summary>
        public static IEnumerable<GameObject> Objects => objects.Where(o => o.InScene).ToArray();

        /// <summary>A prefab: a GameObject outside the scene, as an asset is. Its components get no messages and scene searches skip it
        /// (Resources.FindObjectsOfTypeAll finds it); Instantiate makes live copies. Mark it before adding components.</summary>
        public static GameObject NewPrefab(string name) { var go = new GameObject(name); MarkPrefab(go); return go; }
        public static void MarkPrefab(GameObject go) { if (go.activeInHierarchy) Deactivate(go); go.isPrefab = true; }
        /// <summary>Lines drawn by IMGUI in the last frame, and whether they differ from the frame before.</summary>
        public static IReadOnlyList<string> GuiLines => GUI.Recorder.Lines;
        public static bool GuiChanged => GUI.Recorder.Changed;

        /// <summary>Scripted input for the next frame: keys held for that one frame, a button label to click, text for the Nth text field (1-based).</summary>
        public static void PressKeys(params KeyCode[] keys) => Input.Press(keys);
        public static void Click(string label) => GUI.Recorder.Clicks.Add(label);
        public static void Type(int field, string text) => GUI.Recorder.Texts[field] = text;
        public static void SetFocus(bool focused)
        {
            Application.focused = focused;
            foreach (MonoBehaviour mb in behaviours.ToArray()) if (mb.isActiveAndEnabled) Send(mb, "OnApplicationFocus", focused);
        }

        /// <summary>Runs one frame: Start, Update, coroutines, LateUpdate, OnGUI, end-of-frame coroutines, then destruction.
        /// An unfocused player that may not run in the background does not tick at all until focus returns.</summary>
        public static void Frame()
        {
            if (!Application.focused && !Application.runInBackground) return;
            Time.BeginFrame();
            Input.BeginFrame();
            SceneManagement.SceneManager.BeginFrame();
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; Call(mb, "Start"); }
            foreach (MonoBehaviour mb in behaviours.ToArray()) if (mb.started && mb.isActiveAndEnabled) Call(mb, "Update");
            StepCoroutines(Coroutine.Wake.NextFrame);
            foreach (MonoBehaviour mb in behaviours.ToArray()) if (mb.started && mb.isActiveAndEnabled) Call(mb, "LateUpdate");
            foreach (Camera cam in Live(typeof(Camera), false).Cast<Camera>().OrderBy(c => c.depth).ToArray()) if (cam.isActiveAndEnabled) cam.RaiseRender();
            GUI.Recorder.BeginFrame();
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (mb.started && mb.isActiveAndEnabled && FindMessage(mb.GetType(), "OnGUI", 0) != null) { GUI.Recorder.BeginBehaviour(); Call(mb, "OnGUI"); }
            GUI.Recorder.EndFrame();
            StepCoroutines(Coroutine.Wake.EndOfFrame);
            FlushDestroys();
            Time.EndFrame();
        }

        /// <summary>Ends the run as the engine does on quit: OnApplicationQuit, then every object is destroyed.</summary>
        public static void Shutdown()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray()) if (!mb.destroyed) Call(mb, "OnApplicationQuit");
            foreach (GameObject go in objects.ToArray()) if (!go.destroyed && go.transform.parent == null) DestroyNow(go);
        }

        /// <summary>For tests that share the static world: destroys every object (prefabs too) and clears queued input, timers and the quit flag.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) if (!go.destroyed && go.transform.parent == null) DestroyNow(go);
            objects.Clear(); behaviours.Clear(); destroyQueue.Clear(); delayedDestroys.Clear();
            GUI.Recorder.Clicks.Clear(); GUI.Recorder.Texts.Clear();
            QuitRequested = false;
        }

        internal static void Awaken(ScriptableObject so)
        {
            foreach (string name in new[] { "Awake", "OnEnable" })
            {
                MethodInfo m = FindMessage(so.GetType(), name, 0);
                try { m?.Invoke(so, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        internal static void Register(GameObject go) => objects.Add(go);
        /// <summary>
        /// Assets are held weakly, so an asset the game no longer references drops out of searches
        /// after a garbage collection. Unity keeps such objects until they are destroyed or unused
        /// assets are unloaded.
        /// </summary>
        internal static void RegisterAsset(Object o) { assets.Add(new WeakReference<Object>(o)); if (assets.Count % 4096 == 0) assets.RemoveAll(w => !w.TryGetTarget(out _)); }

        internal static IEnumerable<Object> Live(Type type, bool includeInactive, bool includePrefabs = false)
        {
            bool Wanted(GameObject g) => !g.destroyed && (includePrefabs || g.InScene) && (includeInactive || g.activeInHierarchy);
            if (type == typeof(GameObject)) return objects.Where(Wanted).ToArray();
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object))
            {
                var found = new List<Object>();
                foreach (GameObject g in objects.ToArray())
                    if (Wanted(g)) foreach (Component c in g.components) if (!c.destroyed && type.IsInstanceOfType(c)) found.Add(c);
                if (typeof(Component).IsAssignableFrom(type)) return found;
                return found.Concat(LiveAssets(type)).ToArray();
            }
            return LiveAssets(type).ToArray();
        }
        static IEnumerable<Object> LiveAssets(Type type)
        {
            foreach (var w in assets.ToArray()) if (w.TryGetTarget(out Object o) && !o.destroyed && type.IsInstanceOfType(o)) yield return o;
        }

        internal static MethodInfo FindMessage(Type type, string name, int arity)
        {
            if (messages.TryGetValue((type, name, arity), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == arity && !m.IsGenericMethodDefinition);
            messages[(type, name, arity)] = found;
            return found;
        }

        static void Call(MonoBehaviour mb, string name)
        {
            MethodInfo m = FindMessage(mb.GetType(), name, 0);
            if (m == null || mb.destroyed) return;
            try
            {
                object result = m.Invoke(mb, null);
                // Any message that returns an IEnumerator runs as a coroutine here, Update
                // included. Unity does this for Start and some event messages but reports an error
                // for an Update coroutine.
                if (result is System.Collections.IEnumerator routine && mb.isActiveAndEnabled) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Send(MonoBehaviour mb, string name, object value)
        {
            MethodInfo m = value != null ? FindMessage(mb.GetType(), name, 1) : null;
            m = m ?? FindMessage(mb.GetType(), name, 0);
            if (m == null) return;
            try { m.Invoke(mb, m.GetParameters().Length == 1 ? new[] { value } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.awoken || mb.destroyed) return;
            mb.awoken = true;
            behaviours.Add(mb);
            Call(mb, "Awake");
            if (mb.enabledValue && !mb.destroyed && mb.gameObject.activeInHierarchy) { mb.onEnableCalled = true; Call(mb, "OnEnable"); }
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (!mb.awoken) Wake(mb);
                else if (mb.enabledValue && !mb.onEnableCalled) { mb.onEnableCalled = true; Call(mb, "OnEnable"); }
            }
            foreach (Transform child in go.transform.children.ToArray()) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Transform child in go.transform.children.ToArray()) Deactivate(child.gameObject);
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    mb.StopAllCoroutines();
                    if (mb.onEnableCalled) { mb.onEnableCalled = false; Call(mb, "OnDisable"); }
                }
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            // Enabling a behaviour that has never woken runs Awake here even when its GameObject
            // is inactive; Unity holds Awake back until the object becomes active.
            if (mb.enabledValue) { if (!mb.awoken) Wake(mb); else if (!mb.onEnableCalled) { mb.onEnableCalled = true; Call(mb, "OnEnable"); } }
            else if (mb.onEnableCalled) { mb.onEnableCalled = false; Call(mb, "OnDisable"); }
        }

        internal static void DestroyLater(Object o, float due) => delayedDestroys.Add(new KeyValuePair<Object, float>(o, due));
        internal static void QueueDestroy(Object o) { if (!o.destroyQueued) { o.destroyQueued = true; destroyQueue.Add(o); } }

        static void FlushDestroys()
        {
            for (int i = delayedDestroys.Count - 1; i >= 0; i--)
                if (Time.time >= delayedDestroys[i].Value) { QueueDestroy(delayedDestroys[i].Key); delayedDestroys.RemoveAt(i); }
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in batch) if (!o.destroyed) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            switch (o)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                    foreach (Component c in go.components.ToArray()) if (!(c is Transform)) DestroyComponent(c);
                    go.transform.parent?.children.Remove(go.transform);
                    go.transform.destroyed = true;
                    go.destroyed = true;
                    objects.Remove(go);
                    break;
                case Transform t: Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); break;
                case Component c: DestroyComponent(c); c.gameObject?.components.Remove(c); break;
                // Other objects are only flagged, so a ScriptableObject gets no OnDisable or
                // OnDestroy here, though Awaken gave it Awake and OnEnable. Unity sends it both
                // when it is destroyed.
                default: o.destroyed = true; break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                if (mb.onEnableCalled) { mb.onEnableCalled = false; Call(mb, "OnDisable"); }
                if (mb.awoken) Call(mb, "OnDestroy");
                behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        static void StepCoroutines(Coroutine.Wake phase)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.destroyed || mb.coroutines.Count == 0) continue;
                foreach (Coroutine co in mb.coroutines.ToArray())
                {
                    if (co.Done || (phase != Coroutine.Wake.EndOfFrame && co.steppedFrame == Time.frameCount)) continue;
                    bool due = phase == Coroutine.Wake.EndOfFrame ? co.wake == Coroutine.Wake.EndOfFrame : co.wake != Coroutine.Wake.EndOfFrame && !co.Blocked();
                    if (due) co.Step();
                }
            }
        }
    }
}
