/*
 * Drives a fixed sword-draw timeline of seventeen keys, where every float track holds one value
 * per entry of Times. Each track is read through Sample, which interpolates linearly between the
 * two keys around a clamped time. Evaluate picks a Regime and a blade pose from BladePose, which
 * holds fixed grips, blends between them with smoothstep, and hands the cut window over to
 * SwingPath through SwingProgress. DraftSword layers that pose over a scabbard pose from DraftSaya
 * and a DrawArc position, mixing them by the DrawU track. BodyAdjust and Value supply body offsets
 * and per-muscle values for the same keys, and all state is static and read-only.
 */
using UnityEngine;

namespace App.Game.Props
{
    public static class IaiPath
    {
        /// <summary>
        /// Key order mirrors the Times entries, and Value casts a Key straight to an array index,
        /// so the members must stay in this order and number Count.
        /// </summary>
        public enum Key { Ready, Koiguchi, Sayabanare, Nuketsuke, Kime, Furikaburi, Contact, Overshoot, Zanshin, ZanshinEnd, ChiburiUp, Chiburi, ChiburiEnd, NotoSet, NotoSend, NotoSlide, End }

        /// <summary>
        /// Returned by Evaluate: Saya up to Times[2], Noto once the NotoBlend track is above zero,
        /// and Blade otherwise.
        /// </summary>
        public enum Regime
        {
            Saya,
            Blade,
            Noto,
        }

        /// <summary>
        /// Must equal the length of Times, of every private track and of each Table row, because
        /// Sample and Value index them by key position.
        /// </summary>
        public const int Count = 17;
        /// <summary>
        /// Per-muscle delays in seconds, used by the Table rows.
        /// </summary>
        public const float LagSpine = 0.033f;
        public const float LagChest = 0.066f;
        public const float LagHead = 0.1f;
        /// <summary>
        /// Scales DraftSaya uses to pull the scabbard.
        /// </summary>
        public const float SayaPullMeters = 0.1f;
        /// <summary>
        /// Degrees, each scaled by the pull amount 0..1 in DraftSaya; the pitch is applied negated.
        /// </summary>
        public const float SayaPullYaw = 55f;
        public const float SayaPullPitch = 22f;
        public const float SayaPullRoll = 45f;
        /// <summary>
        /// Distance along the pulled scabbard's local up from its origin to the koiguchi point that
        /// DraftSaya returns.
        /// </summary>
        public const float KoiguchiFromOrigin = 0.055f;
        /// <summary>
        /// In DraftSword the noto grip sits NotoFull minus the sampled NotoContact back from the
        /// koiguchi line. NotoContact ends at this same value, so the offset shrinks to zero by
        /// NotoSend. At NotoSet the offset is 0.785 - 0.06 = 0.725.
        /// </summary>
        public const float NotoFull = 0.785f;

        /// <summary>
        /// 3.10 seconds, the time of End.
        /// </summary>
        public static float Length => Times[Count - 1];

        /// <summary>
        /// Seconds per Key, strictly rising; the segment search in Sample relies on this ascending
        /// order.
        /// </summary>
        public static readonly float[] Times = { 0f, 0.14f, 0.48f, 0.58f, 0.72f, 1.02f, 1.18f, 1.24f, 1.38f, 1.60f, 1.76f, 1.90f, 2.02f, 2.32f, 2.66f, 3.04f, 3.10f };

        /// <summary>
        /// Draw amount per key. It reaches 0.75 at Sayabanare and 1 at Nuketsuke, which in
        /// DraftSword are the points where the blade finishes its arc and where the hand finishes
        /// returning to the blade pose. It falls back to 0 from NotoSend to NotoSlide.
        /// </summary>
        private static readonly float[] DrawU     = { 0f, 0.025f, 0.75f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 0f, 0f };
        /// <summary>
        /// 1 from Furikaburi through Zanshin only; read through LeftOnGripAt.
        /// </summary>
        private static readonly float[] LeftOnGrip = { 0f, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f };

        /// <summary>
        /// Scabbard pull per key, used by DraftSaya via SayaPullAt: out during the draw, back to 0
        /// by Contact, and out again around NotoSet and NotoSend.
        /// </summary>
        private static readonly float[] SayaPull =
        { 0f, 0.1f, 1f, 1f, 0.85f, 0.3f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.6f, 1f, 0.3f, 0f };

