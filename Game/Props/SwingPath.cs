/*
 * Describes one wooden-sword swing as seven keys, each with a blade axis, a hand pivot, a body
 * lean and pelvis values, and evaluates them at any fraction t of the swing. A Body measures a
 * character and, when its arm length is usable, solves each key's pivot once so both arms reach
 * their target extension. Every evaluation then interpolates those cached pivots with per-axis
 * Hermite curves, and lean tilts the result about the hip. Key times come from SwingPose.Times.
 */
using UnityEngine;

namespace App.Game.Props
{
    /// <summary>
    /// 木刀を振る軌道。SwingPose.Times のキーごとに刀軸・両手の中心点・体の傾きを持ち、その間を補間する。
    /// </summary>
    public static class SwingPath
    {
        /// <summary>基準の身長。</summary>
        public const float ReferenceStature = 1.7f;

        /// <summary>両手の間隔 (刀軸に沿う距離)。</summary>
        public const float HandSpacing = 0.14f;

        /// <summary>握りから切っ先までの長さ。</summary>
        public const float GripToTip    = 0.8f;

        // 切る面: 上向きと後ろ向きの 2 軸で張る。
        public static readonly Vector3 PlaneUp   = new Vector3(0.70711f, 0.70711f, 0f);
        public static readonly Vector3 PlaneBack = new Vector3(0f, 0f, -1f);            // 後ろ

        // キーごとの右手・左手の伸び比率。
        public static readonly float[] ExtendRight = { 0.51f, 0.60f, 0.60f, 0.975f, 0.91f, 0.93f, 0.51f };
        public static readonly float[] ExtendLeft  = { 0.71f, 0.86f, 0.87f, 0.965f, 0.78f, 0.77f, 0.71f };

        /// <summary>キーごとの両手の中心点の既定値 (肩の中心からの差分、腕の長さ単位)。</summary>
        public static readonly Vector3[] PivotNominal =
        {
            new Vector3(0.283f, -0.105f,  0.360f),  // Hasso
            new Vector3(0.282f,  0.442f,  0.501f),  // Top
            new Vector3(0.266f,  0.489f,  0.496f),  // Hold
            new Vector3(0.309f,  0.328f,  0.623f),  // Contact
            new Vector3(0.143f, -0.221f,  0.619f),  // Overshoot
            new Vector3(0.081f, -0.448f,  0.519f),  // Settle
            new Vector3(0.283f, -0.105f,  0.360f),  // Return
        };

        private static Body _referenceBody;
        private static bool _referenceBodyBuilt;

        /// <summary>キーごとの体の前傾 (度)。</summary>
        public static readonly float[] Lean = { 0f, -2f, 0f, 10f, 12f, 7f, 0f };

        /// <summary>Top〜Settle の刀軸の、切る面内の角度 (度) とその接線。</summary>
        public static readonly float[] BladeAngle        = { 64f, 73.99f, -130.03f, -154.99f, -178f };
        public static readonly float[] BladeAngleTangent = { 0f, 0f, -1275.1f, -450f, 0f };

        public static readonly Vector3 HassoAxis     = new Vector3(0.1f, 0.975f, -0.2f).normalized;

        /// <summary>八相から Top へ回す軸と角度。</summary>
        public static readonly Vector3 EnterTurnAxis = new Vector3(-0.94826f, 0.03247f, -0.31584f);
        public const float EnterTurnDegrees = 59.148f;

        /// <summary>Settle から八相へ戻す軸と角度。</summary>
        public static readonly Vector3 ExitTurnAxis  = new Vector3(0.65304f, -0.21201f, 0.72704f);
        public const float ExitTurnDegrees = -157.6f;

        /// <summary>キーごとの刀軸。</summary>
        public static readonly Vector3[] BladeAxis;

        /// <summary>キーごとの腰のひねり (度) と高さ。</summary>
        public static readonly float[] PelvisYaw    = { 35f, 45f, 45f, 5f, -8f, 0f, 35f };
        /// <summary>
        /// SampleYaw and SampleDrop read these relative to their first entry, so keys 0 and 6 both
        /// give zero.
        /// </summary>
        public static readonly float[] PelvisHeight = { 0.852f, 0.866f, 0.858f, 0.828f, 0.818f, 0.84f, 0.852f };
        public const float PelvisYawScale = 0.5f;

