/*
 * Moves a humanoid's body and hands toward goals from an assignable source during the Animator's
 * IK pass. Each IK callback first applies an optional body drop, yaw and pitch from the source and
 * pins both feet at the IK pose they had before that change. It then sets each hand's position,
 * rotation and elbow hint. A frame counter shared with LateUpdate lets the component warn once if
 * the IK callback never runs while a source is set.
 */
using UnityEngine;

namespace App.Game.Props
{
    /// <summary>
    /// Animator の IK 地点へ手先を置く。
    /// これを使うには、PlayerAnimator のアニメーターコントローラーで
    /// "IK Pass" を有効にしたレイヤーが存在しなければならない
    /// （メニュー "App/Animation/刀の握りポーズを組み込む" を実行する）。
    /// OnAnimatorIK は Animator 自身のコンポーネントのメソッドであり、
    /// Animator のあるオブジェクトに付いていなければ呼ばれない。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HandIkRelay : MonoBehaviour
    {
        /// <summary>
        /// Returning false from either method means there is no goal this frame, and the matching
        /// IK weights are left at zero.
        /// </summary>
        public interface IIkGoalSource
        {
            bool TryGetHandGoal(AvatarIKGoal goal,
                out Vector3 position, out Quaternion rotation, out Vector3 elbowHint,
                out float positionWeight, out float rotationWeight, out float hintWeight);
            bool TryGetBodyAdjust(out Vector3 up, out float dropMeters, out float yawDegrees,
                out float pitchDegrees, out float weight);
        }

        /// <summary>
        /// Read from this same GameObject in Awake; if it is missing, the IK callback only counts
        /// frames.
        /// </summary>
        private Animator _animator;
        private bool _warned;
        /// <summary>
        /// Counts IK callbacks since Awake; LateUpdate warns only while this is still zero.
        /// </summary>
        private int _frames;
        public IIkGoalSource Source { get; set; }

        private void Awake()
        {
            _animator = GetComponent<Animator>();
        }

        private void OnAnimatorIK(int layerIndex)
        {
            _frames++;
            if (_animator == null) return;
            // 体を動かす前の足の IK 位置と回転を取っておく
            var footPosL = _animator.GetIKPosition(AvatarIKGoal.LeftFoot);
            var footPosR = _animator.GetIKPosition(AvatarIKGoal.RightFoot);
            var footRotL = _animator.GetIKRotation(AvatarIKGoal.LeftFoot);
            var footRotR = _animator.GetIKRotation(AvatarIKGoal.RightFoot);
            // 体の調整を受け取った時だけ脚を止める
            float footWeight = 0f;
            // A weight at or below 0.001 counts as no adjustment, so both feet get weight 0 and
            // are not pinned.
            if (Source != null && Source.TryGetBodyAdjust(
                    out var bodyUp, out var bodyDrop, out var bodyYaw, out var bodyPitch, out var bodyW) && bodyW > 0.001f)
            {
                // Drop scales with weight: a drop of 0.2 at weight 0.5 moves the body 0.1 along
                // up.
                _animator.bodyPosition += bodyUp * (bodyDrop * bodyW);
                _animator.bodyRotation = Quaternion.AngleAxis(bodyYaw * bodyW, bodyUp) * _animator.bodyRotation;
                // When up is parallel to forward, the cross product is zero and stays zero after
                // normalizing, so the sqrMagnitude test skips the pitch.
                var side = Vector3.Cross(bodyUp, transform.forward).normalized;
                if (side.sqrMagnitude > 0.5f)
                    _animator.bodyRotation = Quaternion.AngleAxis(bodyPitch * bodyW, side) * _animator.bodyRotation;
                // The feet get the body weight, so a full adjustment keeps them where the
                // animation put them.
                footWeight = bodyW;
            }
            PinFoot(AvatarIKGoal.LeftFoot, footPosL, footRotL, footWeight);
            PinFoot(AvatarIKGoal.RightFoot, footPosR, footRotR, footWeight);
            Apply(AvatarIKGoal.RightHand, AvatarIKHint.RightElbow);
            Apply(AvatarIKGoal.LeftHand, AvatarIKHint.LeftElbow);
        }

        private void PinFoot(AvatarIKGoal goal, Vector3 pos, Quaternion rot, float weight)
        {
            _animator.SetIKPositionWeight(goal, weight);
            _animator.SetIKRotationWeight(goal, weight);
            // Both weights are written first, so a zero weight also releases a foot that was
            // pinned on an earlier call.
            if (weight <= 0f) return;
            _animator.SetIKPosition(goal, pos);
            _animator.SetIKRotation(goal, rot);
        }

        private void Apply(AvatarIKGoal goal, AvatarIKHint hint)
        {
            if (Source == null || !Source.TryGetHandGoal(goal,
                out var pos, out var rot, out var hintPos, out var pw, out var rw, out var hw))
            {
                // 受け取った IK 目標が無ければ明示的に重みを 0 に戻す
                _animator.SetIKPositionWeight(goal, 0f);
                _animator.SetIKRotationWeight(goal, 0f);
                _animator.SetIKHintPositionWeight(hint, 0f);
                return;
            }
            // 指定された重みを 0..1 に収めてそのまま置く
            if (pw < 0f) pw = 0f; else if (pw > 1f) pw = 1f;
            if (rw < 0f) rw = 0f; else if (rw > 1f) rw = 1f;
            if (hw < 0f) hw = 0f; else if (hw > 1f) hw = 1f;
            _animator.SetIKPositionWeight(goal, pw);
            _animator.SetIKRotationWeight(goal, rw);
            _animator.SetIKHintPositionWeight(hint, hw);
            // Targets are written only for channels with a positive weight.
            if (pw > 0f) _animator.SetIKPosition(goal, pos);
            if (rw > 0f) _animator.SetIKRotation(goal, rot);
            if (hw > 0f) _animator.SetIKHintPosition(hint, hintPos);
        }

        private void LateUpdate()
        {
            if (_warned || _frames > 0 || Source == null) return;
            // The check runs once every 120 frames, so the warning appears at the first such frame
            // after the callback has failed to run.
            if (Time.frameCount % 120 != 0) return;
            // 持ち手の IK が貼り付かないときは、付いているアニメーターの IK パスを通していない。
            // 原因をここで出力に出す
            _warned = true;
            Debug.LogWarning("[Prop] OnAnimatorIK が呼ばれていない。PlayerAnimator のレイヤーで " 
                + "IK Pass が無効になっている。メニュー App/Animation/刀の握りポーズを組み込む を実行すること");
        }
    }
}
