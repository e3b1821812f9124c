namespace App.Infrastructure.Overlay
{
    /// <summary>ヒットテストの判定方法。</summary>
    public enum HitTestMode
    {
        /// <summary>
        /// How the overlay decides whether a point hits it.
        /// </summary>
        Opacity,
        Bounds,
    }
}
