// Stand-in for the Unity engine: 2D bodies, colliders, one-way effector and material (simulated by Physics2D).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1 }
    public enum CollisionDetectionMode2D { Discrete = 0, Continuous = 1 }
    public enum RigidbodyInterpolation2D { None = 0, Interpolate = 1 }
    /// <summary>
    /// Unity also has Horizontal = 1; this stub has no horizontal capsule.
    /// </summary>
    public enum CapsuleDirection2D { Vertical = 0 }

    public sealed class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType;
        /// <summary>
        /// The stub's step never turns a body, so this has no effect here, unlike Unity, where an
        /// unfrozen dynamic body can rotate from contacts.
        /// </summary>
        public bool freezeRotation;
        /// <summary>
        /// Neither this nor interpolation is read by the stub's step, which always sweeps a body's
        /// move and never interpolates; Unity honours both.
        /// </summary>
        public CollisionDetectionMode2D collisionDetectionMode;
        public RigidbodyInterpolation2D interpolation;
        public float gravityScale = 1f;
        public Vector2 linearVelocity;
        internal Vector2? MoveTarget;

        // The body's position is its Transform's, so a set is seen by queries at once.
        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        public void MovePosition(Vector2 position) => MoveTarget = position;

        internal override void EngineAdded() { Physics2D.Bodies.Add(this); Physics2D.BodyVersion++; }
        internal override void EngineRemoved() { Physics2D.Bodies.Remove(this); Physics2D.BodyVersion++; }
    }

    public sealed class PhysicsMaterial2D : Object
    {
        /// <summary>
        /// Defaults to 0 here, unlike Unity's 0.4, and the stub's step reads neither friction nor
        /// bounciness.
        /// </summary>
        public float friction;
        public float bounciness;
        public PhysicsMaterial2D(string name) { this.name = name; }
    }

    public sealed class PlatformEffector2D : Behaviour
    {
        public bool useOneWay = true;
        public float surfaceArc = 180f;
    }

    /// <summary>A collider's world shape is a set of segments with a radius (capsule, edges, box sides).</summary>
    internal struct Seg
    {
        public Vector2 a, b;
        public float r;
        public Seg(Vector2 a, Vector2 b, float r) { this.a = a; this.b = b; this.r = r; }
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger;
        public bool usedByEffector;
        public Vector2 offset;
        public PhysicsMaterial2D sharedMaterial;
        readonly List<Seg> _segs = new List<Seg>();
        Rigidbody2D _body;
        int _key;
        bool _built;
        internal Vector2 Min, Max;

        public Bounds bounds
        {
            get
            {
                Refresh();
                return _segs.Count == 0 ? new Bounds() : new Bounds((Min + Max) * 0.5f, Max - Min);
            }
        }

        /// <summary>World shape and owning body, rebuilt only when the transforms or the shape changed.</summary>
        internal List<Seg> Segs { get { Refresh(); return _segs; } }
        internal Rigidbody2D Body { get { Refresh(); return _body; } }

        void Refresh()
        {
            var h = new HashCode();
            h.Add(offset);
            h.Add(Physics2D.BodyVersion);
            AddKey(ref h);
            for (var t = transform; t != null; t = t.parent)
            {
                Vector3 p = t.localPosition, s = t.localScale;
                Quaternion q = t.localRotation;
                h.Add(t.GetInstanceID());
                h.Add(p.x); h.Add(p.y); h.Add(s.x); h.Add(s.y); h.Add(q.x); h.Add(q.y); h.Add(q.z); h.Add(q.w);
            }
            int key = h.ToHashCode();
            if (_built && key == _key) return;
            _built = true;
            _key = key;
            _segs.Clear();
            Shape(transform.localToWorldMatrix, _segs);
            Physics2D.Box(_segs, Vector2.zero, out Min, out Max);
            _body = null;
            for (var t = transform; t != null && _body == null; t = t.parent) _body = t.GetComponent<Rigidbody2D>();
        }

        internal abstract void Shape(Matrix4x4 m, List<Seg> into);
        internal virtual void AddKey(ref HashCode h) { }
        internal virtual bool Inside(Vector2 p) => false;

        internal Vector2 World(Matrix4x4 m, Vector2 local) => m.MultiplyPoint3x4(local + offset);

        /// <summary>Cosine of half the one-way arc, or null when the collider is solid from every side.</summary>
        internal float? OneWayCos
        {
            get
            {
                if (!usedByEffector) return null;
                var e = GetComponent<PlatformEffector2D>();
                if (e == null || !e.enabled || !e.useOneWay) return null;
                return Mathf.Cos(e.surfaceArc * 0.5f * Mathf.Deg2Rad);
            }
        }

        internal override void EngineAdded() => Physics2D.Colliders.Add(this);
        internal override void EngineRemoved() => Physics2D.Colliders.Remove(this);
    }

    public sealed class CapsuleCollider2D : Collider2D
    {
        public CapsuleDirection2D direction;
        public Vector2 size = new Vector2(0.5f, 1f);

        internal override void AddKey(ref HashCode h) => h.Add(size);

        internal override void Shape(Matrix4x4 m, List<Seg> into)
        {
            Vector3 s = transform.lossyScale;
            float w = Mathf.Abs(size.x * s.x), h = Mathf.Abs(size.y * s.y), r = Mathf.Min(w, h) * 0.5f;
            // The capsule stays upright in world space whatever the Transform's rotation, unlike
            // Unity's, which turns with the Transform.
            Vector2 c = World(m, Vector2.zero), up = new Vector2(0f, h * 0.5f - r);
            into.Add(new Seg(c - up, c + up, r));
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        internal override void AddKey(ref HashCode h) => h.Add(size);

        internal override void Shape(Matrix4x4 m, List<Seg> into)
        {
            Vector2 e = size * 0.5f;
            Vector2 p0 = World(m, -e), p1 = World(m, new Vector2(e.x, -e.y)), p2 = World(m, e), p3 = World(m, new Vector2(-e.x, e.y));
            into.Add(new Seg(p0, p1, 0f));
            into.Add(new Seg(p1, p2, 0f));
            into.Add(new Seg(p2, p3, 0f));
            into.Add(new Seg(p3, p0, 0f));
        }

        internal override bool Inside(Vector2 p)
        {
            var s = Segs;
            return Physics2D.InQuad(p, s[0].a, s[1].a, s[2].a, s[3].a);
        }
    }

    public sealed class EdgeCollider2D : Collider2D
    {
        Vector2[] _points = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };
        int _version;
        public float edgeRadius;

        public Vector2[] points
        {
            get => (Vector2[])_points.Clone();
            set { _points = (Vector2[])value.Clone(); _version++; }
        }

        public bool SetPoints(List<Vector2> points)
        {
            _points = points.ToArray();
            _version++;
            return true;
        }

        internal override void AddKey(ref HashCode h) { h.Add(_version); h.Add(edgeRadius); }

        internal override void Shape(Matrix4x4 m, List<Seg> into)
        {
            for (int i = 1; i < _points.Length; i++)
                into.Add(new Seg(World(m, _points[i - 1]), World(m, _points[i]), edgeRadius));
        }
    }
}
