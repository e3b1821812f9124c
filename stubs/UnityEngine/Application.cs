// Stand-in for the Unity engine: Application as the Linux player has it.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Fixed values stand in for player state: isFocused is always true, and Quit only sets a flag,
    /// where Unity shuts the player down.
    /// </summary>
    public static class Application
    {
        internal static bool quitRequested;

        // <program folder>/App_Data, so the program folder is its parent
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "App_Data");
        public static string persistentDataPath => Path.Combine(
            Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".config", "unity3d", "DefaultCompany", "App");
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() => quitRequested = true;
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public override string ToString() => text;
    }

    public static class Resources
    {
        // <program folder>/Resources/<path>.<any extension>
        public static T Load<T>(string path) where T : Object
        {
            string full = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            string dir = Path.GetDirectoryName(full);
            // Only TextAsset loads, unlike Unity.
            if (typeof(T) != typeof(TextAsset) || !Directory.Exists(dir)) return null;
            foreach (string f in Directory.GetFiles(dir, Path.GetFileName(full) + ".*"))
                return (T)(Object)new TextAsset(File.ReadAllText(f)) { name = Path.GetFileName(path) };
            return null;
        }
    }
}
