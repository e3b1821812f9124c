using System;
using App.Infrastructure.Win32;
using UnityEngine;

namespace App.Infrastructure.Overlay
{
    /// <summary>起動直後の素の窓を見せないよう、最初のフレームから Reveal まで DWM でクロークする。</summary>
    public static class StartupCloak
    {
        const uint DWMWA_CLOAK = 13;
        static IntPtr _hwnd;

        public static bool Revealed { get; private set; }

        public static void Tick(float dt)
        {
            // Retried on every Tick until the window is found, and skipped entirely once Reveal
            // has run.
            if (Revealed || _hwnd != IntPtr.Zero) return;
            _hwnd = WindowEnumerator.FindOwnWindow();
            if (_hwnd != IntPtr.Zero) SetCloak(true);
        }

        public static void Reveal(string reason)
        {
            if (Revealed) return;
            Revealed = true;
            // If Reveal runs before the window was found, the window is never cloaked.
            if (_hwnd != IntPtr.Zero) SetCloak(false);
            Debug.Log("[Cloak] 表示する: " + reason);
        }

        static void SetCloak(bool on)
        {
            int v = on ? 1 : 0;
            // The last argument is the byte size of the int value.
            NativeMethods.DwmSetWindowAttribute(_hwnd, DWMWA_CLOAK, ref v, 4);
        }
    }
}