        /// <summary>
        /// Added to body.Hip without rotation, so this offset is in the same space as the hip
        /// position.
        /// </summary>
        public static readonly Vector3 WearOffsetFromHip = new Vector3(-0.110f, 0.030f, 0.030f);
        public static readonly Vector3 WearEuler = new Vector3(-110f, 15f, 0f);

        /// <summary>
        /// Sampled by Evaluate at every time; zero until ChiburiEnd.
        /// </summary>
        private static readonly float[] NotoContact =
        { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.06f, 0.06f, 0.785f, 0.785f, 0.785f };
        /// <summary>
        /// Zero through ChiburiEnd, so any time after Times[12] samples above zero and turns the
        /// result of Evaluate into Noto.
        /// </summary>
        private static readonly float[] NotoBlend =
        { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f };

        /// <summary>
        /// Each row holds a muscle name, one target per Key, and a delay in seconds from the Lag
        /// constants; Value reads a cell by exact name and key.
        /// </summary>
        public static readonly (string Muscle, float[] Values, float Lag)[] Table =
        {
            ("Spine Front-Back",      new[] { -0.04f, -0.06f, -0.02f, 0f, 0f, 0.10f, -0.30f, -0.38f, -0.24f, -0.20f, -0.10f, -0.08f, -0.06f, -0.05f, -0.04f, -0.04f, -0.04f }, LagSpine),
            ("Spine Left-Right",      new[] {  0.02f,  0.03f,  0.04f,  0.02f, 0.02f, 0.12f, -0.15f, -0.20f, -0.12f, -0.10f, -0.04f, -0.02f,  0f,  0.02f,  0.02f,  0.02f,  0.02f }, LagSpine),
            ("Spine Twist Left-Right",new[] {  0.20f,  0.24f,  0.10f, -0.06f, -0.08f, 0.28f, -0.22f, -0.30f, -0.18f, -0.14f, 0f,  0.06f,  0.10f, 0.16f,  0.20f,  0.20f,  0.20f }, LagSpine),
            ("Chest Front-Back",      new[] { -0.03f, -0.05f, -0.02f, 0f, 0f, 0.08f, -0.28f, -0.34f, -0.22f, -0.18f, -0.10f, -0.08f, -0.05f, -0.04f, -0.03f, -0.03f, -0.03f }, LagChest),
            ("Chest Twist Left-Right",new[] {  0.30f,  0.36f,  0.14f, -0.10f, -0.12f, 0.42f, -0.34f, -0.42f, -0.26f, -0.20f, 0f,  0.10f,  0.16f, 0.24f,  0.30f,  0.30f,  0.30f }, LagChest),
            ("Neck Nod Down-Up",      new[] { -0.03f, -0.05f, -0.02f, 0f, 0f, -0.05f, -0.10f, -0.12f, -0.05f, -0.04f, -0.02f, -0.02f, -0.02f, -0.03f, -0.03f, -0.03f, -0.03f }, LagHead),
            ("Head Turn Left-Right",  new[] { -0.20f,  -0.22f, -0.10f, 0.05f, 0.06f, -0.20f, 0.15f,  0.20f, 0.10f,  0.06f, 0f, -0.05f, -0.10f, -0.15f, -0.20f, -0.20f, -0.20f }, LagHead),
        };

        /// <summary>
        /// Each axis is normalized and becomes the local up of an EdgeRotation in BladePose. Each
        /// grip is in arm-length units from the shoulder centre and is turned into a position by
        /// Place.
        /// </summary>
        public static readonly Vector3 NuketsukeAxis = new Vector3(0.64086f, 0.42262f, 0.64086f).normalized;
        public static readonly Vector3 NuketsukeGrip = new Vector3(0.793f, -0.088f, 0.863f);

        public static readonly Vector3 ChiburiUpAxis = new Vector3(0.17101f, 0.17365f, 0.96985f).normalized;
        public static readonly Vector3 ChiburiUpGrip = new Vector3(0.300f, -0.600f, 0.550f);

        public static readonly Vector3 ChiburiAxis = new Vector3(0.90286f, -0.08716f, 0.42101f).normalized;
        public static readonly Vector3 ChiburiGrip = new Vector3(0.531f, -0.690f, 0.460f);

        /// <summary>
        /// Body offset tracks used by BodyAdjust outside the cut window; all three are zero from
        /// Furikaburi through ZanshinEnd.
        /// </summary>
        private static readonly float[] Drop =
        { 0f, -0.01f, -0.025f, -0.02f, -0.015f, 0f, 0f, 0f, 0f, 0f, -0.005f, -0.01f, -0.008f, -0.005f, 0f, 0f, 0f };
        private static readonly float[] Yaw =
        { 10f, 12f, 6f, -4f, -5f, 0f, 0f, 0f, 0f, 0f, 2f, 6f, 8f, 9f, 10f, 10f, 10f };
        private static readonly float[] Lean =
        { 0f, 2f, 4f, 2f, 1f, 0f, 0f, 0f, 0f, 0f, 1f, 2f, 2f, 2f, 1f, 0f, 0f };

