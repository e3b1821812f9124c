/*
 * When Visible is set, draws window rectangles, platform top edges and wall edges as world-space
 * GL lines and prints a panel of stats. The owner assigns the data properties, and each part is
 * skipped when its source is null. Pixel coordinates are turned into world points through
 * Screen.ToWorld. The line material is created on demand and destroyed on disable. NotifySnapshot
 * resets the time-since-snapshot counter that Update advances.
 */
using System.Collections.Generic;
using System.Text;
using App.Domain;
using App.Infrastructure.Win32;
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// 窓走査結果・窓フレーム・足場を目視確認する F2 デバッグ表示。
    ///
    /// 表示は FPS・スケール・走査所要時間・経過時間・走査の統計・WinEvent の件数・足場の件数。
    /// </summary>
    public sealed class DebugOverlay : MonoBehaviour
    {
        public bool Visible { get; set; }
        public IReadOnlyList<WindowRect> Windows { get; set; }
        public ScreenMapper Screen { get; set; }
        public WindowEnumerator Enumerator { get; set; }
        public WinEventHookSource Hook { get; set; }
        public PlatformGeometry Geometry { get; set; }
        public System.Func<string> ExtraHud { get; set; }   // モーション状態など

        static readonly Color WindowColor = new Color(0.7f, 0.7f, 0.7f, 0.9f);
        static readonly Color TopEdgeColor = new Color(0.2f, 1f, 0.3f, 1f);
        static readonly Color WallColor = new Color(1f, 0.3f, 0.2f, 1f);
        Material _lineMat;
        float _lastSnapshotAgo;

        void OnEnable() => EnsureMaterial();

        void EnsureMaterial()
        {
            if (_lineMat != null) return;
            // If the built-in shader is missing, an error is logged and _lineMat stays null, so
            // OnRenderObject draws nothing.
            var shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null) { Debug.LogError("[Debug] Hidden/Internal-Colored が見つからない"); return; }
            // HideAndDontSave keeps the material out of the scene and unsaved, so OnDisable has to
            // destroy it by hand.
            _lineMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // Alpha blending, no culling and no depth writes let the translucent lines show from
            // either side.
            _lineMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _lineMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _lineMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _lineMat.SetInt("_ZWrite", 0);
        }

        void Update()
        {
            _lastSnapshotAgo += Time.deltaTime;
        }

        /// <summary>窓スナップショット更新フレームで呼ばれる（経過時間表示用）。</summary>
        public void NotifySnapshot() => _lastSnapshotAgo = 0f;

        void OnRenderObject()
        {
            if (!Visible || Windows == null || Screen == null || !Screen.IsReady) return;
            // Called again here because OnEnable may have failed to build the material.
            EnsureMaterial();
            if (_lineMat == null) return;

            _lineMat.SetPass(0);
            GL.PushMatrix();
            // GL.LINES takes vertices in pairs, and each pair is one segment.
            GL.Begin(GL.LINES);

            for (int i = 0; i < Windows.Count; i++)
            {
                var b = Windows[i].Bounds;
                var tl = Screen.ToWorld(b.Left, b.Top);
                var br = Screen.ToWorld(b.Right, b.Bottom);
                DrawRect(tl, br, WindowColor);
            }

            // Top edges are drawn green and walls red after the window rectangles.
            if (Geometry != null)
            {
                GL.Color(TopEdgeColor);
                foreach (var pl in Geometry.TopPolylines)
                    for (int i = 0; i + 1 < pl.Points.Count; i++)
                    {
                        var p0 = Screen.ToWorld(pl.Points[i].X, pl.Points[i].Y);
                        var p1 = Screen.ToWorld(pl.Points[i + 1].X, pl.Points[i + 1].Y);
                        GL.Vertex3(p0.x, p0.y, 0f);
                        GL.Vertex3(p1.x, p1.y, 0f);
                    }

                GL.Color(WallColor);
                foreach (var s in Geometry.WallEdges)
                {
                    var p0 = Screen.ToWorld(s.A.X, s.A.Y);
                    var p1 = Screen.ToWorld(s.B.X, s.B.Y);
                    GL.Vertex3(p0.x, p0.y, 0f);
                    GL.Vertex3(p1.x, p1.y, 0f);
                }
            }

            GL.End();
            GL.PopMatrix();
        }

        /// <summary>
        /// Draws the four edges from the top-left and bottom-right corners as four vertex pairs.
        /// </summary>
        static void DrawRect(Vector2 tl, Vector2 br, Color c)
        {
            void Line(float x0, float y0, float x1, float y1)
            {
                GL.Vertex3(x0, y0, 0f);
                GL.Vertex3(x1, y1, 0f);
            }

            GL.Color(c);
            Line(tl.x, tl.y, br.x, tl.y);
            Line(br.x, tl.y, br.x, br.y);
            Line(br.x, br.y, tl.x, br.y);
            Line(tl.x, br.y, tl.x, tl.y);
        }

        void OnGUI()
        {
            if (!Visible) return;
            var style = new GUIStyle(GUI.skin.label) { fontSize = 14, normal = { textColor = Color.white }, richText = false };
            var sb = new StringBuilder();
            // Delta time is floored at 0.0001 so the fps value tops out at 10000 instead of
            // dividing by zero. Scale shows 0 when Screen is null.
            sb.AppendLine($"fps {1f / Mathf.Max(Time.smoothDeltaTime, 0.0001f):F0}   scale {Screen?.Scale ?? 0f:F3}");
            if (Enumerator != null)
                sb.AppendLine($"snapshot {Enumerator.LastElapsedMs:F2} ms ({_lastSnapshotAgo:F1}s 前)  {Enumerator.LastStats}");
            if (Hook != null)
                sb.AppendLine($"winEvent active={Hook.IsActive} events={Hook.EventCount} relevant={Hook.RelevantEventCount} suppressed={Hook.IsSuppressed}");
            if (Geometry != null)
                sb.AppendLine($"tops={Geometry.TopPolylines.Count} walls={Geometry.WallEdges.Count} degenerate={Geometry.DegenerateEdgeCount}");
            if (ExtraHud != null) sb.AppendLine(ExtraHud());

            // A translucent black box behind the text keeps it readable. GUI.color is reset to
            // white before the label is drawn.
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(new Rect(4, 4, 1180, 112), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(10, 8, 1170, 108), sb.ToString(), style);
        }

        void OnDisable()
        {
            // DestroyImmediate frees the hidden material when the overlay is disabled, and
            // OnEnable builds a new one.
            if (_lineMat != null) { DestroyImmediate(_lineMat); _lineMat = null; }
        }
    }
}
