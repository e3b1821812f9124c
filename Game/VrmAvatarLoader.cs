/*
 * Loads a VRM file at runtime and places it under a given root, replacing any avatar this loader
 * already owns. LoadAsync loads with meshes hidden, reparents the model, resets its transform,
 * sets its layer and runs the caller's hook. It then measures the height frame by frame until it
 * stops changing, scales the model to the target height, and moves it so its lowest point sits at
 * the root's local Y 0. Only then are the meshes shown. MeasureByBake supplies the heights,
 * SetTargetHeightPx rescales the current avatar in proportion, and Dispose destroys it.
 */
#nullable disable
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UniVRM10;
using UniGLTF;

namespace App.Game
{
    /// <summary>
    /// 実行時に VRM を読み込んでアバター枠に据える。
    ///
    ///   - 読込は Vrm10.LoadPathAsync(path)。受け取るのは Vrm10Instance
    ///   - 読込直後は身長を測らない。ポーズが落ち着くまで数フレーム待ってから測り、目標の表示高へスケールする
    ///   - スケール後、足の下端を親のローカル 0 に合わせる
    /// </summary>
    public sealed class VrmAvatarLoader : IDisposable
    {
        /// <summary>
        /// This is the parent of every loaded avatar and is never null after construction.
        /// </summary>
        private readonly Transform _avatarRoot;
        /// <summary>
        /// The target height in px, converted at 100 px per unit, so 160 px becomes 1.6 units.
        /// </summary>
        private float _targetHeightPx;
        private Vrm10Instance _current;
        /// <summary>
        /// Kept so the meshes can be shown after scaling; it is cleared together with _current.
        /// </summary>
        private RuntimeGltfInstance _currentGltf;

        public Vrm10Instance Current => _current;
        public GameObject CurrentGameObject => _current != null ? _current.gameObject : null;

        /// <summary>最後に読んだ VRM メタ（名義の表示用）</summary>
        public string MetaSummary { get; private set; } = "";

        public VrmAvatarLoader(Transform avatarRoot, float targetHeightPx)
        {
            if (avatarRoot == null) throw new ArgumentNullException(nameof(avatarRoot));
            _avatarRoot = avatarRoot;
            // A non-positive target falls back to 160 px.
            _targetHeightPx = targetHeightPx > 0f ? targetHeightPx : 160f;
        }

