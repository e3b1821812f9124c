// Stand-in for the Unity engine: meshes, materials, shaders and textures hold their data; GL draws nothing; EncodeToPNG writes a real PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, BGRA32 = 14 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        /// <summary>
        /// The getter hands back the stored array itself, whereas Unity returns a copy. Writing
        /// into it changes the mesh without the setter recomputing the bounds.
        /// </summary>
        public Vector3[] vertices { get => _vertices; set { _vertices = value ?? Array.Empty<Vector3>(); RecalculateBounds(); } }
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            var b = new Bounds(_vertices.Length > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> _byName = new();
        Shader() { }

        public static Shader Find(string name)
        {
            // An unknown name makes and caches a new shader here, whereas Unity returns null for a
            // name it cannot find.
            if (!_byName.TryGetValue(name, out var s)) _byName[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new();

        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }

        /// <summary>
        /// True only for names already set on this material, whereas Unity checks the properties
        /// the shader declares.
        /// </summary>
        public bool HasProperty(string name) => _values.ContainsKey(name);
        T Get<T>(string name) => _values.TryGetValue(name, out var v) && v is T t ? t : default;
        public void SetColor(string name, Color value) => _values[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetInt(string name, int value) => _values[name] = (float)value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        /// <summary>
        /// Always true and draws nothing, whereas Unity activates the pass for GL drawing.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal readonly byte[] rgba;   // RGBA, row 0 at the bottom as in Unity
        readonly TextureFormat format;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            rgba = new byte[width * height * 4];
        }

        public static Texture2D whiteTexture { get; } = White();
        static Texture2D White() { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false); Array.Fill(t.rgba, (byte)255); return t; }

        // The raw bytes in the texture's format, the same size as its pixels.
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null || data.Length != rgba.Length) throw new ArgumentException("LoadRawTextureData: the data is not width x height x 4 bytes");
            int rb = format == TextureFormat.BGRA32 ? 2 : 0;
            for (int i = 0; i < data.Length; i += 4)
            {
                rgba[i] = data[i + rb]; rgba[i + 1] = data[i + 1]; rgba[i + 2] = data[i + 2 - rb]; rgba[i + 3] = data[i + 3];
            }
        }

        /// <summary>
        /// Does nothing, since the pixels already live in rgba; Unity uploads them to the GPU here.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class GL
    {
        public const int LINES = 1;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    public static class ScreenCapture
    {
        // Nothing is rendered, so the capture is blank.
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }

    public static class ImageConversion
    {
        // 8-bit RGBA PNG, top row first.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var hdr = new byte[13];
            Be(hdr, 0, w); Be(hdr, 4, h); hdr[8] = 8; hdr[9] = 6;
            Chunk(ms, "IHDR", hdr);
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = h - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    z.Write(tex.rgba, y * w * 4, w * 4);
                }
            Chunk(ms, "IDAT", raw.ToArray());
            Chunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        static void Be(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[12 + data.Length];
            Be(b, 0, data.Length);
            for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
            data.CopyTo(b, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            Be(b, 8 + data.Length, (int)~crc);
            s.Write(b);
        }
    }
}
