/*
 * A single placed block that the player can stand on, built by Create with a box collider sized in
 * code and a child mesh. Each physics step it probes just under its bottom face for an airborne
 * player. On the first step of contact it plays a hop on the child mesh and raises Bumped, and a
 * Brick also raises Broke once and stops probing.
 */
using System;
using System.Collections;
using UnityEngine;

namespace App.Game.Blocks
{
    /// <summary>
    /// デスクトップに置く 1 個のブロック。Platform レイヤの箱なので上に乗れる。
    /// 下から頭で叩かれると見た目が跳ねて Bumped、レンガならさらに Broke を出す（消すのは BlockManager）。
    /// </summary>
    public sealed class DesktopBlock : MonoBehaviour
    {
        /// <summary>下面からこの深さまでに頭があれば触れているとみなす（u）。</summary>
        const float ProbeDepth = 0.05f;
        /// <summary>
        /// The probes are spread evenly across 90% of the bottom face, from one side to the other.
        /// </summary>
        const int ProbeCount = 5;
        /// <summary>叩かれて見た目が跳ねる高さ（1 辺に対する割合）と時間（秒）。</summary>
        const float HopHeight = 0.25f, HopSeconds = 0.2f;

        BlockKind _kind;
        BoxCollider2D _box;
        Transform _visual;
        int _playerMask;
        /// <summary>
        /// Holds the previous step's probe result, so that a contact lasting several steps is
        /// counted only once.
        /// </summary>
        bool _touching;
        bool _broken;

        public BlockKind Kind => _kind;
        /// <summary>1 辺の長さ（u）。種類の倍率を掛けたあと。</summary>
        public float Size { get; private set; }
        /// <summary>中心のワールド座標。</summary>
        public Vector2 WorldPosition => transform.position;

        public event Action Bumped;
        public event Action<DesktopBlock> Broke;

        public static DesktopBlock Create(Transform parent, BlockKind kind, Mesh mesh, Material mat, float size, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // If the Platform layer is missing, the block keeps the default layer.
            int layer = LayerMask.NameToLayer("Platform");
            if (layer >= 0) go.layer = layer;
            // 見た目は子に置いて拡大する。箱の当たりは親で大きさを直接持つ。
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterial = mat;
            var block = go.AddComponent<DesktopBlock>();
            block._kind = kind;
            block._visual = visual.transform;
            block._box = go.AddComponent<BoxCollider2D>();
            block._playerMask = LayerMask.GetMask("Player");
            // SetSize is called last because it writes to both _box and _visual, which must
            // already be set.
            block.SetSize(size);
            return block;
        }

        /// <summary>基準の 1 辺（u）を受け取り、種類の倍率を掛けて当てる。</summary>
        public void SetSize(float size)
        {
            // For example, a base size of 1 u gives a Cloud 1.5 u on the collider and on the mesh
            // alike.
            Size = size * BlockKinds.SizeScale(_kind);
            _box.size = new Vector2(Size, Size);
            _visual.localScale = Vector3.one * Size;
        }

        public void SetWorldPosition(Vector2 world)
        {
            // The current z is kept, so only the 2D placement changes.
            transform.position = new Vector3(world.x, world.y, transform.position.z);
        }

        void FixedUpdate()
        {
            // A broken brick no longer probes, so it cannot raise Bumped or Broke again.
            if (_broken) return;
            // 下面のすぐ下を横に何点か調べ、宙にいるプレイヤーの頭が来たら叩かれたとする。
            float half = Size * 0.5f;
            Vector2 c = WorldPosition;
            bool now = false;
            for (int i = 0; i < ProbeCount && !now; i++)
            {
                // With five probes, the factor runs -1, -0.5, 0, 0.5 and 1, which puts points at
                // ±0.9, ±0.45 and 0 times half the size.
                float dx = half * 0.9f * (2f * i / (ProbeCount - 1) - 1f);
                var col = Physics2D.OverlapPoint(new Vector2(c.x + dx, c.y - half - ProbeDepth), _playerMask);
                var player = col != null ? col.GetComponent<PlayerController>() : null;
                // A player that is grounded does not count, so standing against the block does not
                // trigger a hit.
                now = player != null && !player.IsGrounded;
            }
            // 触れ始めた 1 回だけ数える。
            if (now && !_touching)
            {
                StartCoroutine(Hop());
                Bumped?.Invoke();
                if (_kind == BlockKind.Brick)
                {
                    _broken = true;
                    Broke?.Invoke(this);
                }
            }
            _touching = now;
        }

        /// <summary>見た目の子だけが上がって戻る。当たりの箱は動かさない。</summary>
        IEnumerator Hop()
        {
            for (float t = 0f; t < HopSeconds; t += Time.deltaTime)
            {
                // The offset follows a sine arch: it peaks at Size×0.25 halfway through, 0.1 s in,
                // and returns toward zero.
                _visual.localPosition = Vector3.up * (Size * HopHeight * Mathf.Sin(Mathf.PI * t / HopSeconds));
                yield return null;
            }
            // The last frame can stop short of zero, so the mesh is snapped back to rest.
            _visual.localPosition = Vector3.zero;
        }
    }
}
