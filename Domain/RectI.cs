/*
 * An immutable integer rectangle with field-wise equality. SilhouetteBuilder builds one by
 * clipping window bounds against a region and uses IsEmpty to drop windows that fall outside it.
 */
namespace App.Domain
{
    /// <summary>仮想デスクトップ座標（y 下向き）の画面ピクセル矩形。Right/Bottom は含まない。</summary>
    public readonly struct RectI : System.IEquatable<RectI>
    {
        public readonly int Left, Top, Right, Bottom;

        public RectI(int left, int top, int right, int bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }

        /// <summary>
        /// Width and Height turn negative for an inverted rectangle, such as a clip with no
        /// overlap.
        /// </summary>
        public int Width => Right - Left;
        public int Height => Bottom - Top;
        /// <summary>
        /// Also true for inverted rectangles. For example, a window at x 0..100 clipped to a region
        /// starting at 200 gives Left=200 and Right=100, so the window is skipped.
        /// </summary>
        public bool IsEmpty => Right <= Left || Bottom <= Top;

        public bool Equals(RectI o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;
        public override bool Equals(object? obj) => obj is RectI o && Equals(o);
        public override int GetHashCode() => System.HashCode.Combine(Left, Top, Right, Bottom);
        public static bool operator ==(RectI a, RectI b) => a.Equals(b);
        public static bool operator !=(RectI a, RectI b) => !a.Equals(b);
        /// <summary>
        /// Prints both corners followed by the size, which helps when logging clipped windows.
        /// </summary>
        public override string ToString() => $"({Left},{Top})-({Right},{Bottom}) {Width}x{Height}";
    }
}
