/*
 * Pure screen-pixel geometry for cutting a window rectangle with a blade segment, where y grows
 * downward (Top is above Bottom). TryFindCrossedWindow uses ClipSegment to measure how far the
 * blade runs inside each rectangle. FallingNormal picks which side of the blade drops, and
 * ClipHalfPlane cuts the rectangle to that side as a convex polygon. PolygonArea sizes that
 * polygon and Uv maps its corners into the captured image. No state is kept; ClipHalfPlane writes
 * into a list the caller owns.
 */
using System.Collections.Generic;
using UnityEngine;
using App.Domain;

namespace App.Game.Slash
{
    public static class SlashGeometry
    {
        /// <summary>
        /// Shortest blade run inside a window, in pixels, that counts as a cut.
        /// </summary>
        public const int DefaultMinCrossPx = 40;
        /// <summary>
        /// Smallest share of the window area the falling part may have; for a 1000×500 window, 0.08
        /// means 40000 px².
        /// </summary>
        public const float MinFallingAreaRatio = 0.08f;
        /// <summary>
        /// Narrows [t0,t1] one rectangle edge at a time and returns false when the segment misses.
        /// Example: a=(0,50), b=(200,50), Left 50, Right 150, Top 0, Bottom 100 gives t0=0.25 and
        /// t1=0.75, so 100 px lie inside.
        /// </summary>
        public static bool ClipSegment(
            Vector2 a, Vector2 b, in RectI r,
            out float t0, out float t1)
        {
            t0 = 0f;
            t1 = 1f;
            float dx = b.x - a.x;
            float dy = b.y - a.y;
            return Clip(-dx, a.x - r.Left, ref t0, ref t1)
                && Clip(dx, r.Right - a.x, ref t0, ref t1)
                && Clip(-dy, a.y - r.Top, ref t0, ref t1)
                && Clip(dy, r.Bottom - a.y, ref t0, ref t1);
        }

