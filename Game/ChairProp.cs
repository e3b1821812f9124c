/*
 * Loads a chair model once, on the Avatar layer under a given parent, and places it at a seated
 * avatar's feet. PrepareAsync has to finish before Show does anything; until then Show and Hide do
 * nothing. A missing file or a null load result sets Unavailable, and after that PrepareAsync
 * returns at once without retrying. Dispose marks the object disposed, so a load still running
 * when it is called is not kept.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Game.Props;
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// プロップ「椅子」。`chair/chair.glb` を Avatar レイヤで読む。
    ///
    /// ・椅子は図体ごと `YawOffset` 回す。
    /// ・場所は座った足から画面奥へずらす（奥行きの当たり判定は使わない）。
    /// </summary>
    public sealed class ChairProp : IDisposable
    {
        public const string Id = "chair";
        public const string ModelFile = "chair.glb";

        /// <summary>座った足から奥行き方向へずらす量。</summary>
        public const float DepthOffset = 0.6f;

        /// <summary>椅子を回す量。大きさは <see cref="SitPose.ChairScale"/> に合わせる。</summary>
        public const float YawOffset = 34f;

        readonly PropLoader _loader = new PropLoader();
        readonly Transform _parent;

        GameObject _go;
        bool _loading;
        bool _disposed;

        /// <summary>glb が無い・読めなかった。以後は読み直さない。</summary>
        public bool Unavailable { get; private set; }
        public bool IsReady   => _go != null;
        public bool IsVisible => _go != null && _go.activeSelf;

        public ChairProp(Transform parent) { _parent = parent; }

        /// <summary>
        /// 使う glb のパス（実行ファイルの隣の `chair/`）。
        /// </summary>
        public static string ResolvePath(string exeDirectory) =>
            PropPaths.ResolveInProps(Id, ModelFile, File.Exists, exeDirectory);

        /// <summary>
        /// 椅子を読む。Avatar レイヤで読む。
        /// </summary>
        public async Task PrepareAsync(string exeDirectory, CancellationToken ct = default)
        {
            // A disposed prop, a load already running, a chair already loaded or a known-missing
            // model all return at once, so a second call during a load does not start another.
            if (_disposed || _loading || IsReady || Unavailable) return;

            var path = ResolvePath(exeDirectory);
            if (path == null)
            {
                // glb が無いので椅子は出さない。
                Unavailable = true;
                Debug.Log("[Chair] chair/chair.glb が無いので椅子は出さない （床に座ると宙に座った絵になる）");
                return;
            }

            _loading = true;
            GameObject go = null;
            // The finally clears _loading even when the load throws or is cancelled, so a later
            // call can try again; the exception itself is not caught here and reaches the caller.
            try   { go = await _loader.LoadAsync(path, "Avatar", ct); }
            finally { _loading = false; }

            // If Dispose ran during the await, the loaded object is not kept. Unavailable is set
            // only when the loader returned null, not on disposal.
            if (_disposed || go == null)
            {
                if (go == null) Unavailable = true;   // glb を読めなかった
                return;
            }
            go.name = "Chair";
            go.transform.SetParent(_parent, false);
            // The chair starts hidden; only Show activates it.
            go.SetActive(false);
            _go = go;
            Debug.Log("[Chair] 用意した " + path);
        }

        /// <summary>座った足の位置に出す。<paramref name="feetWorld"/> は足の位置（ワールド座標）。</summary>
        public void Show(Vector3 feetWorld, float seatHeight)
        {
            if (_go == null) return;
            var scale = SitPose.ChairScale(seatHeight);
            // Only depth changes: feet at (1, -2, 0) put the chair at (1, -2, 0.6).
            _go.transform.position   = new Vector3(feetWorld.x, feetWorld.y, feetWorld.z + DepthOffset);
            // The yaw is 180 + 34 = 214 degrees.
            _go.transform.rotation   = Quaternion.Euler(0f, 180f + YawOffset, 0f);
            _go.transform.localScale = Vector3.one * scale;
            if (!_go.activeSelf) _go.SetActive(true);
        }

        public void Hide()
        {
            if (_go != null && _go.activeSelf) _go.SetActive(false);
        }

        public void Dispose()
        {
            _disposed = true;
            // 読んだ GameObject の後始末は PropLoader に任せる
            _go = null;
            _loader.Dispose();
        }
    }
}
