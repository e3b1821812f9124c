/*
 * One method takes a monitor rectangle and filter settings, plus the caller's list for window
 * rectangles.
 */
using System.Collections.Generic;
using App.Domain;

namespace App.Infrastructure.Win32
{
    /// <summary>モニター上のウィンドウ矩形を列挙する。</summary>
    public interface IWindowEnumerator
    {
        void Snapshot(in RectI monitorRect, WindowFilterSettings filter, List<WindowRect> dest);
    }
}