        /// <summary>
        /// The rotation DrawArc.Evaluate gives at parameter 1, recomputed on each read.
        /// </summary>
        private static Quaternion ExitRotation
        {
            get
            {
                DrawArc.Evaluate(1f, out _, out var exitRotation);
                return exitRotation;
            }
        }

        /// <summary>
        /// Maps timeline time onto SwingPath progress. Times[5] to Times[8] is split into three
        /// segments, and each is linearly mapped onto the matching span of SwingPose.Times[2] to
        /// [5], then divided by SwingPose.Length. Times before Times[5] give the first value and
        /// times after Times[8] give the last, so progress holds still through ZanshinEnd. For time
        /// 1.10, halfway between Times[5]=1.02 and Times[6]=1.18, the result is the midpoint of
        /// SwingPose.Times[2] and [3] over SwingPose.Length.
        /// </summary>
        private static float SwingProgress(float time)
        {
            // Both arrays are built anew on every call.
            var cutTimes = new[] { Times[5], Times[6], Times[7], Times[8] };
            var progress = new[] { SwingPose.Times[2], SwingPose.Times[3], SwingPose.Times[4], SwingPose.Times[5] };
            if (time <= cutTimes[0])
            {
                return progress[0] / SwingPose.Length;
            }

            for (var i = 0; i < 3; i++)
            {
                if (time <= cutTimes[i + 1])
                {
                    var u = Mathf.InverseLerp(cutTimes[i], cutTimes[i + 1], time);
                    return Mathf.Lerp(progress[i], progress[i + 1], u) / SwingPose.Length;
                }
            }

            return progress[3] / SwingPose.Length;
        }

        public static Regime Evaluate(float time, in SwingPath.Body body,
                                      out Vector3 grip, out Quaternion rotation,
                                      out float notoContact, out float notoBlend)
        {
            // The noto tracks are sampled before the branch, so callers get them even in the Saya
            // regime.
            notoContact = Sample(NotoContact, time);
            notoBlend = Sample(NotoBlend, time);
            // Up to Sayabanare the pose is pinned to the Nuketsuke time, which BladePose answers
            // with the fixed Nuketsuke grip. Callers therefore already have the target the draw
            // heads for.
            if (time <= Times[2])
            {
                BladePose(Times[3], body, out grip, out rotation);
                return Regime.Saya;
            }

            BladePose(time, body, out grip, out rotation);
            return notoBlend > 0f ? Regime.Noto : Regime.Blade;
        }

        /// <summary>
        /// Pull pitch and yaw are applied outside the wear rotation and roll inside it, so at pull
        /// 0 the rotation is just WearEuler. The origin drifts along the unpulled wear up by
        /// SayaPullMeters * pull, for example 0.05 m at pull 0.5, while the koiguchi is measured
        /// along the pulled up. gripDirection is the pulled rotation applied to the up of the
        /// DrawArc end rotation, negated.
        /// </summary>
        public static void DraftSaya(in SwingPath.Body body, float pull,
                                     out Vector3 sayaOrigin, out Vector3 koiguchi,
                                     out Vector3 gripDirection, out Quaternion sayaRotation)
        {
            sayaRotation = Quaternion.Euler(-SayaPullPitch * pull, SayaPullYaw * pull, 0f) * Quaternion.Euler(WearEuler) * Quaternion.Euler(0f, SayaPullRoll * pull, 0f);
            var up = sayaRotation * Vector3.up;
            var wearDrift = Quaternion.Euler(WearEuler) * Vector3.up;
            sayaOrigin = body.Hip + WearOffsetFromHip + wearDrift * (SayaPullMeters * pull);
            koiguchi = sayaOrigin + up * KoiguchiFromOrigin;
            DrawArc.Evaluate(1f, out _, out var draftedRotation);
            gripDirection = -(sayaRotation * (draftedRotation * Vector3.up));
        }

