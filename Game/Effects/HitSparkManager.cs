using System;
using System.Collections.Generic;
using App.Game.Props;
using UnityEngine;
using Object = UnityEngine.Object;

namespace App.Game.Effects
{
    /// <summary>当たった所に出す星。寿命のあいだ膨らんで回り、終われば消す。</summary>
    public sealed class HitSparkManager : IDisposable
    {
        /// <summary>
        /// One live star. A Life of 0 or less takes Tick's lifeSeconds on each frame.
        /// </summary>
        sealed class Spark
        {
            public GameObject Go;
            public float T;
            public float Life;
            public float Radius;
        }

        static readonly Color StarColor = new Color(1f, 0.92f, 0.45f);

        readonly PropLoader _loader = new PropLoader();
        readonly Transform _root;
        readonly List<Spark> _sparks = new List<Spark>();
        Mesh _mesh;
        Material _mat;

        public int ActiveCount => _sparks.Count;

        public HitSparkManager(Transform parent)
        {
            var go = new GameObject("HitSparks");
            go.transform.SetParent(parent, false);
            _root = go.transform;
        }

        public void Spawn(Vector3 point, float radius, float lifeSeconds)
        {
            if (_root == null) return;
            // The mesh and material are built on the first Spawn and shared by every spark.
            if (_mesh == null) _mesh = HitSparkArt.CreateStar();
            if (_mat == null) _mat = _loader.CreateColored("HitSpark", StarColor);
            var go = new GameObject("HitSpark");
            go.transform.SetParent(_root, false);
            go.transform.position = point;
            // Zero scale hides the star until the first Tick sizes it.
            go.transform.localScale = Vector3.zero;
            go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = _mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            _sparks.Add(new Spark { Go = go, Life = lifeSeconds, Radius = radius });
        }

        /// <summary>寿命を持たない（0 以下の）星は lifeSeconds を寿命にする。</summary>
        public void Tick(float dt, float lifeSeconds)
        {
            // Walks backwards so RemoveAt does not skip the next spark.
            for (int i = _sparks.Count - 1; i >= 0; i--)
            {
                var s = _sparks[i];
                s.T += dt;
                float life = s.Life > 0f ? s.Life : lifeSeconds;
                // A GameObject destroyed elsewhere compares equal to null, so its entry is just
                // dropped.
                if (s.Go == null || s.T >= life)
                {
                    if (s.Go != null) Object.Destroy(s.Go);
                    _sparks.RemoveAt(i);
                    continue;
                }
                // Radius scales the star's unit outer radius. A radius of 0.5 peaks at 0.5 × 1.18
                // = 0.59.
                s.Go.transform.localScale = Vector3.one * (s.Radius * HitSparkArt.ScaleAt(s.T, life));
                s.Go.transform.rotation = Quaternion.Euler(0f, 0f, HitSparkArt.SpinAt(s.T, life));
            }
        }

        public void Dispose()
        {
            foreach (var s in _sparks)
                if (s.Go != null) Object.Destroy(s.Go);
            _sparks.Clear();
            _loader.Dispose();
            if (_mesh != null) Object.Destroy(_mesh);
            if (_root != null) Object.Destroy(_root.gameObject);
            _mesh = null;
            _mat = null;
        }
    }
}
