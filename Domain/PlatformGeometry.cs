/*
 * Holds the result of SilhouetteBuilder.Build and answers point queries against it. Xs and Ys are
 * the sorted, distinct edge coordinates of the clipped windows, and Solid marks which compressed
 * cells lie inside the union. Every query first maps pixel coordinates to cell indices with Cell,
 * then reads neighbouring cells through At, which treats anything outside the grid as empty.
 */
using System.Collections.Generic;

namespace App.Domain
{
    /// <summary>
    /// ウィンドウ矩形の和集合の輪郭。上辺の折れ線と壁に加え、埋没判定用に和集合を座標圧縮した格子を持つ。
    /// 使い回すので SilhouetteBuilder が毎回すべて上書きする。
    /// </summary>
    public sealed class PlatformGeometry
    {
        public List<Polyline> TopPolylines { get; } = new List<Polyline>();
        public List<Segment> WallEdges { get; } = new List<Segment>();
        /// <summary>角を詰めて長さが無くなり捨てた上辺の数。</summary>
        public int DegenerateEdgeCount { get; internal set; }

        // セル (i, j) は Xs[i]..Xs[i+1] × Ys[j]..Ys[j+1]
        internal readonly List<int> Xs = new List<int>();
        internal readonly List<int> Ys = new List<int>();
        internal bool[] Solid = new bool[0];

        /// <summary>
        /// Out-of-range indices return false, so callers can test the row above or the column to
        /// the left without bounds checks; Solid is row-major with Xs.Count-1 cells per row.
        /// </summary>
        internal bool At(int i, int j)
            => i >= 0 && j >= 0 && i < Xs.Count - 1 && j < Ys.Count - 1 && Solid[j * (Xs.Count - 1) + i];

        /// <summary>edges[k] &lt;= v となる最大の k（無ければ -1）。</summary>
        static int Cell(List<int> edges, int v)
        {
            // On an exact hit BinarySearch returns the index; otherwise ~k is the insertion point,
            // and the cell is the one before it. For example, with edges [0,10,20] and v=15, ~k=2,
            // so the result is 1; a v below every edge gives -1.
            int k = edges.BinarySearch(v);
            return k >= 0 ? k : ~k - 1;
        }

        public bool IsSolid(PointI p) => At(Cell(Xs, p.X), Cell(Ys, p.Y));

        /// <summary>x の列で y から上へ maxUpPx 以内の最寄りの上辺の y。無ければ int.MinValue。</summary>
        public int FindTopEdgeAbove(int x, int y, int maxUpPx)
        {
            int i = Cell(Xs, x);
            // Walks rows upward from the row that contains y while each row's top stays within
            // maxUpPx of y. A row counts as a top edge when its cell is solid and the cell above
            // it is empty.
            for (int j = Cell(Ys, y); j >= 0 && y - Ys[j] <= maxUpPx; j--)
                if (At(i, j) && !At(i, j - 1)) return Ys[j];
            return int.MinValue;
        }

        /// <summary>y の行で x から左（右）へ最寄りの縦の境界の x。無ければ左は int.MinValue、右は int.MaxValue。</summary>
        public int FindNearestWallX(int y, int x, bool left)
        {
            int i = Cell(Xs, x), j = Cell(Ys, y);
            if (left)
            {
                // Boundary k separates cell k-1 from cell k, so the leftward scan starts at
                // boundary i and reports the first boundary whose two sides differ.
                for (int k = i; k >= 0; k--)
                    if (At(k - 1, j) != At(k, j)) return Xs[k];
                return int.MinValue;
            }
            // The rightward scan starts at boundary i+1 and can reach the last edge, where the
            // cell to the right is outside the grid and reads as empty.
            for (int k = i + 1; k < Xs.Count; k++)
                if (At(k - 1, j) != At(k, j)) return Xs[k];
            return int.MaxValue;
        }
    }
}
