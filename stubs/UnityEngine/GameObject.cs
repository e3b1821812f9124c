// Stand-in for the Unity engine: GameObject (components, activity, hierarchy through its Transform).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { go = this };
            this.components.Add(transform);
            EngineLoop.gameObjects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent is null || transform.parent.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            RefreshActive();
        }

        // sends Awake/OnEnable/OnDisable to the subtree after a change of activity
        internal void RefreshActive()
        {
            foreach (Component c in components.ToArray())
                if (c is Behaviour b && !b.destroyed) b.EngineRefresh();
            foreach (Transform t in transform.children.ToArray()) t.go.RefreshActive();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        Component AddComponent(Type type)
        {
            // Only the first type of each RequireComponent (m_Type0) is added here; Unity also
            // adds the second and third types it names.
            foreach (RequireComponent r in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            c.EngineAdded();
            if (c is MonoBehaviour mb) mb.Init();
            if (c is Behaviour b) b.EngineRefresh();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default;
        }

        Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(includeInactive, result);
        }

        void Collect<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components)
                if (c is T t) result.Add(t);
            foreach (Transform child in transform.children) child.go.Collect(includeInactive, result);
        }

        internal override void EngineDestroy()
        {
            transform.Attach(null);
            Teardown();
        }

        void Teardown()
        {
            foreach (Transform child in transform.children.ToArray()) child.go.Teardown();
            for (int i = components.Count - 1; i >= 1; i--) components[i].EngineDestroy();
            transform.destroyed = true;
            destroyed = true;
            EngineLoop.gameObjects.Remove(this);
        }
    }
}
