// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour (messages, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Gives each component its owning GameObject and drives MonoBehaviour messages: Awake on first
    /// activation, OnEnable and OnDisable as enabled and active state change, OnDestroy at
    /// teardown, with coroutines stepped once when started and stopped when the object goes
    /// inactive.
    /// </summary>
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public string tag { get => go.tag; set => go.tag = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);

        // engine components register in their world lists here
        internal virtual void EngineAdded() { }
        internal virtual void EngineRemoved() { }

        internal override void EngineDestroy()
        {
            // Destroying a Transform is silently skipped here; Unity logs an error instead.
            if (this is Transform) return;
            if (this is MonoBehaviour mb) mb.Teardown();
            EngineRemoved();
            go.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; EngineRefresh(); }
        }

        public bool isActiveAndEnabled => _enabled && !destroyed && go.activeInHierarchy;

        internal virtual void EngineRefresh() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal Delegate[] msgs;
        internal bool awoken, started, on;
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        internal void Init()
        {
            msgs = EngineLoop.MessagesOf(this);
            EngineLoop.behaviours.Add(this);
        }

        // Awake once the object is active, then OnEnable/OnDisable as enabled and activity change
        internal override void EngineRefresh()
        {
            if (destroyed) return;
            if (go.activeInHierarchy && !awoken)
            {
                awoken = true;
                EngineLoop.Call(this, EngineLoop.Awake);
            }
            bool want = !destroyed && enabled && go.activeInHierarchy;
            if (want != on)
            {
                on = want;
                EngineLoop.Call(this, want ? EngineLoop.OnEnable : EngineLoop.OnDisable);
            }
            if (!destroyed && !go.activeInHierarchy) StopAllCoroutines();
        }

        internal void Teardown()
        {
            if (on) { on = false; EngineLoop.Call(this, EngineLoop.OnDisable); }
            if (awoken) EngineLoop.Call(this, EngineLoop.OnDestroy);
            StopAllCoroutines();
            EngineLoop.behaviours.Remove(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            routines.Add(c);
            EngineLoop.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in routines.ToArray()) c.Stop();
        }
    }
}
