/*
 * Replaces the Unity window's procedure with WndProc. WndProc records hotkeys, mouse buttons and
 * display-setting changes, then passes every message on to the previous procedure. Hotkeys and
 * clicks go into plain queues, and layout changes set a flag. The owner drains these through
 * TryDequeue, TryDequeueMouse and Update on the thread that pumps messages, since the queues are
 * not synchronised. The constructor registers up to four global hotkeys parsed from the settings.
 * Dispose unregisters them and restores the old procedure.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using App.Game.Settings;
using UnityEngine;

namespace App.Infrastructure.Win32
{
    /// <summary>
    /// Unity の窓のウィンドウプロシージャをサブクラス化して、マウスボタン・グローバルホットキー・
    /// 画面構成の変化を拾う。届くのはメッセージを回すスレッド（メインスレッド）。
    /// </summary>
    public sealed class WindowMessageSource : IDisposable
    {
        const int GWLP_WNDPROC = -4;
        const uint WM_SETTINGCHANGE = 0x001A, WM_DISPLAYCHANGE = 0x007E, WM_DPICHANGED = 0x02E0, WM_HOTKEY = 0x0312;
        const uint WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205;
        const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8, MOD_NOREPEAT = 0x4000;
        const int VK_LBUTTON = 1, VK_RBUTTON = 2, SM_SWAPBUTTON = 23;

        /// <summary>ホットキー ID（1 始まり）の順のコマンド。</summary>
        static readonly GlobalCommand[] HotkeyCommands =
            { GlobalCommand.Quit, GlobalCommand.TogglePause, GlobalCommand.Respawn, GlobalCommand.ToggleDebug };

        readonly IntPtr _hwnd;
        readonly NativeMethods.WndProc _proc;
        readonly IntPtr _oldProc;
        readonly Queue<GlobalCommand> _commands = new Queue<GlobalCommand>();
        readonly Queue<MouseEvent> _mouse = new Queue<MouseEvent>();
        readonly List<int> _hotkeyIds = new List<int>();
        bool _layoutChanged;

        public event Action LayoutChanged;

        /// <summary>サブクラス化とホットキー登録が済んでいるか。</summary>
        public bool IsActive => _oldProc != IntPtr.Zero && _hotkeyIds.Count > 0;

        public WindowMessageSource(IntPtr hwnd, AppSettings.Hotkeys keys)
        {
            _hwnd = hwnd;
            // The delegate is held in a field while the subclass is installed, because the native
            // side keeps only its function pointer.
            _proc = WndProc;
            // The return value is the previous procedure, or zero on failure, which keeps IsActive
            // false.
            _oldProc = NativeMethods.SetWindowLongPtrW(hwnd, GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(_proc));

            // The order must match HotkeyCommands: combo i is registered as id i + 1, and WndProc
            // maps the id back to index id - 1, so pause is id 2.
            string[] combos = { keys.quit, keys.pause, keys.respawn, keys.debug };
            for (int i = 0; i < combos.Length; i++)
            {
                // MOD_NOREPEAT stops a held key from sending WM_HOTKEY again. A combo that does
                // not parse or cannot be registered is only logged, and the others still register.
                if (TryParseHotkey(combos[i], out uint mods, out uint vk)
                    && NativeMethods.RegisterHotKey(hwnd, i + 1, mods | MOD_NOREPEAT, vk))
                    _hotkeyIds.Add(i + 1);
                else
                    Debug.LogWarning($"[Win32] ホットキーを登録できない: {combos[i]} ({HotkeyCommands[i]})");
            }
        }

        /// <summary>溜まった画面構成の変化をメインスレッドで知らせる。</summary>
        public void Update()
        {
            // Several changes between two Update calls collapse into a single LayoutChanged event.
            if (!_layoutChanged) return;
            _layoutChanged = false;
            LayoutChanged?.Invoke();
        }

        public bool TryDequeue(out GlobalCommand cmd) => _commands.TryDequeue(out cmd);

        public bool TryDequeueMouse(out MouseEvent ev) => _mouse.TryDequeue(out ev);

        /// <summary>論理ボタン（左右入れ替え設定を反映）が今押されているか。</summary>
        public static bool IsButtonDown(bool rightButton)
        {
            bool swapped = NativeMethods.GetSystemMetrics(SM_SWAPBUTTON) != 0;
            // rightButton != swapped picks the physical key. With buttons swapped, asking for the
            // logical right button reads VK_LBUTTON. Bit 0x8000 means the key is down now.
            return (NativeMethods.GetAsyncKeyState(rightButton != swapped ? VK_RBUTTON : VK_LBUTTON) & 0x8000) != 0;
        }

        public void CaptureMouse() => NativeMethods.SetCapture(_hwnd);

        public void ReleaseMouse() => NativeMethods.ReleaseCapture();

        IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            switch (msg)
            {
                case WM_HOTKEY:
                    int id = (int)wParam;
                    if (id >= 1 && id <= HotkeyCommands.Length) _commands.Enqueue(HotkeyCommands[id - 1]);
                    break;
                case WM_LBUTTONDOWN: EnqueueMouse(MouseEventKind.LeftDown, lParam); break;
                case WM_LBUTTONUP: EnqueueMouse(MouseEventKind.LeftUp, lParam); break;
                case WM_RBUTTONDOWN: EnqueueMouse(MouseEventKind.RightDown, lParam); break;
                case WM_RBUTTONUP: EnqueueMouse(MouseEventKind.RightUp, lParam); break;
                case WM_SETTINGCHANGE:
                case WM_DISPLAYCHANGE:
                case WM_DPICHANGED:
                    _layoutChanged = true;
                    break;
            }
            // Every message, handled or not, reaches the original procedure, so Unity still sees
            // clicks and display changes.
            return NativeMethods.CallWindowProcW(_oldProc, hwnd, msg, wParam, lParam);
        }

        void EnqueueMouse(MouseEventKind kind, IntPtr lParam)
        {
            // lParam はクライアント座標（符号付き 16 ビット × 2）
            long l = lParam.ToInt64();
            // The cast to short keeps the sign, so a point left of or above the client area during
            // capture, such as 0xFFF6, becomes -10.
            var p = new NativeMethods.POINT { X = (short)(l & 0xFFFF), Y = (short)((l >> 16) & 0xFFFF) };
            NativeMethods.ClientToScreen(_hwnd, ref p);
            _mouse.Enqueue(new MouseEvent { Kind = kind, X = p.X, Y = p.Y });
        }

        /// <summary>"Ctrl+Shift+Alt+Q" の形。キーは英数字 1 文字か F1〜F24。</summary>
        static bool TryParseHotkey(string combo, out uint mods, out uint vk)
        {
            mods = 0; vk = 0;
            if (string.IsNullOrWhiteSpace(combo)) return false;
            foreach (var raw in combo.Split('+'))
            {
                // Tokens are trimmed and upper-cased, so " ctrl + q" parses. A letter or digit is
                // its own key code ('Q' is 0x51), and F5 gives 0x70 + 4 = 0x74. Any unknown token
                // fails the whole combo, and a combo of modifiers alone fails at the end.
                var t = raw.Trim().ToUpperInvariant();
                if (t == "CTRL" || t == "CONTROL") mods |= MOD_CONTROL;
                else if (t == "SHIFT") mods |= MOD_SHIFT;
                else if (t == "ALT") mods |= MOD_ALT;
                else if (t == "WIN") mods |= MOD_WIN;
                else if (t.Length == 1 && char.IsLetterOrDigit(t[0])) vk = t[0];
                else if (t.Length > 1 && t[0] == 'F' && int.TryParse(t.Substring(1), out int f) && f >= 1 && f <= 24) vk = (uint)(0x70 + f - 1);
                else return false;
            }
            return vk != 0;
        }

        public void Dispose()
        {
            foreach (var id in _hotkeyIds) NativeMethods.UnregisterHotKey(_hwnd, id);
            _hotkeyIds.Clear();
            // The old procedure is put back only if subclassing had succeeded.
            if (_oldProc != IntPtr.Zero) NativeMethods.SetWindowLongPtrW(_hwnd, GWLP_WNDPROC, _oldProc);
        }
    }
}
