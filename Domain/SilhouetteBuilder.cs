/*
 * Turns window rectangles into walkable outlines. Build clips each window to Region, compresses
 * all rectangle edges into the sorted Xs/Ys grid of the target PlatformGeometry, paints the
 * covered cells into Solid and fills narrow horizontal gaps. It then reads the grid back: the
 * optional work-area floor first, then exposed top edges merged into runs and chained across small
 * steps into polylines, and finally vertical boundaries as walls. The private lists and set are
 * reused on every call, so concurrent Build calls on one instance would share them.
 */
using System;
using System.Collections.Generic;

namespace App.Domain
{
    /// <summary>
    /// ウィンドウ矩形の和集合の輪郭から足場を作る。Z 順には依存しない。
    /// ワーカースレッドで動くので Unity には触れない。
    /// </summary>
    public sealed class SilhouetteBuilder
    {
        /// <summary>この高さ以下の段差は上辺の折れ線に含める（輪郭は簡略化しない）。</summary>
        public const int MaxStepPx = 8;

        /// <summary>
        /// One horizontal stretch of exposed top edge. Next is the index of the run it links to on
        /// its right, or -1, and HasPrev marks runs already claimed as someone's successor.
        /// </summary>
        struct Run
        {
            public int Y, X0, X1, Next;
            public bool HasPrev;
        }

        readonly List<RectI> _rects = new List<RectI>();
        readonly List<Run> _runs = new List<Run>();
        /// <summary>
        /// Records the steps already drawn inside a polyline, each as (x, upper y, lower y), so
        /// that the wall pass can skip them.
        /// </summary>
        readonly HashSet<(int, int, int)> _steps = new HashSet<(int, int, int)>();

