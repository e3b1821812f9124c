/*
 * Builds an invisible humanoid rig of bare transforms under one root, wraps it in a Unity Humanoid
 * Avatar and HumanPoseHandler, and drives it by writing muscle arrays so that bone positions can
 * be read back. Every pose method reuses the one _pose buffer, zeroes all muscles, writes its own
 * values and pins the body at (0, 0.901, 0) with identity rotation, so poses never accumulate.
 * SolveArm fits arm muscles to wrist targets frame by frame with coordinate descent, posing the
 * rig for each trial. Pose and bone methods need IsValid to be true, and Dispose frees everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace App.Game.Props
{
    /// <summary>
    /// OnPose と VrmRenderer を読み込まない SwingSolver セッション用の
    /// Humanoid ボーン階層（通常経路 App.Game.Motions.OnPose.HumanoidRig の同型最小構成）。
    /// マッスル列 → HumanPoseHandler でボーンを動かす点も同じ。
    /// パス計測だけなので見た目（VRM・メッシュ）は持たない。階層の高さは身長 1.7m。
    /// ボーンは全部 SwingSim の子で、ポーズは HumanPoseHandler が直接回す。
    /// </summary>
    public sealed class SwingSimulator : IDisposable
    {
        /// <summary>
        /// Height in metres. Build places every joint at Stature times one of the ratios below, so
        /// the hips sit at 1.7 × 0.530 = 0.901.
        /// </summary>
        public const float Stature = 1.7f;
        // 身長比（UnityChanLink.cs の自動マッピングで計測した値）
        private const float AnkleH = 0.039f, KneeH = 0.285f, HipH = 0.530f;
        private const float WristH = 0.485f, ElbowH = 0.630f, ShoulderH = 0.818f;
        /// <summary>
        /// Segment lengths and half-widths are also fractions of Stature: the upper arm is 1.7 ×
        /// 0.186 ≈ 0.316 m and the forearm is 1.7 × 0.146 ≈ 0.248 m.
        /// </summary>
        private const float UpperArm = 0.186f, ForeArm = 0.146f, HandLen = 0.108f;
        private const float HipHalf = 0.055f, ShoulderHalf = 0.129f, ClavicleHalf = 0.035f;

        private GameObject _root;
        private Avatar _avatar;
        private HumanPoseHandler _handler;
        /// <summary>
        /// Shared by all pose methods. Each one reads the buffer from the handler, overwrites the
        /// muscles and body placement, then writes it back.
        /// </summary>
        private HumanPose _pose;

        public Transform Root => _root.transform;
        public bool IsValid => _avatar != null && _avatar.isValid;
        public Avatar Avatar => _avatar;
        /// <summary>
        /// Build fills this only when the avatar is valid. Bone returns null for any bone that is
        /// not in it.
        /// </summary>
        private readonly Dictionary<HumanBodyBones, Transform> _bones = new();

        public SwingSimulator() { Build(); }

        public Transform Bone(HumanBodyBones b) =>
            _bones.TryGetValue(b, out var t) ? t : null;

        /// <summary>
        /// 身体寸法の計測。IK が肩・肘・手首を出力するのと同じ量（データの要求）。
        /// 静止ポーズでの距離と位置。
        /// </summary>
        public SwingPath.Body Measure()
        {
            // A missing bone reads as the origin instead of throwing.
            Vector3 P(HumanBodyBones b) => Bone(b) != null ? Bone(b).position : Vector3.zero;
            // Zeroing first means the measurement is of the neutral pose, not of whatever pose the
            // last Apply or solve left behind.
            ApplyZero();
            var rSh = P(HumanBodyBones.RightUpperArm);
            var lSh = P(HumanBodyBones.LeftUpperArm);
            var rElbow = P(HumanBodyBones.RightLowerArm);
            var rHand = P(HumanBodyBones.RightHand);
            // Summing the shoulder–elbow and elbow–hand distances makes the arm length independent
            // of how bent the arm is.
            var arm = Vector3.Distance(rSh, rElbow) + Vector3.Distance(rElbow, rHand);
            // Passes the midpoint of the shoulders, half their x separation, the right arm length
            // and the hip position.
            return new SwingPath.Body(
                (rSh + lSh) * 0.5f,
                Mathf.Abs(rSh.x - lSh.x) * 0.5f,
                arm,
                P(HumanBodyBones.Hips));
        }

        /// <summary>checkpoint からポーズを掛ける（OnPose と同じ HumanPoseHandler 経路）。</summary>
        public void Apply(SwingPose.Key key)
        {
            _handler.GetHumanPose(ref _pose);
            _handler.GetHumanPose(ref _pose);
            // 読み取ったポーズは古い値を引き継ぐので、0 から組むためにここで明示的に捨てる。
            for (int i = 0; i < _pose.muscles.Length; i++) _pose.muscles[i] = 0f;
            foreach (var (name, angle, _) in SwingPose.Table)
            {
                // The name is looked up in Unity's muscle name list. The checkpoint's angle is
                // then read from each table row, using the key's integer value as the index.
                int muscleIndex = Array.IndexOf(HumanTrait.MuscleName, name);
                if (muscleIndex < 0) { Debug.LogError($"[Sim] マッスル名が不正: {name}"); continue; }
                _pose.muscles[muscleIndex] = angle[(int)key];
            }
            // 腰の位置と向きは固定する
            _pose.bodyPosition = new Vector3(0f, 0.901f, 0f);
            _pose.bodyRotation = Quaternion.identity;
            _handler.SetHumanPose(ref _pose);
        }

        /// <summary>
        /// 任意のマッスル値でポーズを掛ける。
        /// 未指定のマッスルはゼロに戻す。
        /// </summary>
        public void ApplyMuscles(Dictionary<string, float> muscles)
        {
            _handler.GetHumanPose(ref _pose);
            _handler.GetHumanPose(ref _pose);
            for (int i = 0; i < _pose.muscles.Length; i++) _pose.muscles[i] = 0f;
            // A null dictionary leaves every muscle at zero, the same result as ApplyZero.
            if (muscles != null)
                foreach (var kv in muscles)
                {
                    int muscleIndex = Array.IndexOf(HumanTrait.MuscleName, kv.Key);
                    if (muscleIndex >= 0) _pose.muscles[muscleIndex] = kv.Value;
                    else Debug.LogError($"[Sim] マッスル名が不正: {kv.Key}");
                }
            // 0.901 is Stature × HipH, the hip height that Build gives the rig.
            _pose.bodyPosition = new Vector3(0f, 0.901f, 0f);
            _pose.bodyRotation = Quaternion.identity;
            _handler.SetHumanPose(ref _pose);
        }

        /// <summary>マッスルをすべてゼロに戻す（直立。肩=Relaxed、手首 L/R=0）。</summary>
        public void ApplyZero()
        {
            _handler.GetHumanPose(ref _pose);
            _handler.GetHumanPose(ref _pose);
            for (int i = 0; i < _pose.muscles.Length; i++) _pose.muscles[i] = 0f;
            _pose.bodyPosition = new Vector3(0f, 0.901f, 0f);
            _pose.bodyRotation = Quaternion.identity;
            _handler.SetHumanPose(ref _pose);
        }

        /// <summary>
        /// 手に持つ刀の鍔位置と刃の軸、剣先の位置。
        /// 右手ボーンの姿勢から参照姿勢 handRefInChar を外した回転で holdPos・holdRot を置く。
        /// </summary>
        public void Sword(Vector3 holdPos, Quaternion holdRot, Quaternion handRefInChar,
            float gripToTip, out Vector3 grip, out Vector3 tip, out Vector3 bladeAxis)
        {
            var hand = Bone(HumanBodyBones.RightHand);
            // Removing the reference orientation gives a frame that matches the character frame
            // whenever the hand is in its reference pose, so holdPos and holdRot are expressed in
            // that frame. If the hand is at its reference, rotation is identity and the grip is
            // the hand position plus holdPos. The rig must be valid, or the hand bone is missing.
            var rotation = hand.rotation * Quaternion.Inverse(handRefInChar);
            grip = hand.position + rotation * holdPos;
            // 鍔から剣先へ伸びる軸は剣先の Y
            bladeAxis = rotation * holdRot * Vector3.up;
            // The tip lies gripToTip metres along the unit blade axis.
            tip = grip + bladeAxis * gripToTip;
        }

        /// <summary>
        /// 解いたマッスル列（マッスル名→フレームごとの配列）の key 番目で体を直接掛ける。
        /// torso を置いてから arms を上書きする。
        /// </summary>
        public void ApplySolved(Dictionary<string, float[]> torso, Dictionary<string, float[]> arms, int key)
        {
            void Put(Dictionary<string, float[]> src)
            {
                if (src == null) return;
                foreach (var kv in src)
                {
                    int muscleIndex = Array.IndexOf(HumanTrait.MuscleName, kv.Key);
                    // Every array must have more than key entries. Unknown names are skipped
                    // without logging.
                    if (muscleIndex >= 0) _pose.muscles[muscleIndex] = kv.Value[key];
                }
            }
            _handler.GetHumanPose(ref _pose);
            for (int i = 0; i < _pose.muscles.Length; i++) _pose.muscles[i] = 0f;
            Put(torso);
            // Arms are written second, so a muscle named in both dictionaries takes its arms
            // value.
            Put(arms);
            _pose.bodyPosition = new Vector3(0f, 0.901f, 0f);
            _pose.bodyRotation = Quaternion.identity;
            _handler.SetHumanPose(ref _pose);
        }

        /// <summary>腕マッスルの名前。</summary>
        public static readonly string[] ArmMuscles =
        {
            "Arm Down-Up", "Arm Front-Back", "Arm Twist In-Out", "Forearm Stretch",
        };

        /// <summary>肩マッスル（includeShoulder のときだけ使う。既定では使わない）。</summary>
        private static readonly string[] ShoulderMuscles = { "Shoulder Down-Up", "Shoulder Front-Back" };

        private static readonly int StretchIndex = Array.IndexOf(ArmMuscles, "Forearm Stretch");

        /// <summary>
        /// 手首目標の列を腕マッスル列（マッスル名→フレームごとの配列）に解く。
        /// 各フレームは前フレームの解から座標降下で探す。
        /// baseMuscles が与えられたら残りのマッスルはそれを全フレーム適用してから腕を探索する。
        /// 未指定は従来どおりゼロから。
        /// elbowTargets（任意）：肘に N フレームの目標を渡すと、肘が目標に来るかを
        /// elbowWeights の重みで評価に足し、前フレームの解と振りかぶりの種の二つの開始点から
        /// 降下して誤差の小さい方を取る。
        /// </summary>
        public Dictionary<string, float[]> SolveArm(
            Vector3[] targets, bool right,
            Dictionary<string, float[]> baseMuscles = null,
            Vector3[] elbowTargets = null, float[] elbowWeights = null,
            bool includeShoulder = false)
        {
            // The trailing space belongs to the prefix, so joining it to a name in ArmMuscles
            // gives a full Unity muscle name such as "Right Arm Down-Up".
            string side = right ? "Right " : "Left ";
            var bone = right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand;
            var elbowBone = right ? HumanBodyBones.RightLowerArm : HumanBodyBones.LeftLowerArm;
            string[] muscles;
            if (includeShoulder)
            {
                muscles = new string[ArmMuscles.Length + ShoulderMuscles.Length];
                ArmMuscles.CopyTo(muscles, 0);
                ShoulderMuscles.CopyTo(muscles, ArmMuscles.Length);
            }
            else
            {
                muscles = ArmMuscles;
            }
            // Evaluate uses this index for its over-extension penalty. It is -1 only when no
            // muscle in the list has that name.
            int stretchIdx = Array.IndexOf(muscles, "Forearm Stretch");

            var result = new Dictionary<string, float[]>();
            // Holds one array per solved muscle, keyed by its side-qualified name, with one entry
            // per target frame.
            foreach (var m in muscles) result[side + m] = new float[targets.Length];

            // v carries over between frames, so frame k starts from frame k-1's answer and the
            // first frame starts from all zeros. elbowTargets, elbowWeights and every baseMuscles
            // array need at least targets.Length entries.
            var v = new float[muscles.Length];
            for (int k = 0; k < targets.Length; k++)
            {
                var elbowNow = elbowTargets != null ? (Vector3?)elbowTargets[k] : null;
                float elbowW = elbowWeights != null ? elbowWeights[k] : 0f;
                v = Descend(targets[k], side, bone, v, baseMuscles, k, elbowBone, elbowNow, elbowW, muscles, stretchIdx);
                for (int m = 0; m < muscles.Length; m++) result[side + muscles[m]][k] = v[m];
            }
            return result;
        }

        /// <summary>
        /// 肘目標があるときの二つ目の開始点：振りかぶりの肘の型を与えた種。
        /// 解いているマッスルに含まれる名前だけが使われる。
        /// </summary>
        private static readonly (string name, float seed)[] DrawnBackSeed =
        {
            ("Arm Down-Up", 0.45f), ("Arm Front-Back", 0.9f), ("Arm Twist In-Out", -0.3f),
            ("Forearm Stretch", -0.55f), ("Shoulder Down-Up", 0.15f), ("Shoulder Front-Back", 0.8f),
        };

        private float[] Descend(Vector3 target, string side, HumanBodyBones bone, float[] start,
            Dictionary<string, float[]> baseMuscles, int key,
            HumanBodyBones elbowBone, Vector3? elbowTarget, float elbowWeight,
            string[] muscles, int stretchIdx)
        {
            // The start is cloned so that the caller's array is left unchanged.
            var starts = new List<float[]> { (float[])start.Clone() };
            bool elbowUsed = elbowTarget.HasValue && elbowWeight > 0f;
            if (elbowUsed)
            {
                // Muscles the seed does not name stay at 0. With the four default arm muscles, the
                // two shoulder entries find no match and are ignored.
                var seed = new float[muscles.Length];
                foreach (var (name, value) in DrawnBackSeed)
                {
                    int at = Array.IndexOf(muscles, name);
                    if (at >= 0) seed[at] = value;
                }
                starts.Add(seed);
            }

            float[] best = null;
            float bestErr = float.MaxValue;
            foreach (var s in starts)
            {
                var candidate = DescendFrom(s, target, side, bone, baseMuscles, key,
                    elbowBone, elbowTarget, elbowWeight, muscles, stretchIdx, out float err);
                // The strict comparison keeps the warm-start result on a tie, because that start
                // is tried first.
                if (err < bestErr) { bestErr = err; best = candidate; }
            }
            return best;
        }

        /// <summary>
        /// Each pass nudges every muscle by ±step, clamped to [-1, 1], and keeps a change at once
        /// if it lowers the error by more than 1e-5, so later trials in the same pass build on it.
        /// A pass with no gain halves the step; from 0.4, eight halvings take it below 0.002, and
        /// the loop stops after at most 12 passes. Each pass poses the rig twice per muscle.
        /// </summary>
        private float[] DescendFrom(float[] start, Vector3 target, string side, HumanBodyBones bone,
            Dictionary<string, float[]> baseMuscles, int key,
            HumanBodyBones elbowBone, Vector3? elbowTarget, float elbowWeight,
            string[] muscles, int stretchIdx, out float bestErr)
        {
            var v = (float[])start.Clone();
            float step = 0.4f;
            bestErr = Evaluate(v, target, side, bone, baseMuscles, key, elbowBone, elbowTarget, elbowWeight, muscles, stretchIdx);
            for (int iter = 0; iter < 12; iter++)
            {
                bool improved = false;
                for (int m = 0; m < v.Length; m++)
                    foreach (float d in new[] { step, -step })
                    {
                        var trial = (float[])v.Clone();
                        trial[m] = Mathf.Clamp(trial[m] + d, -1f, 1f);
                        float err = Evaluate(trial, target, side, bone, baseMuscles, key, elbowBone, elbowTarget, elbowWeight, muscles, stretchIdx);
                        if (err < bestErr - 1e-5f) { bestErr = err; v = trial; improved = true; }
                    }
                if (!improved) step *= 0.5f;
                if (step < 0.002f) break;
            }
            // The rig is left in the last trial pose, which is not necessarily v, so pose it again
            // before reading bones.
            return v;
        }

        private float Evaluate(float[] v, Vector3 target, string side, HumanBodyBones bone,
            Dictionary<string, float[]> baseMuscles, int key,
            HumanBodyBones elbowBone, Vector3? elbowTarget, float elbowWeight,
            string[] muscles, int stretchIdx)
        {
            ApplyMuscles(v, side, baseMuscles, key, muscles);
            // The error is the hand's distance from the target in metres, plus the weighted elbow
            // distance and a penalty. For example, a Forearm Stretch of 1.0 adds (1.0 - 0.88) × 2
            // = 0.24.
            float err = Vector3.Distance(Bone(bone).position, target);
            // An index of -1 means Forearm Stretch is not being solved, so no penalty applies.
            float stretch = stretchIdx >= 0 ? v[stretchIdx] : 0f;
            float stretchPenalty = stretch > 0.88f ? (stretch - 0.88f) * 2f : 0f; // 完全伸展に寄りすぎを避ける
            if (elbowTarget.HasValue && elbowWeight > 0f)
                err += elbowWeight * Vector3.Distance(Bone(elbowBone).position, elbowTarget.Value);
            return err + stretchPenalty;
        }

        /// <summary>
        /// 全マッスルをゼロに戻してから、baseMuscles（マッスル名→全フレームの角度）を適用し、
        /// v（解いている腕の値）を side付きで上乗せして骨組みに掛ける。
        /// </summary>
        private void ApplyMuscles(float[] v, string side,
            Dictionary<string, float[]> baseMuscles, int key, string[] muscles)
        {
            _handler.GetHumanPose(ref _pose);
            for (int i = 0; i < _pose.muscles.Length; i++) _pose.muscles[i] = 0f;
            if (baseMuscles != null)
                foreach (var kv in baseMuscles)
                {
                    int muscleIndex = Array.IndexOf(HumanTrait.MuscleName, kv.Key);
                    if (muscleIndex >= 0) _pose.muscles[muscleIndex] = kv.Value[key];
                }
            // The solved values go in after the base values, so they override any base entry with
            // the same side-qualified name.
            for (int m = 0; m < muscles.Length; m++)
            {
                int muscleIndex = Array.IndexOf(HumanTrait.MuscleName, side + muscles[m]);
                if (muscleIndex >= 0) _pose.muscles[muscleIndex] = v[m];
            }
            _pose.bodyPosition = new Vector3(0f, 0.901f, 0f);
            _pose.bodyRotation = Quaternion.identity;
            _handler.SetHumanPose(ref _pose);
        }

        private void Build()
        {
            float S = Stature;
            Transform Make(string name, Transform parent, Vector3 worldPos)
            {
                var go = new GameObject(name);
                // The parent is set first and the world position afterwards, so each joint lands
                // at its absolute coordinates whatever its parent is, and its local position
                // follows from those.
                go.transform.SetParent(parent, false);
                go.transform.position = worldPos;
                go.transform.rotation = Quaternion.identity;
                return go.transform;
            }
            _root = new GameObject("SwingSim");

            // スケルトン（身長比の静止状態）
            var bones = new List<SkeletonBone>();

            var rootT = _root.transform;
            rootT.position = Vector3.zero;
            var hips = Make("Hips", rootT, new Vector3(0, S * HipH, 0));

            var spine = Make("Spine", hips, new Vector3(0, S * (0.60f), 0));
            var chest = Make("Chest", spine, new Vector3(0, S * (0.68f), 0));
            var upperChest = Make("UpperChest", chest, new Vector3(0, S * (0.75f), 0));

            Transform Arm(string side, float sign)
            {
                // Every arm joint sits at shoulder height, about 1.39 m, along ±x, which forms a
                // T-pose. On the right side the clavicle is at x 0.06, the upper arm at 0.219, the
                // elbow at 0.536 and the hand at 0.784.
                var sh = Make(side + "Shoulder", upperChest, new Vector3(sign * S * ClavicleHalf, S * ShoulderH, 0));
                var ua = Make(side + "UpperArm", sh, new Vector3(sign * S * ShoulderHalf, S * ShoulderH, 0));
                var fa = Make(side + "LowerArm", ua, new Vector3(sign * S * (ShoulderHalf + UpperArm), S * ShoulderH, 0));
                return Make(side + "Hand", fa, new Vector3(sign * S * (ShoulderHalf + UpperArm + ForeArm), S * ShoulderH, 0));
            }
            Transform Leg(string side, float sign)
            {
                var up = Make(side + "UpperLeg", hips, new Vector3(sign * S * HipHalf, S * HipH, 0));
                var lo = Make(side + "LowerLeg", up, new Vector3(sign * S * HipHalf, S * KneeH, 0));
                var fo = Make(side + "Foot", lo, new Vector3(sign * S * HipHalf, S * AnkleH, 0));
                // Leg joints hang straight down at x ±0.094 from hip to ankle. The toes are pushed
                // 0.17 m forward in z.
                return Make(side + "Toes", fo, new Vector3(sign * S * HipHalf, S * 0.015f, S * 0.100f));
            }

            var neck = Make("Neck", upperChest, new Vector3(0, S * (0.85f), 0));
            Make("Head", neck, new Vector3(0, S * (0.90f), 0));
            Arm("Left", -1f);
            Arm("Right", +1f);
            Leg("Left", -1f);
            Leg("Right", +1f);

            // Humanoid 定義
            var mapping = new[]
            {
                ("Hips", HumanBodyBones.Hips),
                ("Spine", HumanBodyBones.Spine),
                ("Chest", HumanBodyBones.Chest),
                ("UpperChest", HumanBodyBones.UpperChest),
                ("Neck", HumanBodyBones.Neck),
                ("Head", HumanBodyBones.Head),
                ("LeftShoulder", HumanBodyBones.LeftShoulder),
                ("LeftUpperArm", HumanBodyBones.LeftUpperArm),
                ("LeftLowerArm", HumanBodyBones.LeftLowerArm),
                ("LeftHand", HumanBodyBones.LeftHand),
                ("RightShoulder", HumanBodyBones.RightShoulder),
                ("RightUpperArm", HumanBodyBones.RightUpperArm),
                ("RightLowerArm", HumanBodyBones.RightLowerArm),
                ("RightHand", HumanBodyBones.RightHand),
                ("LeftUpperLeg", HumanBodyBones.LeftUpperLeg),
                ("LeftLowerLeg", HumanBodyBones.LeftLowerLeg),
                ("LeftFoot", HumanBodyBones.LeftFoot),
                ("LeftToes", HumanBodyBones.LeftToes),
                ("RightUpperLeg", HumanBodyBones.RightUpperLeg),
                ("RightLowerLeg", HumanBodyBones.RightLowerLeg),
                ("RightFoot", HumanBodyBones.RightFoot),
                ("RightToes", HumanBodyBones.RightToes),
            };
            var humanList = new List<HumanBone>();
            // Each joint uses Unity's default muscle limits. The names here must match the
            // GameObject names created above, or the avatar cannot bind them.
            foreach (var (name, human) in mapping)
                humanList.Add(new HumanBone
                {
                    boneName = name,
                    humanName = HumanTrait.BoneName[(int)human],
                    limit = new HumanLimit { useDefaultValues = true },
                });

            // スケルトン
            foreach (var t in _root.GetComponentsInChildren<Transform>())
                bones.Add(new SkeletonBone { name = t.name, position = t.localPosition, rotation = t.localRotation, scale = t.localScale });

            var humanDescription = new HumanDescription
            {
                human = humanList.ToArray(),
                skeleton = bones.ToArray(),
                upperArmTwist = 0.5f,
                lowerArmTwist = 0.5f,
                upperLegTwist = 0.5f,
                lowerLegTwist = 0.5f,
                armStretch = 0.05f,
                legStretch = 0.05f,
                feetSpacing = 0f,
                hasTranslationDoF = false,
            };

            // On failure the method returns before creating the handler and the bone cache, and
            // IsValid stays false.
            _avatar = AvatarBuilder.BuildHumanAvatar(_root, humanDescription);
            if (_avatar == null || !_avatar.isValid)
            {
                Debug.LogError("[Sim] Humanoid アバターを組めなかった");
                return;
            }
            _avatar.name = "SwingSimAvatar";

            // ボーンのキャッシュ：ルートから名前で探す
            foreach (var (name, human) in mapping)
            {
                // Bones are found by name anywhere under the root.
                var t = FindDeep(_root.transform, name);
                if (t != null) _bones[human] = t;
            }
            _bones[HumanBodyBones.LeftHand] = FindDeep(_root.transform, "LeftHand");
            _bones[HumanBodyBones.RightHand] = FindDeep(_root.transform, "RightHand");

            // Every pose method goes through this handler, which binds the avatar to this root's
            // hierarchy.
            _handler = new HumanPoseHandler(_avatar, _root.transform);
            _pose = default;
        }

        private static Transform FindDeep(Transform root, string name)
        {
            // Searches depth-first and returns the first match in that order, or null if no
            // transform has the name.
            if (root.name == name) return root;
            foreach (Transform c in root)
            {
                var r = FindDeep(c, name);
                if (r != null) return r;
            }
            return null;
        }

        public void Dispose()
        {
            // The handler is disposed first because it refers to the avatar and the root.
            // DestroyImmediate then removes both at once rather than at the end of the frame.
            _handler?.Dispose();
            if (_avatar != null) UnityEngine.Object.DestroyImmediate(_avatar);
            if (_root != null) UnityEngine.Object.DestroyImmediate(_root);
        }
    }
}
