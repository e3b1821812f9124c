using System;
using App.Domain;
using App.Infrastructure.Win32;
using UnityEngine;

namespace App.Infrastructure.Overlay
{
    /// <summary>
    /// Unity の窓を枠なし・背景透過・最前面のオーバーレイにする（1 台のモニター、または仮想デスクトップ全体）。
    /// 既定はクリックスルーで、当たり判定か強制要求（回数で数える）があるときだけクリックを受ける。
    /// </summary>
    public sealed class OverlayWindowService : IDisposable
    {
        const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
        const long WS_POPUP_VISIBLE = 0x90000000L, WS_EX_LAYERED = 0x80000, WS_EX_TRANSPARENT = 0x20;
        const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20, SWP_SHOWWINDOW = 0x40;
        const uint LWA_ALPHA = 2;
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        readonly IntPtr _hwnd;
        bool _announced;
        bool _hitInteractive;
        bool _clickThrough;
        /// <summary>
        /// The nesting count of forced requests; clicks are taken while it is above 0.
        /// </summary>
        int _force;

        /// <summary>HWND が使えるようになった（Create 後の最初の Tick で 1 回）。</summary>
        public event Action<IntPtr> HwndReady;

        internal HitTestMode Mode { get; }

        OverlayWindowService(IntPtr hwnd, HitTestMode mode)
        {
            _hwnd = hwnd;
            Mode = mode;
        }

        /// <summary>自分の窓が見つからなければ null。</summary>
        public static OverlayWindowService Create(HitTestMode mode, int monitorIndex, bool multiMonitor)
        {
            var hwnd = WindowEnumerator.FindOwnWindow();
            if (hwnd == IntPtr.Zero)
            {
                Debug.LogError("[Overlay] Unity の窓（UnityWndClass）が見つからない");
                return null;
            }
            var s = new OverlayWindowService(hwnd, mode);
            NativeMethods.SetWindowLongPtrW(hwnd, GWL_STYLE, new IntPtr(WS_POPUP_VISIBLE));
            NativeMethods.SetWindowLongPtrW(hwnd, GWL_EXSTYLE, new IntPtr(WS_EX_LAYERED | WS_EX_TRANSPARENT));
            // Matches the WS_EX_TRANSPARENT style just set, so UpdateClickThrough writes the style
            // only on a real change.
            s._clickThrough = true;
            // The layer stays fully opaque at alpha 255; transparency comes from the DWM frame
            // extension below.
            NativeMethods.SetLayeredWindowAttributes(hwnd, 0, 255, LWA_ALPHA);
            // クライアント全体をガラス扱いにして、描画のアルファで背景を透かす
            var margins = new NativeMethods.MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            NativeMethods.DwmExtendFrameIntoClientArea(hwnd, ref margins);

            RectI r;
            if (multiMonitor) r = ScreenMapper.VirtualDesktop();
            else
            {
                var mons = ScreenMapper.EnumMonitors();
                // An out-of-range index is clamped, so index 5 with two monitors picks the second.
                // With no monitors the whole virtual desktop is used.
                r = mons.Count == 0 ? ScreenMapper.VirtualDesktop() : mons[Mathf.Clamp(monitorIndex, 0, mons.Count - 1)].Bounds;
            }
            s.Place(r, SWP_FRAMECHANGED | SWP_SHOWWINDOW);
            Debug.Log($"[Overlay] hwnd=0x{hwnd.ToInt64():X} mode={mode} rect={r}");
            return s;
        }

        public void Tick(float dt)
        {
            if (_announced) return;
            _announced = true;
            HwndReady?.Invoke(_hwnd);
        }

        public void ReassertTopmost()
        {
            NativeMethods.SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }

        /// <summary>
        /// Flags 0 only moves and resizes the window; the frame is not refreshed and the window is
        /// not shown.
        /// </summary>
        public void FitToVirtualDesktop() => Place(ScreenMapper.VirtualDesktop(), 0);

        public void PushForceInteractive() { _force++; UpdateClickThrough(); }

        /// <summary>
        /// An unmatched pop is ignored, so the count never goes below 0.
        /// </summary>
        public void PopForceInteractive() { if (_force > 0) _force--; UpdateClickThrough(); }

        public void ResetForceInteractive() { _force = 0; UpdateClickThrough(); }

        /// <summary>当たり判定（AvatarHitTester）からの、カーソルの下を受けたいかどうか。</summary>
        internal void SetHitInteractive(bool interactive) { _hitInteractive = interactive; UpdateClickThrough(); }

        void UpdateClickThrough()
        {
            // Clicks pass through only when the cursor hits nothing and no forced request is open.
            bool through = !_hitInteractive && _force == 0;
            if (through == _clickThrough) return;
            _clickThrough = through;
            // The current extended style is read again so that other bits survive, and
            // WS_EX_LAYERED is always kept.
            long ex = NativeMethods.GetWindowLongPtrW(_hwnd, GWL_EXSTYLE).ToInt64() | WS_EX_LAYERED;
            NativeMethods.SetWindowLongPtrW(_hwnd, GWL_EXSTYLE, new IntPtr(through ? ex | WS_EX_TRANSPARENT : ex & ~WS_EX_TRANSPARENT));
        }

        void Place(RectI r, uint flags)
        {
            NativeMethods.SetWindowPos(_hwnd, HWND_TOPMOST, r.Left, r.Top, r.Width, r.Height, flags | SWP_NOACTIVATE);
        }

        public void Dispose()
        {
            // Only the subscribers are dropped; the window styles are left as they are.
            HwndReady = null;
        }
    }
}
