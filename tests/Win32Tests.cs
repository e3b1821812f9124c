using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using App.Domain;
using App.Game.Settings;
using App.Infrastructure.Overlay;
using App.Infrastructure.Win32;
using UnityEngine;
using Xunit;

// テストは 1 プロセスでエンジンのループと模擬デスクトップを共有するので、並列に走らせない。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    public class Win32Tests : IDisposable
    {
        const string Desktop = @"
monitor 0 0 1920 1080 work 0 0 1920 1040 primary
monitor 1920 0 3200 1024 work 1920 0 3200 984
cursor 500 300
window 0x20010 0 1040 1920 1080 Shell_TrayWnd explorer.exe """" topmost
window 0x30020 300 420 1100 900 Notepad notepad.exe memo
window 0x30030 1000 250 1700 800 CabinetWClass explorer.exe Documents
window 0x30040 200 200 900 700 ApplicationFrameWindow ApplicationFrameHost.exe Settings cloaked
window 0x30050 50 50 400 300 Notepad notepad.exe hidden hidden
window 0x30060 60 60 400 300 Notepad notepad.exe min minimized
window 0x30070 1500 600 1800 900 Chrome_WidgetWin_1 Widgets.exe Widgets
window 0x30080 100 100 300 200 SkipMe tool.exe skip
window 0x30090 1800 900 2300 1200 Straddle wide.exe wide
window 0x10020 0 0 1920 1080 Progman explorer.exe ""Program Manager""
";

        static readonly Stopwatch Clock = new Stopwatch();
        static string _path;
        static IntPtr _hwnd;
        static OverlayWindowService _overlay;

        // 模擬 Windows は読み込み時に（ネイティブの）WIN32_DESKTOP を読み、時刻付きの行は読み込みからの秒で数える。
        // どのテストよりも先にファイルを置き、すぐ読み込ませて時計を合わせる。
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// A module initializer runs before any test class is used, so the desktop file and
        /// variable exist before the mock first reads them. setenv writes the native process
        /// environment that native code reads.
        /// </summary>
        [ModuleInitializer]
        internal static void PlaceDesktop()
        {
            _path = Path.Combine(AppContext.BaseDirectory, "win32tests-desktop.txt");
            File.WriteAllText(_path, Desktop);
            setenv("WIN32_DESKTOP", _path, 1);
            // Called right before Clock.Start so the mock's zero time and Clock start together,
            // and "at" times written by Schedule line up.
            DpiScope.DescribeCurrentAwareness();
            Clock.Start();
        }

        public Win32Tests()
        {
            // xUnit builds a new instance for every test. The overlay is static and made once, and
            // its window is then shared by all tests.
            if (_overlay != null) return;
            _overlay = OverlayWindowService.Create(HitTestMode.Bounds, 1, false);
            // Subscribed before the first Tick so the handle is captured if that tick raises the
            // event.
            _overlay.HwndReady += h => _hwnd = h;
            _overlay.Tick(0f);
        }

        /// <summary>押したままのキー等を次のテストへ残さない。</summary>
        public void Dispose() => File.WriteAllText(_path, Desktop);

        /// <summary>今から delay 秒後に起きる入力を書き足す。</summary>
        static void Schedule(double delay, params string[] lines)
        {
            double t = Clock.Elapsed.TotalSeconds + delay;
            // The whole file is rewritten, so lines from an earlier Schedule are dropped. The time
            // is absolute: a delay of 0.4 at 12.345 s elapsed writes "at 12.745".
            File.WriteAllText(_path, Desktop + string.Concat(lines.Select(l => FormattableString.Invariant($"at {t:F3} {l}\n"))));
        }

        /// <summary>
        /// One frame runs before each check. The limit is wall-clock seconds, not frames.
        /// </summary>
        static bool PumpUntil(Func<bool> done, double seconds = 5)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                EngineLoop.RunFrames(1);
                if (done()) return true;
                Thread.Sleep(10);
            }
            return false;
        }

        [Fact]
        public void EnumeratorKeepsVisibleForeignWindowsInZOrderClippedAndFiltered()
        {
            var e = new WindowEnumerator();
            var filter = new WindowFilterSettings
            {
                ExcludeClassNames = new List<string> { "skipme" },
                ExcludeProcessNames = new List<string> { "widgets.exe" },
            };
            var mon = new RectI(0, 0, 1920, 1080);
            var list = new List<WindowRect>();
            string Shot()
            {
                e.Snapshot(in mon, filter, list);
                return string.Join(" ", list.Select(w => $"{w.Hwnd.ToInt64():X}@{w.ZIndex}:{w.Bounds.Left},{w.Bounds.Top},{w.Bounds.Right},{w.Bounds.Bottom}"));
            }

            // Hidden, cloaked, minimized, Progman and SkipMe are dropped, and so are Widgets by
            // process and the taskbar by default. "skipme" still removes SkipMe, so the name match
            // ignores case. The wide window is clipped to the monitor's 1920,1080 edge.
            Assert.Equal("30020@0:300,420,1100,900 30030@1:1000,250,1700,800 30090@2:1800,900,1920,1080", Shot());
            filter.IncludeTaskbar = true;
            filter.ExcludeProcessNames.Clear();
            Assert.Equal("20010@0:0,1040,1920,1080 30020@1:300,420,1100,900 30030@2:1000,250,1700,800 30070@3:1500,600,1800,900 " +
                         "30090@4:1800,900,1920,1080", Shot());
            Assert.Equal(5, e.LastStats.Kept);
        }

        [Fact]
        public void ScreenMapperRoundTripsAtHundredPixelsPerUnitWithYUp()
        {
            var s = new ScreenMapper();
            s.SetWindow(_hwnd);
            Assert.True(s.IsReady);
            Assert.Equal(new RectI(1920, 0, 3200, 1024), s.ClientRect);
            Assert.Equal(new RectI(1920, 0, 3200, 984), s.WorkAreaRect);
            Assert.Equal(new RectI(0, 0, 3200, 1080), s.VirtualRect);
            Assert.Equal(2, s.Monitors.Count);
            // 1024 px high / 2 / 100 px per unit = 5.12.
            Assert.Equal(5.12f, s.OrthographicSize, 4);
            // Client centre is (2560,512). 2660 is 100 px right and 412 is 100 px up, which gives
            // (1,1) with y up.
            Assert.Equal(new Vector2(1f, 1f), s.ToWorld(2660, 412));

            // The list includes points outside the client rect (100,500 and 2500,-30), which must
            // also round-trip exactly.
            foreach (var (x, y) in new[] { (1920, 0), (3199, 1023), (2043, 457), (100, 500), (2500, -30) })
            {
                var p = s.ToScreen(s.ToWorld(x, y));
                Assert.Equal((x, y), (p.X, p.Y));
                var g = s.ToScreenFromGui(s.ToGui(x, y));
                Assert.Equal((x, y), (g.X, g.Y));
            }
        }

        [Fact]
        public void HotkeyPressArrivesAsItsGlobalCommand()
        {
            using var m = new WindowMessageSource(_hwnd, new AppSettings.Hotkeys());
            Assert.True(m.IsActive);
            // Ctrl+Shift+Alt+R (MENU is Alt) is the default Respawn hotkey.
            Schedule(0.4, "key down CONTROL", "key down SHIFT", "key down MENU", "key down R");
            GlobalCommand cmd = default;
            Assert.True(PumpUntil(() => m.TryDequeue(out cmd)));
            Assert.Equal(GlobalCommand.Respawn, cmd);
        }

        [Fact]
        public void LeftPressArrivesAsMouseEventOnlyWhileInteractive()
        {
            using var m = new WindowMessageSource(_hwnd, new AppSettings.Hotkeys());
            MouseEvent ev = default;
            _overlay.PushForceInteractive();
            Schedule(0.4, "mouse move 2200 300", "mouse down left");
            Assert.True(PumpUntil(() => m.TryDequeueMouse(out ev)));
            Assert.Equal((MouseEventKind.LeftDown, 2200, 300), (ev.Kind, ev.X, ev.Y));

            // 強制を外すとクリックスルーに戻り、押しても届かない
            _overlay.PopForceInteractive();
            Schedule(0.4, "mouse move 2200 300", "mouse down left");
            // A shorter wait, since this case expects nothing to arrive.
            Assert.False(PumpUntil(() => m.TryDequeueMouse(out ev), 1.5));
        }

        [Fact]
        public void SecondInstanceStringReachesTheFirst()
        {
            using var primary = SingleInstanceIpc.TryAcquirePrimary(out bool secondary);
            Assert.False(secondary);
            Assert.NotNull(primary);

            SingleInstanceIpc third = null;
            bool second = false;
            // Acquired on another thread while the primary is held, so it must report secondary
            // and return null.
            var other = new Thread(() =>
            {
                third = SingleInstanceIpc.TryAcquirePrimary(out second);
                // The quotes and non-ASCII characters must arrive unchanged.
                SingleInstanceIpc.ForwardToPrimary("\"C:\\avatars\\ミク.vrm\"");
            });
            other.Start();
            other.Join();
            Assert.True(second);
            Assert.Null(third);

            string got = null;
            var sw = Stopwatch.StartNew();
            while (!primary.TryDequeue(out got) && sw.Elapsed.TotalSeconds < 5) Thread.Sleep(10);
            Assert.Equal("\"C:\\avatars\\ミク.vrm\"", got);
        }
    }
}
