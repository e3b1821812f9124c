/*
 * Turns a blade swing into a visual cut of one desktop window. TrySlash maps grip and tip to
 * screen pixels and asks SlashGeometry for the first window crossed far enough and for its falling
 * part as a polygon. It then captures the window's pixels and builds two renderers from that
 * polygon: a dimmed copy left in place and a full-brightness piece that slides away. At most one
 * cut exists, and a new one replaces the old through Clear. Refresh has to be called each frame to
 * animate the piece and to undo the cut once it expires or the window moves, closes or is covered.
 */
using UnityEngine;
using App.Domain;
using App.Game.Settings;
using App.Infrastructure.Win32;
using System.Collections.Generic;
using System;
using VRM10.MToon10;

namespace App.Game.Slash
{
    public sealed class WindowSlashManager : IDisposable
    {
        /// <summary>
        /// All objects and animation state of the one active cut. Root owns both renderer objects,
        /// while the texture, materials and mesh are separate assets that Clear destroys one by
        /// one.
        /// </summary>
        sealed class Cut
        {
            public IntPtr Hwnd;
            public RectI Bounds;
            public GameObject Root;
            public Transform Piece;
            public Texture2D Texture;
            public Material PieceMat;
            public Material CutFaceMat;
            public Mesh Mesh;
            public Vector3 Slide;
            public Vector3 PivotWorld;
            public float Time;
        }

        /// <summary>
        /// The slide offset in screen pixels is 9 along the falling normal plus 7 straight down.
        /// </summary>
        const float SlideNormalPx = 9f;   
        const float SlideDownPx = 7f;   
        const float TiltDegrees = -1.6f;  
        const float SlideSeconds = 0.35f; 

        /// <summary>
        /// Emissive level of the copy left in place, so the area left behind shows the window at
        /// 15% brightness.
        /// </summary>
        const float CutFaceLevel = 0.15f;
        /// <summary>
        /// Z offset of the sliding piece from the dim copy, so the two flat meshes do not sit at
        /// the same depth.
        /// </summary>
        const float PieceDepth = -0.02f;

        readonly Transform _root;
        readonly ScreenMapper _screen;
        readonly AppSettings _settings;
        Cut _cut;
        bool _disposed;

        /// <summary>
        /// Reused polygon buffer. Build and BuildMesh read whatever the last clip in TrySlash left
        /// in it, so they must run right after that clip.
        /// </summary>
        readonly List<Vector2> _poly = new List<Vector2>(8);

        public bool HasCut => _cut != null;

        public IntPtr CutHwnd => _cut == null ? IntPtr.Zero : _cut.Hwnd;

