/*
 * A MonoBehaviour that logs the memory use of a long-running session once per interval. Update
 * adds up unscaled time and frames. Each time IntervalSec passes, it logs the managed heap before
 * and after a forced collection, the native working set, private bytes, the handle count and the
 * average fps. The first sample taken at or after SettleSec becomes the baseline, and later lines
 * report differences from it. OnDestroy logs a final comparison with that baseline and a PASS/FAIL
 * verdict, and QuitAfterSec can end the application after a set time.
 */
#nullable disable
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// ロングランのメモリ観測（実行モードの中で測る）。
    ///
    /// 測る対象は「管理メモリ（GC.GetTotalMemory）」「Working Set」「Private Bytes」「ハンドル数」。
    /// 基準は観測開始から一定時間が経った状態を取る
    /// （起動直後は VRM の読込と初期化でメモリが伸びるため、そこを基準にすると漏れが見えない）。
    /// </summary>
    public sealed class SoakMonitor : MonoBehaviour
    {
        /// <summary>この秒数が経ったら自分でアプリを抜ける（0 なら抜けない）。</summary>
        public float QuitAfterSec;

        /// <summary>1 行ごとに足す追加情報。本体を触らずに覗くためのフック。</summary>
        public Func<string> ExtraInfo;

        /// <summary>記録の間隔（秒）。</summary>
        public float IntervalSec = 60f;

        /// <summary>基準を取るまで待つ秒数。短すぎると VRM 読込のメモリが基準に混ざる。</summary>
        public float SettleSec = 180f;

        /// <summary>
        /// _elapsed is the total unscaled time since Start. _sinceLast and _frames are reset at
        /// every sample.
        /// </summary>
        private float _elapsed;
        private float _sinceLast;
        private int _frames;

        /// <summary>
        /// -1 means no baseline yet. Once set, the baseline is never replaced.
        /// </summary>
        private long _baseLive = -1;
        private long _baseWs = -1;
        private long _basePriv = -1;
        private float _baseAt;
        private bool _started;

        // ---- ネイティブ計測（psapi / kernel32） ---------------------------------

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_MEMORY_COUNTERS_EX
        {
            /// <summary>
            /// cb must hold the struct size before the native call. The sequential layout and the
            /// pointer-sized fields match the native structure on both 32- and 64-bit builds.
            /// </summary>
            public uint cb;
            public uint PageFaultCount;
            public UIntPtr PeakWorkingSetSize;
            public UIntPtr WorkingSetSize;
            public UIntPtr QuotaPeakPagedPoolUsage;
            public UIntPtr QuotaPagedPoolUsage;
            public UIntPtr QuotaPeakNonPagedPoolUsage;
            public UIntPtr QuotaNonPagedPoolUsage;
            public UIntPtr PagefileUsage;
            public UIntPtr PeakPagefileUsage;
            public UIntPtr PrivateUsage;
        }

        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool GetProcessMemoryInfo(IntPtr h, out PROCESS_MEMORY_COUNTERS_EX c, uint cb);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessHandleCount(IntPtr h, out uint count);

        private void Start()
        {
            UnityEngine.Debug.Log($"[Soak] 開始 interval={IntervalSec:F0}s settle={SettleSec:F0}s " +
                             $"quitAfter={(QuitAfterSec > 0f ? QuitAfterSec.ToString("F0") + "s" : "なし")}");
            // Update does nothing until this flag is set, so no sample is taken before the start
            // line is logged.
            _started = true;
        }

        private void Update()
        {
            if (!_started)
            {
                return;
            }

            // Unscaled time keeps the interval on wall-clock time even when Time.timeScale is
            // changed or set to zero.
            float dt = Time.unscaledDeltaTime;
            _elapsed += dt;
            _sinceLast += dt;
            _frames += 1;

            if (_sinceLast < IntervalSec)
            {
                return;
            }

            // This is the average over the interval that just ended; for example, 3600 frames over
            // 60 s gives 60.0.
            float fps = _frames / _sinceLast;
            _sinceLast = 0f;
            _frames = 0;

            // raw must be read first. The true argument on the next line forces a collection, so
            // live counts only reachable objects, and reversing the order would make raw equal
            // live.
            long raw = GC.GetTotalMemory(false);       // GC 前の管理ヒープ
            long live = GC.GetTotalMemory(true);       // GC 直後＝生きているもの
            ReadNative(out long ws, out long priv, out uint handles);

            // The baseline is the first sample at or after SettleSec. With an interval of 60 and a
            // settle time of 180, it lands at about t=180.
            if (_baseLive < 0 && _elapsed >= SettleSec)
            {
                _baseLive = live;
                _baseWs = ws;
                _basePriv = priv;
                _baseAt = _elapsed;
                UnityEngine.Debug.Log($"[Soak] 基準を確定 t={_elapsed:F0}s live={Mb(live):F2}MB " +
                                 $"ws={Mb(ws):F2}MB priv={Mb(priv):F2}MB");
            }

            // The format prints an explicit sign, such as +1.25 or -0.40, and plain 0.00 for zero.
            string delta = _baseLive < 0
                ? "(基準前)"
                : $"dLive={Mb(live - _baseLive):+0.00;-0.00;0.00}MB " +
                  $"dWs={Mb(ws - _baseWs):+0.00;-0.00;0.00}MB " +
                  $"dPriv={Mb(priv - _basePriv):+0.00;-0.00;0.00}MB";

            // 追加情報が例外を投げても観測は止めない
            string extra = "";
            try
            {
                if (ExtraInfo != null)
                {
                    extra = " " + ExtraInfo();
                }
            }
            catch (Exception e)
            {
                extra = " extra-error=" + e.GetType().Name;
            }

            UnityEngine.Debug.Log($"[Soak] t={_elapsed:F0}s live={Mb(live):F2}MB raw={Mb(raw):F2}MB " +
                             $"ws={Mb(ws):F2}MB priv={Mb(priv):F2}MB " +
                             $"gc={GC.CollectionCount(0)} handles={handles} fps={fps:F1} {delta}{extra}");

            // This is checked only when a sample is taken, so the quit can come up to one interval
            // after QuitAfterSec.
            if (QuitAfterSec > 0f && _elapsed >= QuitAfterSec)
            {
                UnityEngine.Debug.Log($"[Soak] 予定の {QuitAfterSec:F0}s に達したので終了する");
                Application.Quit();
            }
        }

        private static void ReadNative(out long ws, out long priv, out uint handles)
        {
            // These starting values are left in place when a native call fails or throws, so the
            // log shows -1 for memory and 0 for handles.
            ws = -1;
            priv = -1;
            handles = 0;
            try
            {
                IntPtr proc = GetCurrentProcess();
                PROCESS_MEMORY_COUNTERS_EX pmc = default;
                pmc.cb = (uint)Marshal.SizeOf(typeof(PROCESS_MEMORY_COUNTERS_EX));
                // On success both memory values are filled from the same snapshot; on failure both
                // keep -1.
                if (GetProcessMemoryInfo(proc, out pmc, pmc.cb))
                {
                    ws = (long)pmc.WorkingSetSize.ToUInt64();
                    priv = (long)pmc.PrivateUsage.ToUInt64();
                }
                GetProcessHandleCount(proc, out handles);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Soak] ネイティブ計測に失敗: " + e.Message);
            }
        }

        /// <summary>
        /// Binary megabytes: 1,048,576 bytes give 1.0.
        /// </summary>
        private static double Mb(long bytes) => bytes / (1024.0 * 1024.0);

        private void OnDestroy()
        {
            // 終了時点の値も基準比で出す
            if (_baseLive < 0)
            {
                UnityEngine.Debug.Log("[Soak] 基準に達する前に終了した");
                return;
            }

            // This forces a collection just like the periodic live value, so it compares like for
            // like with the baseline.
            long live = GC.GetTotalMemory(true);
            ReadNative(out long ws, out long priv, out _);
            double dLive = Mb(live - _baseLive);
            double dWs = Mb(ws - _baseWs);
            double dPriv = Mb(priv - _basePriv);

            // dLive / dWs / dPriv がいずれも 50MB 未満なら合格。
            bool ok = dLive < 50 && dWs < 50 && dPriv < 50;
            // PASS needs each of the three deltas below 50 MB. For example, dLive 12, dWs 60 and
            // dPriv 30 gives FAIL.
            UnityEngine.Debug.Log($"[Soak] 総括 経過={_elapsed:F0}s 基準={_baseAt:F0}s " +
                             $"dLive={dLive:F2}MB dWs={dWs:F2}MB dPriv={dPriv:F2}MB -> {(ok ? "PASS" : "FAIL")}");
        }
    }
}
