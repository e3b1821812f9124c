using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using App.Domain;
using UnityEngine;

namespace App.Infrastructure.Win32
{
    /// <summary>
    /// 画面ピクセル（仮想デスクトップ、y 下向き）とワールド（100px = 1、y 上向き、原点はクライアント中央）と
    /// IMGUI（クライアント左上原点、Unity のピクセル）の相互変換。
    /// </summary>
    public sealed class ScreenMapper
    {
        const float PixelsPerUnit = 100f;
        const float PollSeconds = 0.5f;
        const uint MONITOR_DEFAULTTONEAREST = 2;

        IntPtr _hwnd;
        float _poll;
        List<MonitorInfo> _monitors = new List<MonitorInfo>();

        public event Action Changed;

        public bool IsReady { get; private set; }
        /// <summary>Unity の 1 ピクセルあたりのクライアントピクセル。DPI 仮想化が無ければ 1。</summary>
        public float Scale { get; private set; } = 1f;
        public RectI ClientRect { get; private set; }
        public RectI MonitorRect { get; private set; }
        public RectI WorkAreaRect { get; private set; }
        public RectI VirtualRect { get; private set; }
        public IReadOnlyList<MonitorInfo> Monitors => _monitors;
        public float OrthographicSize => ClientRect.Height / (2f * PixelsPerUnit);

        public void SetWindow(IntPtr hwnd)
        {
            _hwnd = hwnd;
            Recalculate();
        }

        /// <summary>窓・モニター・倍率を読み直す。変わっていれば Changed。窓が未指定なら自分の窓を探す。</summary>
        public void Recalculate()
        {
            if (_hwnd == IntPtr.Zero) _hwnd = WindowEnumerator.FindOwnWindow();
            if (_hwnd == IntPtr.Zero) return;
            NativeMethods.GetClientRect(_hwnd, out var cr);
            var o = new NativeMethods.POINT();
            NativeMethods.ClientToScreen(_hwnd, ref o);
            var client = new RectI(o.X, o.Y, o.X + cr.Right - cr.Left, o.Y + cr.Bottom - cr.Top);

            var mi = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
            NativeMethods.GetMonitorInfoW(NativeMethods.MonitorFromWindow(_hwnd, MONITOR_DEFAULTTONEAREST), ref mi);
            RectI monitor = ToRect(mi.rcMonitor), work = ToRect(mi.rcWork);
            var monitors = EnumMonitors();
            var virt = VirtualDesktop();
            float scale = UnityEngine.Screen.width > 0 && client.Width > 0 ? (float)client.Width / UnityEngine.Screen.width : 1f;

            bool changed = client != ClientRect || monitor != MonitorRect || work != WorkAreaRect
                           || virt != VirtualRect || !Mathf.Approximately(scale, Scale) || !SameMonitors(monitors);
            ClientRect = client;
            MonitorRect = monitor;
            WorkAreaRect = work;
            VirtualRect = virt;
            Scale = scale;
            _monitors = monitors;
            bool wasReady = IsReady;
            IsReady = !client.IsEmpty;
            if (changed && wasReady) Changed?.Invoke();
        }

        /// <summary>取りこぼした変化（Screen サイズ等）を拾うための定期読み直し。</summary>
        public void Tick(float dt)
        {
            _poll += dt;
            if (_poll < PollSeconds) return;
            _poll = 0f;
            Recalculate();
        }

        public Vector2 ToWorld(float sx, float sy)
        {
            return new Vector2((sx - CenterX) / PixelsPerUnit, (CenterY - sy) / PixelsPerUnit);
        }

        public PointI ToScreen(Vector2 world)
        {
            return new PointI(Mathf.RoundToInt(CenterX + world.x * PixelsPerUnit),
                              Mathf.RoundToInt(CenterY - world.y * PixelsPerUnit));
        }

        public bool TryGetCursorWorld(out Vector2 world)
        {
            world = default;
            if (!IsReady || !NativeMethods.GetCursorPos(out var p)) return false;
            world = ToWorld(p.X, p.Y);
            return true;
        }

        public Vector2 ToGui(int sx, int sy)
        {
            return new Vector2((sx - ClientRect.Left) / Scale, (sy - ClientRect.Top) / Scale);
        }

        public PointI ToScreenFromGui(Vector2 gui)
        {
            return new PointI(Mathf.RoundToInt(ClientRect.Left + gui.x * Scale),
                              Mathf.RoundToInt(ClientRect.Top + gui.y * Scale));
        }

        float CenterX => ClientRect.Left + ClientRect.Width * 0.5f;
        float CenterY => ClientRect.Top + ClientRect.Height * 0.5f;

        bool SameMonitors(List<MonitorInfo> m)
        {
            if (m.Count != _monitors.Count) return false;
            for (int i = 0; i < m.Count; i++)
                if (m[i].Bounds != _monitors[i].Bounds || m[i].WorkArea != _monitors[i].WorkArea) return false;
            return true;
        }

        internal static RectI ToRect(NativeMethods.RECT r) => new RectI(r.Left, r.Top, r.Right, r.Bottom);

        /// <summary>仮想デスクトップ（全モニターの外接矩形）。</summary>
        internal static RectI VirtualDesktop()
        {
            int x = NativeMethods.GetSystemMetrics(76), y = NativeMethods.GetSystemMetrics(77);
            return new RectI(x, y, x + NativeMethods.GetSystemMetrics(78), y + NativeMethods.GetSystemMetrics(79));
        }

        /// <summary>全モニターを列挙順に返す。</summary>
        internal static List<MonitorInfo> EnumMonitors()
        {
            var list = new List<MonitorInfo>();
            NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (h, dc, r, d) =>
            {
                var mi = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
                if (NativeMethods.GetMonitorInfoW(h, ref mi)) list.Add(new MonitorInfo(ToRect(mi.rcMonitor), ToRect(mi.rcWork)));
                return true;
            }, IntPtr.Zero);
            return list;
        }
    }
}
