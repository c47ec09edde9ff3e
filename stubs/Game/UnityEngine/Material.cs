// Stand-in for UnityEngine.Shader and Material: a named shader and a material's property table and keywords.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties = new HashSet<string>();
        Shader(string name) { this.name = name; }
        /// <summary>Shaders are named things here; Find gives the one shader object of that name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a shader here, created on the first request, whereas
            // Unity's Shader.Find returns null for a shader it cannot find.
            if (!loaded.TryGetValue(name, out Shader s) || s == null) loaded[name] = s = new Shader(name);
            return s;
        }
        /// <summary>
        /// Unity gives each property name its own ID, while string hash codes used here can collide
        /// between different names.
        /// </summary>
        public static int PropertyToID(string name) => name.GetHashCode();
        /// <summary>
        /// Always true here, whereas in Unity it depends on the graphics device in use.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;
    }

    public class Material : Object
    {
        Dictionary<string, object> values = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();
        Shader shaderValue;

        public Material(Shader shader) { shaderValue = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shaderValue = source.shaderValue; name = source.name;
            values = new Dictionary<string, object>(source.values); keywords = new HashSet<string>(source.keywords); renderQueue = source.renderQueue;
        }
        internal override Object CloneObject()
        {
            var m = (Material)base.CloneObject();
            m.values = new Dictionary<string, object>(values); m.keywords = new HashSet<string>(keywords);
            return m;
        }

        public Shader shader { get => shaderValue; set => shaderValue = value; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new HashSet<string>(value ?? new string[0]); }

        /// <summary>A property exists once it was set on this material or declared on its shader.</summary>
        public bool HasProperty(string name) => values.ContainsKey(name) || (shaderValue != null && shaderValue.properties.Contains(name));
        T Get<T>(string name, T fallback) => values.TryGetValue(name, out object v) && v is T t ? t : fallback;
        public Color GetColor(string name) => Get(name, name == "_Color" ? Color.white : Color.clear);
        public void SetColor(string name, Color value) => values[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetFloat(string name, float value) => values[name] = value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public Texture GetTexture(string name) { Texture t = Get<Texture>(name, null); return t != null ? t : null; }
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", Vector2.one);
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST.scale"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_ST.offset"] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material m) { values = new Dictionary<string, object>(m.values); keywords = new HashSet<string>(m.keywords); }
    }
}
