/*
 * Holds the numbers for three katana stances and for aiming, and turns them into positions for a
 * body measured by SwingPath.Body. Stance values are blended by a 0–1 parameter in which 0, 0.5
 * and 1 stand for the stances in enum order, and Hasso reads the first swing key of SwingPath. The
 * pivot and wrist helpers fall back to nominal pivots when the body is invalid. The aim helpers
 * split an aim angle between body lean and arm, and pull the drawing hand in so it stays within
 * reach of the left shoulder.
 */
using UnityEngine;

namespace App.Game.Props
{
    /// <summary>
    /// 刀の構え 3 形 (八相・中段・居合) と、狙いの角度に使う値。
    /// </summary>
    public static class StancePose
    {
        /// <summary>
        /// Number of stances, matching the three Katana members and the three columns of Table and
        /// Drawn.
        /// </summary>
        public const int KatanaCount = 3;

        public enum Katana { Hasso, Chudan, Iai }

        /// <summary>形の index (0/1/2) を 0〜1 の値に写す。</summary>
        public static float KatanaParam(int index) => Mathf.Clamp01(index / 2f);

        public const float SayaMouthOffsetY = 0.075f;

        /// <summary>狙いの角度の範囲と刻み。</summary>
        public const float AimMinDegrees     = -90f;
        public const float AimMaxDegrees     =  90f;
        /// <summary>
        /// Going from AimMinDegrees to AimMaxDegrees in 15° steps gives 13 aim keys, indexed 0 to
        /// 12 by AimKeyDegrees.
        /// </summary>
        public const float AimStepDegrees    =  15f;
        public const float AimLeanMaxDegrees =  25f;
        /// <summary>体の傾きの指数。</summary>
        public const float AimLeanExponent   =  1.5f;

        public const float AimAnchorTolerance = 0.08f;

        /// <summary>左肩から引き手までの最大距離 (腕の長さに対する比)。</summary>
        public const float AimReachLimit = 0.95f;

        public const float AimAngleTolerance = 4f;

        /// <summary>引き手を寄せる下限 (元の長さに対する比)。</summary>
        public const float AimDrawShrinkLimit = 0.55f;

        /// <summary>形ごとの刀軸。</summary>
        public static Vector3 BladeAxis(Katana k)
            => k == Katana.Hasso ? SwingPath.BladeAxis[0]
             : k == Katana.Chudan ? new Vector3(0f, 0.45f, 0.89f).normalized
             : SwingPath.BladeAxis[0];

        /// <summary>形ごとの腕の伸び比率。</summary>
        public static float ExtendRight(Katana k)
            => k == Katana.Hasso ? SwingPath.ExtendRight[0]
             : k == Katana.Chudan ? 0.78f
             : 0.89f;

        /// <summary>
        /// Right and left extension are target shoulder-to-hand distances in arm lengths; they feed
        /// the pivot solve, not the Iai wrists.
        /// </summary>
        public static float ExtendLeft(Katana k)
            => k == Katana.Hasso ? SwingPath.ExtendLeft[0]
             : k == Katana.Chudan ? 0.735f
             : 0.755f;

        /// <summary>両手の中心点の既定値 (肩の中心からの差分、腕の長さ単位)。</summary>
        public static Vector3 PivotNominal(Katana k)
            => k == Katana.Hasso ? SwingPath.PivotNominal[0]
             : k == Katana.Chudan ? new Vector3(0.00f, -0.513f, 0.389f)
             : new Vector3(0.00f, -0.513f, 0.389f);

        // 居合: 腰からの手首の位置 (腕の長さ単位)。
        public static readonly Vector3 IaiRightWristFromHip = new Vector3(-0.195f, 0.113f, 0.219f);
        public static readonly Vector3 IaiLeftWristFromHip  = new Vector3(-0.23f, 0.035f, 0.035f);

        /// <summary>3 形の値を線形補間でサンプルする (s は 0〜1)。</summary>
        public static float Sample(float[] values, float s)
        {
            // The 0–1 parameter is stretched to 0–2 and the lower index is capped at 1. So s =
            // 0.75 gives i = 1 and a half blend of columns 1 and 2, while s = 1 gives i = 1 with
            // weight 1, landing exactly on the last value instead of reading past the array.
            s = Mathf.Clamp01(s) * (int)Katana.Iai;
            int i = Mathf.Min((int)Katana.Chudan, Mathf.FloorToInt(s));
            return Mathf.Lerp(values[i], values[i + 1], s - i);
        }

