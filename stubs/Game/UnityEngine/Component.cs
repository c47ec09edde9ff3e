// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: components on a GameObject, enabled state and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject ownerObject;
        internal void Attach(GameObject go) => ownerObject = go;

        public GameObject gameObject => ownerObject;
        public Transform transform => ownerObject?.transform;
        public override string name { get => ownerObject != null ? ownerObject.name : base.name; set { if (ownerObject != null) ownerObject.name = value; else base.name = value; } }
        public string tag { get => ownerObject.tag; set => ownerObject.tag = value; }
        public bool CompareTag(string t) => ownerObject.tag == t;

        public T GetComponent<T>() => ownerObject.GetComponent<T>();
        public Component GetComponent(Type type) => ownerObject.GetComponent(type);
        public Component GetComponent(string type) => ownerObject.GetComponent(type);
        public T[] GetComponents<T>() => ownerObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => ownerObject.GetComponents(type);
        public void GetComponents<T>(List<T> results) => ownerObject.GetComponents(results);
        public T GetComponentInChildren<T>() => ownerObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => ownerObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => ownerObject.GetComponentInChildren(type);
        public T[] GetComponentsInChildren<T>() => ownerObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ownerObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => ownerObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => ownerObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type) => ownerObject.GetComponentsInChildren(type);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => ownerObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => ownerObject.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type) => ownerObject.GetComponentInParent(type);
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour mb && ownerObject != null && ownerObject.activeInHierarchy && !destroyed) StandIn.EngineLoop.EnabledChanged(mb);
            }
        }
        public bool isActiveAndEnabled => enabledValue && ownerObject != null && ownerObject.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnableCalled;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (ownerObject == null || !ownerObject.activeInHierarchy)
            { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in coroutines.ToArray()) if (c.Root == routine) c.Stop(); }
        public void StopAllCoroutines() { foreach (Coroutine c in coroutines.ToArray()) c.Stop(); }

        public static void print(object message) => Debug.Log(message);
    }
}