        /// <summary>
        /// Every output list of the target is cleared and every used Solid cell is reset before it
        /// is written. A call with no surviving windows leaves an empty grid and at most the floor
        /// polyline.
        /// </summary>
        public void Build(List<WindowRect> windows, ref BuildOptions opts, PlatformGeometry into)
        {
            var g = into;
            var reg = opts.Region;
            g.TopPolylines.Clear();
            g.WallEdges.Clear();
            g.DegenerateEdgeCount = 0;
            g.Xs.Clear();
            g.Ys.Clear();
            _rects.Clear();
            foreach (var w in windows)
            {
                // Each window is clipped to Region. Both edges of every rectangle that survives
                // feed the grid, so each rectangle starts and ends exactly on grid lines.
                var r = new RectI(Math.Max(w.Bounds.Left, reg.Left), Math.Max(w.Bounds.Top, reg.Top),
                                  Math.Min(w.Bounds.Right, reg.Right), Math.Min(w.Bounds.Bottom, reg.Bottom));
                if (r.IsEmpty) continue;
                _rects.Add(r);
                g.Xs.Add(r.Left); g.Xs.Add(r.Right);
                g.Ys.Add(r.Top); g.Ys.Add(r.Bottom);
            }
            SortDistinct(g.Xs);
            SortDistinct(g.Ys);
            int nx = Math.Max(g.Xs.Count - 1, 0), ny = Math.Max(g.Ys.Count - 1, 0);
            // Solid only grows, and it is reused when large enough; only the first nx*ny entries
            // are cleared, and At never reads past them.
            if (g.Solid.Length < nx * ny) g.Solid = new bool[nx * ny];
            else Array.Clear(g.Solid, 0, nx * ny);

            // 和集合を塗る
            foreach (var r in _rects)
            {
                // Because the grid was built from these same edges, each BinarySearch is an exact
                // hit and gives the rectangle's first and end cell indices.
                int i0 = g.Xs.BinarySearch(r.Left), i1 = g.Xs.BinarySearch(r.Right);
                int j1 = g.Ys.BinarySearch(r.Bottom);
                for (int j = g.Ys.BinarySearch(r.Top); j < j1; j++)
                    for (int i = i0; i < i1; i++) g.Solid[j * nx + i] = true;
            }
            // 横に並んだウィンドウの間の細い隙間は埋める
            for (int j = 0; j < ny; j++)
            {
                // last is the index of the previous solid cell in the row. A run of empty cells
                // between last and i is filled when its pixel width, Xs[i]-Xs[last+1], is within
                // tolerance. For example, with Xs [0,100,101,200] and only cells 0 and 2 solid,
                // the gap is 1 px, so with tolerance 1 cell 1 is filled.
                int last = -1;
                for (int i = 0; i < nx; i++)
                {
                    if (!g.Solid[j * nx + i]) continue;
                    if (last >= 0 && last < i - 1 && g.Xs[i] - g.Xs[last + 1] <= opts.GapTolerancePx)
                        for (int k = last + 1; k < i; k++) g.Solid[j * nx + k] = true;
                    last = i;
                }
            }

            // The floor is clipped horizontally to Region but keeps its y at wa.Bottom. It is
            // added before the outline polylines, so when present it is always TopPolylines[0].
            if (opts.AddBounds)
            {
                var wa = opts.WorkArea;
                int x0 = Math.Max(wa.Left, reg.Left), x1 = Math.Min(wa.Right, reg.Right);
                if (x0 < x1)
                {
                    var floor = new Polyline();
                    floor.Points.Add(new PointI(x0, wa.Bottom));
                    floor.Points.Add(new PointI(x1, wa.Bottom));
                    g.TopPolylines.Add(floor);
                }
            }

            // 真上が空いている上辺を行ごとに連続区間にまとめる
            _runs.Clear();
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    // A top edge starts at a solid cell whose upper neighbour is empty. The inner
                    // loop extends it while the next cell has the same property, and i ends on the
                    // run's last cell.
                    if (!g.At(i, j) || g.At(i, j - 1)) continue;
                    int s = i;
                    while (i + 1 < nx && g.At(i + 1, j) && !g.At(i + 1, j - 1)) i++;
                    _runs.Add(new Run { Y = g.Ys[j], X0 = g.Xs[s], X1 = g.Xs[i + 1], Next = -1 });
                }
            // 右隣で始まる区間のうち段差・隙間が小さく最も近いものへつなぐ
            _steps.Clear();
            // Each run picks at most one successor: an unclaimed run that starts 0..GapTolerancePx
            // to the right of its end and sits at most MaxStepPx higher or lower. It takes the one
            // with the smallest dx+dy, and on a tie the earlier one is kept.
            for (int a = 0; a < _runs.Count; a++)
            {
                var ra = _runs[a];
                int best = -1, bestCost = int.MaxValue;
                for (int b = 0; b < _runs.Count; b++)
                {
                    var rb = _runs[b];
                    int dx = rb.X0 - ra.X1, dy = Math.Abs(rb.Y - ra.Y);
                    // Because a successor must start at or after the current run's end, X always
                    // increases along a chain. So chains cannot loop, and each run is claimed at
                    // most once.
                    if (rb.HasPrev || dx < 0 || dx > opts.GapTolerancePx || dy > MaxStepPx || dx + dy >= bestCost) continue;
                    best = b;
                    bestCost = dx + dy;
                }
                if (best < 0) continue;
                ra.Next = best;
                _runs[a] = ra;
                var rn = _runs[best];
                rn.HasPrev = true;
                _runs[best] = rn;
                // Only a step with no horizontal gap coincides with a vertical grid boundary, so
                // only that case is recorded for the wall pass.
                if (rn.X0 == ra.X1) _steps.Add((ra.X1, Math.Min(ra.Y, rn.Y), Math.Max(ra.Y, rn.Y)));
            }
            int shrink = opts.ShrinkRoundedCornersPx;
            // Chains start at runs that have no predecessor and follow Next until it is -1, so
            // every run appears in exactly one polyline.
            for (int a = 0; a < _runs.Count; a++)
            {
                if (_runs[a].HasPrev) continue;
                var line = new Polyline();
                var p = line.Points;
                for (int k = a; k >= 0; k = _runs[k].Next)
                {
                    p.Add(new PointI(_runs[k].X0, _runs[k].Y));
                    p.Add(new PointI(_runs[k].X1, _runs[k].Y));
                }
                int n = p.Count;
                // Only single-run lines are dropped. For example, with shrink 3, a run 6 px wide
                // would shrink to nothing, so it is counted in DegenerateEdgeCount instead.
                if (n == 2 && p[1].X - p[0].X <= 2 * shrink)
                {
                    g.DegenerateEdgeCount++;
                    continue;
                }
                // 角丸の分だけ両端を詰める
                p[0] = new PointI(Math.Min(p[0].X + shrink, p[1].X - 1), p[0].Y);
                p[n - 1] = new PointI(Math.Max(p[n - 1].X - shrink, p[n - 2].X + 1), p[n - 1].Y);
                g.TopPolylines.Add(line);
            }

            if (!opts.GenerateWalls) return;
            // 縦の境界を列ごとに連続区間にまとめて壁にする（折れ線に含めた段差は除く）
            for (int k = 0; k <= nx; k++)
                for (int j = 0; j < ny; j++)
                {
                    // A boundary exists where the cells on either side of grid line k differ.
                    // Consecutive rows that all have a boundary are merged into one segment,
                    // whichever side is solid.
                    if (g.At(k - 1, j) == g.At(k, j)) continue;
                    int s = j;
                    while (j + 1 < ny && g.At(k - 1, j + 1) != g.At(k, j + 1)) j++;
                    // The skip needs an exact match, so a wall that is longer than the recorded
                    // step is still emitted in full.
                    if (_steps.Contains((g.Xs[k], g.Ys[s], g.Ys[j + 1]))) continue;
                    // A is the upper end and B the lower end, at the tops of rows s and j+1.
                    g.WallEdges.Add(new Segment(new PointI(g.Xs[k], g.Ys[s]), new PointI(g.Xs[k], g.Ys[j + 1])));
                }
        }

        /// <summary>
        /// Sorts the list, then compacts it in place so that each value appears once, and trims the
        /// leftover tail.
        /// </summary>
        static void SortDistinct(List<int> v)
        {
            v.Sort();
            int n = 0;
            for (int i = 0; i < v.Count; i++)
                if (n == 0 || v[i] != v[n - 1]) v[n++] = v[i];
            v.RemoveRange(n, v.Count - n);
        }
    }
}
