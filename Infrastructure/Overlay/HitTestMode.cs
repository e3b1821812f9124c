/*
 * Names the two hit-test modes; the enum carries no logic itself.
 */
namespace App.Infrastructure.Overlay
{
    /// <summary>ヒットテストの判定方法。</summary>
    public enum HitTestMode
    {
        Opacity,
        Bounds,
    }
}
