/*
 * Models drawing a curved blade out of its holder as a rotation about the centre of one circular
 * arc in the YZ plane, so each centreline point slides along that same arc. Positions are relative
 * to the grip at GripY. Evaluate maps draw progress t to a local pose. MaxBoreDeviation samples
 * those poses to measure how far the blade centreline strays from the arc.
 */
using UnityEngine;

namespace App.Game.Props
{
    /// <summary>
    /// 抜刀時の刀身の円弧軌道。刀身の芯は X 軸まわりの円弧に沿って動く。
    /// </summary>
    public static class DrawArc
    {
        public const float BladeLength = 0.745f;
        public const float Sori = 0.015f;
        public const float TsubaThickness = 0.005f;
        public const float GripFromTsuba = 0.05f;
        public const float BoreClearance = 0.001f;
        public const float OverDraw = 0.015f;

        /// <summary>弧の半径。</summary>
        public static readonly float Radius = 4.6327085f;

        private static readonly float ArcCy = 0.3725f;

        /// <summary>
        /// The arc top lies at ArcCz + Radius = 0.015 (the sori) at y = ArcCy, which is half the
        /// blade length. At y = 0 and y = 0.745, PathZ comes out at about 0.
        /// </summary>
        private static readonly float ArcCz = 0.015f - Radius;

        public static readonly float GripY = -0.055f;   // 引き端のホルダー位置

        public static readonly Vector3 Pivot = new Vector3(   // 弧の中心
            0f,
            ArcCy - GripY,
            ArcCz - PathZ(GripY));

        /// <summary>
        /// With these values this is 2·asin(0.3725 / Radius), about 0.161 rad or 9.2 degrees.
        /// </summary>
        public static readonly float TipClearDegrees = (ArcAngle(BladeLength) - ArcAngle(0f)) * Mathf.Rad2Deg;   // 先端が引き端に達する角

        /// <summary>
        /// Adds OverDraw (0.015) of arc length past TipClearDegrees. 0.015 / 4.63 rad is about 0.19
        /// degrees.
        /// </summary>
        public static readonly float FullDrawDegrees = TipClearDegrees + OverDraw / Radius * Mathf.Rad2Deg;

        /// <summary>高さ y における弧上の Z。</summary>
        public static float PathZ(float y)
        {
            float sq = (Radius * Radius) - ((y - ArcCy) * (y - ArcCy));
            // Clamping sq at 0 keeps heights more than Radius from ArcCy from producing NaN; such
            // heights return ArcCz.
            return ArcCz + Mathf.Sqrt(Mathf.Max(sq, 0f));
        }

        /// <summary>高さ y における弧の角（ラジアン）。</summary>
        public static float ArcAngle(float y)
        {
            return Mathf.Asin(Mathf.Clamp((y - ArcCy) / Radius, -1f, 1f));
        }

        /// <summary>ホルダー基準の芯線上の点。</summary>
        public static Vector3 CenterlinePoint(float y)
        {
            return new Vector3(0f, y - GripY, PathZ(y) - PathZ(GripY));
        }

        /// <summary>t は 0〜1 にクランプする。</summary>
        public static void Evaluate(float t, out Vector3 localPosition, out Quaternion localRotation)
        {
            float deg = Mathf.Clamp01(t) * FullDrawDegrees;
            localRotation = Quaternion.AngleAxis(deg, Vector3.right);
            // Subtracting the rotated pivot keeps the pivot fixed, so the blade turns about the
            // arc centre instead of the holder origin.
            localPosition = Pivot - (localRotation * Pivot);
        }

        /// <summary>
        /// 時刻 t で内側に残る長さ。t=0 で全長、t=1 で 0。
        /// </summary>
        public static float InsideLength(float t)
        {
            // The length falls linearly, so t = 0.5 leaves 0.3725.
            return Mathf.Max(0f, BladeLength * (1f - Mathf.Clamp01(t)));
        }

        /// <summary>刀身の芯の円弧からの最大のずれを返す。</summary>
        public static float MaxBoreDeviation(int drawSamples = 40, int bladeSamples = 60)
        {
            float maxDev = 0f;
            for(int di = 1; di <= drawSamples; di++)
            {
                // Sampling starts at t = 1/drawSamples, so the rest pose is never measured. With
                // drawSamples 0 or less, the loop is skipped and 0 is returned.
                Evaluate((float)di / drawSamples, out Vector3 pos, out Quaternion rot);
                for(int si = 0; si <= bladeSamples; si++)
                {
                    // A height along the blade, passed as y to CenterlinePoint.
                    float height = BladeLength * si / bladeSamples;
                    float dev = DistanceToCenterline(pos + (rot * CenterlinePoint(height)));
                    if(dev > maxDev)
                    {
                        maxDev = dev;
                    }
                }
            }

            return maxDev;
        }

        /// <summary>弧の芯線からの距離。</summary>
        private static float DistanceToCenterline(Vector3 p)
        {
            Vector2 rel = new Vector2(p.y - Pivot.y, p.z - Pivot.z);
            float dy = Mathf.Abs(rel.magnitude - Radius);
            // p.x stays 0 under an X-axis rotation, so the result is normally just the radial gap
            // from the circle.
            return Mathf.Sqrt((dy * dy) + (p.x * p.x));
        }
    }
}
