/*
 * Derives floors from monitor work areas: the lowest floor line across all monitors, or one
 * horizontal segment per monitor at its work-area bottom.
 */
using System.Collections.Generic;

namespace App.Domain
{
    /// <summary>マルチモニタの床（各モニターの作業領域の下辺）。</summary>
    public static class MonitorLayout
    {
        /// <summary>
        /// Returns the largest WorkArea.Bottom, which is the lowest floor because y grows downward;
        /// an empty list returns int.MinValue.
        /// </summary>
        public static int LowestFloorY(IReadOnlyList<MonitorInfo> monitors)
        {
            int y = int.MinValue;
            for (int i = 0; i < monitors.Count; i++)
                if (monitors[i].WorkArea.Bottom > y) y = monitors[i].WorkArea.Bottom;
            return y;
        }

        /// <summary>モニターごとに幅いっぱいの床を 1 本ずつ入れる。</summary>
        public static void FloorSpans(IReadOnlyList<MonitorInfo> monitors, List<Segment> into)
        {
            // The list is cleared first, so afterwards it holds exactly one segment per monitor,
            // running from Bounds.Left to Bounds.Right.
            into.Clear();
            for (int i = 0; i < monitors.Count; i++)
            {
                var m = monitors[i];
                into.Add(new Segment(new PointI(m.Bounds.Left, m.WorkArea.Bottom), new PointI(m.Bounds.Right, m.WorkArea.Bottom)));
            }
        }
    }
}
