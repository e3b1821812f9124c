/*
 * Pairs a monitor's full pixel rectangle with its work area; MonitorLayout reads both of them.
 */
namespace App.Domain
{
    /// <summary>モニター 1 台分の矩形と作業領域（画面ピクセル）。</summary>
    public readonly struct MonitorInfo
    {
        public readonly RectI Bounds;
        public readonly RectI WorkArea;

        public MonitorInfo(RectI bounds, RectI workArea)
        {
            Bounds = bounds; WorkArea = workArea;
        }
    }
}