        public const float ArcFractionForDraw = 0.75f;

        /// <summary>握りから手首までの戻り。</summary>
        public const float WristBackFromGrip = 0.06f;

        static SwingPath()
        {
            // Keys 0 and 6 share the Hasso axis, so the swing starts and ends in the same stance.
            // Keys 1 to 5 come from BladeAngle, where entry k − 1 belongs to key k; the fixed loop
            // bound matches a SwingPose.Count of 7.
            BladeAxis = new Vector3[SwingPose.Count];
            BladeAxis[0] = HassoAxis;
            BladeAxis[SwingPose.Count - 1] = HassoAxis;
            for (int k = 1; k <= 5; k++)
                BladeAxis[k] = AxisAt(BladeAngle[k - 1]);
        }

        /// <summary>切る面の法線。</summary>
        public static Vector3 CutNormal { get { return Vector3.Cross(PlaneUp, PlaneBack); } }

        /// <summary>切る面内の角度から刀軸を作る。</summary>
        public static Vector3 AxisAt(float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            // 0° gives PlaneUp, 90° gives PlaneBack and 180° gives −PlaneUp; InPlaneAngle reverses
            // this for axes lying in the plane.
            return PlaneUp * Mathf.Cos(rad) + PlaneBack * Mathf.Sin(rad);
        }

        /// <summary>刀軸の切る面内の角度。</summary>
        public static float InPlaneAngle(Vector3 bladeAxis)
        {
            Vector3 axis = bladeAxis.normalized;
            return Mathf.Atan2(Vector3.Dot(axis, PlaneBack), Vector3.Dot(axis, PlaneUp)) * Mathf.Rad2Deg;
        }

        private static Vector3 SolveKey(Vector3 shoulderCenter, float halfWidth, float armLength, int k)
            => SolvePivot(shoulderCenter, halfWidth, armLength, BladeAxis[k], ExtendRight[k], ExtendLeft[k], PivotNominal[k]);

        /// <summary>両手がそれぞれの肩から目標の伸びになる中心点を、既定値の近くで探す。</summary>
        public static Vector3 SolvePivot(Vector3 shoulderCenter, float halfWidth, float armLength,
                                         Vector3 bladeAxis, float extendRight, float extendLeft, Vector3 nominal)
        {
            Vector3 axis      = bladeAxis.normalized;
            Vector3 shoulderR = shoulderCenter + Vector3.right * halfWidth;
            Vector3 shoulderL = shoulderCenter - Vector3.right * halfWidth;
            float   targetR   = extendRight * armLength;
            float   targetL   = extendLeft  * armLength;
            Vector3 back      = axis * WristBackFromGrip;

            // The cost is the squared miss of each hand's distance to its own shoulder plus a
            // small pull toward the nominal. The right hand sits HandSpacing up the blade from the
            // pivot, and both hands are measured WristBackFromGrip behind their grip.
            float Cost(Vector3 v)
            {
                Vector3 pivot = shoulderCenter + v * armLength;
                float errR = Vector3.Distance(pivot + axis * HandSpacing - back, shoulderR) - targetR;
                float errL = Vector3.Distance(pivot - back, shoulderL) - targetL;
                // The nominal term is scaled by armLength squared so it stays in the same units as
                // the squared distance errors.
                return errR * errR + errL * errL + 0.05f * (v - nominal).sqrMagnitude * armLength * armLength;
            }

            // 座標ごとに探し、良くならなくなったら刻みを半分にする
            Vector3 best     = nominal;
            float   bestCost = Cost(best);
            float   step     = 0.2f;
            // This is a greedy coordinate search: each of the six ±step moves is accepted at once
            // if it lowers the cost, and the step halves after a full pass without gain. Starting
            // from 0.2, the step falls below 1e-5 after 15 halvings, so the 60-pass cap only
            // matters while moves keep improving.
            for (int iter = 0; iter < 60 && step > 1e-5f; iter++)
            {
                bool improved = false;
                for (int c = 0; c < 3; c++)
                {
                    for (int sign = 0; sign < 2; sign++)
                    {
                        Vector3 candidate = best;
                        candidate[c] += sign == 0 ? step : -step;
                        float cost = Cost(candidate);
                        if (cost < bestCost - 1e-12f)
                        {
                            best     = candidate;
                            bestCost = cost;
                            improved = true;
                        }
                    }
                }
                if (!improved) step *= 0.5f;
            }
            // Returns a pivot offset from the shoulder center in arm-length units, not a world
            // position.
            return best;
        }