        /// <summary>VRM を読み込み、アバター枠に据えて表示高に合わせる。</summary>
        /// <returns>成功なら true、失敗なら false（呼び出し側が既存の Avatar にフォールバックする）</returns>
        public async Task<bool> LoadAsync(string path, Action<GameObject> onLoaded = null, CancellationToken ct = default)
        {
            // A blank or missing path returns false before anything is destroyed, so the current
            // avatar stays.
            if (string.IsNullOrWhiteSpace(path))
            {
                UnityEngine.Debug.LogWarning("[VRM] パスが空");
                return false;
            }

            if (!File.Exists(path))
            {
                UnityEngine.Debug.LogError("[VRM] ファイルが無い: " + path);
                return false;
            }

            var sw = Stopwatch.StartNew();

            // 0.001 秒間隔で次フレームを待つ IAwaitCaller。身長の計測待ちにも使う。
            var awaitCaller = new RuntimeOnlyAwaitCaller(0.001f);

            Vrm10Instance instance;
            try
            {
                // The meshes stay hidden so the model is never seen unscaled or unaligned.
                // canLoadVrm0X also accepts files in the older format.
                instance = await Vrm10.LoadPathAsync(
                    path,
                    canLoadVrm0X: true,
                    controlRigGenerationOption: ControlRigGenerationOption.Generate,
                    showMeshes: false,
                    awaitCaller: awaitCaller,
                    ct: ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on instead of becoming false, so callers can tell it
                // apart from a load error.
                throw;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[VRM] 読込失敗: {path}\n{e.GetType().Name}: {e.Message}");
                return false;
            }

            if (instance == null)
            {
                UnityEngine.Debug.LogError("[VRM] LoadPathAsync が null を返した: " + path);
                return false;
            }

            LogMeta(instance, path);
            // The old avatar is destroyed only after the new one has loaded, so a failed load
            // leaves it in place.
            DestroyCurrent();
            _current = instance;
            _currentGltf = instance.GetComponent<RuntimeGltfInstance>();

            var t = instance.transform;
            // With worldPositionStays false the local values are kept. They are then reset so
            // measuring starts at unit scale at the root's origin.
            t.SetParent(_avatarRoot, false);
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
            // When no layer is named Avatar, NameToLayer returns -1 and SetLayerRecursively
            // changes nothing.
            SetLayerRecursively(instance.gameObject, LayerMask.NameToLayer("Avatar"));

            try
            {
                // The hook runs before scaling, so it sees the model at its loaded size. Its
                // exceptions are logged and loading continues.
                onLoaded?.Invoke(instance.gameObject);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[VRM] onLoaded で例外: {e}");
            }

            // On cancellation the new instance, already current but unscaled and hidden, is
            // removed before the cancellation is passed on.
            try
            {
                await SettleAndApplyScaleAsync(instance, awaitCaller, ct);
            }
            catch (OperationCanceledException)
            {
                DestroyCurrent();
                throw;
            }

            // スケールと足元を合わせ終えてから表示する
            if (_currentGltf != null)
            {
                // Both calls go through the cached component; without it the model stays hidden.
                _currentGltf.EnableUpdateWhenOffscreen();
                _currentGltf.ShowMeshes();
            }
            else
            {
                UnityEngine.Debug.LogWarning("[VRM] RuntimeGltfInstance が無い。ShowMeshes / EnableUpdateWhenOffscreen をスキップ");
            }

            UnityEngine.Debug.Log($"[VRM] 読込完了 {System.IO.Path.GetFileName(path)} ({sw.ElapsedMilliseconds} ms)");
            return true;
        }

        /// <summary>
        /// ポーズが落ち着いてから身長を測り、与えられた高さに合わせてスケールする。
        /// 連続して 0.5% 以内に収まったら安定とみなし、最大 45 フレームまで待つ。
        /// </summary>
        private async Task SettleAndApplyScaleAsync(Vrm10Instance instance, IAwaitCaller awaitCaller, CancellationToken ct)
        {
            // Stopping rule: the height must stay within 0.5% of the previous reading 3 times in a
            // row, after at least 10 waited frames, and the loop gives up after 45 frames.
            const int maxFrames = 45;
            const int stableNeeded = 3;
            const int minFrames = 10;

            float height = 0f;
            float prev = -1f;
            int stable = 0;
            int frames = 0;
            string how = "測定不能";

            while (true)
            {
                height = MeasureHeight(instance, out how);

                // Example: with prev 1.600 the allowed change is 0.008, so 1.607 counts as stable
                // and 1.610 resets the count. The first reading never counts, because prev starts
                // at -1.
                if (prev > 0f && Mathf.Abs(height - prev) <= prev * 0.005f)
                {
                    if (++stable >= stableNeeded && frames >= minFrames)
                    {
                        break;
                    }
                }
                else
                {
                    stable = 0;
                }

                // When the cap is reached, the latest height is used as it is, even if it is still
                // changing.
                if (frames >= maxFrames)
                {
                    UnityEngine.Debug.LogWarning($"[VRM] ポーズが {maxFrames} フレームで安定しなかった。" +
                                         $"直近の値 {height:F3}m で正規化する");
                    break;
                }

                prev = height;
                // Cancellation is checked before each frame wait, so at most one more reading
                // happens after a cancel.
                ct.ThrowIfCancellationRequested();
                await awaitCaller.NextFrame();
                frames += 1;
            }

            // A height near zero means measuring failed. Scale and feet are left as they are, and
            // LoadAsync still shows the meshes.
            if (height <= 0.001f)
            {
                UnityEngine.Debug.LogWarning("[VRM] 身長を測れなかった（" + how + "）。スケール調整をスキップする");
                return;
            }

            float targetMeters = _targetHeightPx / 100f;
            // Example: a 160 px target gives 1.6 units, and a measured height of 1.45 gives scale
            // ≈ 1.1034.
            float scale = targetMeters / height;
            // The height comes from measuring in the instance's own space, so the new scale
            // replaces the old one instead of multiplying it.
            instance.transform.localScale = Vector3.one * scale;

            UnityEngine.Debug.Log($"[VRM] 身長 {height:F3} m ({how}, {frames} フレーム待機) " +
                             $"-> {targetMeters:F3} u ({_targetHeightPx:F0} px), scale={scale:F4}");

            // Feet are aligned after scaling because scaling moves the lowest point.
            AlignFeet(instance);
        }

        /// <summary>
        /// 表示高（px）を変える。読込済みならその比率で今のスケールを掛け直す。
        /// </summary>
        public void SetTargetHeightPx(float px)
        {
            if (px <= 0f)
            {
                return;
            }

            // The factor is a ratio against the old target. For example, 160 to 200 px gives 1.25,
            // applied to whatever scale the avatar has now.
            float factor = px / _targetHeightPx;
            // The target is stored even when no avatar is loaded, so the next load uses it.
            _targetHeightPx = px;

            if (_current == null || Mathf.Approximately(factor, 1f))
            {
                return;
            }

            // Scaling about the pivot moves the lowest point, so the feet are aligned again.
            _current.transform.localScale *= factor;
            AlignFeet(_current);
            UnityEngine.Debug.Log($"[VRM] 表示倍率を変更: x{factor:F3} -> 目標 {px:F0} px " +
                             $"(localScale={_current.transform.localScale.x:F4})");
        }

        /// <summary>
        /// 足の下端を足元の高さ（親 = AvatarRoot のローカル 0）に合わせる。
        /// 下端はメッシュを BakeMesh で焼いた包絡線から取る。
        /// </summary>
        private static void AlignFeet(Vrm10Instance instance)
        {
            Transform t = instance.transform;
            Transform parent = t.parent;
            if (parent == null)
            {
                UnityEngine.Debug.LogWarning("[VRM] 親が無いので足元合わせをスキップする");
                return;
            }

            // Measuring in the parent's space makes minY the lowest point's offset from the
            // parent's local 0, with the instance's scale and position already included.
            float height = MeasureByBake(instance.GetComponentsInChildren<Renderer>(true), parent, out float minY, out _);
            if (height <= 0.001f)
            {
                UnityEngine.Debug.LogWarning("[VRM] 下端を測れなかったので足元合わせをスキップする");
                return;
            }

            Vector3 lp = t.localPosition;
            // Example: a lowest point at -0.12 moves the avatar up by 0.12. Running this again
            // measures about 0 and leaves the position unchanged.
            lp.y -= minY;
            t.localPosition = lp;

            UnityEngine.Debug.Log($"[VRM] 足元合わせ: 下端 {minY:+0.000;-0.000;0.000} u -> localPosition.y={lp.y:F3}");
        }

        /// <summary>
        /// 身長（単位）。BakeMesh によるメッシュの包絡線を使い、使えなければ Renderer.bounds、
        /// それも無ければ Head ボーンの高さから概算する。
        /// </summary>
        private static float MeasureHeight(Vrm10Instance instance, out string how)
        {
            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
            float bakeH = MeasureByBake(renderers, instance.transform, out _, out _);
            // A baked height outside 0.2 to 10 units is treated as implausible, and the next
            // method is tried.
            if (bakeH > 0.2f && bakeH < 10f)
            {
                how = "BakeMesh";
                return bakeH;
            }

            if (renderers.Length > 0)
            {
                // Renderer.bounds are in world space, so this height includes any scale above the
                // instance, unlike the baked value.
                Bounds b = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++)
                {
                    b.Encapsulate(renderers[i].bounds);
                }

                if (b.size.y > 0.001f)
                {
                    how = bakeH > 0f
                        ? $"Renderer.bounds（BakeMesh の値 {bakeH:F3}m が範囲外のため）"
                        : "Renderer.bounds（BakeMesh 不可）";
                    return b.size.y;
                }
            }

            Animator anim = instance.GetComponent<Animator>();
            if (anim != null && anim.isHuman)
            {
                Transform head = anim.GetBoneTransform(HumanBodyBones.Head);
                if (head != null)
                {
                    how = "Head ボーン x1.1 (概算)";
                    // This is the head's height above the instance's origin, multiplied by 1.1 as
                    // a rough estimate.
                    return (head.position.y - instance.transform.position.y) * 1.1f;
                }
            }

            how = "測定不能";
            return 0f;
        }

