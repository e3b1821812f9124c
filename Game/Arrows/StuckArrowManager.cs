/*
 * Pins arrow models into windows and keeps them attached. PrepareAsync loads each model path once
 * and keeps it as an inactive template. Add finds the first window under a strike point, builds a
 * mesh-only copy of the template and records the window's handle and top-left corner. Refresh
 * takes the current window list and elapsed time, moves each arrow by how far its window's corner
 * has moved, hides arrows whose handle is absent and destroys them after GraceSeconds. The number
 * of arrows is capped by settings, dropping the oldest first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Domain;
using App.Game.Props;
using App.Game.Settings;
using App.Infrastructure.Win32;
using UnityEngine;
using Object = UnityEngine.Object;

namespace App.Game.Arrows
{
    /// <summary>
    /// ウィンドウに刺さった矢。刺さった窓を hwnd で追い、窓が消えたら隠して猶予のあと片付ける。
    /// Z 順の変化は見ない。
    /// </summary>
    public sealed class StuckArrowManager : IDisposable
    {
        /// <summary>矢の尾（模型の原点）を当たった点からこれだけ手前に置く（u、縮尺 1）。矢先が窓へ少し埋まる。</summary>
        const float TailBack = 0.45f;
        /// <summary>窓が見えなくなってから片付けるまで（秒）。最小化から戻るのを待つ。</summary>
        const float GraceSeconds = 5f;
        /// <summary>壁の線は窓の縁に乗るので、縁からこれだけ外も窓に当たったとみなす（px）。</summary>
        const int EdgeSlackPx = 3;

        /// <summary>
        /// Stuck is the position at the moment of the hit and never changes; Refresh recomputes
        /// Position from it and from the window's movement since then.
        /// </summary>
        sealed class Arrow
        {
            public IntPtr Hwnd;
            public int Left, Top;      // 刺さったときの窓の左上（px）
            public Vector3 Stuck;      // 刺さったときの位置
            public Vector3 Position;
            public GameObject Go;
            public float MissingSeconds;
        }

        readonly PropLoader _loader = new PropLoader();
        readonly Transform _root;
        readonly ScreenMapper _screen;
        readonly AppSettings _settings;
        /// <summary>
        /// Caches the load task rather than the loaded object, so repeated calls share one load.
        /// Keys are compared ignoring case.
        /// </summary>
        readonly Dictionary<string, Task<GameObject>> _models = new Dictionary<string, Task<GameObject>>(StringComparer.OrdinalIgnoreCase);
        readonly List<Arrow> _arrows = new List<Arrow>();
        bool _disposed;

        public int Count => _arrows.Count;

        public StuckArrowManager(Transform parent, ScreenMapper screen, AppSettings settings)
        {
            _screen = screen;
            _settings = settings;
            var go = new GameObject("StuckArrows");
            go.transform.SetParent(parent, false);
            _root = go.transform;
        }

        /// <summary>矢の模型を先に読んでおく。同じパスは 1 度だけ読む。</summary>
        public Task PrepareAsync(string modelPath)
        {
            // A blank path and calls after Dispose get an already completed task, and nothing is
            // cached.
            if (_disposed || string.IsNullOrWhiteSpace(modelPath)) return Task.CompletedTask;
            // A load that fails or yields null stays cached too, so Add keeps returning false for
            // that path.
            if (!_models.TryGetValue(modelPath, out var task))
                _models[modelPath] = task = LoadModelAsync(modelPath);
            return task;
        }

        async Task<GameObject> LoadModelAsync(string path)
        {
            var go = await _loader.LoadAsync(path, "Avatar");
            if (go == null) return null;
            // Dispose can run while the load is in flight. In that case the freshly loaded object
            // is destroyed here instead of being kept as a template.
            if (_disposed)
            {
                Object.Destroy(go);
                return null;
            }
            // 型として持つだけなので隠しておく。
            go.SetActive(false);
            // Parenting the template under _root means that destroying the root in Dispose removes
            // it as well.
            go.transform.SetParent(_root, false);
            return go;
        }

        /// <summary>当たった窓に矢を刺す。窓に当たっていない・模型が未準備・設定で切ってあるときは false。</summary>
        public bool Add(in PropRig.ProjectileStrike strike, IReadOnlyList<WindowRect> windows)
        {
            if (_disposed || _settings == null || !_settings.arrowsStickToWindows) return false;
            if (_screen == null || !_screen.IsReady || windows == null || strike.ModelPath == null) return false;
            // Add never waits for a load. If PrepareAsync has not finished for this path, the
            // strike is simply not stuck.
            if (!_models.TryGetValue(strike.ModelPath, out var model) || !model.IsCompletedSuccessfully || model.Result == null)
                return false;

            // The strike point is converted so it can be compared with the pixel rectangles of the
            // window list.
            var p = _screen.ToScreen(strike.Point);
            int w = -1;
            // 一覧は手前から並ぶので、最初に当たった窓が刺さる先。
            for (int i = 0; i < windows.Count && w < 0; i++)
            {
                var b = windows[i].Bounds;
                // Every side is inclusive and widened by EdgeSlackPx. For example, with Right at
                // 300, x=303 still hits and x=304 does not.
                if (p.X >= b.Left - EdgeSlackPx && p.X <= b.Right + EdgeSlackPx &&
                    p.Y >= b.Top - EdgeSlackPx && p.Y <= b.Bottom + EdgeSlackPx) w = i;
            }
            if (w < 0) return false;

            // 回転の上向きが飛んだ向き。画面の奥を向いていれば左右（DirX）だけ使う。
            var dir = strike.Rotation * Vector3.up;
            // Flattening onto the screen plane keeps the tail offset in x and y. A direction
            // shorter than 0.01 after flattening falls back to the horizontal DirX; if DirX is
            // also 0, normalized gives zero and the tail sits on the hit point.
            dir.z = 0f;
            if (dir.sqrMagnitude < 1e-4f) dir = new Vector3(strike.DirX, 0f, 0f);
            // For example, with Scale 2 the tail sits 0.9 units back along the flight direction,
            // so the tip ends up inside the window.
            var pos = strike.Point - dir.normalized * (TailBack * strike.Scale);

            // 上限を超えるぶんは古い矢から片付ける。
            while (_arrows.Count >= Mathf.Max(1, _settings.maxStuckArrows)) Remove(0);
            var go = Copy(model.Result);
            go.transform.SetPositionAndRotation(pos, strike.Rotation);
            go.transform.localScale = Vector3.one * strike.Scale;
            var bounds = windows[w].Bounds;
            // The window's top-left corner at hit time is the reference that Refresh subtracts to
            // find how far the window has moved.
            _arrows.Add(new Arrow { Hwnd = windows[w].Hwnd, Left = bounds.Left, Top = bounds.Top, Stuck = pos, Position = pos, Go = go });
            return true;
        }

        public bool TryGetArrow(int index, out Vector3 position, out bool visible)
        {
            position = default;
            visible = false;
            if (index < 0 || index >= _arrows.Count) return false;
            var a = _arrows[index];
            position = a.Position;
            // A missing GameObject reports as not visible, but the entry still returns true.
            visible = a.Go != null && a.Go.activeSelf;
            return true;
        }

        /// <summary>刺さった窓の動きに合わせる。窓が無ければ隠し、猶予を過ぎたら片付ける。</summary>
        public void Refresh(IReadOnlyList<WindowRect> windows, float dt)
        {
            // Iterating backwards lets Remove(i) shift only entries that have already been
            // visited.
            for (int i = _arrows.Count - 1; i >= 0; i--)
            {
                var a = _arrows[i];
                int w = -1;
                // Only the handle is matched, and the first match wins. A null list makes every
                // arrow count as missing for this frame.
                for (int j = 0; windows != null && j < windows.Count && w < 0; j++)
                    if (windows[j].Hwnd == a.Hwnd) w = j;
                bool shown = w >= 0;
                if (shown)
                {
                    a.MissingSeconds = 0f;
                    var b = windows[w].Bounds;
                    // Only the top-left corner is followed. For example, a window moved from x=100
                    // to x=160 shifts the arrow by the world-space equivalent of 60 px, while
                    // resizing that keeps the corner in place does not move it.
                    Vector2 shift = _screen.ToWorld(b.Left, b.Top) - _screen.ToWorld(a.Left, a.Top);
                    a.Position = a.Stuck + (Vector3)shift;
                    if (a.Go != null) a.Go.transform.position = a.Position;
                }
                else if ((a.MissingSeconds += dt) >= GraceSeconds)
                {
                    // MissingSeconds resets to 0 whenever the window is seen again, so removal
                    // needs GraceSeconds of continuous absence.
                    Remove(i);
                    continue;
                }
                // While the grace period runs, the arrow stays in the list but is deactivated; it
                // is reactivated as soon as its handle reappears.
                if (a.Go != null && a.Go.activeSelf != shown) a.Go.SetActive(shown);
            }
        }

        // 読んだ模型の網と材質だけを写して 1 本ぶん組む。
        GameObject Copy(GameObject model)
        {
            // Only parts with MeshFilter are copied, including inactive children, because the
            // template itself is inactive. Meshes and materials are shared with the template, not
            // duplicated.
            var go = new GameObject("StuckArrow");
            go.transform.SetParent(_root, false);
            var origin = model.transform;
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                var part = new GameObject(mf.name);
                part.layer = mf.gameObject.layer;
                part.transform.SetParent(go.transform, false);
                // Each part's position and rotation are expressed relative to the template root,
                // and its scale is its world scale, so the copy keeps the template's shape
                // regardless of where the template sits.
                part.transform.localPosition = origin.InverseTransformPoint(mf.transform.position);
                part.transform.localRotation = Quaternion.Inverse(origin.rotation) * mf.transform.rotation;
                part.transform.localScale = mf.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var src = mf.GetComponent<MeshRenderer>();
                if (src != null) part.AddComponent<MeshRenderer>().sharedMaterials = src.sharedMaterials;
            }
            return go;
        }

        /// <summary>
        /// Object.Destroy is deferred by Unity, but the entry leaves the list immediately, so Count
        /// drops at once.
        /// </summary>
        void Remove(int index)
        {
            var go = _arrows[index].Go;
            if (go != null) Object.Destroy(go);
            _arrows.RemoveAt(index);
        }

        public void Dispose()
        {
            // Setting the flag first makes Add and PrepareAsync return early, and makes a load
            // that finishes later destroy its own result.
            _disposed = true;
            for (int i = _arrows.Count - 1; i >= 0; i--) Remove(i);
            _loader.Dispose();
            if (_root != null) Object.Destroy(_root.gameObject);
        }
    }
}