        /// <summary>基準の体。</summary>
        public static Body ReferenceBody
        {
            get
            {
                if (!_referenceBodyBuilt)
                {
                    // The reference proportions are a shoulder center 1.34 high, a half width of
                    // 0.21, an arm of 0.565 and a hip at 0.901; the constructor solves all seven
                    // pivots on this first read, and later reads return the cached body.
                    _referenceBody = new Body(new Vector3(0f, 1.34f, 0.02f), 0.21f, 0.565f, new Vector3(0f, 0.901f, 0f));
                    _referenceBodyBuilt = true;
                }
                return _referenceBody;
            }
        }

        /// <summary>
        /// Requires a body whose IsValid holds, since PivotLocal is null otherwise.
        /// </summary>
        public static Vector3 PivotAtKey(in Body body, int k, bool withLean = true)
            => Place(body, body.PivotLocal[k], withLean ? Lean[k] : 0f);

        public static Vector3 BladeAxisAtKey(int k, bool withLean = true)
            => LeanAxis(BladeAxis[k], withLean ? Lean[k] : 0f);

        public static Vector3 GripAtKey(in Body body, int k, bool withLean = true)
            => PivotAtKey(body, k, withLean) + BladeAxisAtKey(k, withLean) * HandSpacing;

        private static Vector3 Place(in Body body, Vector3 local, float leanDegrees)
        {
            // Scales the arm-length offset into world space from the shoulder center, then tilts
            // it about an X axis through the hip. A positive lean turns up toward +Z, the side the
            // nominal pivots sit on.
            Vector3 p = body.ShoulderCenter + local * body.ArmLength;
            return body.Hip + Tilt(p - body.Hip, leanDegrees);
        }

        private static Vector3 LeanAxis(Vector3 axis, float leanDegrees) => Tilt(axis, leanDegrees);

        private static Vector3 Tilt(Vector3 v, float degrees) => Rotate(v, Vector3.right, degrees);

        /// <summary>
        /// Example: at the Contact key PelvisYaw is 5, so the result is (5 − 35) × 0.5 = −15.
        /// </summary>
        public static float SampleYaw(float t) => (Sample(PelvisYaw, t) - PelvisYaw[0]) * PelvisYawScale;

        /// <summary>
        /// At Overshoot this gives 0.818 − 0.852 = −0.034.
        /// </summary>
        public static float SampleDrop(float t) => Sample(PelvisHeight, t) - PelvisHeight[0];

        /// <summary>キーごとの値を滑らかに補間する (t は 0〜1)。</summary>
        public static float Sample(float[] values, float t)
        {
            // t is a fraction of the whole swing and is converted to seconds here. SmoothStep
            // gives zero slope at every key, so these values ease in and out of each key.
            float time = Mathf.Clamp01(t) * SwingPose.Length;
            int   seg  = Segment(time);
            float u    = SmoothStep(Local(time, seg));
            return Mathf.Lerp(values[seg], values[seg + 1], u);
        }

        /// <summary>t (0〜1) での握りと刀軸。</summary>
        public static void Evaluate(float t, in Body body, out Vector3 grip, out Vector3 bladeAxis, bool withLean = true)
        {
            float time = Mathf.Clamp01(t) * SwingPose.Length;
            // The same eased lean tilts both the axis and the pivot, so the grip stays HandSpacing
            // up the tilted blade from the tilted pivot.
            float lean = withLean ? Sample(Lean, t) : 0f;
            bladeAxis = Tilt(EvaluateAxis(time), lean);
            Vector3 pivot = Place(body, EvaluatePivotLocal(body, time), lean);
            grip = pivot + bladeAxis * HandSpacing;
        }

