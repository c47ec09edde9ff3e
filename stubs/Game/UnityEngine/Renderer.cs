// Stand-in for UnityEngine.Renderer and MeshRenderer: what a renderer holds (materials, visibility, bounds); nothing is drawn.
namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = new Material[1];
        bool instanced;
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = value ?? new Material[0]; instanced = false; } }
        /// <summary>As in the engine, reading material gives this renderer its own copy of the shared one.</summary>
        public Material material
        {
            get
            {
                if (!instanced && shared.Length > 0 && shared[0] != null) { shared[0] = new Material(shared[0]) { name = shared[0].name + " (Instance)" }; instanced = true; }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }
        public Material[] materials { get { _ = material; return sharedMaterials; } set => sharedMaterials = value; }
        /// <summary>World bounds: the object's position and scale (a unit quad), unless the owner set its own.</summary>
        public Bounds bounds
        {
            get => customBounds ?? new Bounds(transform.position, new Vector3(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.y), 0f));
            set => customBounds = value;
        }
        Bounds? customBounds;
    }

    public class MeshRenderer : Renderer { }
}
