/*
 * An immutable integer pixel point, used as the vertex type for segments and polylines.
 */
namespace App.Domain
{
    /// <summary>画面ピクセル座標の点。</summary>
    public readonly struct PointI
    {
        public readonly int X, Y;

        public PointI(int x, int y)
        {
            X = x; Y = y;
        }
    }
}
