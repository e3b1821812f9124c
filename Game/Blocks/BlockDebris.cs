/*
 * Spawns a short-lived effect of four shrunken copies of the block mesh that start at the block's
 * quarter points, fly outward, fall under gravity and spin. Each instance destroys its own
 * GameObject once Life has elapsed.
 */
using UnityEngine;

namespace App.Game.Blocks
{
    /// <summary>壊れたブロックの破片。4 個が飛び散って落ち、しばらくで消える。</summary>
    public sealed class BlockDebris : MonoBehaviour
    {
        const float Life = 1.2f;
        const float Gravity = 9.81f;

        Transform[] _pieces;
        Vector3[] _velocity;
        float _t;

        /// <summary>
        /// The pieces share the given mesh and material, and their positions are local to the
        /// debris root at pos.
        /// </summary>
        public static void Create(Transform parent, Mesh mesh, Material mat, Vector2 pos, float size)
        {
            var go = new GameObject("BlockDebris");
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(pos.x, pos.y, 0f);
            var d = go.AddComponent<BlockDebris>();
            d._pieces = new Transform[4];
            d._velocity = new Vector3[4];
            for (int i = 0; i < 4; i++)
            {
                // 左右上下の 4 隅から外へ、上の 2 個は高く跳ねる。
                float sx = i % 2 == 0 ? -1f : 1f;
                // i=0 is top-left, 1 top-right, 2 bottom-left and 3 bottom-right, as the signs of
                // sx and sy.
                float sy = i < 2 ? 1f : -1f;
                var p = new GameObject("Piece");
                p.transform.SetParent(go.transform, false);
                // Each piece starts a quarter of the block's size from the centre on both axes and
                // is 0.45 of its size, so neighbouring pieces overlap slightly.
                p.transform.localPosition = new Vector3(sx, sy, 0f) * (size * 0.25f);
                p.transform.localScale = Vector3.one * (size * 0.45f);
                p.AddComponent<MeshFilter>().sharedMesh = mesh;
                p.AddComponent<MeshRenderer>().sharedMaterial = mat;
                d._pieces[i] = p.transform;
                // The outward speed is 1.5 for every piece. The upper pair launch at 5 upward and
                // the lower pair at 3.5, so all four rise at first.
                d._velocity[i] = new Vector3(sx * 1.5f, sy > 0f ? 5f : 3.5f, 0f);
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            _t += dt;
            // The destroy check comes before the movement, so the last frame does not move the
            // pieces.
            if (_t >= Life)
            {
                Destroy(gameObject);
                return;
            }
            for (int i = 0; i < _pieces.Length; i++)
            {
                // Velocity is updated before position, so each frame moves by the velocity that
                // already includes this frame's gravity.
                _velocity[i].y -= Gravity * dt;
                _pieces[i].localPosition += _velocity[i] * dt;
                // Rotation comes from elapsed time rather than accumulating, at 360 degrees per
                // second, with alternating directions per piece.
                _pieces[i].localRotation = Quaternion.Euler(0f, 0f, _t * 360f * (i % 2 == 0 ? 1f : -1f));
            }
        }
    }
}