        /// <summary>
        /// q is the start point's inside distance from one edge and p how fast the segment moves
        /// outward across it. For p&lt;0 the segment is entering, so r can only raise t0; for
        /// p&gt;0 it is leaving, so r can only lower t1. Once t0 would pass t1, the segment misses.
        /// </summary>
        static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            // The segment is parallel to this edge: it is inside the whole way if q is
            // non-negative, otherwise never.
            if (Mathf.Abs(p) < 1e-6f)
            {
                return q >= 0f;
            }
            float r = q / p;
            if (p < 0f)
            {
                if (r > t1)
                {
                    return false;
                }
                if (r > t0)
                {
                    t0 = r;
                }
            }
            else
            {
                if (r < t0)
                {
                    return false;
                }
                if (r < t1)
                {
                    t1 = r;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns the first window in list order that the segment crosses by at least minCrossPx;
        /// later windows are not checked, even if crossed further.
        /// </summary>
        public static bool TryFindCrossedWindow(
            IReadOnlyList<WindowRect> windows,
            Vector2 a, Vector2 b, int minCrossPx,
            out System.IntPtr hwnd, out RectI bounds, out float crossPx)
        {
            hwnd = System.IntPtr.Zero;
            bounds = default;
            crossPx = 0f;
            if (windows == null)
            {
                return false;
            }
            float len = (b - a).magnitude;
            // A near-zero blade has no direction and would scale every crossing to about zero.
            if (len < 1e-3f)
            {
                return false;
            }
            for (int i = 0; i < windows.Count; i++)
            {
                var w = windows[i];
                if (w.Bounds.IsEmpty)
                {
                    continue;
                }
                if (!ClipSegment(a, b, in w.Bounds, out float t0, out float t1))
                {
                    continue;
                }
                // t is a fraction of the segment, so multiplying by its length gives pixels.
                float cross = (t1 - t0) * len;
                if (cross < minCrossPx)
                {
                    continue;
                }
                hwnd = w.Hwnd;
                bounds = w.Bounds;
                crossPx = cross;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Perpendicular to the blade, flipped to point down the screen so the lower side falls; a
        /// blade of (1,0) gives (0,1). A vertical blade gives a horizontal normal, which is forced
        /// to (1,0), so the right side falls whichever way the blade was swung. A zero blade is
        /// treated as (1,0).
        /// </summary>
        public static Vector2 FallingNormal(Vector2 bladeDir)
        {
            Vector2 d = bladeDir.sqrMagnitude > 1e-12f ? bladeDir.normalized : Vector2.right;
            Vector2 n = new Vector2(-d.y, d.x);
            if (n.y < 0f)
            {
                n = -n;
            }
            if (Mathf.Abs(n.y) < 1e-4f)
            {
                n = new Vector2(1f, 0f);
            }
            return n;
        }
        /// <summary>
        /// Keeps the part of the rectangle whose dot product with normal, measured from point, is
        /// zero or more. It walks the corners clockwise on screen from the top-left, adding each
        /// kept corner and the crossing point of every edge whose ends lie on opposite sides. The
        /// result is convex, with at most five vertices.
        /// </summary>
        public static void ClipHalfPlane(in RectI rect, Vector2 point, Vector2 normal, List<Vector2> into)
        {
            into.Clear();
            var v = new[]
            {
                new Vector2(rect.Left,  rect.Top   ),
                new Vector2(rect.Right, rect.Top   ),
                new Vector2(rect.Right, rect.Bottom),
                new Vector2(rect.Left,  rect.Bottom),
            };
            for (int i = 0; i < v.Length; i++)
            {
                Vector2 s = v[i];
                Vector2 e = v[(i + 1) % v.Length];
                float ds = Vector2.Dot(s - point, normal);
                float de = Vector2.Dot(e - point, normal);

                if (ds >= 0f)
                {
                    AddDistinct(into, s);
                }
                if ((ds >= 0f) != (de >= 0f))
                {
                    // ds and de differ in sign here, so k lies in [0,1] and marks where the signed
                    // distance reaches zero.
                    float k = ds / (ds - de);
                    AddDistinct(into, Vector2.LerpUnclamped(s, e, k));
                }
            }
            // Drops a final point that repeats the first, so the polygon is not closed twice.
            while (into.Count > 1 && Same(into[0], into[into.Count - 1]))
            {
                into.RemoveAt(into.Count - 1);
            }
        }

        static void AddDistinct(List<Vector2> into, Vector2 p)
        {
            if (into.Count > 0 && Same(into[into.Count - 1], p))
            {
                return;
            }
            into.Add(p);
        }

        /// <summary>
        /// Points closer than 0.01 px count as the same point.
        /// </summary>
        static bool Same(Vector2 a, Vector2 b)
        {
            return (a - b).sqrMagnitude < 1e-4f;
        }
        /// <summary>
        /// Shoelace sum. Fewer than three points give 0, and Abs makes the area independent of
        /// winding.
        /// </summary>
        public static float PolygonArea(IReadOnlyList<Vector2> poly)
        {
            if (poly == null || poly.Count < 3)
            {
                return 0f;
            }
            float twice = 0f;
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2 p = poly[i];
                Vector2 q = poly[(i + 1) % poly.Count];
                twice += p.x * q.y - q.x * p.y;
            }
            return Mathf.Abs(twice) * 0.5f;
        }

        /// <summary>
        /// Maps a screen point into [0,1] over the bounds, flipping v so the top edge is v=1;
        /// Max(1) keeps zero-size bounds from dividing by zero. Example: bounds Left 100, Top 50,
        /// 200×100 and point (200,100) give (0.5,0.5).
        /// </summary>
        public static Vector2 Uv(Vector2 s, in RectI bounds)
        {
            float w = Mathf.Max(1, bounds.Width);
            float h = Mathf.Max(1, bounds.Height);
            return new Vector2((s.x - bounds.Left) / w, 1f - (s.y - bounds.Top) / h);
        }
    }
}