        public static Vector3 PivotAt(float t, in Body body)
            => Place(body, EvaluatePivotLocal(body, Mathf.Clamp01(t) * SwingPose.Length), Sample(Lean, t));

        public static Vector3 ShoulderAt(float t, in Body body, bool right, bool withLean = true)
        {
            float   lean     = withLean ? Sample(Lean, t) : 0f;
            Vector3 shoulder = right ? body.ShoulderRight : body.ShoulderLeft;
            return body.Hip + Tilt(shoulder - body.Hip, lean);
        }

        public static float SampleLean(float t) => Sample(Lean, t);

        private static Vector3 EvaluateAxis(float time)
        {
            // Up to Top (0.42 s) the axis turns from Hasso about EnterTurnAxis, and from Settle
            // (0.88 s) it turns from the Settle axis about ExitTurnAxis. Between them it follows
            // the in-plane angle curve.
            if (time <= SwingPose.Times[1])
            {
                float u = SmoothStep(Local(time, 0));
                return Rotate(HassoAxis, EnterTurnAxis, EnterTurnDegrees * u);
            }
            if (time >= SwingPose.Times[5])
            {
                float u = SmoothStep(Local(time, 5));
                return Rotate(BladeAxis[5], ExitTurnAxis, ExitTurnDegrees * u);
            }
            return AxisAt(HermiteAngle(time));
        }

        private static float HermiteAngle(float time)
        {
            int seg = 1;
            while (seg < 4 && time > SwingPose.Times[seg + 1]) seg++;
            float start = SwingPose.Times[seg];
            float span  = SwingPose.Times[seg + 1] - start;
            float u     = span > 1e-5f ? (time - start) / span : 0f;
            // Tangents are per second of swing time, so multiplying by span gives the slope per
            // unit of u that the Hermite basis expects.
            return Hermite(BladeAngle[seg - 1], BladeAngleTangent[seg - 1] * span,
                           BladeAngle[seg],     BladeAngleTangent[seg]     * span, u);
        }

        private static Vector3 EvaluatePivotLocal(in Body body, float time)
        {
            // PivotTangent is zero except at keys 3 to 5, so the curve comes to rest at Hasso,
            // Top, Hold and Return and passes through Contact, Overshoot and Settle without
            // stopping.
            Vector3[] p = body.PivotLocal;
            Vector3[] m = body.PivotTangent;
            int   seg  = Segment(time);
            float span = SwingPose.Times[seg + 1] - SwingPose.Times[seg];
            float u    = span > 1e-5f ? (time - SwingPose.Times[seg]) / span : 0f;
            return new Vector3(
                Hermite(p[seg].x, m[seg].x * span, p[seg + 1].x, m[seg + 1].x * span, u),
                Hermite(p[seg].y, m[seg].y * span, p[seg + 1].y, m[seg + 1].y * span, u),
                Hermite(p[seg].z, m[seg].z * span, p[seg + 1].z, m[seg + 1].z * span, u));
        }

        private static int Segment(float time)
        {
            int seg = 0;
            while (seg < 5 && time > SwingPose.Times[seg + 1]) seg++;
            return seg;
        }

        private static float Local(float time, int i)
        {
            float span = SwingPose.Times[i + 1] - SwingPose.Times[i];
            return span > 1e-5f ? Mathf.Clamp01((time - SwingPose.Times[i]) / span) : 0f;
        }

        /// <summary>
        /// Cubic ease 3u² − 2u³: it is 0 and 1 at the ends with zero slope there, and 0.5 at u =
        /// 0.5.
        /// </summary>
        private static float SmoothStep(float u) => u * u * (3f - 2f * u);

        private static float Hermite(float p0, float m0, float p1, float m1, float u)
        {
            float u2 = u * u;
            float u3 = u2 * u;
            return (2f * u3 - 3f * u2 + 1f) * p0 + (u3 - 2f * u2 + u) * m0 + (-2f * u3 + 3f * u2) * p1 + (u3 - u2) * m1;
        }

