/*
 * Holds one top outline as an ordered point list; SilhouetteBuilder adds two points per run, left
 * to right.
 */
using System.Collections.Generic;

namespace App.Domain
{
    /// <summary>左から右へ並ぶ上辺の折れ線。</summary>
    public sealed class Polyline
    {
        public List<PointI> Points { get; } = new List<PointI>();
    }
}
