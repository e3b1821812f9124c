/*
 * Lists, for one monitor rectangle, the visible top-level windows from front to back, each clipped
 * to the monitor. Snapshot fills a shared static handle list under a lock, then checks each handle
 * in turn for hidden or minimized, cloaked, filtered out, and clipped away. Each rejection is
 * tallied in LastStats along with the time taken. Process names are cached per process id for the
 * life of the instance. ClassName, Title and ProcessImagePath are also used by WindowDiagnostics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using App.Domain;

namespace App.Infrastructure.Win32
{
    /// <summary>
    /// トップレベルウィンドウを Z 順（手前から）に列挙する。
    /// 非表示・最小化・クローク中・自プロセス・タスクバー・除外クラス／プロセスは除く。
    /// </summary>
    public sealed class WindowEnumerator : IWindowEnumerator
    {
        const uint DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        const uint DWMWA_CLOAKED = 14;
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        /// <summary>1 回の列挙の内訳。</summary>
        public struct Stats
        {
            /// <summary>
            /// Kept equals Total minus the four rejection counts, minus any window whose rectangle
            /// could not be read, since those are skipped without a tally.
            /// </summary>
            public int Total, Kept, Hidden, Cloaked, Excluded, Clipped;

            public override string ToString() =>
                $"total={Total} kept={Kept} hidden={Hidden} cloaked={Cloaked} excluded={Excluded} clipped={Clipped}";
        }

        static readonly List<IntPtr> _all = new List<IntPtr>(256);
        /// <summary>
        /// The delegate is static so it stays alive during EnumWindows. It adds every handle and
        /// returns true so enumeration continues.
        /// </summary>
        static readonly NativeMethods.EnumWindowsProc _collect = (h, l) => { _all.Add(h); return true; };
        /// <summary>
        /// A single 260-char buffer serves both ClassName and Title. Longer titles come back cut to
        /// what fits, and the lock stops two threads from filling it at once.
        /// </summary>
        static readonly char[] _buf = new char[260];

        readonly Dictionary<uint, string> _processNames = new Dictionary<uint, string>();
        readonly uint _ownPid = NativeMethods.GetCurrentProcessId();
        readonly Stopwatch _sw = new Stopwatch();

        public double LastElapsedMs { get; private set; }
        public Stats LastStats { get; private set; }

        public void Snapshot(in RectI monitorRect, WindowFilterSettings filter, List<WindowRect> dest)
        {
            _sw.Restart();
            dest.Clear();
            var st = new Stats();
            // _all is static, so this lock also guards against FindOwnWindow or another instance
            // enumerating at the same time.
            lock (_all)
            {
                CollectTopLevelWindows();
                st.Total = _all.Count;
                foreach (var h in _all)
                {
                    if (!NativeMethods.IsWindowVisible(h) || NativeMethods.IsIconic(h)) { st.Hidden++; continue; }
                    // A failed DWM query is not read as cloaked, and the window goes on to the
                    // next checks.
                    if (NativeMethods.DwmGetWindowAttribute(h, DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0) { st.Cloaked++; continue; }
                    if (IsExcluded(h, filter)) { st.Excluded++; continue; }
                    // Extended frame bounds leave out the invisible resize border. If DWM fails,
                    // the plain window rectangle is used instead, and if that fails too the window
                    // is dropped.
                    if (NativeMethods.DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out NativeMethods.RECT r, 16) != 0
                        && !NativeMethods.GetWindowRect(h, out r)) continue;
                    var b = new RectI(Math.Max(r.Left, monitorRect.Left), Math.Max(r.Top, monitorRect.Top),
                                      Math.Min(r.Right, monitorRect.Right), Math.Min(r.Bottom, monitorRect.Bottom));
                    if (b.IsEmpty) { st.Clipped++; continue; }
                    // Using dest.Count as the index gives ZIndex values 0, 1, 2… in kept order, so
                    // rejected windows leave no gaps.
                    dest.Add(new WindowRect(h, b, dest.Count));
                }
            }
            st.Kept = dest.Count;
            LastStats = st;
            LastElapsedMs = _sw.Elapsed.TotalMilliseconds;
        }

        bool IsExcluded(IntPtr h, WindowFilterSettings filter)
        {
            NativeMethods.GetWindowThreadProcessId(h, out uint pid);
            // The pid from the first line is also reused for the process-name filter, so
            // GetWindowThreadProcessId runs once per window.
            if (pid == _ownPid) return true;
            string cls = ClassName(h);
            // デスクトップ本体は窓として扱わない
            if (cls == "Progman" || cls == "WorkerW") return true;
            if (!filter.IncludeTaskbar && (cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd")) return true;
            if (Contains(filter.ExcludeClassNames, cls)) return true;
            // The process name needs OpenProcess, so it is looked up only when a process filter is
            // set and only after the cheaper class tests.
            return filter.ExcludeProcessNames != null && filter.ExcludeProcessNames.Count > 0
                   && Contains(filter.ExcludeProcessNames, ProcessName(pid));
        }

        static bool Contains(List<string> list, string s)
        {
            if (list == null || s == null) return false;
            foreach (var x in list)
                if (string.Equals(x, s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        string ProcessName(uint pid)
        {
            if (_processNames.TryGetValue(pid, out var name)) return name;
            // A process that cannot be opened is cached as an empty string and is not retried.
            // Cached names are never removed.
            name = Path.GetFileName(ProcessImagePath(pid) ?? "");
            _processNames[pid] = name;
            return name;
        }

        internal static string ProcessImagePath(uint pid)
        {
            var p = NativeMethods.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (p == IntPtr.Zero) return null;
            try
            {
                var buf = new char[1024];
                uint n = (uint)buf.Length;
                // n goes in as the buffer size and comes back as the number of chars written, so
                // the string carries no trailing nulls.
                return NativeMethods.QueryFullProcessImageNameW(p, 0, buf, ref n) ? new string(buf, 0, (int)n) : null;
            }
            finally { NativeMethods.CloseHandle(p); }
        }

        internal static string ClassName(IntPtr h)
        {
            // A failed GetClassNameW returns 0, which gives an empty string.
            lock (_buf) return new string(_buf, 0, Math.Max(0, NativeMethods.GetClassNameW(h, _buf, _buf.Length)));
        }

        internal static string Title(IntPtr h)
        {
            lock (_buf) return new string(_buf, 0, Math.Max(0, NativeMethods.GetWindowTextW(h, _buf, _buf.Length)));
        }

        /// <summary>EnumWindows の結果（Z 順）を _all に入れる。呼び側で _all をロックする。</summary>
        static void CollectTopLevelWindows()
        {
            _all.Clear();
            NativeMethods.EnumWindows(_collect, IntPtr.Zero);
        }

        /// <summary>このプロセスの Unity の窓（UnityWndClass）。無ければ 0。</summary>
        internal static IntPtr FindOwnWindow()
        {
            uint me = NativeMethods.GetCurrentProcessId();
            lock (_all)
            {
                CollectTopLevelWindows();
                foreach (var h in _all)
                {
                    NativeMethods.GetWindowThreadProcessId(h, out uint pid);
                    // Returns the first match in Z order, so the frontmost Unity window of this
                    // process wins.
                    if (pid == me && ClassName(h) == "UnityWndClass") return h;
                }
            }
            return IntPtr.Zero;
        }
    }
}