        /// <summary>
        /// 表示用オブジェクトの表示上の高さ（単位 m）を BakeMesh の包絡線で測る。
        /// </summary>
        public static float MeasureRenderedHeight(GameObject go)
        {
            if (go == null)
            {
                return 0f;
            }

            // The height is measured in the object's own local space.
            return MeasureByBake(go.GetComponentsInChildren<Renderer>(true), go.transform, out _, out _);
        }

        /// <summary>
        /// メッシュを BakeMesh で焼いて、包絡線の高さを <paramref name="space"/> のローカル座標で求める。
        /// <paramref name="bottom"/> / <paramref name="top"/> に下端と上端を返す。測れなければ 0。
        /// </summary>
        private static float MeasureByBake(Renderer[] renderers, Transform space,
            out float bottom, out float top)
        {
            bottom = 0f;
            top = 0f;

            Mesh baked = null;
            bool hit = false;
            // The limits start at opposite extremes so the first corner sets both.
            float minY = float.MaxValue;
            float maxY = float.MinValue;

            // ワールドから space のローカルへ
            Matrix4x4 toLocal = space.worldToLocalMatrix;

            try
            {
                foreach (Renderer r in renderers)
                {
                    Bounds box;
                    Matrix4x4 toSpace;

                    if (r is SkinnedMeshRenderer skinned)
                    {
                        if (skinned.sharedMesh == null)
                        {
                            continue;
                        }

                        // One scratch mesh is reused for every skinned renderer and destroyed in
                        // the finally block.
                        if (baked == null)
                        {
                            baked = new Mesh { name = "__heightProbe" };
                        }

                        // BakeMesh captures the current pose, so the height follows the animation
                        // rather than the rest-pose shared mesh.
                        skinned.BakeMesh(baked);
                        if (baked.vertexCount == 0)
                        {
                            continue;
                        }

                        box = baked.bounds;
                        // The baked bounds are mapped through the renderer's transform and then
                        // into space.
                        toSpace = toLocal * skinned.transform.localToWorldMatrix;
                    }
                    else if (r is MeshRenderer)
                    {
                        MeshFilter mf = r.GetComponent<MeshFilter>();
                        if (mf == null || mf.sharedMesh == null)
                        {
                            continue;
                        }

                        // Non-skinned meshes use the bounds of their unposed shared mesh.
                        box = mf.sharedMesh.bounds;
                        toSpace = toLocal * r.transform.localToWorldMatrix;
                    }
                    else
                    {
                        // Renderers other than skinned and mesh renderers add nothing to the
                        // height.
                        continue;
                    }

                    // 箱の 8 隅を変換して上下端を取る
                    Vector3 c = box.center;
                    Vector3 e = box.extents;
                    // Bits 0, 1 and 2 of k pick the minus or plus extent on x, y and z, covering
                    // all 8 corners; for example, k=5 is (+x, -y, +z).
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 corner = new Vector3(
                            c.x + ((k & 1) == 0 ? -e.x : e.x),
                            c.y + ((k & 2) == 0 ? -e.y : e.y),
                            c.z + ((k & 4) == 0 ? -e.z : e.z));

                        // Transforming each corner rather than the box keeps rotations correct and
                        // gives an envelope at least as large as the mesh.
                        Vector3 point = toSpace.MultiplyPoint3x4(corner);
                        if (point.y < minY) minY = point.y;
                        if (point.y > maxY) maxY = point.y;
                        hit = true;
                    }
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[VRM] BakeMesh による測定に失敗: " + e.GetType().Name + ": " + e.Message);
                // Any exception makes the whole measurement 0, even if some renderers were already
                // measured.
                return 0f;
            }
            finally
            {
                if (baked != null)
                {
                    // Destroy is deferred and meant for play mode; outside play mode,
                    // DestroyImmediate is used.
                    if (UnityEngine.Application.isPlaying)
                    {
                        UnityEngine.Object.Destroy(baked);
                    }
                    else
                    {
                        UnityEngine.Object.DestroyImmediate(baked);
                    }
                }
            }

            // When no renderer contributed, bottom and top stay 0.
            if (!hit)
            {
                return 0f;
            }

            bottom = minY;
            top = maxY;
            return maxY - minY;
        }

