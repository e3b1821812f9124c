/*
 * Launches player.dll through dotnet as a child process and returns everything it prints. The
 * WIN32_DESKTOP environment variable points at a desktop.txt written into the test folder, and
 * HOME is redirected to that folder. Output and error lines are gathered into one log. A run past
 * its timeout is killed, and a marker line is added to the log. Helpers make per-test folders,
 * write test VRM files, and pull numbers out of the log.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace App.Tests
{
    /// <summary>
    /// ジョブのテスト用: player を子プロセスで起動し、模擬デスクトップと一時 HOME を渡してログを返す。
    /// </summary>
    static class PlayerRun
    {
        /// <summary>モニタ 1 枚、タスクバーと窓 2 枚。</summary>
        public const string Desktop = @"
monitor 0 0 1920 1080 work 0 0 1920 1040 primary
cursor 1900 20
window 0x20010 0 1040 1920 1080 Shell_TrayWnd explorer.exe """" topmost
window 0x30020 300 420 1100 900 Notepad notepad.exe memo
window 0x30030 1000 250 1700 800 CabinetWClass explorer.exe Documents
";

        /// <summary>seconds 秒目に終了ホットキー（Ctrl+Shift+Alt+Q）を押す行。</summary>
        public static string QuitAt(int seconds) =>
            $"at {seconds} key down CONTROL\nat {seconds} key down SHIFT\nat {seconds} key down MENU\nat {seconds}.2 key down Q\n";

        /// <summary>テストごとの作業フォルダ（HOME と .vrm の置き場）。</summary>
        public static string NewDir(string name)
        {
            // Eight GUID hex characters keep repeated and parallel runs in separate folders.
            string dir = Path.Combine(Path.GetTempPath(), "app-jobs", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// 起動して終わるまで（または timeoutSeconds で打ち切るまで）待ち、標準出力と標準エラーを返す。
        /// desktop に時刻付きの行（at 秒 ...）を書けば、起動からの入力になる。
        /// </summary>
        public static string Run(string dir, string desktop, double timeoutSeconds, params string[] args)
        {
            string desk = Path.Combine(dir, "desktop.txt");
            // Run overwrites the desktop file each time, so timed lines meant for a running
            // instance must be appended after launch.
            File.WriteAllText(desk, desktop);
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // player.dll is expected beside the test assembly.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "player.dll"));
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment["WIN32_DESKTOP"] = desk;
            psi.Environment["HOME"] = Path.Combine(dir, "home");

            var log = new StringBuilder();
            using var p = new Process { StartInfo = psi };
            // Both handlers can run on different threads, so each appends under the same lock. A
            // null Data marks the end of a stream and is skipped.
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (!p.WaitForExit((int)(timeoutSeconds * 1000)))
            {
                // Kills the whole process tree, then notes the timeout in the log.
                p.Kill(true);
                lock (log) log.AppendLine("[PlayerRun] timeout");
            }
            // The second, unbounded wait lets the asynchronous readers finish before the log is
            // read.
            p.WaitForExit();
            lock (log) return log.ToString();
        }

        /// <summary>dir/name.vrm にテスト用の VRM を書き、その経路を返す。</summary>
        public static string Vrm(string dir, string name = "TestAvatar")
        {
            string path = Path.Combine(dir, name + ".vrm");
            TestGlb.WriteVrm(path, name);
            return path;
        }

        /// <summary>ログで pattern に合うところごとに、1 つ目のグループを数として読む。</summary>
        public static float[] Numbers(string log, string pattern) =>
            Regex.Matches(log, pattern).Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
    }
}
