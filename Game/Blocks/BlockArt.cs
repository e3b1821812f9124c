/*
 * Builds block visuals in code: one shared unit cube mesh with 0..1 UVs on each face, and a 16×16
 * point-filtered texture per kind. Each texel's colour comes from Pixel, and a kind that is
 * neither Brick nor Cloud gets the bordered tile with the Glyph pattern.
 */
using UnityEngine;

namespace App.Game.Blocks
{
    /// <summary>ブロックの形と絵。どちらも手で組む（素材ファイルは使わない）。</summary>
    public static class BlockArt
    {
        /// <summary>
        /// The texture is square, so the same constant sets both width and height.
        /// </summary>
        const int TexSize = 16;

        // はてなの字（上の行から）。
        static readonly string[] Glyph =
        {
            " #### ", "##  ##", "    ##", "   ## ", "  ##  ", "  ##  ", "      ", "  ##  ",
        };

        /// <summary>中心が原点、1 辺 1 の立方体。面ごとに UV を 0..1 で貼る。</summary>
        public static Mesh CreateUnitCube()
        {
            // Each face gets its own four vertices, 24 in total, so that normals and UVs do not
            // blend across edges.
            var normals = new[] { Vector3.back, Vector3.forward, Vector3.left, Vector3.right, Vector3.up, Vector3.down };
            var vs = new Vector3[24];
            var ns = new Vector3[24];
            var uvs = new Vector2[24];
            var ts = new int[36];
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = normals[f];
                // Up serves as the face's vertical axis, except on the top and bottom faces, where
                // up would be parallel to the normal.
                Vector3 v = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                // Cross(v, u) = n になる u を取ると、表から見て時計回りに並ぶ。
                Vector3 u = Vector3.Cross(n, v);
                int b = f * 4;
                // The four corners run from bottom-left to top-left, top-right and bottom-right in
                // the face's u/v axes, and the UVs below follow the same order.
                vs[b] = (n - u - v) * 0.5f;
                vs[b + 1] = (n - u + v) * 0.5f;
                vs[b + 2] = (n + u + v) * 0.5f;
                vs[b + 3] = (n + u - v) * 0.5f;
                uvs[b] = new Vector2(0f, 0f);
                uvs[b + 1] = new Vector2(0f, 1f);
                uvs[b + 2] = new Vector2(1f, 1f);
                uvs[b + 3] = new Vector2(1f, 0f);
                for (int i = 0; i < 4; i++) ns[b + i] = n;
                int t = f * 6;
                // Each face is two triangles, (b,b+1,b+2) and (b,b+2,b+3), which gives 6 indices
                // per face and 36 in total.
                ts[t] = b; ts[t + 1] = b + 1; ts[t + 2] = b + 2;
                ts[t + 3] = b; ts[t + 4] = b + 2; ts[t + 5] = b + 3;
            }
            var m = new Mesh { name = "BlockCube" };
            m.vertices = vs;
            m.normals = ns;
            m.uv = uvs;
            m.triangles = ts;
            m.RecalculateBounds();
            return m;
        }

        /// <summary>種類の絵（16×16 の点絵）。</summary>
        public static Texture2D CreateTexture(BlockKind kind)
        {
            // The buffer holds four bytes per texel in B, G, R, A order, matching the BGRA32
            // format used below.
            var bgra = new byte[TexSize * TexSize * 4];
            for (int row = 0; row < TexSize; row++)
            for (int x = 0; x < TexSize; x++)
            {
                // 行は下から詰める。y は上から数えた行。
                int y = TexSize - 1 - row;
                Color c = Pixel(kind, x, y);
                int i = (row * TexSize + x) * 4;
                // Channels are scaled by 255 and truncated, so 1.0 becomes 255 and 0.5 becomes
                // 127.
                bgra[i] = (byte)(c.b * 255f);
                bgra[i + 1] = (byte)(c.g * 255f);
                bgra[i + 2] = (byte)(c.r * 255f);
                bgra[i + 3] = (byte)(c.a * 255f);
            }
            var tex = new Texture2D(TexSize, TexSize, TextureFormat.BGRA32, mipChain: false);
            tex.name = "Block_" + BlockKinds.ToId(kind);
            // Point filtering keeps the 16×16 pixels crisp when the texture is magnified on the
            // cube faces.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.LoadRawTextureData(bgra);
            // Passing false for makeNoLongerReadable keeps a CPU-side copy of the pixels.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return tex;
        }

        static Color Pixel(BlockKind kind, int x, int y)
        {
            switch (kind)
            {
                case BlockKind.Brick:
                {
                    // 4 行ごとの目地と、段ごとに半分ずれる縦の目地。
                    bool joint = y % 4 == 3 || x % 8 == ((y / 4) % 2 == 0 ? 0 : 4);
                    // Horizontal joints fall on rows 3, 7, 11 and 15. Vertical joints sit at x 0
                    // and 8 on even courses and x 4 and 12 on odd ones; for example, y=5 is course
                    // 1, so x=4 and x=12.
                    return joint ? new Color(0.35f, 0.15f, 0.08f) : new Color(0.78f, 0.36f, 0.18f);
                }
                case BlockKind.Cloud:
                {
                    // 角を丸く抜く（半径 5）。
                    float cx = Mathf.Clamp(x + 0.5f, 5f, TexSize - 5f);
                    // The centre is clamped into the square 5..11, and d is the distance from the
                    // pixel centre to that square. For example, pixel (0,0) has d≈6.4 and is
                    // transparent, while (2,2) has d≈3.5 and is white.
                    float cy = Mathf.Clamp(y + 0.5f, 5f, TexSize - 5f);
                    float d = new Vector2(x + 0.5f - cx, y + 0.5f - cy).magnitude;
                    if (d > 5f) return new Color(1f, 1f, 1f, 0f);
                    // A band from 4 to 5 px out is drawn as a bluish rim, and both opaque colours
                    // have alpha 1.
                    return d > 4f ? new Color(0.7f, 0.8f, 0.95f) : Color.white;
                }
                default:
                {
                    int gx = x - 5, gy = y - 4;
                    // Glyph is 6 columns by 8 rows, drawn at x 5..10 and y 4..11, and '#' marks a
                    // dark pixel.
                    bool glyph = gx >= 0 && gx < 6 && gy >= 0 && gy < Glyph.Length && Glyph[gy][gx] == '#';
                    // The one-pixel frame is tested before the glyph colour, so it always wins on
                    // the edge pixels.
                    if (x == 0 || y == 0 || x == TexSize - 1 || y == TexSize - 1) return new Color(0.45f, 0.25f, 0.05f);
                    return glyph ? new Color(0.55f, 0.3f, 0.05f) : new Color(0.98f, 0.72f, 0.18f);
                }
            }
        }
    }
}
