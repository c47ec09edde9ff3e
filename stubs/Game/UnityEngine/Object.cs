// Stand-in for UnityEngine.Object: identity, fake-null after Destroy, Instantiate and scene-wide searches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        readonly int instanceId = System.Threading.Interlocked.Increment(ref nextId);
        string objectName = "";
        internal bool destroyed, destroyQueued;
        internal bool dontDestroyOnLoad;

        public Object() { if (!(this is GameObject) && !(this is Component)) StandIn.EngineLoop.RegisterAsset(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null)) return !Alive(b);
            if (ReferenceEquals(b, null)) return !Alive(a);
            return false;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) { if (Alive(obj)) StandIn.EngineLoop.QueueDestroy(obj); }
        /// <summary>Destroys at the end of the first frame at least t (scaled) seconds later.</summary>
        public static void Destroy(Object obj, float t) { if (Alive(obj)) StandIn.EngineLoop.DestroyLater(obj, Time.time + t); }
        public static void DontDestroyOnLoad(Object target)
        {
            // For a child object or its component this marks the hierarchy's root, whereas Unity
            // warns that DontDestroyOnLoad works only for root GameObjects and leaves the object
            // alone.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true; else if (target != null) target.dontDestroyOnLoad = true;
        }

        // Called on the copy made by Instantiate for objects that are not GameObjects or Components.
        internal virtual Object CloneObject() { var copy = (Object)MemberwiseClone(); copy.ResetIdentity(); StandIn.EngineLoop.RegisterAsset(copy); return copy; }
        void ResetIdentity()
        {
            typeof(Object).GetField(nameof(instanceId), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, System.Threading.Interlocked.Increment(ref nextId));
            destroyed = destroyQueued = false;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            Object copy = Clone(original, parent, false, go => { go.transform.position = position; go.transform.rotation = rotation; });
            return copy;
        }
        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original) => Clone(original, null, false, null);

        static Object Clone(Object original, Transform parent, bool worldStays, Action<GameObject> place)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) { Object copy = original.CloneObject(); copy.name = original.name + "(Clone)"; return copy; }
            GameObject clone = GameObjectCloner.Clone(source, parent, worldStays, place);
            if (original is GameObject) return clone;
            int index = source.components.IndexOf((Component)original);
            return clone.components[index];
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => StandIn.EngineLoop.Live(type, false).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => StandIn.EngineLoop.Live(type, false).ToArray();
    }

    // Copies a GameObject hierarchy with its components; fields are copied shallowly, references into the copied hierarchy are remapped.
    static class GameObjectCloner
    {
        public static GameObject Clone(GameObject source, Transform parent, bool worldStays, Action<GameObject> place)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyTree(source, map, pairs);
            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, worldStays);
            place?.Invoke(root);
            foreach (var pair in pairs) CopyFields(pair.Key, pair.Value, map);
            root.activeSelfValue = source.activeSelf;
            StandIn.EngineLoop.Activate(root);
            return root;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(source.name, false);
            go.layer = source.layer; go.tag = source.tag; go.hideFlags = source.hideFlags; go.activeSelfValue = true;
            map[source] = go;
            Transform st = source.transform, t = go.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            map[st] = t;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component copy = go.AttachComponent(c.GetType(), false);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in st.children.ToArray())
            {
                GameObject childCopy = CopyTree(child.gameObject, map, pairs);
                childCopy.activeSelfValue = child.gameObject.activeSelf;
                childCopy.transform.SetParent(t, false);
            }
            return go;
        }

        static readonly HashSet<string> engineFields = new HashSet<string> { "ownerObject", "awoken", "started", "coroutines", "onEnableCalled" };

        /// <summary>
        /// Every instance field is copied, private and unserialized ones too, except init-only
        /// engine fields, the listed engine bookkeeping and delegates. Unity's Instantiate copies
        /// only serialized fields and gives nested serializable classes their own copies, so here a
        /// plain class instance stays shared between original and copy.
        /// </summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly && field.DeclaringType.Namespace == "UnityEngine") continue;
                    if (field.DeclaringType.Namespace == "UnityEngine" && engineFields.Contains(field.Name)) continue;
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array array && array.GetType().GetElementType() is Type et && (typeof(Object).IsAssignableFrom(et) || et.IsValueType))
            {
                var copy = (Array)array.Clone();
                if (!et.IsValueType) for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            if (value != null && value.GetType().IsGenericType)
            {
                Type def = value.GetType().GetGenericTypeDefinition();
                // Dictionaries and hash sets are copied here with their entries, whereas Unity
                // does not serialize them, so in Unity the copy gets them from its field
                // initializers instead.
                if (def == typeof(Dictionary<,>) || def == typeof(HashSet<>)) return Activator.CreateInstance(value.GetType(), value);
            }
            return value;
        }
    }
}
