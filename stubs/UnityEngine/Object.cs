// Stand-in for the Unity engine: Object (destroyed equals null), ScriptableObject, HideFlags.
using System;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int s_nextId;
        readonly int _id = Interlocked.Increment(ref s_nextId);
        string _name = "";
        internal bool destroyed;

        public string name
        {
            get => this is Component c ? c.go.name : _name;
            set { if (this is Component c) c.go.name = value; else _name = value; }
        }

        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        // destroyed at the end of the frame
        public static void Destroy(Object obj)
        {
            if (Alive(obj)) EngineLoop.pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) obj.EngineDestroy();
        }

        internal virtual void EngineDestroy() => destroyed = true;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only the constructor runs here, unlike Unity, whose CreateInstance also calls the new
        /// object's Awake and OnEnable.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