        /// <summary>
        /// Builds the sword pose by blending, with the DrawU value, an arc pose carried by the
        /// scabbard and the blade pose from Evaluate.
        /// </summary>
        public static void DraftSword(float time, in SwingPath.Body body,
                                      out Vector3 grip, out Quaternion rotation)
        {
            var pull = SayaPullAt(time);
            DraftSaya(body, pull, out var sayaOrigin, out _, out var gripDirection, out var sayaRotation);

            var drawU = DrawAt(time);
            // drawU is split at 0.75: the first part runs the arc and the rest returns the hand. A
            // drawU of 0.5 gives bladeDraw 0.667 and handReturn 0, while 0.875 gives bladeDraw 1
            // and handReturn 0.5, which smoothstep leaves at 0.5.
            var bladeDraw = Mathf.Clamp01(drawU / 0.75f);
            var handReturn = Mathf.Clamp01((drawU - 0.75f) / 0.25f);
            handReturn = handReturn * handReturn * (3f - 2f * handReturn);

            DrawArc.Evaluate(bladeDraw, out var localGrip, out var localRotation);
            var originGrip = sayaOrigin + sayaRotation * localGrip;
            var originRotation = sayaRotation * localRotation;

            // Where the grip lies with the arc fully drawn, carried by the current scabbard pose;
            // the noto grip is placed relative to this line.
            DrawArc.Evaluate(1f, out var fullGrip, out _);
            var koiguchiLine = sayaOrigin + sayaRotation * fullGrip;
            var regime = Evaluate(time, body, out var bladeGrip, out var bladeRotation, out var notoContact, out var notoBlend);
            if (regime == Regime.Noto && notoBlend > 0f)
            {
                // Backs off from the koiguchi line against gripDirection by the remaining NotoFull
                // - notoContact.
                var notoGrip = koiguchiLine + -gripDirection * (NotoFull - notoContact);
                bladeGrip = Vector3.Lerp(bladeGrip, notoGrip, notoBlend);
                bladeRotation = Quaternion.Slerp(bladeRotation, sayaRotation * ExitRotation, notoBlend);
            }

            // With handReturn 0 the grip follows only the scabbard arc, so while drawU falls back
            // to 0 at the end, the sword returns onto the arc.
            grip = Vector3.Lerp(originGrip, bladeGrip, handReturn);
            rotation = Quaternion.Slerp(originRotation, bladeRotation, handReturn);
        }

        public static float DrawAt(float time)
        {
            return Mathf.Clamp01(Sample(DrawU, time));
        }

        public static float LeftOnGripAt(float time)
        {
            return Mathf.Clamp01(Sample(LeftOnGrip, time));
        }

        /// <summary>0 なら鞘はまったく動かない。</summary>
        public static float SayaPullAt(float time)
        {
            return Mathf.Clamp01(Sample(SayaPull, time));
        }

        public static float Sample(float[] values, float time)
        {
            // Clamps the time to 0..Length. The loop stops at Count - 2 so that i+1 never passes
            // the last key.
            time = Mathf.Clamp(time, Times[0], Times[Count - 1]);
            var i = 0;
            // Finds the segment that holds the time; at Length it stops on the last segment.
            while (i < Count - 2 && time > Times[i + 1]) { i++; }
            var span = Times[i + 1] - Times[i];
            var u = span > 1e-5f ? (time - Times[i]) / span : 0f;
            // Example: time 1.10 lies between Times[5]=1.02 and Times[6]=1.18, so u = 0.5, and
            // SayaPull samples halfway from 0.3 to 0, giving 0.15. The span guard above keeps a
            // zero-length segment from dividing by zero.
            return Mathf.Lerp(values[i], values[i + 1], u);
        }

        /// <summary>
        /// Linear scan with an ordinal, case-sensitive name match; an unknown muscle gives 0 rather
        /// than an error.
        /// </summary>
        public static float Value(string muscle, Key key)
        {
            foreach (var row in Table)
            {
                if (row.Muscle == muscle) { return row.Values[(int)key]; }
            }
            return 0f;
        }