        /// <summary>八相と中段の間を補間した握りと刀軸。</summary>
        public static void EvaluateKatana(float s, in SwingPath.Body body,
                                          out Vector3 grip, out Vector3 bladeAxis)
        {
            // Doubling and clamping again means t reaches 1 at s = 0.5, so the Chudan values hold
            // for every s from 0.5 up, and the Iai stance is never blended here.
            float t = Mathf.Clamp01(Mathf.Clamp01(s) * (int)Katana.Iai);
            bladeAxis = Vector3.Slerp(BladeAxis(Katana.Hasso), BladeAxis(Katana.Chudan), t).normalized;
            // The solved pivots are in arm-length units relative to the shoulder center, so they
            // are blended first and scaled by ArmLength only once.
            Vector3 local = Vector3.Lerp(SolvePivot(body, Katana.Hasso), SolvePivot(body, Katana.Chudan), t);
            Vector3 pivot = body.ShoulderCenter + local * body.ArmLength;
            // The grip sits one hand spacing along the blade from the pivot.
            grip          = pivot + bladeAxis * SwingPath.HandSpacing;
        }

        /// <summary>体の実サイズから両手の中心点を解く (body が無効なら既定値)。</summary>
        public static Vector3 SolvePivot(in SwingPath.Body body, Katana k)
            => body.IsValid
             ? SwingPath.SolvePivot(body.ShoulderCenter, body.ShoulderHalfWidth, body.ArmLength, BladeAxis(k), ExtendRight(k), ExtendLeft(k), PivotNominal(k))
             : PivotNominal(k);

        /// <summary>体の実サイズから手首の位置を引く (居合は腰からの近似)。</summary>
        public static Vector3 RightWrist(in SwingPath.Body body, Katana k)
        {
            // Iai places the wrist at a fixed offset from the hip, scaled by arm length, instead
            // of using a solved pivot.
            if (k == Katana.Iai) return body.Hip + IaiRightWristFromHip * body.ArmLength;
            Vector3 axis = BladeAxis(k).normalized;
            // This is the right-hand grip (pivot + HandSpacing along the axis) pulled back by
            // WristBackFromGrip.
            return body.ShoulderCenter + SolvePivot(body, k) * body.ArmLength + axis * SwingPath.HandSpacing - axis * SwingPath.WristBackFromGrip;
        }

        /// <summary>
        /// For Hasso and Chudan the left and right wrists differ by exactly HandSpacing along the
        /// blade axis.
        /// </summary>
        public static Vector3 LeftWrist(in SwingPath.Body body, Katana k)
        {
            if (k == Katana.Iai) return body.Hip + IaiLeftWristFromHip * body.ArmLength;
            Vector3 axis = BladeAxis(k).normalized;
            // The left hand sits at the pivot, pulled back by the same WristBackFromGrip.
            return body.ShoulderCenter + SolvePivot(body, k) * body.ArmLength - axis * SwingPath.WristBackFromGrip;
        }

        /// <summary>形ごとに刀を抜いているか。</summary>
        public static readonly bool[] Drawn = { true, true, false };

        /// <summary>狙いキーフレームの個数。</summary>
        public static int AimKeyCount => Mathf.RoundToInt((AimMaxDegrees - AimMinDegrees) / AimStepDegrees) + 1;

        /// <summary>
        /// Key 0 is −90° and key 12 is +90°; indexes outside that range are not clamped.
        /// </summary>
        public static float AimKeyDegrees(int i) => AimMinDegrees + i * AimStepDegrees;

        /// <summary>0〜1 の値を角度に写す。</summary>
        public static float AimDegrees(float s) => Mathf.Lerp(AimMinDegrees, AimMaxDegrees, Mathf.Clamp01(s));

        /// <summary>角度を 0〜1 の値に戻す。</summary>
        public static float AimParam(float degrees)
            => Mathf.InverseLerp(AimMinDegrees, AimMaxDegrees, degrees);

