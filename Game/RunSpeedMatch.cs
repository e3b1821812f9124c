/*
 * Pure arithmetic that sets the playback rate of the walk and run animations so the feet keep pace
 * with movement speed. Reference and WalkReference scale fixed authored speeds by the measured leg
 * length divided by 0.84. MeasureLegLength supplies that length from a humanoid Animator, or 0
 * when it cannot, and the references treat 0 as "use the authored speed". Rate divides the actual
 * speed by a reference and clamps the result, and ShouldRun compares the speed with 0.42 of the
 * run reference. Nothing is stored, so the methods can be called in any order.
 */
#nullable disable
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// 「キャラクターが自分の足で走って見える」ための、走りアニメの再生速度を決める純粋な計算。
    ///
    ///   再生速度 = 実際の速度 ÷ 基準速度
    ///
    /// 再生速度を速度に合わせれば、歩幅は保てる。
    /// </summary>
    public static class RunSpeedMatch
    {
        /// <summary>腿の長さが基準どおりの身体が走ったときの速さ。</summary>
        public const float AuthoredSpeed = 6.0f;

        /// <summary>腿の長さが基準どおりの身体が歩いたときの速さ。</summary>
        public const float AuthoredWalkSpeed = 1.3f;

        /// <summary>体格補正の基準になる腿の長さ（腰から足先まで）。</summary>
        public const float AuthoredLegLength = 0.84f;

        /// <summary>再生速度の倍率の下限。</summary>
        public const float MinRate = 0.35f;

        /// <summary>再生速度の倍率の上限。</summary>
        public const float MaxRate = 2.0f;

        /// <summary>身体のサイズに合わせた走りの基準速度。腿が長いほど速くなる（歩幅が伸びるため）。</summary>
        public static float Reference(float legLength)
        {
            // A zero, negative or unmeasured length falls back to the unscaled authored speed, so
            // the reference never becomes zero.
            if (legLength <= 0f)
            {
                return AuthoredSpeed;
            }

            // Example: a leg length of 1.0 gives 6.0 × 1.0 / 0.84 ≈ 7.14, and a leg length of 0.42
            // gives 3.0.
            return AuthoredSpeed * (legLength / AuthoredLegLength);
        }

        /// <summary>身体のサイズに合わせた歩きの基準速度。腿が長いほど速くなる。</summary>
        public static float WalkReference(float legLength)
        {
            if (legLength <= 0f)
            {
                return AuthoredWalkSpeed;
            }

            return AuthoredWalkSpeed * (legLength / AuthoredLegLength);
        }

        /// <summary>走りへ入る速さのしきい値（基準速度 × 0.42）。</summary>
        public const float WalkRunThreshold = 0.42f;

        /// <summary>速度から、走りを再生する再生速度を求める。</summary>
        /// <param name="speed">ゲーム内の移動速度。</param>
        /// <param name="reference">基準速度。身体の大きさに合わせる。0 以下なら補正しない。</param>
        /// <param name="cruiseSpeed">常用の速さ。下限をこれに合わせて下げる。0 以下なら下げない。</param>
        public static float Rate(float speed, float reference, float cruiseSpeed = 0f)
        {
            if (reference <= 0f)
            {
                // A non-positive reference turns matching off, and the animation plays at normal
                // speed.
                return 1f;
            }

            // cruiseSpeed が基準より遅いときは、下限もその比率で下げる。
            float floor = cruiseSpeed > 0f ? Mathf.Min(1f, cruiseSpeed / reference) : 1f;
            // Example: speed 2, reference 6 and cruiseSpeed 3 give floor 0.5 and bounds 0.175 to
            // 2.0, so the ratio 0.333 is kept. With no cruiseSpeed the lower bound is 0.35, and
            // 0.333 would be raised to 0.35.
            return Mathf.Clamp(speed / reference, MinRate * floor, MaxRate);
        }

        /// <summary>走る（しきい値以上）か。</summary>
        /// <param name="speed">ゲーム内の移動速度。</param>
        /// <param name="runReference">走りの基準速度。身体の大きさに合わせる。0 以下ならしきい値を当てない。</param>
        public static bool ShouldRun(float speed, float runReference)
        {
            // Example: a reference of 6 gives a threshold of 2.52, and any speed of 2.52 or more
            // runs. A non-positive reference always returns true.
            return runReference <= 0f || speed >= runReference * WalkRunThreshold;
        }

        /// <summary>腿の長さ（Hips と低い方の足の高さ差）を測る。読めなければ 0（補正しない）。</summary>
        public static float MeasureLegLength(Animator animator)
        {
            if (animator == null || !animator.isHuman)
            {
                return 0f;
            }

            Transform hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            Transform leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            Transform rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);

            if (hips == null || (leftFoot == null && rightFoot == null))
            {
                return 0f;
            }

            // When both feet exist the lower one is used; otherwise the one that exists is used.
            float lowest = leftFoot != null && rightFoot != null
                ? Mathf.Min(leftFoot.position.y, rightFoot.position.y)
                : (leftFoot != null ? leftFoot.position.y : rightFoot.position.y);

            // This is a world-space vertical distance. The clamp turns a foot above the hips into
            // 0 rather than a negative length.
            return Mathf.Max(0f, hips.position.y - lowest);
        }
    }
}
