/*
 * Builds the flat star mesh for a hit spark and gives the scale and spin curves that animate it
 * over its lifetime. CreateStar is called for the geometry, while ScaleAt and SpinAt are sampled
 * with the elapsed time and the same lifetime.
 */
using UnityEngine;

namespace App.Game.Effects
{
    /// <summary>
    /// ヒットエフェクトの形。
    /// 長い先端と短い先端が交互に並ぶ星が、短くひらいて縮み、少し回るだけ。
    /// </summary>
    public static class HitSparkArt
    {
        /// <summary>先端の数。</summary>
        public const int Spikes = 8;

        /// <summary>先端の間のくぼみの半径（長い先端の外半径 1 に対する比）。</summary>
        public const float InnerRatio = 0.4f;

        /// <summary>短い先端の外半径（長い先端の外半径 1 に対する比）。</summary>
        public const float ShortSpikeRatio = 0.62f;

        /// <summary>膨らんで戻る山。</summary>
        public const float Overshoot = 1.18f;

        /// <summary>寿命のあいだに回る角度。</summary>
        public const float SpinDegrees = 34f;

        // 長い先端と短い先端が交互に来る星形。最初の先端は真上。
        public static Mesh CreateStar(int spikes = Spikes, float innerRatio = InnerRatio,
            float shortSpikeRatio = ShortSpikeRatio)
        {
            // Fewer than three tips is raised to three and both ratios are clamped, so any
            // arguments still give a closed star. Vertex 0 is the centre, and the rim holds one
            // tip and one notch per spike, which makes 17 vertices for the default 8.
            int n = Mathf.Max(3, spikes);
            float inner = Mathf.Clamp(innerRatio, 0.05f, 0.95f);
            float shortSpike = Mathf.Clamp(shortSpikeRatio, 0.05f, 1f);
            int rimVertexCount = n * 2;
            var vs = new Vector3[rimVertexCount + 1];
            // 先端（奇数番）は交互に長い棒と短い棒、間へのくぼみ（偶数番）は一律。
            void Put(int index, float angle, float radius)
            {
                vs[index] = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f);
            }
            var ns = new Vector3[rimVertexCount + 1];
            var uvs = new Vector2[rimVertexCount + 1];
            var ts = new int[rimVertexCount * 3];
            float step = Mathf.PI * 2f / n;
            vs[0] = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                // Tips with an even i get the full radius 1 and tips with an odd i get the short
                // radius. With 8 spikes the step is 45°, so tips sit at 90°, 135° and so on, and
                // the notches lie halfway between, at 112.5°, 157.5° and so on.
                float tipR = i % 2 == 0 ? 1f : shortSpike;
                Put(i * 2 + 1, Mathf.PI * 0.5f + i * step, tipR);
                Put(i * 2 + 2, Mathf.PI * 0.5f + (i + 0.5f) * step, inner);
            }
            for (int i = 0; i <= rimVertexCount; i++)
            {
                ns[i] = new Vector3(0f, 0f, -1f);
                // UVs map x and y from [-1, 1] onto [0, 1], so the centre samples the middle of
                // the texture.
                uvs[i] = new Vector2(vs[i].x * 0.5f + 0.5f, vs[i].y * 0.5f + 0.5f);
            }
            for (int i = 0; i < rimVertexCount; i++)
            {
                int ti = i * 3;
                ts[ti + 0] = 0;
                // Each triangle fans from the centre to the next rim vertex and then to the
                // current one. The modulo closes the last triangle back onto vertex 1. This
                // winding is clockwise when seen from -Z, the side the normals face.
                ts[ti + 1] = ((i + 1) % rimVertexCount) + 1;
                ts[ti + 2] = i + 1;
            }
            var m = new Mesh();
            m.name = "HitSpark";
            m.vertices = vs;
            m.normals = ns;
            m.uv = uvs;
            m.triangles = ts;
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// 起動からの拡大率。Overshoot まで膨らんでから 1 に戻り、終わりに縮んで 0 になる。
        /// </summary>
        public static float ScaleAt(float t, float lifetimeSeconds)
        {
            // Negative time, a non-positive lifetime and any time at or past the end all give 0,
            // which hides the spark.
            if (t < 0f || lifetimeSeconds <= 0f) return 0f;
            float u = t / lifetimeSeconds;
            if (u >= 1f) return 0f;
            // Rises along a quarter sine to Overshoot by 12% of the lifetime, eases linearly back
            // to 1 by 28%, holds until 75%, then falls as 1 - k². For example, u = 0.2 gives 1.09,
            // and u = 0.875 gives k = 0.5 and a scale of 0.75.
            if (u < 0.12f) return Overshoot * Mathf.Sin(u / 0.12f * Mathf.PI * 0.5f);
            if (u < 0.28f) return Mathf.Lerp(Overshoot, 1f, (u - 0.12f) / 0.16f);
            if (u < 0.75f) return 1f;
            float k = (u - 0.75f) / 0.25f;
            return 1f - k * k;
        }

        /// <summary>
        /// 起動から寿命の終わりまでに SpinDegrees まで回る角度。
        /// </summary>
        public static float SpinAt(float t, float lifetimeSeconds)
        {
            if (t <= 0f || lifetimeSeconds <= 0f) return 0f;
            // Turns linearly and stops at SpinDegrees, so half the lifetime gives 17°.
            return SpinDegrees * Mathf.Clamp01(t / lifetimeSeconds);
        }
    }
}
