// Stand-in for UnityEngine.Resources and AssetBundle: loaded objects are the live ones the stand-in holds; there are no asset files.
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => StandIn.EngineLoop.Live(typeof(T), true, true).OfType<T>().Distinct().ToArray();
        public static Object[] FindObjectsOfTypeAll(System.Type type) => StandIn.EngineLoop.Live(type, true, true).Distinct().ToArray();
    }

    public class AssetBundle : Object
    {
        readonly System.Collections.Generic.List<Object> contents = new System.Collections.Generic.List<Object>();
        public AssetBundle() { }
        public AssetBundle(string name, params Object[] assets) { this.name = name; contents.AddRange(assets); }
        public void Add(Object asset) => contents.Add(asset);
        public T[] LoadAllAssets<T>() where T : Object => contents.OfType<T>().Where(o => o != null).ToArray();
        public Object[] LoadAllAssets() => contents.Where(o => o != null).ToArray();
        public T LoadAsset<T>(string name) where T : Object => contents.OfType<T>().FirstOrDefault(o => o != null && o.name == name);
        public Object LoadAsset(string name) => contents.FirstOrDefault(o => o != null && o.name == name);
        /// <summary>
        /// The flag is ignored and nothing is destroyed; Unity's Unload(true) also destroys assets
        /// already loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { contents.Clear(); }
    }
}
