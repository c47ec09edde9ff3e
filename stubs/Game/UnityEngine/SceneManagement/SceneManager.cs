// Stand-in for UnityEngine.SceneManagement: scenes are only names here (a name selects a level of the game stand-in); a load completes on the next frame.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool isLoaded => handle != 0;
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static Scene active = new Scene { handle = 1, name = "Boot" };
        static int nextHandle = 2;
        static (string name, LoadSceneMode mode, AsyncOperation op)? pending;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;
        public static void LoadScene(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            // A newer request replaces a pending one, whose operation then never completes; Unity
            // runs every queued load.
            pending = (sceneName, mode, op);
            return op;
        }

        /// <summary>At the start of the next frame a single load destroys every root object not kept with DontDestroyOnLoad.</summary>
        internal static void BeginFrame()
        {
            if (pending == null) return;
            var (name, mode, op) = pending.Value;
            pending = null;
            if (mode == LoadSceneMode.Single)
                foreach (GameObject go in StandIn.EngineLoop.Objects)
                    if (go.transform.parent == null && !go.dontDestroyOnLoad) Object.Destroy(go);
            var scene = new Scene { handle = nextHandle++, name = name };
            if (mode == LoadSceneMode.Single) active = scene;
            op.isDone = true;
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// Progress is only 0 or 1 here; Unity reports partial values while a load runs.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
    }
}
