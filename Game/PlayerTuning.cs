/*
 * Holds the player's movement, jump, ground-check and kill-zone values in one ScriptableObject
 * asset that PlayerController reads on every fixed step, so tuning is changed in the asset rather
 * than in code. Distances and speeds are in world units at 100 pixels per unit.
 */
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// プレイヤー操作の調整値。ScriptableObject アセットとして一箇所にまとめる。
    /// </summary>
    [CreateAssetMenu(menuName = "App/Player Tuning", fileName = "DefaultPlayerTuning")]
    public sealed class PlayerTuning : ScriptableObject
    {
        [Header("移動")]
        [Tooltip("6.0 u/s = 600 px/s（PPU 100）")]
        public float moveSpeed = 6.0f;
        [Tooltip("接地時の加速度 u/s^2")]
        public float acceleration = 40f;
        [Tooltip("接地時の減速度 u/s^2")]
        public float deceleration = 50f;
        /// <summary>
        /// Multiplies both acceleration and deceleration while airborne: 40 becomes 24 at the
        /// default.
        /// </summary>
        [Tooltip("空中では加減速をこの割合にする")]
        [Range(0f, 1f)]
        public float airControlFactor = 0.6f;

        [Header("ジャンプ")]
        [Tooltip("11 u/s。最高到達点 h = v^2 / (2 * 9.81 * gravityScaleUp) = 121 / 58.86 ≒ 2.06 u ≒ 206 px、到達 0.37 s。\n重なった窓の段差（30〜40px）に対して飛びすぎない値")]
        public float jumpVelocity = 11f;
        [Tooltip("上昇中の重力スケール")]
        public float gravityScaleUp = 3.0f;
        [Tooltip("下降中の重力スケール。切れの良い落下")]
        public float gravityScaleDown = 4.5f;
        [Tooltip("ボタン早離しで上昇速度をこの倍率にする（可変ジャンプ）")]
        [Range(0f, 1f)]
        public float jumpCutMultiplier = 0.5f;
        [Tooltip("足場端から落ちた直後もジャンプ可能な猶予 (s)")]
        public float coyoteTime = 0.08f;
        [Tooltip("着地直前のジャンプ入力を保持する時間 (s)")]
        public float jumpBufferTime = 0.10f;
        [Tooltip("落下速度の上限 u/s。120Hz で 1 ステップ 21px。Continuous 検出ですり抜けを防ぐ")]
        public float maxFallSpeed = 25f;

        [Header("段差")]
        [Tooltip("進行方向の壁がこの高さ以下なら乗り上げる (u)。0.12 u = 12px。\n輪郭を簡略化しない前提のため 8px (0.08u) 未満に下げないこと")]
        public float stepUpHeight = 0.12f;

        [Header("一方通行足場を降りる")]
        [Tooltip("下入力 + ジャンプで降下を開始してからのタイムアウト (s)。\n終了条件は位置ベースが主で、これは安全のための保険")]
        public float dropThroughTimeout = 0.30f;

        [Header("接地判定")]
        [Tooltip("カプセル下端からの BoxCast 距離 (u)")]
        public float groundCheckDistance = 0.05f;
        [Tooltip("BoxCast の幅をカプセル幅の何倍にするか")]
        [Range(0.1f, 1f)]
        public float groundCheckWidthRatio = 0.9f;

        [Header("kill zone")]
        [Tooltip("床からこの距離だけ下に落ちたら自動リスポーン (u)")]
        public float killZoneBelowFloor = 3f;
        [Tooltip("画面半幅からこの距離だけ外に出たら自動リスポーン (u)")]
        public float killZoneOutsideScreen = 1f;

        /// <summary>最高到達点の高さ (u)。</summary>
        public float PredictedJumpHeight => jumpVelocity * jumpVelocity / (2f * 9.81f * gravityScaleUp);
    }
}