        /// <summary>
        /// Piecewise blade pose. The fixed Nuketsuke grip holds up to Kime, then a smoothstep
        /// blends into the starting swing pose until Furikaburi, and SwingPath itself runs through
        /// ZanshinEnd. After that comes a smoothstep to ChiburiUp, a linear move to Chiburi, and
        /// the Chiburi grip held to the end.
        /// </summary>
        private static void BladePose(float time, in SwingPath.Body body,
                                      out Vector3 grip, out Quaternion rotation)
        {
            // Nuketsuke takes its edge toward world up and the chiburi poses take theirs toward
            // world down; all three rotations are rebuilt on each call.
            var nuketsuke = EdgeRotation(NuketsukeAxis, Vector3.up);
            var chiburiUp = EdgeRotation(ChiburiUpAxis, Vector3.down);
            var chiburiDown = EdgeRotation(ChiburiAxis, Vector3.down);

            if (time <= Times[4])
            {
                grip = Place(body, NuketsukeGrip);
                rotation = nuketsuke;
            }
            else if (time < Times[5])
            {
                // The target is the swing pose at Furikaburi, so the blend ends exactly where the
                // next branch starts.
                SwingPath.Evaluate(SwingProgress(Times[5]), body, out var cutGrip, out var cutRotation, false);
                var phase = Mathf.InverseLerp(Times[4], Times[5], time);
                phase = phase * phase * (3f - 2f * phase);
                grip = Vector3.Lerp(Place(body, NuketsukeGrip), cutGrip, phase);
                rotation = Quaternion.Slerp(nuketsuke, SwingPath.Rotation(cutRotation), phase);
            }
            else if (time <= Times[9])
            {
                SwingPath.Evaluate(SwingProgress(time), body, out grip, out var cutRotation, false);
                rotation = SwingPath.Rotation(cutRotation);
            }
            else
            {
                // The swing pose at ZanshinEnd is the start of the chiburi blend, so the pose is
                // continuous at Times[9].
                SwingPath.Evaluate(SwingProgress(Times[9]), body, out var zanshinEndGrip, out var zanshinEndRotation, false);
                if (time < Times[10])
                {
                    var phase = Mathf.InverseLerp(Times[9], Times[10], time);
                    phase = phase * phase * (3f - 2f * phase);
                    grip = Vector3.Lerp(zanshinEndGrip, Place(body, ChiburiUpGrip), phase);
                    rotation = Quaternion.Slerp(SwingPath.Rotation(zanshinEndRotation), chiburiUp, phase);
                }
                else if (time < Times[11])
                {
                    var phase = Mathf.InverseLerp(Times[10], Times[11], time);
                    grip = Vector3.Lerp(Place(body, ChiburiUpGrip), Place(body, ChiburiGrip), phase);
                    rotation = Quaternion.Slerp(chiburiUp, chiburiDown, phase);
                }
                else
                {
                    grip = Place(body, ChiburiGrip);
                    rotation = chiburiDown;
                }
            }
        }

        /// <summary>
        /// Local offsets scale with arm length: with ArmLength 0.6, NuketsukeGrip lands at 0.4758,
        /// -0.0528, 0.5178 from the shoulder centre.
        /// </summary>
        private static Vector3 Place(in SwingPath.Body body, Vector3 local)
        {
            return body.ShoulderCenter + local * body.ArmLength;
        }

        /// <summary>
        /// The normalized axis becomes the local up (y) of the rotation, and the hint, flattened
        /// onto the plane across that axis, becomes its local forward (z). If the hint runs along
        /// the axis, world right is flattened instead.
        /// </summary>
        public static Quaternion EdgeRotation(Vector3 axis, Vector3 edgeHint)
        {
            var right = axis.normalized;
            var edge = Vector3.ProjectOnPlane(edgeHint, right);
            if (edge.sqrMagnitude < 1e-6f) { edge = Vector3.ProjectOnPlane(Vector3.right, right); }
            return Quaternion.LookRotation(edge.normalized, right);
        }

        /// <summary>
        /// From Furikaburi to ZanshinEnd, inclusive, the offsets come from SwingPath at the same
        /// progress the blade uses; at other times they come from the Drop, Yaw and Lean tracks.
        /// </summary>
        public static void BodyAdjust(float time,
                                      out float dropMeters, out float yawDegrees, out float pitchDegrees)
        {
            if (time >= Times[5] && time <= Times[9])
            {
                var swingProgress = SwingProgress(time);
                dropMeters = SwingPath.SampleDrop(swingProgress);
                yawDegrees = SwingPath.SampleYaw(swingProgress);
                pitchDegrees = SwingPath.SampleLean(swingProgress);
            }
            else
            {
                dropMeters = Sample(Drop, time);
                yawDegrees = Sample(Yaw, time);
                pitchDegrees = Sample(Lean, time);
            }
        }

        /// <summary>
        /// Two inclusive windows: Sayabanare to Nuketsuke (0.48 to 0.58 s) and Furikaburi to
        /// Overshoot (1.02 to 1.24 s).
        /// </summary>
        public static bool IsCutting(float time)
        {
            return (time >= Times[2] && time <= Times[3]) || (time >= Times[5] && time <= Times[7]);
        }
    }
}