        private static Vector3 Rotate(Vector3 v, Vector3 axis, float degrees)
        {
            Vector3 n = axis.normalized;
            float rad = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(rad), s = Mathf.Sin(rad);
            // Rodrigues rotation about the normalized axis, e.g. (0, 1, 0) turned about X by +90°
            // becomes (0, 0, 1).
            return v * c + Vector3.Cross(n, v) * s + n * (Vector3.Dot(n, v) * (1f - c));
        }

        /// <summary>刀軸を上、切る面の法線との外積を前にした回転。</summary>
        public static Quaternion Rotation(Vector3 bladeAxis)
        {
            Vector3 up      = bladeAxis.normalized;
            // Forward is perpendicular to both the blade and the cut-plane normal. If the blade
            // lies along that normal the cross product vanishes, so X is crossed instead.
            Vector3 forward = Vector3.Cross(up, CutNormal);
            if (forward.sqrMagnitude < 1e-6f)
                forward = Vector3.Cross(up, Vector3.right);
            return Quaternion.LookRotation(forward.normalized, up);
        }

        public static Vector3 Tip(Vector3 grip, Vector3 bladeAxis, float scale = 1f)
            => grip + bladeAxis.normalized * (GripToTip * scale);

        /// <summary>
        /// Steps back HandSpacing from the grip, the inverse of the grip = pivot + axis ×
        /// HandSpacing relation used above.
        /// </summary>
        public static Vector3 LeftHand(Vector3 grip, Vector3 bladeAxis, float scale = 1f)
            => grip - bladeAxis.normalized * (HandSpacing * scale);

        /// <summary>正面から見た刀軸の傾き。</summary>
        public static float FrontalAngle(Vector3 bladeAxis)
        {
            Vector3 axis = bladeAxis.normalized;
            // Gives 0° for a blade pointing straight up and 90° for one along +X, measured in the
            // X-Y plane only.
            return Mathf.Atan2(axis.x, axis.y) * Mathf.Rad2Deg;
        }

        /// <summary>体の寸法と、それに合わせて解いたキーごとの中心点。</summary>
        public readonly struct Body
        {
            public readonly Vector3   ShoulderCenter;
            public readonly float     ShoulderHalfWidth;
            public readonly float     ArmLength;
            public readonly Vector3   Hip;
            public readonly Vector3[] PivotLocal;
            public readonly Vector3[] PivotTangent;

            /// <summary>
            /// Pivots are solved only when armLength exceeds 0.05. Otherwise both arrays stay null
            /// and IsValid is false, as it is for default(Body).
            /// </summary>
            public Body(Vector3 shoulderCenter, float shoulderHalfWidth, float armLength, Vector3 hip)
            {
                ShoulderCenter    = shoulderCenter;
                ShoulderHalfWidth = shoulderHalfWidth;
                ArmLength         = armLength;
                Hip               = hip;
                PivotLocal        = null;
                PivotTangent      = null;
                if (armLength > 0.05f)
                {
                    PivotLocal = new Vector3[SwingPose.Count];
                    for (int k = 0; k < SwingPose.Count; k++)
                        PivotLocal[k] = SolveKey(shoulderCenter, shoulderHalfWidth, armLength, k);

                    PivotTangent = new Vector3[SwingPose.Count];
                    // Central differences over the neighbouring keys, e.g. key 4 uses (P5 − P3) /
                    // (0.88 − 0.7); other keys keep the zero tangent the array starts with.
                    for (int k = 3; k <= 5; k++)
                        PivotTangent[k] = (PivotLocal[k + 1] - PivotLocal[k - 1])
                                        / (SwingPose.Times[k + 1] - SwingPose.Times[k - 1]);
                }
            }

            public bool IsValid { get { return ArmLength > 0.05f && PivotLocal != null; } }

            public Vector3 ShoulderRight { get { return ShoulderCenter + Vector3.right * ShoulderHalfWidth; } }
            public Vector3 ShoulderLeft  { get { return ShoulderCenter - Vector3.right * ShoulderHalfWidth; } }

            public float Slenderness { get { return ShoulderHalfWidth / ArmLength; } }
        }
    }
}