        private void LogMeta(Vrm10Instance instance, string path)
        {
            try
            {
                // メタは Vrm10Instance.Vrm から読む。
                VRM10ObjectMeta meta = instance.Vrm != null ? instance.Vrm.Meta : null;
                if (meta == null)
                {
                    MetaSummary = "(meta なし)";
                    UnityEngine.Debug.LogWarning("[VRM] Meta が取得できない");
                    return;
                }

                // When Authors is null, an empty list keeps the join working.
                MetaSummary =
                    $"name='{meta.Name}' version='{meta.Version}' " +
                    $"authors='{string.Join(",", meta.Authors ?? new System.Collections.Generic.List<string>())}' " +
                    $"avatarPermission={meta.AvatarPermission} commercialUsage={meta.CommercialUsage} " +
                    $"credit={meta.CreditNotation} modification={meta.Modification}";
                UnityEngine.Debug.Log($"[VRM Meta] {Path.GetFileName(path)}: {MetaSummary}");
            }
            catch (Exception e)
            {
                // A failure to read the meta only changes the summary; loading goes on.
                MetaSummary = "(meta 取得失敗)";
                UnityEngine.Debug.LogWarning($"[VRM] Meta 取得失敗: {e.Message}");
            }
        }

        private static void SetLayerRecursively(GameObject go, int layer)
        {
            // A negative layer, meaning the name was not found, leaves every layer unchanged.
            if (layer < 0)
            {
                return;
            }

            go.layer = layer;
            // Iterating a Transform yields its direct children, and the recursion covers the whole
            // tree.
            foreach (Transform child in go.transform)
            {
                SetLayerRecursively(child.gameObject, layer);
            }
        }

        private void DestroyCurrent()
        {
            if (_current == null)
            {
                return;
            }

            GameObject go = _current.gameObject;
            // The fields are cleared before destruction so no later call reaches the destroyed
            // instance.
            _current = null;
            _currentGltf = null;

            if (UnityEngine.Application.isPlaying)
            {
                UnityEngine.Object.Destroy(go);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        /// <summary>
        /// Only the loaded avatar is destroyed; the root passed to the constructor is left alone.
        /// </summary>
        public void Dispose() => DestroyCurrent();
    }
}
