/*
 * Turns system-wide window events from other processes into polled state. It uses three WinEvent
 * hooks to keep a dirty flag that ConsumeDirty reads and clears. It also keeps a short suppression
 * deadline after a minimize or restore, and raises ForegroundChanged straight from the callback.
 * Start installs the hooks once, and IsActive is true if any of the three succeeded. Dispose
 * removes the hooks and clears IsActive, so Start can run again.
 */
using System;

namespace App.Infrastructure.Win32
{
    /// <summary>
    /// WinEvent フック（アウトオブコンテキスト、このスレッドのメッセージループで届く）。
    /// 窓の変化で dirty を立て、前面の切り替えを知らせ、最小化／復元のアニメ中は抑止を報告する。
    /// </summary>
    public sealed class WinEventHookSource : IDisposable
    {
        const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
        const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
        const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
        const uint EVENT_OBJECT_DESTROY = 0x8001;
        const uint EVENT_OBJECT_REORDER = 0x8004;
        const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
        const uint EVENT_OBJECT_CLOAKED = 0x8017;
        const uint EVENT_OBJECT_UNCLOAKED = 0x8018;
        const uint WINEVENT_SKIPOWNPROCESS = 0x0002;
        const int OBJID_WINDOW = 0;
        /// <summary>最小化／復元アニメの長さの目安。</summary>
        const long SuppressMs = 350;

        readonly NativeMethods.WinEventProc _proc;
        readonly IntPtr[] _hooks = new IntPtr[3];
        long _suppressUntil;
        bool _dirty;

        public event Action ForegroundChanged;

        public bool IsActive { get; private set; }
        public int EventCount { get; private set; }
        public int RelevantEventCount { get; private set; }
        /// <summary>
        /// TickCount64 counts milliseconds. While _suppressUntil is still 0 this stays false, until
        /// the first minimize event arrives.
        /// </summary>
        public bool IsSuppressed => Environment.TickCount64 < _suppressUntil;

        public WinEventHookSource()
        {
            // The delegate is kept in a field so it stays reachable while native code holds its
            // pointer.
            _proc = OnEvent;
        }

        public void Start()
        {
            if (IsActive) return;
            _hooks[0] = NativeMethods.SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, _proc, 0, 0, WINEVENT_SKIPOWNPROCESS);
            _hooks[1] = NativeMethods.SetWinEventHook(EVENT_SYSTEM_MINIMIZESTART, EVENT_SYSTEM_MINIMIZEEND, IntPtr.Zero, _proc, 0, 0, WINEVENT_SKIPOWNPROCESS);
            // This range takes in every object event from DESTROY through UNCLOAKED, including
            // ones that OnEvent only counts.
            _hooks[2] = NativeMethods.SetWinEventHook(EVENT_OBJECT_DESTROY, EVENT_OBJECT_UNCLOAKED, IntPtr.Zero, _proc, 0, 0, WINEVENT_SKIPOWNPROCESS);
            IsActive = _hooks[0] != IntPtr.Zero || _hooks[1] != IntPtr.Zero || _hooks[2] != IntPtr.Zero;
        }

        /// <summary>前回から窓に関係する変化があったか。読むと消える。</summary>
        public bool ConsumeDirty()
        {
            bool d = _dirty;
            _dirty = false;
            return d;
        }

        void OnEvent(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
        {
            EventCount++;
            // 窓そのもの以外（カーソルやキャレット等）は数えるだけ。Z 順の変化は窓を問わない
            if (ev != EVENT_OBJECT_REORDER && (hwnd == IntPtr.Zero || idObject != OBJID_WINDOW)) return;
            // A name change (0x800C) on a window passes the first test but stops here, while a
            // location change (0x800B) or a cloak event goes on.
            if (ev > EVENT_OBJECT_LOCATIONCHANGE && ev != EVENT_OBJECT_CLOAKED && ev != EVENT_OBJECT_UNCLOAKED) return;
            RelevantEventCount++;
            _dirty = true;
            // Both minimize start and minimize end push the deadline 350 ms ahead, so IsSuppressed
            // stays true through the animation on either side.
            if (ev == EVENT_SYSTEM_MINIMIZESTART || ev == EVENT_SYSTEM_MINIMIZEEND)
                _suppressUntil = Environment.TickCount64 + SuppressMs;
            else if (ev == EVENT_SYSTEM_FOREGROUND)
                ForegroundChanged?.Invoke();
        }

        public void Dispose()
        {
            for (int i = 0; i < _hooks.Length; i++)
            {
                if (_hooks[i] != IntPtr.Zero) NativeMethods.UnhookWinEvent(_hooks[i]);
                _hooks[i] = IntPtr.Zero;
            }
            IsActive = false;
        }
    }
}
