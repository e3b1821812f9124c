// Stand-in for the Unity engine: Time, advanced by the frame loop.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static float t, dt, unscaledDt, smoothDt, fixedT;
        internal static bool inFixed;

        public static float time => inFixed ? fixedT : t;
        public static float deltaTime => inFixed ? fixedDeltaTime : dt;
        public static float unscaledDeltaTime => unscaledDt;
        public static float smoothDeltaTime => smoothDt;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        internal const float maximumDeltaTime = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Counts from Time's static setup, not from player start as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }
}
