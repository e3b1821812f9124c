/*
 * One enumerated window: its handle, its pixel rectangle and its ZIndex. StuckArrowManager scans
 * the list in order and matches windows by Hwnd; SilhouetteBuilder reads only Bounds.
 */
using System;

namespace App.Domain
{
    /// <summary>列挙したウィンドウ 1 枚。ZIndex は小さいほど手前。</summary>
    public struct WindowRect
    {
        public IntPtr Hwnd;
        public RectI Bounds;
        public int ZIndex;

        public WindowRect(IntPtr hwnd, RectI bounds, int zIndex)
        {
            Hwnd = hwnd; Bounds = bounds; ZIndex = zIndex;
        }
    }
}
