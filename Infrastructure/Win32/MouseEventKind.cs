/*
 * Separates press and release for the left and right mouse buttons.
 */
namespace App.Infrastructure.Win32
{
    /// <summary>マウスボタンのイベント種別。</summary>
    public enum MouseEventKind
    {
        LeftDown,
        LeftUp,
        RightDown,
        RightUp,
    }
}
