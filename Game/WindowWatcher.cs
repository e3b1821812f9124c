/*
 * Keeps a platform geometry in step with the desktop's windows. Tick decides when to take a fresh
 * window snapshot, and Recalculate hashes it and, if anything changed, hands it to a background
 * task that builds into a spare PlatformGeometry. On a later Tick, PumpWorker swaps that result in
 * as Current and raises GeometryApplied. Two snapshot lists and two geometries are alternated, so
 * the build reads and writes only what the calling thread has set aside, and only one build runs
 * at a time. Everything except the build itself runs on the thread that calls Tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using App.Domain;
using App.Infrastructure.Win32;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace App.Game
{
    public sealed class WindowWatcher : IDisposable
    {
        /// <summary>
        /// ComputeHash never returns 0, so this value forces the next snapshot to be submitted.
        /// </summary>
        const long InvalidHash = 0; 

        readonly WindowEnumerator _enumerator;
        readonly WinEventHookSource _hook;
        readonly ScreenMapper _screen;
        readonly WindowFilterSettings _filter;
        readonly SilhouetteBuilder _builder = new SilhouetteBuilder();

        /// <summary>
        /// The buffer last handed to the worker is left alone while the next snapshot fills the
        /// other one.
        /// </summary>
        readonly List<WindowRect> _bufferA = new List<WindowRect>(128);
        readonly List<WindowRect> _bufferB = new List<WindowRect>(128);
        bool _useA = true;
        readonly List<WindowRect> _hashScratch = new List<WindowRect>(128);
        Task _worker;
        PlatformGeometry _workerResult = new PlatformGeometry();
        PlatformGeometry _appliedGeometry = new PlatformGeometry();
        bool _pendingRebuild;

        public int ThrottleMs { get; set; } = 100;
        public int PollMs { get; set; } = 500;
        long _lastHash = InvalidHash;
        public int SnapshotBudgetMs { get; set; } = 2;
        public BuildOptions Options { get; set; }
        public RectI ClipRect { get; set; }
        public PlatformGeometry Current => _appliedGeometry;
        public PlatformGeometry Previous => _workerResult;
        /// <summary>
        /// Returns the buffer last submitted for a build, because _useA flips only on submit.
        /// </summary>
        public IReadOnlyList<WindowRect> LastSnapshot => _useA ? _bufferB : _bufferA;
        public double LastBuildMs { get; private set; }
        public int RebuildCount { get; private set; }
        public bool WorkerBusy => _worker != null && !_worker.IsCompleted;

        float _elapsedSinceRecalc;
        float _suppressWarnAccum;
        public event Action<PlatformGeometry> GeometryApplied;

        public WindowWatcher(
            WindowEnumerator enumerator,
            WinEventHookSource hook,
            ScreenMapper screen,
            WindowFilterSettings filter)
        {
            _enumerator = enumerator;
            _hook = hook;
            _screen = screen;
            _filter = filter;
        }

        /// <summary>
        /// Rebuilds when the hook reports a change and at least ThrottleMs have passed, or in any
        /// case every PollMs. With the defaults, a change is picked up after 0.1 s, and the desktop
        /// is rechecked every 0.5 s even without events. Nothing is recalculated while the hook is
        /// suppressed.
        /// </summary>
        public void Tick(float deltaTime)
        {
            _elapsedSinceRecalc += deltaTime;
            PumpWorker();
            if (_hook != null && _hook.IsSuppressed)
            {
                _suppressWarnAccum += deltaTime;
                // Warns once per second of continuous suppression; the counter resets as soon as
                // suppression ends.
                if (_suppressWarnAccum > 1f)
                {
                    _suppressWarnAccum = 0f;
                    Debug.LogWarning($"[Watcher] 再計算の抑止が 1 秒以上続いている（最小化アニメが長い？）");
                }
                return;
            }
            _suppressWarnAccum = 0f;
            bool dirty = _hook != null && _hook.ConsumeDirty();
            bool throttle = _elapsedSinceRecalc >= ThrottleMs / 1000f; 
            bool poll = _elapsedSinceRecalc >= PollMs / 1000f;
            if (!((dirty && throttle) || poll))
            {
                return;
            }
            _elapsedSinceRecalc = 0f;
            Recalculate(forceSubmit: false);
        }
        void Recalculate(bool forceSubmit)
        {
            if (!_screen.IsReady) return;

            var samples = _useA ? _bufferA : _bufferB;
            // An empty ClipRect means the whole monitor.
            RectI clip = ClipRect.IsEmpty ? _screen.MonitorRect : ClipRect;
            _enumerator.Snapshot(in clip, _filter, samples);

            if (_enumerator.LastElapsedMs > SnapshotBudgetMs)
            {
                Debug.LogWarning(
                    $"[Watcher] スナップショットが {_enumerator.LastElapsedMs:F2}ms " +
                    $"（予算 {SnapshotBudgetMs}ms）");
            }
            // While a build runs, the snapshot is kept but not submitted; PumpWorker recalculates
            // when that build ends.
            if (WorkerBusy)
            {
                _pendingRebuild = true;
                return;
            }
            long hash = ComputeHash(samples);
            // If neither the windows nor the screen rectangles changed, nothing is rebuilt unless
            // forceSubmit is set.
            if (!forceSubmit && hash == _lastHash)
                return;
            _lastHash = hash;
            _useA = !_useA;
            var input = samples;
            // Options is a property, so it is copied to a local that ref can bind to and that
            // keeps its value at submit time.
            var opts = Options;
            // The worker writes only into this spare geometry, never into Current.
            var result = _workerResult;
            var sw = Stopwatch.StartNew();

            _worker = Task.Run(() =>
            {
                _builder.Build(input, ref opts, result);
                LastBuildMs = sw.Elapsed.TotalMilliseconds;
            });
        }
        void PumpWorker()
        {
            if (_worker == null || !_worker.IsCompleted) return;

            // On success the two geometries swap: Current holds the new build, and the old one
            // becomes the next build target, exposed as Previous.
            if (_worker.IsFaulted)
            {
                Debug.LogError($"[Watcher] ワーカーが例外終了した: {_worker.Exception?.GetBaseException()}");
                // Clearing the hash makes the next recalculation submit even if nothing changed;
                // Current keeps the last good geometry.
                _lastHash = InvalidHash;
            }
            else
            {
                (_appliedGeometry, _workerResult) = (_workerResult, _appliedGeometry);

                RebuildCount++;
                GeometryApplied?.Invoke(_appliedGeometry);
            }

            _worker = null;

            if (_pendingRebuild)
            {
                _pendingRebuild = false;
                // Forced, so changes seen while the worker was busy get a rebuild even if the
                // fresh snapshot hashes the same as the last submitted one.
                Recalculate(forceSubmit: true);
            }
        }

        /// <summary>
        /// FNV-1a style 64-bit hash over the windows sorted by handle, so enumeration order alone
        /// does not change it. The virtual, monitor and work-area rectangles are mixed in too, so
        /// display changes also trigger a rebuild.
        /// </summary>
        long ComputeHash(List<WindowRect> windows)
        {
            _hashScratch.Clear();
            _hashScratch.AddRange(windows);
            _hashScratch.Sort((a, b) => a.Hwnd.ToInt64().CompareTo(b.Hwnd.ToInt64()));
            unchecked
            {
                ulong h = 14695981039346656037UL;
                void Mix(long v) { h = (h ^ (ulong)v) * 1099511628211UL; }
                for (int i = 0; i < _hashScratch.Count; i++)
                {
                    var w = _hashScratch[i];
                    Mix(w.Hwnd.ToInt64());
                    Mix(w.Bounds.Left); Mix(w.Bounds.Top); Mix(w.Bounds.Right); Mix(w.Bounds.Bottom);
                }
                Mix(_screen.VirtualRect.Left); Mix(_screen.VirtualRect.Top); Mix(_screen.VirtualRect.Right); Mix(_screen.VirtualRect.Bottom);
                Mix(_screen.MonitorRect.Left); Mix(_screen.MonitorRect.Top); Mix(_screen.MonitorRect.Right); Mix(_screen.MonitorRect.Bottom);
                Mix(_screen.WorkAreaRect.Left); Mix(_screen.WorkAreaRect.Top); Mix(_screen.WorkAreaRect.Right); Mix(_screen.WorkAreaRect.Bottom);
                long hash = (long)h;

                // Maps 0 to 1, so a real hash never equals InvalidHash.
                return hash == 0 ? 1 : hash;
            }
        }

        /// <summary>
        /// Makes the next recalculation submit a build.
        /// </summary>
        public void Invalidate()
        {
            _lastHash = InvalidHash;
        }

        /// <summary>
        /// Drops subscribers and the task reference; it does not wait for a running build.
        /// </summary>
        public void Dispose()
        {
            GeometryApplied = null;
            _worker = null;
        }
    }
}
