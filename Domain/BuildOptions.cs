/*
 * Holds the settings that one SilhouetteBuilder.Build call reads: the clip region, the work area
 * whose bottom can become a floor, the gap and corner tolerances, and two switches for the floor
 * and the walls. Default sets a one-pixel gap tolerance, no corner shrink, and both switches on.
 */
namespace App.Domain
{
    /// <summary>SilhouetteBuilder の設定。</summary>
    public struct BuildOptions
    {
        /// <summary>この矩形の外は切り捨てる。</summary>
        public RectI Region;
        public RectI WorkArea;
        /// <summary>この幅以下の隙間はつなぐ。</summary>
        public int GapTolerancePx;
        /// <summary>角丸の分だけ上辺の両端を内側へ詰める。</summary>
        public int ShrinkRoundedCornersPx;
        /// <summary>作業領域の下辺を床として加える。</summary>
        public bool AddBounds;
        /// <summary>
        /// When false, Build returns right after the top polylines, so WallEdges stays empty.
        /// </summary>
        public bool GenerateWalls;

        public static BuildOptions Default(RectI region, RectI workArea)
        {
            return new BuildOptions
            {
                Region = region,
                WorkArea = workArea,
                GapTolerancePx = 1,
                AddBounds = true,
                GenerateWalls = true
            };
        }
    }
}
