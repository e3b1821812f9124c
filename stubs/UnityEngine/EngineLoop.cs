// Stand-in for the Unity engine: the player's frame loop and the messages it sends to MonoBehaviours.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();

        internal const int Awake = 0, OnEnable = 1, Start = 2, FixedUpdate = 3, Update = 4, LateUpdate = 5, OnRenderObject = 6,
            OnGUI = 7, OnDisable = 8, OnDestroy = 9, OnApplicationQuit = 10, OnAnimatorIK = 11;
        static readonly string[] Names = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnRenderObject",
            "OnGUI", "OnDisable", "OnDestroy", "OnApplicationQuit", "OnAnimatorIK" };
        static readonly Dictionary<Type, MethodInfo[]> Cache = new Dictionary<Type, MethodInfo[]>();
        static double s_fixedBehind;

        // messages found by reflection (private or public), cached per type
        internal static Delegate[] MessagesOf(MonoBehaviour mb)
        {
            Type type = mb.GetType();
            if (!Cache.TryGetValue(type, out MethodInfo[] found))
            {
                found = new MethodInfo[Names.Length];
                for (int i = 0; i < Names.Length; i++)
                {
                    Type[] args = i == OnAnimatorIK ? new[] { typeof(int) } : Type.EmptyTypes;
                    for (Type t = type; found[i] == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        MethodInfo m = t.GetMethod(Names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                        if (m != null && m.ReturnType == typeof(void)) found[i] = m;
                    }
                }
                Cache[type] = found;
            }
            var d = new Delegate[Names.Length];
            for (int i = 0; i < Names.Length; i++)
                if (found[i] != null)
                    d[i] = found[i].CreateDelegate(i == OnAnimatorIK ? typeof(Action<int>) : typeof(Action), mb);
            return d;
        }

        // an exception is logged and the loop goes on
        internal static void Call(MonoBehaviour mb, int msg)
        {
            Delegate d = mb.msgs[msg];
            if (d == null) return;
            try
            {
                // OnAnimatorIK is called once with layer 0 here, whereas Unity calls it for each
                // animator layer that has IK pass turned on.
                if (d is Action<int> ik) ik(0); else ((Action)d)();
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void Send(int msg, Func<MonoBehaviour, bool> when)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed && mb.msgs[msg] != null && when(mb)) Call(mb, msg);
        }

        static void Resume(bool endOfFrame)
        {
            foreach (Coroutine c in coroutines.ToArray())
                if (c.Ready(endOfFrame)) c.Step();
        }

        static void Starts()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed && mb.on && !mb.started)
                {
                    mb.started = true;
                    Call(mb, Start);
                }
        }

        static bool Running(MonoBehaviour mb) => mb.on && mb.started;

        static bool HasAnimator(MonoBehaviour mb)
        {
            foreach (Component c in mb.go.components)
                if (c is Animator a && a.isActiveAndEnabled) return true;
            return false;
        }

        // continuations of awaits on the loop's thread run once per frame, as Unity's context does
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
            public override SynchronizationContext CreateCopy() => this;

            internal void Execute()
            {
                for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var w); n--)
                {
                    try { w.Item1(w.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        static readonly MainThreadContext Context = new MainThreadContext();

        static void Frame(float realDt)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Context);
            Time.frameCount++;
            Time.unscaledDt = realDt;
            Time.dt = Math.Min(realDt, Time.maximumDeltaTime) * Time.timeScale;
            Time.t += Time.dt;
            Time.smoothDt = Time.frameCount == 1 ? Time.dt : Time.smoothDt + (Time.dt - Time.smoothDt) * 0.2f;

            UnityEngine.InputSystem.Keyboard.EngineFrame();
            Event.EngineFrame();
            EngineUser32.Pump();

            Starts();
            s_fixedBehind += Time.dt;
            while (s_fixedBehind >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                s_fixedBehind -= Time.fixedDeltaTime;
                Time.fixedT += Time.fixedDeltaTime;
                Time.inFixed = true;
                Send(FixedUpdate, Running);
                Physics2D.EngineStep(Time.fixedDeltaTime);
                Time.inFixed = false;
            }
            Starts();
            Send(Update, Running);
            Resume(false);
            Context.Execute();
            // Sent here to running behaviours on any GameObject with an active and enabled
            // Animator, whether or not an IK pass is set; Unity sends it only during IK passes of
            // the animation update.
            Send(OnAnimatorIK, mb => Running(mb) && HasAnimator(mb));
            Send(LateUpdate, Running);
            Send(OnRenderObject, Running);
            Send(OnGUI, Running);
            Resume(true);
            coroutines.RemoveAll(c => c.done);
            // Destroy requests are carried out here at the very end of the frame, after
            // OnRenderObject, OnGUI and end-of-frame coroutines; Unity completes them after the
            // Update loop and before rendering.
            while (pendingDestroy.Count > 0)
            {
                Object[] list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in list) Object.DestroyImmediate(o);
            }
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        /// <summary>
        /// With no positive Application.targetFrameRate this stub paces frames at 60 per second,
        /// while on desktop Unity's default of -1 renders as fast as it can.
        /// </summary>
        static float Period => 1f / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);

        // paces real time at Application.targetFrameRate until Application.Quit
        public static void Run()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            var clock = Stopwatch.StartNew();
            double last = -Period, next = 0;
            while (!Application.quitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                Frame((float)(now - last));
                last = now;
                next = Math.Max(next + Period, clock.Elapsed.TotalSeconds - Period);
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            Quit();
        }

        // frames without sleeping, each one frame period long (for tests)
        public static void RunFrames(int count)
        {
            for (int i = 0; i < count && !Application.quitRequested; i++) Frame(Period);
            if (Application.quitRequested) Quit();
        }

        static void Quit()
        {
            Send(OnApplicationQuit, mb => true);
            foreach (GameObject g in gameObjects.ToArray())
                if (!g.destroyed && g.transform.parent is null) Object.DestroyImmediate(g);
            pendingDestroy.Clear();
            // Clearing the request lets Run or RunFrames be called again after a quit, whereas
            // Application.Quit in a Unity player ends the application.
            Application.quitRequested = false;
        }
    }
}