        /// <summary>体の傾き。</summary>
        public static float AimLeanDegrees(float aimDegrees)
        {
            // The lean grows with the 1.5 power of the aim fraction. At 45° it is 25 × 0.5^1.5 ≈
            // 8.8°, which leaves about 36.2° for the arm; at ±90° it reaches the full ±25°, and
            // aims beyond that keep the maximum.
            float t = Mathf.Clamp01(Mathf.Abs(aimDegrees) / AimMaxDegrees);
            return Mathf.Sign(aimDegrees) * AimLeanMaxDegrees * Mathf.Pow(t, AimLeanExponent);
        }

        /// <summary>腕の挙げ幅 = 狙いの角度から体の傾きを引いた分。</summary>
        public static float AimArmDegrees(float aimDegrees) => aimDegrees - AimLeanDegrees(aimDegrees);

        /// <summary>
        /// Head and neck nods are linear in the aim fraction and reach ±0.45 and ±0.25 at ±90°.
        /// </summary>
        public static float AimHeadNod(float aimDegrees)
            => Mathf.Clamp(aimDegrees / AimMaxDegrees, -1f, 1f) * 0.45f;

        public static float AimNeckNod(float aimDegrees)
            => Mathf.Clamp(aimDegrees / AimMaxDegrees, -1f, 1f) * 0.25f;

        /// <summary>引き手の目標位置。左肩から届かなければ anchor 側へ寄せ、寄せた比率を drawRatio に返す。</summary>
        public static Vector3 BowHandTarget(Vector3 anchor, Vector3 nominal, Vector3 shoulderL,
                                            float armLength, float degrees, out float drawRatio)
        {
            // The nominal hand is first swung about the anchor by the aim angle. If it sits on the
            // anchor there is no direction to shorten along, so the unrotated nominal is returned
            // with a ratio of 1.
            Vector3 rel = RotateAim(nominal, anchor, degrees) - anchor;
            float baseLen = rel.magnitude;
            drawRatio = 1f;
            if (baseLen < 1e-4f) return nominal;

            Vector3 axis  = rel / baseLen;
            float   limit = armLength * AimReachLimit;
            float   chosen = baseLen;
            // Tries 61 lengths from the full length down to 55% of it and keeps the first that
            // lies within 95% of an arm length of the left shoulder. If none qualifies the
            // shortest is used, so drawRatio always stays between 0.55 and 1.
            const int steps = 60;
            for (int i = 0; i <= steps; i++)
            {
                float len = Mathf.Lerp(baseLen, baseLen * AimDrawShrinkLimit, (float)i / steps);
                if (Vector3.Distance(anchor + axis * len, shoulderL) <= limit) { chosen = len; break; }
                chosen = len;
            }
            drawRatio = baseLen > 1e-4f ? chosen / baseLen : 1f;
            return anchor + axis * chosen;
        }

        /// <summary>pivot を支点に X 軸周りに回す。</summary>
        public static Vector3 RotateAim(Vector3 v, Vector3 pivot, float degrees)
        {
            // Rotates about an X-axis line through pivot; positive degrees turn a forward offset
            // upward, e.g. (0, 0, 1) at 90° becomes (0, 1, 0).
            Vector3 d = v - pivot;
            float rad = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(rad), s = Mathf.Sin(rad);
            return pivot + new Vector3(d.x, d.y * c + d.z * s, d.z * c - d.y * s);
        }

        // 形ごとの筋肉値 (八相・中段・居合)。
        public static readonly (string, float[])[] Table =
        {
            ("Spine Front-Back",      new[] { 0.05f, -0.05f, -0.04f }),
            ("Spine Left-Right",      new[] { 0.08f,  0.00f,  0.02f }),
            ("Spine Twist Left-Right",new[] { 0.18f,  0.05f,  0.20f }),
            ("Chest Front-Back",      new[] { 0.04f, -0.04f, -0.03f }),
            ("Chest Twist Left-Right",new[] { 0.30f,  0.08f,  0.30f }),
            ("Neck Nod Down-Up",      new[] { 0.00f, -0.02f, -0.03f }),
            ("Head Turn Left-Right",  new[] { -0.15f, 0.00f, -0.20f }),
        };
    }
}
