/*
 * Sizes a chair to fit a character. MeasureSeatHeight takes the world Y of the higher knee minus a
 * given sole Y, and ChairScale divides that height by the model's 0.485 m seat height. ChairScale
 * falls back to 1 when nothing was measured.
 */
#nullable disable
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// 座る姿勢の寸法データ。任意のキャラクター×椅子の大きさを合わせるための値と計算。
    /// </summary>
    public static class SitPose
    {
        /// <summary>椅子の拡大率 1 に対応するモデルの座高（m）。</summary>
        public const float ModelSeatHeight = 0.485f;

        /// <summary>座高が未取得のときの想定（m）。</summary>
        public const float DefaultSeatHeight = 0.45f;

        /// <summary>椅子の拡大率。<paramref name="seatHeight"/> が未検出（0 以下）なら 1。</summary>
        public static float ChairScale(float seatHeight)
        {
            // The negated comparison also sends NaN to scale 1. Example: a seat height of 0.97
            // gives scale 2.0.
            if (!(seatHeight > 0f))
            {
                return 1f;
            }

            return seatHeight / ModelSeatHeight;
        }

        /// <summary>座高（膝の高さ・足元から。m）。<paramref name="soleY"/> は足裏の下端の Y。測れなければ 0。</summary>
        public static float MeasureSeatHeight(Animator animator, float soleY)
        {
            if (animator == null || !animator.isHuman)
            {
                return 0f;
            }

            Transform leftLowerLeg = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            Transform rightLowerLeg = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);

            if (leftLowerLeg == null && rightLowerLeg == null)
            {
                return 0f;
            }

            // When both knees exist the higher one is used, so a bent leg does not lower the
            // result.
            float kneeY = leftLowerLeg != null && rightLowerLeg != null
                ? Mathf.Max(leftLowerLeg.position.y, rightLowerLeg.position.y)
                : (leftLowerLeg != null ? leftLowerLeg.position.y : rightLowerLeg.position.y);

            // A sole above the knee gives 0, which ChairScale then treats as "not measured".
            return Mathf.Max(0f, kneeY - soleY);
        }
    }
}