        public WindowSlashManager(Transform parent, ScreenMapper screen, AppSettings settings)
        {
            _screen = screen;
            _settings = settings;
            var go = new GameObject("WindowSlash");
            go.transform.SetParent(parent, false);
            _root = go.transform;
        }
        /// <summary>
        /// Returns true only when a new cut was made. Every rejection before the capture leaves the
        /// current cut untouched.
        /// </summary>
        public bool TrySlash(
            Vector3 grip, Vector3 tip,
            IReadOnlyList<WindowRect> windows)
        {
            if (_disposed || _settings == null || !_settings.windowSlashEnabled)
            {
                return false;
            }
            if (_screen == null || !_screen.IsReady)
            {
                return false;
            }
            var g = _screen.ToScreen(grip);
            var t = _screen.ToScreen(tip);
            var a = new Vector2(g.X, g.Y);
            var b = new Vector2(t.X, t.Y);

            if (!SlashGeometry.TryFindCrossedWindow(windows, a, b, SlashGeometry.DefaultMinCrossPx,
                    out var hwnd, out var bounds, out var cross))
            {
                return false;
            }
            // Swinging again through the window already cut, at the same bounds, does nothing
            // instead of rebuilding the same cut.
            if (_cut != null && _cut.Hwnd == hwnd && _cut.Bounds == bounds)
            {
                return false;
            }
            Vector2 normalScreen = SlashGeometry.FallingNormal(b - a);
            SlashGeometry.ClipHalfPlane(in bounds, a, normalScreen, _poly);
            // Example: a 1000×500 window whose falling part has an area of 30000 gives 0.06, under
            // the 0.08 limit, so no cut is made.
            float fallingRatio = SlashGeometry.PolygonArea(_poly)
                               / Mathf.Max(1f, bounds.Width * bounds.Height);
            if (_poly.Count < 3 || fallingRatio < SlashGeometry.MinFallingAreaRatio)
            {
                Debug.Log($"[Slash] 落ちる側が小さすぎる（面積比 {fallingRatio:P0}）ので斬らない");
                return false;
            }
            // bounds is passed by ref, so from here on the code uses the rectangle the capture
            // leaves in it; _poly was clipped against the rectangle as it was before.
            if (!WindowCapture.TryCapture(hwnd, ref bounds,
                    out var bgra, out var captureError))
            {
                Debug.Log($"[Slash] 撮れなかったので斬らない: {captureError}");
                return false;
            }
            // The old cut is removed only after the capture succeeded, so a failed capture keeps
            // it; a null from Build leaves no cut at all.
            Clear();
            _cut = Build(hwnd, in bounds, bgra, normalScreen);
            if (_cut == null)
            {
                return false;
            }
            Debug.Log(
                $"[Slash] 斬った 0x{hwnd.ToInt64():X} {bounds} " +
                $"刀身が横切った長さ {cross:F0}px / 落ちる側 {fallingRatio:P0}");
            return true;
        }
        /// <summary>
        /// Creates the texture, mesh, materials and two renderers, or returns null without creating
        /// anything when the shader is not found.
        /// </summary>
        Cut Build(IntPtr hwnd, in RectI bounds, byte[] bgra, Vector2 normalScreen)
        {
            var shader = Shader.Find("VRM10/MToon10");
            if (shader == null)
            {
                Debug.LogError("[Slash] シェーダが無い: VRM10/MToon10");
                return null;
            }
            // The bytes are loaded raw as BGRA32 at bounds.Width × bounds.Height, so their layout
            // must match that size; Point filtering keeps the pixels sharp.
            var texture = new Texture2D(
                bounds.Width, bounds.Height, TextureFormat.BGRA32, mipChain: false);
            texture.name = "SlashCapture";
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.LoadRawTextureData(bgra);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            //ポリゴンの中心を原点にする
            var center = Vector2.zero;
            // This is a plain vertex average, not the area centroid; for a convex polygon it still
            // lies inside.
            foreach (var p in _poly)
            {
                center += p;
            }
            center /= _poly.Count;
            Vector3 origin = _screen.ToWorld(center.x, center.y);

            // Vertices are stored relative to origin, so the rotation applied in Refresh turns the
            // piece about this point.
            var mesh = BuildMesh(_poly, in bounds, origin);

            var pieceMat = CreateUnlit(shader, "SlashPiece", texture, Color.white);
            var faceMat = CreateUnlit(shader, "SlashCutFace", texture, Color.white * CutFaceLevel);

            var go = new GameObject($"Slash_0x{hwnd.ToInt64():X}");
            go.transform.SetParent(_root, false);

            // Both renderers share one mesh; only their materials and depth differ.
            var face = AddRenderer(go.transform, "CutFace", mesh, faceMat);
            face.SetPositionAndRotation(origin, Quaternion.identity);

            var piece = AddRenderer(go.transform, "Piece", mesh, pieceMat);
            piece.SetPositionAndRotation(
                origin + new Vector3(0f, 0f, PieceDepth), Quaternion.identity);

            // Converting two pixel points to world space and subtracting them turns a pixel offset
            // into a world vector. Example: a normal of (0,1) gives a pixel offset of (0,16), i.e.
            // 16 px down.
            Vector2 worldZero = _screen.ToWorld(0f, 0f);
            var offset = (Vector3)(_screen.ToWorld(
                                            normalScreen.x * SlideNormalPx,
                                            normalScreen.y * SlideNormalPx + SlideDownPx)
                                      - worldZero);

            return new Cut
            {
                Hwnd = hwnd,
                Bounds = bounds,
                Root = go,
                Piece = piece,
                Texture = texture,
                Mesh = mesh,
                PieceMat = pieceMat,
                CutFaceMat = faceMat,
                Slide = offset,
                PivotWorld = origin,
                Time = 0f,
            };
        }
        /// <summary>
        /// Base and shade colours are black, so what shows is the emissive texture times level.
        /// White shows the window as captured, and CutFaceLevel a darkened copy.
        /// </summary>
        Material CreateUnlit(
            Shader shader, string name, Texture texture, Color level)
        {
            var mat = new Material(shader);
            mat.name = name;
            mat.SetColor(MToon10Prop.BaseColorFactor, Color.black);
            mat.SetColor(MToon10Prop.ShadeColorFactor, Color.black);
            mat.SetColor(MToon10Prop.EmissiveFactor, level);
            mat.SetTexture(MToon10Prop.EmissiveTexture, texture);
            mat.SetFloat(MToon10Prop.OutlineWidthFactor, 0f);
            mat.SetInt(MToon10Prop.AlphaMode, 0);
            mat.SetInt(MToon10Prop.DoubleSided, 0);

            // Runs last, after every property above is set.
            new MToonValidator(mat).Validate();
            return mat;
        }
        Transform AddRenderer(Transform parent, string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // If no Avatar layer exists, the object keeps its default layer.
            int layer = LayerMask.NameToLayer("Avatar");
            if (layer >= 0)
            {
                go.layer = layer;
            }
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterial = material;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// Triangulates as a fan from vertex 0, which works because the half-plane clip of a
        /// rectangle is convex. n vertices give n−2 triangles; for example, 5 vertices give 9
        /// indices.
        /// </summary>
        Mesh BuildMesh(List<Vector2> poly, in RectI bounds, Vector3 origin)
        {
            int n = poly.Count;
            var verts = new Vector3[n];
            var uvs = new Vector2[n];
            var normals = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // World positions use the same screen mapping as origin, so subtracting gives each
                // vertex's offset from the pivot.
                Vector2 w = _screen.ToWorld(poly[i].x, poly[i].y);
                verts[i] = new Vector3(w.x - origin.x, w.y - origin.y, 0f);
                uvs[i] = SlashGeometry.Uv(poly[i], in bounds);
                normals[i] = new Vector3(0f, 0f, -1f);
            }
            var tris = new int[(n - 2) * 3];
            for (int i = 0; i < n - 2; i++)
            {
                tris[i * 3 + 0] = 0;
                tris[i * 3 + 1] = i + 1;
                tris[i * 3 + 2] = i + 2;
            }
            var mesh = new Mesh();
            mesh.name = "SlashPiece";
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.normals = normals;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Advances the slide and checks the cut against the latest window list. A null list skips
        /// the frame without advancing time.
        /// </summary>
        public void Refresh(IReadOnlyList<WindowRect> windows, float deltaTime)
        {
            if (_disposed || _cut == null)
            {
                return;
            }
            if (windows == null)
            {
                //取れなかった
                return;
            }
            _cut.Time += deltaTime;

            string invalid = InvalidReason(windows);
            if (invalid != null)
            {
                Debug.Log($"[Slash] 元に戻す: {invalid}");
                Clear();
                return;
            }

            // Cubic ease-out over SlideSeconds: at t=0.5, eased is 1−0.5³=0.875, so most of the
            // slide and tilt happen early. After 0.35 s the piece rests at its full offset and
            // angle.
            float t = Mathf.Clamp01(_cut.Time / SlideSeconds);
            float eased = 1f - (1f - t) * (1f - t) * (1f - t);
            _cut.Piece.SetPositionAndRotation(
                _cut.PivotWorld + _cut.Slide * eased + new Vector3(0f, 0f, PieceDepth),
                Quaternion.Euler(0f, 0f, TiltDegrees * eased));
        }
        /// <summary>
        /// Returns null while the cut still matches the desktop, otherwise a reason text for the
        /// log. The checks run in this order: age, window present, bounds unchanged, overlapping
        /// windows.
        /// </summary>
        string InvalidReason(IReadOnlyList<WindowRect> windows)
        {
            // The setting is floored at 1 second.
            float max = Mathf.Max(1f, _settings.windowSlashMaxSeconds);
            if (_cut.Time > max)
            {
                return $"{max:F0} 秒たった";
            }

            int index = -1;
            for (int i = 0; i < windows.Count; i++)
            {
                if (windows[i].Hwnd == _cut.Hwnd)
                {
                    index = i;
                    break;
                }
            }
            if (index < 0)
            {
                return "ウィンドウが無くなった";
            }
            WindowRect current = windows[index];
            if (current.Bounds != _cut.Bounds)
            {
                return "ウィンドウが動いた";
            }
            // Only windows with a smaller ZIndex than the cut window are checked, and any of them
            // that overlaps the cut bounds ends the cut.
            for (int i = 0; i < windows.Count; i++)
            {
                if (i == index || windows[i].ZIndex >= current.ZIndex)
                {
                    continue;
                }
                RectI other = windows[i].Bounds;
                if (Overlaps(in other, in _cut.Bounds))
                {
                    return "手前に別のウィンドウが来た";
                }
            }
            return null;
        }

        /// <summary>
        /// The comparisons are strict, so rectangles that only share an edge do not overlap.
        /// </summary>
        static bool Overlaps(in RectI a, in RectI b)
        {
            return a.Left < b.Right && b.Left < a.Right
                && a.Top < b.Bottom && b.Top < a.Bottom;
        }
        /// <summary>
        /// Does nothing when no cut exists.
        /// </summary>
        public void Clear()
        {
            if (_cut == null)
            {
                return;
            }
            DestroyObject(_cut.Root);
            DestroyObject(_cut.PieceMat);
            DestroyObject(_cut.CutFaceMat);
            DestroyObject(_cut.Texture);
            DestroyObject(_cut.Mesh);
            _cut = null;
        }
        /// <summary>
        /// Sets _disposed first so that TrySlash and Refresh stop, then removes the cut and the
        /// WindowSlash root object.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            Clear();
            DestroyObject(_root != null ? _root.gameObject : null);
        }

        /// <summary>
        /// Uses Destroy in play mode and DestroyImmediate outside it, where deferred destruction is
        /// not available; null is ignored.
        /// </summary>
        static void DestroyObject(UnityEngine.Object o)
        {
            if (o == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(o);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(o);
            }
        }
    }
}
