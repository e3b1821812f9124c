// Stand-in for the Unity engine: layers by name (LayerMask), from a table that the start fills.
namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] Names = Table();

        static string[] Table()
        {
            var t = new string[32];
            t[0] = "Default";
            t[2] = "Ignore Raycast";
            t[5] = "UI";
            return t;
        }

        /// <summary>The stand-in's own: stands for the project's tag manager settings (user layers 8..31).</summary>
        public static void SetLayerName(int layer, string name) => Names[layer] = name;

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
                if (Names[i] == layerName) return i;
            return -1;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int i = NameToLayer(n);
                if (i >= 0) mask |= 1 << i;
            }
            return mask;
        }
    }
}
