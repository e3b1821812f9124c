/*
 * Turns the player's current state into an IdleFidgetDirector.Context. It copies the motion fields
 * and, only when the player is grounded, casts 2D rays against the Platform and Floor layers
 * around the feet. Downward rays just outside each side of the capsule find ledges behind or
 * ahead, and missing ground on both sides at a wider offset marks narrow footing. An upward ray
 * from above the head and a sideways ray from chest height flag a ceiling or a nearby wall. The
 * layer mask is looked up once and cached in static fields until InvalidateMask clears the ready
 * flag.
 */
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// 足元情報（FeetWorld）から、地形依存のアイドル条件を調べる。
    /// ひとりでにポーズを取る演出が崖の端・天井の下・
    /// 壁にめり込む姿勢になるのを防ぐための純粋な判定。
    /// </summary>
    public static class IdleProbe
    {
        /// <summary>
        /// 足首（FeetWorld.x ± 半幅）からさらにこの距離だけ外側で下向きレイを引き、
        /// 地面を捉えなければ崖と見なす。</summary>
        public const float LedgeOffset = 0.25f;
        /// <summary>崖判定の下向きレイの長さ。これより深くまで地面が無ければ崖。</summary>
        public const float LedgeDepth = 0.6f;
        /// <summary>頭頂からこの距離以内に天井があったらポーズを取らない。</summary>
        public const float CeilingDistance = 2.5f;
        /// <summary>体幅の端からこの距離以内に壁面があったらポーズを取らない。
        /// 腕が横に張り出すポーズが、めり込む姿勢に見えるのを防ぐ判定の距離。</summary>
        public const float WallDistance = 0.35f;
        /// <summary>両側とも足場が途切れる狭い足場かを調べるオフセット（m）。</summary>
        public const float NarrowOffset = 0.55f;

        /// <summary>
        /// Cached result of the layer lookup; only meaningful while _maskReady is true.
        /// </summary>
        private static int _mask;
        private static bool _maskReady;

        /// <summary>地形レイヤー（Platform + Floor）。</summary>
        private static int Mask
        {
            get
            {
                // The name lookup runs on the first access and again on the first access after
                // InvalidateMask.
                if (!_maskReady)
                {
                    _mask = LayerMask.GetMask("Platform", "Floor");
                    _maskReady = true;
                }
                return _mask;
            }
        }

        /// <summary>次回参照時にレイヤーマスクを再取得させる。</summary>
        public static void InvalidateMask() => _maskReady = false;

        /// <summary>デバッグ表示用：足元の真下に当たった地面を
        /// 「レイヤー/地面名 距離=0.000」の形で返す。</summary>
        public static string DescribeGround(PlayerController player)
        {
            if (player == null) return "(プレイヤー無し)";
            var feet = player.FeetWorld;
            // The origin is 0.05 above the feet, so ground level with the feet still lies along
            // the ray, and the reported distance includes that 0.05.
            var hit = Physics2D.Raycast(new Vector2(feet.x, feet.y + 0.05f),
                Vector2.down, LedgeDepth, Mask);
            if (hit.collider == null) return "(無し)";
            return LayerMask.LayerToName(hit.collider.gameObject.layer) + "/" +
                   hit.collider.name + $" 距離={hit.distance:F3}";
        }

        /// <summary>現在のプレイヤー状態から判定文脈を作る。</summary>
        public static IdleFidgetDirector.Context Sample(PlayerController player)
        {
            var ctx = default(IdleFidgetDirector.Context);
            // With no player the context stays default, so every flag is false and the numbers are
            // zero.
            if (player == null) return ctx;

            ctx.Grounded = player.IsGrounded;
            ctx.Speed = Mathf.Abs(player.Velocity.x);
            ctx.Facing = player.Facing;
            ctx.CurrentYaw = player.AvatarYaw;
            ctx.FacingSettled = player.IsFacingSettled;
            // When airborne the method returns before any terrain ray, so the ledge, ceiling and
            // wall flags stay false.
            if (!ctx.Grounded) return ctx;

            var feet = player.FeetWorld;
            float half = player.CapsuleHalfWidth;

            // 進行/後方に崖は無いか
            ctx.LedgeAhead = !HasGround(feet, half, ctx.Facing, LedgeOffset);
            // With a half width of 0.3 and Facing 1, the ahead ray drops at feet.x + 0.55 and the
            // behind ray at feet.x - 0.55.
            ctx.LedgeBehind = !HasGround(feet, half, -ctx.Facing, LedgeOffset);
            // Uses the wider NarrowOffset on both sides (±0.85 for a half width of 0.3); true only
            // when neither side finds ground.
            ctx.NarrowFooting = !HasGround(feet, half, 1, NarrowOffset) &&
                                !HasGround(feet, half, -1, NarrowOffset);

            // 頭上に天井はあるか（頭頂の少し上から上向きレイ）
            var head = new Vector2(feet.x, feet.y + player.CapsuleHalfHeight * 2f + 0.05f);
            // The hit converts to bool, true when the ray struck a collider within
            // CeilingDistance.
            ctx.CeilingAbove = Physics2D.Raycast(head, Vector2.up, CeilingDistance, Mask);

            // 進行方向に壁は近いか（胴の高さから体幅の端より WallDistance 先まで水平レイ）
            var chest = new Vector2(feet.x, feet.y + player.CapsuleHalfHeight);
            // The ray starts at the body centre, so a length of half + WallDistance reaches
            // WallDistance past the body edge.
            ctx.WallAhead = Physics2D.Raycast(chest, new Vector2(ctx.Facing, 0f),
                half + WallDistance, Mask);
            return ctx;
        }

        private static bool HasGround(Vector2 feet, float halfWidth, int side, float offset)
        {
            var origin = new Vector2(feet.x + side * (halfWidth + offset), feet.y + 0.05f);
            // The extra 0.05 matches the raised origin, so ground up to LedgeDepth below the feet
            // counts as footing.
            return Physics2D.Raycast(origin, Vector2.down, LedgeDepth + 0.05f, Mask);
        }
    }
}
