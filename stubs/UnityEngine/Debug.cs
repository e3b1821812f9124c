// Stand-in for the Unity engine: Debug writes the player log to standard output.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object Gate = new object();

        /// <summary>
        /// Only the prefixed message is printed here; Unity's player log also records a stack trace
        /// for each entry.
        /// </summary>
        static void Write(string prefix, object message)
        {
            lock (Gate)
            {
                Console.Out.WriteLine(prefix + (message ?? "Null"));
                Console.Out.Flush();
            }
        }

        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception e) => Write("Exception: ", e);
    }
}
