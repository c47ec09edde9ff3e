// Stand-in for UnityEngine.Camera: view and projection from the transform and lens settings; the loop raises the render callbacks.
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;

        /// <summary>
        /// Orthographic by default here, unlike a camera added in Unity, which starts in
        /// perspective.
        /// </summary>
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public Rect pixelRect { get { Rect r = rect; return new Rect(r.x * Screen.width, r.y * Screen.height, r.width * Screen.width, r.height * Screen.height); } }
        float? aspectOverride;
        public float aspect { get => aspectOverride ?? (pixelRect.height > 0f ? pixelRect.width / pixelRect.height : 1f); set => aspectOverride = value; }

        /// <summary>
        /// Falls back to any enabled camera when none is tagged MainCamera, unlike Unity, which
        /// then gives null.
        /// </summary>
        public static Camera main => StandIn.EngineLoop.Live(typeof(Camera), false).Cast<Camera>().Where(c => c.enabled).OrderBy(c => c.CompareTag("MainCamera") ? 0 : 1).FirstOrDefault();
        public static Camera current { get; internal set; }

        public Matrix4x4 worldToCameraMatrix
        {
            get => viewOverride ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => viewOverride = value;
        }
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (projectionOverride.HasValue) return projectionOverride.Value;
                if (orthographic) return Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane);
                float f = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f), n = nearClipPlane, r = farClipPlane;
                var m = new Matrix4x4 { m00 = f / aspect, m11 = f, m22 = (r + n) / (n - r), m23 = 2f * r * n / (n - r), m32 = -1f };
                return m;
            }
            set => projectionOverride = value;
        }
        Matrix4x4? viewOverride, projectionOverride;

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint(p);
            Vector3 c = projectionMatrix.MultiplyPoint(v);
            return new Vector3((c.x + 1f) / 2f, (c.y + 1f) / 2f, -v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            Matrix4x4 inv = (projectionMatrix * worldToCameraMatrix).inverse;
            Matrix4x4 proj = projectionMatrix;
            float ndcZ = orthographic ? proj.MultiplyPoint(new Vector3(0f, 0f, -p.z)).z : (proj.m22 * -p.z + proj.m23) / p.z;
            return inv.MultiplyPoint(new Vector3(p.x * 2f - 1f, p.y * 2f - 1f, ndcZ));
        }
        public Vector3 ScreenToWorldPoint(Vector3 p) { Rect r = pixelRect; return ViewportToWorldPoint(new Vector3((p.x - r.x) / r.width, (p.y - r.y) / r.height, p.z)); }

        /// <summary>Nothing is drawn; the frame loop raises the callbacks that a render would.</summary>
        internal void RaiseRender()
        {
            current = this;
            onPreCull?.Invoke(this);
            onPreRender?.Invoke(this);
            onPostRender?.Invoke(this);
            current = null;
        }
    }
}
