/*
 * Registers the five layer names the game looks up, in slots 8 to 12 in list order, setting a name
 * only if it is missing.
 */
using UnityEngine;

namespace App.Tests
{
    /// 起動側（player）が決めるレイヤ表の代わり。物理やブロックを直接動かすテストが先に入れる。
    static class Layers
    {
        public static void Ensure()
        {
            string[] names = { "Player", "Platform", "Floor", "Wall", "Avatar" };
            for (int i = 0; i < names.Length; i++)
                if (LayerMask.NameToLayer(names[i]) < 0) LayerMask.SetLayerName(8 + i, names[i]);
        }
    }
}
