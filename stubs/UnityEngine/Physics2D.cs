// Stand-in for the Unity engine: a small 2D physics world (gravity, swept bodies against static
// colliders, one-way platforms) and the queries the project calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; internal set; }

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public static class Physics2D
    {
        internal static readonly List<Collider2D> Colliders = new List<Collider2D>();
        internal static readonly List<Rigidbody2D> Bodies = new List<Rigidbody2D>();
        /// <summary>
        /// Gravity is fixed at (0, -9.81) and cannot be changed here, unlike Unity, where
        /// Physics2D.gravity is a public settable property with that default.
        /// </summary>
        static readonly Vector2 Gravity = new Vector2(0f, -9.81f);
        // Gap kept between a body and what it rests on.
        const float Skin = 0.005f;
        internal static int BodyVersion;
        static readonly List<Seg> _mine = new List<Seg>();
        static readonly List<Collider2D> _obstacles = new List<Collider2D>();

        // Colliders check their Transforms at every step and query, so there is nothing to push.
        public static void SyncTransforms() { }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            _mine.Clear();
            _mine.Add(new Seg(origin, origin, 0f));
            return Cast(origin, null, direction, distance, layerMask);
        }

        public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance, int layerMask)
        {
            float c = Mathf.Cos(angle * Mathf.Deg2Rad), s = Mathf.Sin(angle * Mathf.Deg2Rad);
            var q = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                float x = (i == 1 || i == 2 ? 0.5f : -0.5f) * size.x, y = (i >= 2 ? 0.5f : -0.5f) * size.y;
                q[i] = origin + new Vector2(x * c - y * s, x * s + y * c);
            }
            _mine.Clear();
            for (int i = 0; i < 4; i++) _mine.Add(new Seg(q[i], q[(i + 1) % 4], 0f));
            return Cast(origin, q, direction, distance, layerMask);
        }

        public static Collider2D OverlapPoint(Vector2 point, int layerMask)
        {
            foreach (var c in Colliders)
            {
                if (!c.isActiveAndEnabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                var segs = c.Segs;
                if (!Touches(c, point, point)) continue;
                if (c.Inside(point)) return c;
                foreach (var g in segs)
                    if (g.r > 0f && SegDist(point, point, g.a, g.b, out _, out _) <= g.r) return c;
            }
            return null;
        }

        // A query shape (_mine; quad when it is a box) swept from its place; starting inside gives distance 0.
        static RaycastHit2D Cast(Vector2 origin, Vector2[] quad, Vector2 direction, float distance, int mask)
        {
            Vector2 dir = direction.normalized, d = dir * distance;
            var best = new RaycastHit2D();
            float tBest = float.MaxValue;
            Box(_mine, d, out Vector2 lo, out Vector2 hi);
            foreach (var c in Colliders)
            {
                if (!c.isActiveAndEnabled || (mask & (1 << c.gameObject.layer)) == 0) continue;
                var other = c.Segs;
                if (other.Count == 0 || !Touches(c, lo, hi)) continue;
                if (Overlap(quad, c))
                {
                    if (tBest > 0f) { tBest = 0f; best = new RaycastHit2D { collider = c, point = origin, normal = -dir }; }
                    continue;
                }
                foreach (var q in other)
                    foreach (var p in _mine)
                        if (SweepSeg(p, d, q, tBest, out float t, out Vector2 n, out Vector2 at))
                        {
                            tBest = t;
                            best = new RaycastHit2D { collider = c, point = at, normal = n, distance = t * distance };
                        }
            }
            return best;
        }

        static bool Overlap(Vector2[] quad, Collider2D c)
        {
            foreach (var q in c.Segs)
                foreach (var p in _mine)
                    if (SegDist(p.a, p.b, q.a, q.b, out _, out _) < p.r + q.r) return true;
            return c.Inside(_mine[0].a) || quad != null && InQuad(c.Segs[0].a, quad[0], quad[1], quad[2], quad[3]);
        }

        // Box around segs at their start and moved by d.
        internal static void Box(List<Seg> segs, Vector2 d, out Vector2 lo, out Vector2 hi)
        {
            lo = new Vector2(float.MaxValue, float.MaxValue);
            hi = -lo;
            foreach (var g in segs)
            {
                lo = new Vector2(Mathf.Min(lo.x, Mathf.Min(g.a.x, g.b.x) - g.r + Mathf.Min(d.x, 0f)), Mathf.Min(lo.y, Mathf.Min(g.a.y, g.b.y) - g.r + Mathf.Min(d.y, 0f)));
                hi = new Vector2(Mathf.Max(hi.x, Mathf.Max(g.a.x, g.b.x) + g.r + Mathf.Max(d.x, 0f)), Mathf.Max(hi.y, Mathf.Max(g.a.y, g.b.y) + g.r + Mathf.Max(d.y, 0f)));
            }
        }

        static bool Touches(Collider2D c, Vector2 lo, Vector2 hi) =>
            c.Min.x <= hi.x && c.Max.x >= lo.x && c.Min.y <= hi.y && c.Max.y >= lo.y;

        internal static bool InQuad(Vector2 p, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float s0 = Cross(b - a, p - a), s1 = Cross(c - b, p - b), s2 = Cross(d - c, p - c), s3 = Cross(a - d, p - d);
            return (s0 >= 0 && s1 >= 0 && s2 >= 0 && s3 >= 0) || (s0 <= 0 && s1 <= 0 && s2 <= 0 && s3 <= 0);
        }

        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        // Called by the frame loop once per fixed step, after the FixedUpdate messages.
        internal static void EngineStep(float dt)
        {
            foreach (var rb in Bodies.ToArray())
                if (rb && rb.gameObject.activeInHierarchy) Step(rb, dt);
        }

        static void Step(Rigidbody2D rb, float dt)
        {
            if (rb.MoveTarget is Vector2 target)
            {
                rb.MoveTarget = null;
                rb.position = target;
                return;
            }
            Vector2 v0 = rb.linearVelocity;
            if (rb.bodyType == RigidbodyType2D.Kinematic)
            {
                rb.position += v0 * dt;
                return;
            }
            // Unity's Box2D solver moves a body by its already updated velocity (v times dt); this
            // stub moves it by the average of the old and new velocities, so paths and jump
            // heights can differ slightly from Unity's.
            Vector2 v = v0 + Gravity * (rb.gravityScale * dt);
            // Trapezoid rule: exact for the constant acceleration of a jump arc.
            Vector2 d = (v0 + v) * (0.5f * dt);

            _mine.Clear();
            foreach (var c in Colliders)
                if (c.isActiveAndEnabled && !c.isTrigger && c.Body == rb) _mine.AddRange(c.Segs);
            Vector2 moved = Vector2.zero;
            if (_mine.Count > 0)
            {
                // Only colliders near the whole move (with room for pushing out) are looked at.
                Box(_mine, d, out Vector2 lo, out Vector2 hi);
                lo -= Vector2.one;
                hi += Vector2.one;
                _obstacles.Clear();
                foreach (var c in Colliders)
                    if (c.isActiveAndEnabled && !c.isTrigger && c.Body == null && c.Segs.Count > 0 && Touches(c, lo, hi)) _obstacles.Add(c);
                // Push out of solid colliders the body already overlaps; one-way ones only when it was
                // put just on top (within 0.02) and is not rising, and otherwise let it be.
                foreach (var c in _obstacles)
                {
                    float? way = c.OneWayCos;
                    if (way != null && d.y > 0f) continue;
                    foreach (var q in c.Segs)
                        for (int i = 0; i < _mine.Count; i++)
                        {
                            float dist = SegDist(_mine[i].a, _mine[i].b, q.a, q.b, out Vector2 cp, out Vector2 cq), r = _mine[i].r + q.r;
                            if (dist >= r - (way == null ? 1e-4f : 0f)) continue;
                            Vector2 n = dist > 1e-6f ? (cp - cq) / dist : Vector2.up;
                            if (way != null && (n.y < way.Value || r - dist > 0.02f)) continue;
                            Translate(n * (r + Skin - dist), ref moved);
                        }
                }
                float feet = float.MaxValue;
                foreach (var p in _mine) feet = Mathf.Min(feet, Mathf.Min(p.a.y, p.b.y) - p.r);

                for (int it = 0; it < 4 && d.sqrMagnitude > 1e-12f; it++)
                {
                    float tBest = 1f;
                    Vector2 nBest = Vector2.zero;
                    foreach (var c in _obstacles)
                    {
                        float? arc = c.OneWayCos;
                        foreach (var q in c.Segs)
                            foreach (var p in _mine)
                            {
                                if (!SweepSeg(p, d, q, tBest, out float t, out Vector2 n, out Vector2 at)) continue;
                                // One-way: only a body moving down whose feet were above the contact, within the arc.
                                if (arc != null && (d.y >= 0f || n.y < arc.Value || feet < at.y - 0.02f)) continue;
                                tBest = t;
                                nBest = n;
                            }
                    }
                    if (nBest == Vector2.zero)
                    {
                        Translate(d, ref moved);
                        break;
                    }
                    Translate(d * tBest + nBest * Skin, ref moved);
                    d *= 1f - tBest;
                    d -= nBest * Mathf.Min(0f, Vector2.Dot(d, nBest));
                    // Only the velocity into the surface is removed, so no bounce and no friction
                    // are applied here, unlike Unity, which uses the PhysicsMaterial2D friction
                    // and bounciness of the contact.
                    v -= nBest * Mathf.Min(0f, Vector2.Dot(v, nBest));
                }
            }
            else moved = d;
            rb.position += moved;
            rb.linearVelocity = v;
        }

        static void Translate(Vector2 by, ref Vector2 moved)
        {
            moved += by;
            for (int i = 0; i < _mine.Count; i++) _mine[i] = new Seg(_mine[i].a + by, _mine[i].b + by, _mine[i].r);
        }

        // Earliest t in [0, tMax) at which segment p moved by d touches segment q (radii added);
        // n points from q to p, at is the contact point on q's surface.
        static bool SweepSeg(Seg p, Vector2 d, Seg q, float tMax, out float t, out Vector2 n, out Vector2 at)
        {
            float r = p.r + q.r;
            t = tMax;
            n = at = Vector2.zero;
            bool hit = false;
            for (int k = 0; k < 4; k++)
            {
                // p's ends against q, then q's ends against p moving the other way
                bool own = k < 2;
                Vector2 e = k == 0 ? p.a : k == 1 ? p.b : k == 2 ? q.a : q.b;
                if (!(own ? RayStadium(e, d, q.a, q.b, r, ref t, out Vector2 m) : RayStadium(e, -d, p.a, p.b, r, ref t, out m))) continue;
                hit = true;
                n = own ? m : -m;
                at = own ? e + d * t - m * p.r : e - m * q.r;
            }
            return hit;
        }

        // Ray o + t·d entering the stadium around a–b of radius r from outside, with t below tBest.
        static bool RayStadium(Vector2 o, Vector2 d, Vector2 a, Vector2 b, float r, ref float tBest, out Vector2 normal)
        {
            normal = Vector2.zero;
            bool hit = false;
            Vector2 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector2 u = ab / len, side = new Vector2(-u.y, u.x);
                float h = Vector2.Dot(o - a, side), dn = Vector2.Dot(d, side);
                for (int s = -1; s <= 1; s += 2)
                {
                    if (s * h < r || s * dn >= 0f) continue;
                    float t = (s * r - h) / dn;
                    float along = Vector2.Dot(o + d * t - a, u);
                    if (t < 0f || t >= tBest || along < 0f || along > len) continue;
                    tBest = t;
                    normal = side * s;
                    hit = true;
                }
            }
            for (int k = 0; k < 2; k++)
            {
                Vector2 m = o - (k == 0 ? a : b);
                float A = Vector2.Dot(d, d), B = Vector2.Dot(m, d), C = Vector2.Dot(m, m) - r * r;
                if (C < 0f || B >= 0f || A < 1e-12f) continue;
                float disc = B * B - A * C;
                if (disc < 0f) continue;
                float t = (-B - Mathf.Sqrt(disc)) / A;
                if (t < 0f || t >= tBest) continue;
                Vector2 rel = m + d * t;
                tBest = t;
                normal = rel.sqrMagnitude > 1e-12f ? rel.normalized : -d.normalized;
                hit = true;
            }
            return hit;
        }

        // Closest points between segments p1–q1 and p2–q2, and their distance.
        static float SegDist(Vector2 p1, Vector2 q1, Vector2 p2, Vector2 q2, out Vector2 c1, out Vector2 c2)
        {
            Vector2 d1 = q1 - p1, d2 = q2 - p2, w = p1 - p2;
            float a = Vector2.Dot(d1, d1), e = Vector2.Dot(d2, d2), f = Vector2.Dot(d2, w), s = 0f, t = 0f;
            if (a > 1e-12f || e > 1e-12f)
            {
                if (a <= 1e-12f) t = Mathf.Clamp01(f / e);
                else
                {
                    float c = Vector2.Dot(d1, w);
                    if (e <= 1e-12f) s = Mathf.Clamp01(-c / a);
                    else
                    {
                        float b = Vector2.Dot(d1, d2), den = a * e - b * b;
                        s = den > 1e-12f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                        t = (b * s + f) / e;
                        if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                        else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return (c1 - c2).magnitude;
        }
    }
}
