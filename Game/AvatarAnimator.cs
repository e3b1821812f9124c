/*
 * Drives a humanoid Animator's parameters from movement velocity and grounding, and adds optional
 * idle fidgets, idle postures, sitting and clip playback-rate matching. Bind must run before Tick.
 * It installs the controller, scans the controller's parameter hashes and sets presence flags that
 * gate later writes. If Speed, IsGrounded or VerticalVelocity is missing, the animator stays
 * unbound and Tick does nothing. Each Tick writes the core values through TickCore. The longer
 * overload also advances IdleFidgetDirector and IdlePostureDirector, copies their choices into the
 * animator and twists the upper body during twist fidgets. Run and walk reference speeds come from
 * the measured leg length via RunSpeedMatch, and Unbind resets them.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// VRM の Humanoid Animator を制御する（Idle / Run / Jump / Fall などのアニメーションを再生する）。
    /// Bind で VRM 本体の Animator を受け取り、毎フレーム状態を決める値を流し込む。
    /// </summary>
    public sealed class AvatarAnimator
    {
        /// <summary>
        /// Parameter names are hashed once so the per-frame Set calls skip string lookups, and Bind
        /// matches these hashes against the controller's parameter list.
        /// </summary>
        static readonly int SpeedId = Animator.StringToHash("Speed");
        static readonly int GroundedId = Animator.StringToHash("IsGrounded");
        static readonly int VerticalVelocityId = Animator.StringToHash("VerticalVelocity");
        static readonly int FidgetingId = Animator.StringToHash("Fidgeting");
        static readonly int FidgetIndexId = Animator.StringToHash("FidgetIndex");
        static readonly int FidgetMirrorId = Animator.StringToHash("FidgetMirror");
        // 歩く clip と走る clip の再生速度を速度比に合わせる（RunSpeedMatch）。
        static readonly int SpeedMultiplierId = Animator.StringToHash("SpeedMultiplier");
        /// <summary>
        /// WalkSpeedMultiplier and GaitRatio are written together with SpeedMultiplier whenever it
        /// is present; their own presence is not checked.
        /// </summary>
        static readonly int WalkSpeedMultiplierId = Animator.StringToHash("WalkSpeedMultiplier");
        static readonly int GaitRatioId = Animator.StringToHash("GaitRatio");

        /// <summary>いま選んでいる待機姿勢の番号。</summary>
        static readonly int PostureIndexId = Animator.StringToHash("PostureIndex");
        /// <summary>座っていること。</summary>
        static readonly int SittingId = Animator.StringToHash("Sitting");

        /// <summary>
        /// 上半身だけをひねるときの、ひねる骨の連なりと配分。見つからない骨は配分から外す。
        /// </summary>
        static readonly (HumanBodyBones Bone, float Share)[] TwistChain =
        {
            (HumanBodyBones.Spine, 0.14f),
            (HumanBodyBones.Chest, 0.20f),
            (HumanBodyBones.UpperChest, 0.24f),
            (HumanBodyBones.Neck, 0.18f),
            (HumanBodyBones.Head, 0.24f),
        };

        /// <summary>
        /// State tag that marks fidget states; ClipFinished and the upper-body twist only act while
        /// the layer-0 state carries it.
        /// </summary>
        public const string FidgetTag = "Fidget";

        /// <summary>
        /// 地上で止まっているときの状態の tag。待機姿勢を選び直せるかの判定に使う。
        /// </summary>
        public const string IdleTag = "Idle";

        /// <summary>
        /// 座っている状態の名前。
        /// </summary>
        public const string SitState = "Idle_Sit";

        /// <summary>
        /// Set by Bind. When _controller is non-null, it replaces the animator's own controller on
        /// every Bind.
        /// </summary>
        Animator _animator;
        RuntimeAnimatorController _controller;
        /// <summary>
        /// Presence flags filled by Bind's parameter scan; every optional Set call in Tick is gated
        /// on one of them.
        /// </summary>
        bool _paramsPresent;
        bool _fidgetParamsPresent;
        bool _postureParamPresent;
        bool _sittingParamPresent;
        bool _speedMatchPresent;
        /// <summary>
        /// Requested sitting state from SetSitting. It is written to the Sitting parameter on the
        /// next tick, and it also suppresses fidgets.
        /// </summary>
        bool _sitting;

        /// <summary>Run の想定速度と比べる移動速度（0 なら比べない）。</summary>
        readonly float _moveSpeedForCheck;

        /// <summary>走る clip の歩幅を、そのアバターの脚長に当てたときの想定速度（<see cref="RunSpeedMatch.Reference"/>）。</summary>
        float _runReference = RunSpeedMatch.AuthoredSpeed;

        /// <summary>歩く clip に対しての想定速度（<see cref="RunSpeedMatch.WalkReference"/>）。</summary>
        float _walkReference = RunSpeedMatch.AuthoredWalkSpeed;

        /// <summary>待機しぐさをいつ再生するかを決める方。</summary>
        public IdleFidgetDirector Fidgets { get; } = new IdleFidgetDirector();

        /// <summary>何もしていないときの姿勢をいつ選ぶかを決める方。</summary>
        public IdlePostureDirector Postures { get; } = new IdlePostureDirector();

        /// <summary>
        /// ふさがっている手足を、姿勢としぐさの選択に伝える。
        /// </summary>
        public void SetOccupiedLimbs(IdleLimbs limbs)
        {
            // Both directors get the same limbs, so posture and fidget choices agree on which
            // hands or feet are busy.
            Postures.SetOccupied(limbs);
            Fidgets.SetOccupied(limbs);
        }

        /// <summary>いま座っているか。次の Tick から Animator に流す。</summary>
        public void SetSitting(bool sitting) => _sitting = sitting;

        /// <summary>座る姿勢のパラメータがあるか。</summary>
        public bool SittingAvailable => IsBound && _sittingParamPresent;

        /// <summary>Animator があり、必要なパラメータも揃っているか。</summary>
        public bool IsBound => _animator != null && _paramsPresent;

        /// <summary>しぐさのパラメータまで揃っているか（古い VRM では揃わない）。</summary>
        public bool FidgetsAvailable => IsBound && _fidgetParamsPresent;

        /// <summary>アバターごとの再生速度を合わせられるか（SpeedMultiplier パラメータ）。</summary>
        public bool SpeedMatchAvailable => IsBound && _speedMatchPresent;

        /// <summary>いま走る clip の再生速度が合っている、そのアバターの想定速度（u/s）。</summary>
        public float RunSpeedReference => _runReference;

        /// <summary>
        /// A null controller keeps whatever controller the bound animator already has. A
        /// moveSpeedForCheck of 0 disables the speed-mismatch warning and is passed through to
        /// RunSpeedMatch.Rate.
        /// </summary>
        public AvatarAnimator(RuntimeAnimatorController controller, float moveSpeedForCheck = 0f)
        {
            _controller = controller;
            _moveSpeedForCheck = moveSpeedForCheck;
        }

        /// <summary>
        /// VRM 本体が持つ Animator を受け取る。
        /// </summary>
        public void Bind(Animator animator)
        {
            // Flags are cleared before any check, so each early return below leaves the object
            // unbound.
            _animator = animator;
            _paramsPresent = false;
            _fidgetParamsPresent = false;
            _postureParamPresent = false;
            _sittingParamPresent = false;
            if (_animator == null)
            {
                Debug.LogWarning("[Anim] Animator が null");
                return;
            }

            // With root motion off, clips cannot move the avatar's transform; position changes
            // come only from outside this class.
            _animator.applyRootMotion = false;
            if (_controller != null)
            {
                // コントローラが渡されていれば差し替える。
                _animator.runtimeAnimatorController = _controller;
            }
            // Checked after the optional replacement, so an animator with no controller of its own
            // still works when one was passed in.
            if (_animator.runtimeAnimatorController == null)
            {
                Debug.LogWarning("[Anim] runtimeAnimatorController が未設定。アニメーションは動かない");
                return;
            }

            bool hasSpeed = false;
            bool hasGrounded = false;
            bool hasVerticalVelocity = false;
            bool hasFidgeting = false;
            bool hasFidgetIndex = false;
            bool hasFidgetMirror = false;
            bool hasSpeedMatch = false;
            // Single pass over the parameters; each one matches at most one hash, so the else-if
            // chain is enough.
            foreach (var param in _animator.parameters)
            {
                if (param.nameHash == SpeedMultiplierId) hasSpeedMatch = true;
                else if (param.nameHash == PostureIndexId) _postureParamPresent = true;
                else if (param.nameHash == SittingId) _sittingParamPresent = true;
                else if (param.nameHash == SpeedId) hasSpeed = true;
                else if (param.nameHash == GroundedId) hasGrounded = true;
                else if (param.nameHash == VerticalVelocityId) hasVerticalVelocity = true;
                else if (param.nameHash == FidgetingId) hasFidgeting = true;
                else if (param.nameHash == FidgetIndexId) hasFidgetIndex = true;
                else if (param.nameHash == FidgetMirrorId) hasFidgetMirror = true;
            }
            // Only these three are required. Sitting, posture, fidget and speed-match support are
            // optional extras on top.
            _paramsPresent = hasSpeed && hasGrounded && hasVerticalVelocity;
            if (!_paramsPresent)
            {
                Debug.LogError($"[Anim] パラメータ不足: Speed={hasSpeed} IsGrounded={hasGrounded} VerticalVelocity={hasVerticalVelocity}");
                return;
            }
            _speedMatchPresent = hasSpeedMatch;
            // The reference is measured even when speed matching is absent, so the mismatch
            // warning compares against this avatar's leg-adjusted speed.
            RefreshRunReference();
            if (!_speedMatchPresent)
            {
                Debug.Log("[Anim] 速度合わせ: 無効(SpeedMultiplier パラメータ無し)。メニュー App/Animation/Run の再生速度合わせを組み込む で有効になる");
            }
            // 速度合わせが無いときは、移動速度と Run の想定速度のずれを警告する。
            if (!_speedMatchPresent && _moveSpeedForCheck > 0f
                && Mathf.Abs(_moveSpeedForCheck - _runReference) > _runReference * 0.05f)
            {
                // Warns when the gap exceeds 5% of the reference. For example, a reference of 4.00
                // and a move speed of 4.30 gives a gap of 0.30, which is more than 0.20, so it
                // warns.
                Debug.LogWarning(
                    $"[Anim] moveSpeed={_moveSpeedForCheck:F2} u/s に対し、このアバターで Run が "
                    + $"想定する速度は {_runReference:F2} u/s。"
                    + (_speedMatchPresent
                        ? "再生速度合わせが吸収するので足は滑らないが、歩調が実速度と離れるほど不自然になる。"
                        : "速度合わせが無効なのでこの差はそのまま足の滑りになる。")
                    + $" 気になる場合は build_clips.py を --speed {_moveSpeedForCheck:F2} --height <VRM の身長> で作り直すこと");
            }

            // Fidgets are enabled only when all three fidget parameters exist.
            _fidgetParamsPresent = hasFidgeting && hasFidgetIndex && hasFidgetMirror;
            Debug.Log($"[Anim] bound. controller='{_animator.runtimeAnimatorController.name}' "
                      + $"isHuman={_animator.isHuman} params={_animator.parameterCount} "
                      + $"fidgets={(_fidgetParamsPresent ? "有効" : "無効(パラメータ無し)")}");
            // Warns only on a partial set. A controller with none of them is just logged as having
            // fidgets off.
            if (!_fidgetParamsPresent && (hasFidgeting || hasFidgetIndex || hasFidgetMirror))
            {
                Debug.LogWarning($"[Anim] しぐさのパラメータが揃っていない: "
                                 + $"Fidgeting={hasFidgeting} FidgetIndex={hasFidgetIndex} FidgetMirror={hasFidgetMirror}。"
                                 + "メニュー App/Animation/待機しぐさを PlayerAnimator に組み込む を実行すること");
            }
        }

        /// <summary>
        /// 足裏の高さ soleY から座る姿勢の座面の高さを測る。
        /// </summary>
        public float MeasureSeatHeight(float soleY)
            => SitPose.MeasureSeatHeight(_animator, soleY);

        /// <summary>
        /// いまの VRM の脚長から、Run / Walk の再生速度の基準を読み直す。
        /// </summary>
        public void RefreshRunReference()
        {
            // When unbound, this does nothing and the previous references are kept.
            if (_animator == null)
            {
                return;
            }
            float legLength = RunSpeedMatch.MeasureLegLength(_animator);
            float before = _runReference;
            _runReference = RunSpeedMatch.Reference(legLength);
            _walkReference = RunSpeedMatch.WalkReference(legLength);
            // Logs only when the run reference actually changes, so repeated calls for the same
            // avatar stay quiet.
            if (!Mathf.Approximately(before, _runReference))
            {
                Debug.Log($"[Anim] 速度合わせ: 脚長={legLength:F3}u "
                          + $"(生成時 {RunSpeedMatch.AuthoredLegLength:F3}u, "
                          + $"比 {legLength / RunSpeedMatch.AuthoredLegLength:F3}) "
                          + $"-> Run の想定速度 {_runReference:F2} u/s");
            }
        }

        /// <summary>
        /// Restores the authored speeds so the next avatar starts from defaults. _sitting and both
        /// directors are left as they are.
        /// </summary>
        public void Unbind()
        {
            _animator = null;
            _paramsPresent = false;
            _fidgetParamsPresent = false;
            _postureParamPresent = false;
            _sittingParamPresent = false;
            _speedMatchPresent = false;
            _runReference = RunSpeedMatch.AuthoredSpeed;
            _walkReference = RunSpeedMatch.AuthoredWalkSpeed;
        }

        /// <summary>
        /// 移動の状態を決める値だけを Animator に流し込む。
        /// </summary>
        public void Tick(Vector2 velocity, bool grounded)
        {
            TickCore(velocity, grounded);
        }

        /// <summary>
        /// 移動の状態を流し込み、待機しぐさ・待機姿勢を選び直し、上半身のひねりを重ねる。
        /// </summary>
        public void Tick(Vector2 velocity, bool grounded, in IdleFidgetDirector.Context ctx, float deltaTime)
        {
            // Returns early when unbound, so the directors do not advance and no animator call is
            // made.
            if (!TickCore(velocity, grounded)) return;

            // 待機のしぐさはパラメータが揃ったアニメーターだけで動かす（FidgetsAvailable）。
            if (!_fidgetParamsPresent) return;

            // Layer-0 state is read once here and reused for the finish check, posture gating and
            // twist. Set calls do not switch states on their own, so this is the state from the
            // animator's last update.
            var info = _animator.GetCurrentAnimatorStateInfo(0);
            // True only in a fidget-tagged state that is past its end and not blending. For
            // example, normalizedTime 1.02 outside a transition counts as finished.
            bool clipFinished = ClipFinished(info.IsTag(FidgetTag), info.normalizedTime,
                                            _animator.IsInTransition(0));

            // 座っている間はしぐさを出さない。
            Fidgets.Suppressed = _sitting;
            // ctx is an in-parameter, so a copy is made before overriding Grounded and Speed with
            // the same values just fed to the Animator.
            var fidgetCtx = ctx;
            fidgetCtx.Grounded = grounded;
            fidgetCtx.Speed = Mathf.Abs(velocity.x);
            Fidgets.Tick(deltaTime, in fidgetCtx, clipFinished);

            if (_postureParamPresent)
            {
                // 姿勢は Idle にいて、しぐさをしていないときだけ選び直す。
                bool inIdle = info.IsTag(IdleTag) || info.IsName(IdleTag);
                // Idle is matched by tag or by a state literally named Idle. Postures only re-pick
                // while idle and not fidgeting.
                Postures.Tick(deltaTime, inIdle && !Fidgets.Active);
                _animator.SetInteger(PostureIndexId, Postures.Index);
            }

            // Written after Fidgets.Tick so the animator sees this frame's choice.
            _animator.SetInteger(FidgetIndexId, Fidgets.Index);
            _animator.SetBool(FidgetMirrorId, Fidgets.Mirror);
            _animator.SetBool(FidgetingId, Fidgets.Active);

            // 上半身をひねるしぐさなら、いまの向きに合わせたひねりを重ねる。
            ApplyUpperBodyTwist(info, ctx.CurrentYaw);
        }

        /// <summary>
        /// Adds extra yaw to the spine-to-head bones while the current fidget is a TwistUpperBody
        /// one. The amount depends on the current facing and the clip's progress.
        /// </summary>
        void ApplyUpperBodyTwist(AnimatorStateInfo info, float currentYaw)
        {
            if (!info.IsTag(FidgetTag)) return;
            int fidget = Fidgets.Index;
            // Guards the Table lookup, for example when Index is negative because no fidget is
            // chosen.
            if (fidget < 0 || fidget >= IdleFidgetDirector.Table.Length) return;
            if (IdleFidgetDirector.Table[fidget].Front != IdleFidgetDirector.FrontKind.TwistUpperBody) return;

            // Progress is clamped to 0..1, so time past the clip's end keeps the final twist
            // amount.
            float degrees = IdleFidgetDirector.UpperBodyTwistDegrees(currentYaw, Mathf.Clamp01(info.normalizedTime));
            if (Mathf.Abs(degrees) < 0.01f) return;

            // Shares are renormalised over the bones this avatar has. The five shares sum to 1.0;
            // without UpperChest the total is 0.76, so Spine then takes 0.14/0.76, about 18%.
            float totalShare = 0f;
            foreach (var (bone, s) in TwistChain)
            {
                if (_animator.GetBoneTransform(bone) != null) totalShare += s;
            }
            if (totalShare <= 0f) return;

            foreach (var (bone, s) in TwistChain)
            {
                var t = _animator.GetBoneTransform(bone);
                if (t == null) continue;
                // Each bone is pre-multiplied by a world-up rotation, and children inherit their
                // parents' rotation. The head therefore ends up turned by the full angle. For
                // example, 30° splits into 4.2, 6, 7.2, 5.4 and 7.2°.
                t.rotation = Quaternion.AngleAxis(degrees * s / totalShare, Vector3.up) * t.rotation;
            }
        }

        /// <summary>
        /// しぐさの状態で clip を最後まで再生し、遷移中でないとき true。
        /// </summary>
        public static bool ClipFinished(bool inFidgetState, float normalizedTime, bool inTransition)
            => inFidgetState && normalizedTime >= 1f && !inTransition;

        /// <summary>
        /// 状態を決める値を流し込む。バインドされていなければ false。
        /// </summary>
        bool TickCore(Vector2 velocity, bool grounded)
        {

            // Unbound animators get no writes, and false tells the caller to skip the rest of the
            // tick.
            if (!IsBound) return false;

            // Speed is the unsigned horizontal speed, so facing direction does not matter;
            // VerticalVelocity keeps its sign for jump versus fall.
            _animator.SetFloat(SpeedId, Mathf.Abs(velocity.x));
            _animator.SetBool(GroundedId, grounded);
            _animator.SetFloat(VerticalVelocityId, velocity.y);

            if (_sittingParamPresent) _animator.SetBool(SittingId, _sitting);

            if (_speedMatchPresent)
            {
                float speed = Mathf.Abs(velocity.x);
                _animator.SetFloat(SpeedMultiplierId, RunSpeedMatch.Rate(speed, _runReference, _moveSpeedForCheck));
                _animator.SetFloat(WalkSpeedMultiplierId, RunSpeedMatch.Rate(speed, _walkReference, _moveSpeedForCheck));
                // GaitRatio is the speed as a fraction of the run reference, for example 2.0 / 4.0
                // = 0.5. A zero reference gives 1 instead of dividing by zero.
                _animator.SetFloat(GaitRatioId, _runReference > 0f ? speed / _runReference : 1f);
            }
            return true;
        }

        /// <summary>現在のステート名（デバッグ用）。</summary>
        public string CurrentStateName
        {
            get
            {
                // Fixed names are checked first, then posture states, then fidget states; the
                // first match wins.
                if (!IsBound) return "(unbound)";
                var info = _animator.GetCurrentAnimatorStateInfo(0);
                foreach (string name in new[] {SitState, IdleTag, "Run", "Walk", "Jump", "Fall", "Land"})
                {
                    if (info.IsName(name)) return name;
                }

                foreach (var entry in IdlePostureDirector.Table)
                {
                    if (info.IsName(entry.Name)) return entry.Name;
                }

                foreach (var entry in IdleFidgetDirector.Table)
                {
                    if (info.IsName(entry.Name)) return entry.Name;
                }
                return "(unknown)";
            }
        }
    }
}
