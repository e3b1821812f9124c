// Stand-in for the Unity engine: Screen and QualitySettings, read from the program's own window in the Windows stand-in.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public struct RefreshRate { public uint numerator, denominator; }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
    }

    public static class Screen
    {
        // The client size of the window of class UnityWndClass; 1280x720 without the native library.
        public static int width => EngineUser32.Client(out int w, out _, out _, out _) ? w : 1280;
        public static int height => EngineUser32.Client(out _, out int h, out _, out _) ? h : 720;
        /// <summary>
        /// Reports the window's client size with a fixed 60/1 refresh rate, whereas Unity gives the
        /// display's current mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution
        {
            width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 },
        };
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    // The user32 calls the frame loop, input, GUI and screen stand-ins make; all answer "nothing" once the library is found missing.
    internal static class EngineUser32
    {
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int x, y; }
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int left, top, right, bottom; }
        [StructLayout(LayoutKind.Sequential)]
        struct MSG { public IntPtr hwnd; public uint message; public UIntPtr wParam; public IntPtr lParam; public uint time; public int x, y; }

        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowW(string cls, string title);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd, out RECT r);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr hwnd, ref POINT p);
        [DllImport("user32.dll")] static extern bool PeekMessageW(out MSG msg, IntPtr hwnd, uint min, uint max, uint remove);
        [DllImport("user32.dll")] static extern bool TranslateMessage(ref MSG msg);
        [DllImport("user32.dll")] static extern IntPtr DispatchMessageW(ref MSG msg);

        static bool _missing;
        static IntPtr _hwnd;

        static bool Call(Action a)
        {
            if (_missing) return false;
            try { a(); return true; }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { _missing = true; return false; }
        }

        // Delivers the queued messages to their window procedures.
        internal static void Pump() => Call(() =>
        {
            while (PeekMessageW(out MSG m, IntPtr.Zero, 0, 0, 1))
            {
                TranslateMessage(ref m);
                DispatchMessageW(ref m);
            }
        });

        internal static bool KeyDown(int vk)
        {
            short s = 0;
            return Call(() => s = GetAsyncKeyState(vk)) && (s & 0x8000) != 0;
        }

        internal static bool Cursor(out int x, out int y)
        {
            POINT p = default;
            bool ok = Call(() => GetCursorPos(out p));
            x = p.x; y = p.y;
            return ok;
        }

        // The client area's size and its top-left corner in screen coordinates.
        internal static bool Client(out int w, out int h, out int left, out int top)
        {
            RECT r = default;
            POINT o = default;
            bool ok = Call(() =>
            {
                if (_hwnd == IntPtr.Zero || !GetClientRect(_hwnd, out r)) { _hwnd = FindWindowW("UnityWndClass", null); GetClientRect(_hwnd, out r); }
                ClientToScreen(_hwnd, ref o);
            }) && _hwnd != IntPtr.Zero;
            w = r.right - r.left; h = r.bottom - r.top; left = o.x; top = o.y;
            return ok && w > 0 && h > 0;
        }
    }
}
