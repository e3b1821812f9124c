/*
 * Animates a VRM 1.0 avatar's blinking and gaze. Bind creates a LookAtTarget GameObject, points
 * the instance's look-at at it and schedules the first blink; Unbind clears the instance's target
 * and destroys that object. Tick advances an internal clock even while unbound, then runs the
 * blink cycle and eases the gaze target. The blink cycle uses _blinkElapsed of -1 for waiting and
 * otherwise seconds into the close, hold and open curve of WeightAt. The gaze target moves toward
 * the cursor when it is near the head, or else toward a point in front of the head.
 */
using System;
using UnityEngine;
using UniVRM10;

namespace App.Game
{
    /// <summary>
    /// VRM の表情とまなざしを制御する。
    ///
    /// 【まばたき】ランダムな間隔でまぶた（ExpressionKey.Blink）を開閉させる。ときどき続けて
    /// もう一度まばたきする。
    ///
    /// 【視線追従】頭の前に置いたターゲットを VRM の視線の宛先にし、マウスカーソルが近いときは
    /// カーソルのワールド座標へなめらかに寄せる。
    /// </summary>
    public sealed class AvatarExpression
    {
        /// <summary>視線のターゲットを頭からどれだけ手前に置くか。</summary>
        const float CursorDepth = 2f;

        /// <summary>
        /// Drives both the blink intervals and the double-blink roll.
        /// </summary>
        readonly System.Random _rng;
        Vrm10Instance _instance;
        Transform _lookTarget;
        Transform _head;
        /// <summary>
        /// Clock built by summing deltaTime; all blink scheduling is measured against it.
        /// </summary>
        float _now;
        float _nextBlinkAt;
        /// <summary>
        /// Count of follow-up blinks still owed after the current one.
        /// </summary>
        int _blinkQueued;

        public float BlinkWeight { get; private set; }
        public bool IsBound => _instance != null;
        // 次のまばたきまでの残り時間。
        public float SecondsToNextBlink => Math.Max(0f, _nextBlinkAt - _now);

        /// <summary>
        /// With the defaults, one blink lasts 0.055 + 0.03 + 0.085 = 0.17 s.
        /// </summary>
        public float CloseSeconds = 0.055f;    // まぶたが閉じきるまで
        public float HoldSeconds = 0.03f;      // 閉じたまま
        public float OpenSeconds = 0.085f;      // 開き切るまで
        /// <summary>まばたきの間隔の範囲（秒）。</summary>
        public float MinInterval = 2.0f;
        public float MaxInterval = 6.5f;
        /// <summary>
        /// Chance that a fresh blink is followed by one more.
        /// </summary>
        public float DoubleBlinkChance = 0.18f;
        public bool BlinkEnabled = true;
        public bool LookAtCursorEnabled = true;
        /// <summary>カーソルを追う頭からの距離の上限。</summary>
        public float LookAtRangeUnits = 4f;
        /// <summary>視線のターゲットを寄せる速さ。</summary>
        public float LookAtLerp = 8f;

        /// <summary>
        /// -1 means no blink in progress; 0 or more is the seconds since the current blink began.
        /// </summary>
        float _blinkElapsed = -1f;

        /// <param name="seed">0 ならばらつきの出る初期値。テストは固定の値を入れる。</param>
        public AvatarExpression(int seed = 0)
        {
            // Seed 0 uses the time-seeded Random; any other seed gives a repeatable blink
            // sequence.
            _rng = seed == 0 ? new System.Random() : new System.Random(seed);
        }

        /// <summary>
        /// VRM の Vrm10Instance を受け取り、視線追従のターゲットをバインドする。
        /// </summary>
        public void Bind(Vrm10Instance instance)
        {
            // 前の Bind の後始末をしてから張り替える。
            Unbind();

            // A null instance stays unbound, because Unbind has already cleared everything.
            _instance = instance;
            if (_instance == null)
            {
                return;
            }

            var animator = _instance.GetComponent<Animator>();
            // The head is taken only from humanoid rigs. Without it, the target sits at the origin
            // and cursor following is off.
            _head = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;

            var targetObj = new GameObject("LookAtTarget");
            _lookTarget = targetObj.transform;
            // Placed in front of the head before the VRM is pointed at it, so the gaze does not
            // start from the origin.
            _lookTarget.position = LookForwardPoint();

            _instance.LookAtTargetType = VRM10ObjectLookAt.LookAtTargetTypes.SpecifiedTransform;
            _instance.LookAtTarget = _lookTarget;

            // The first blink comes a random 2–6.5 s (with defaults) after binding.
            _nextBlinkAt = _now + NextInterval();

            Debug.Log("[Face] bound. まばたき=" + (BlinkEnabled ? "有効" : "無効") + " "
                      + $"視線追従={(LookAtCursorEnabled ? "有効" : "無効")} head={_head != null}");
        }

        public void Unbind()
        {
            // 生きた VRM からは視線のターゲットとまばたきを外し、作ったターゲットは片付ける。
            if (_instance != null)
            {
                _instance.LookAtTarget = null;
                SetBlink(0f);
            }
            if (_lookTarget != null)
            {
                UnityEngine.Object.Destroy(_lookTarget.gameObject);
            }
            _lookTarget = null;
            _instance = null;
            _head = null;
            _blinkElapsed = -1f;
            _blinkQueued = 0;
            BlinkWeight = 0f;
        }

        /// <summary>
        /// 毎フレーム呼ぶ。まばたき・視線追従を進める。
        /// </summary>
        public void Tick(float deltaTime, Vector2? cursorWorld)
        {
            // The clock advances even when unbound, so SecondsToNextBlink keeps counting down.
            _now += deltaTime;
            if (_instance == null)
            {
                return;
            }

            TickBlink(deltaTime);
            TickLookAt(deltaTime, cursorWorld);
        }

        void TickBlink(float deltaTime)
        {
            // Disabling blinks forces the eyes open and abandons a blink in progress; a queued
            // follow-up blink stays owed.
            if (!BlinkEnabled)
            {
                if (BlinkWeight > 0f) SetBlink(0f);
                _blinkElapsed = -1f;
                return;
            }

            if (_blinkElapsed < 0f)
            {
                if (_now < _nextBlinkAt) return;
                // A blink that pays off a queued one never rolls again, so at most two blinks come
                // in a row.
                _blinkElapsed = 0f;
                if (_blinkQueued > 0) _blinkQueued--;
                else if (_rng.NextDouble() < DoubleBlinkChance) _blinkQueued = 1;
            }
            else
            {
                _blinkElapsed += deltaTime;
            }

            // On the starting frame elapsed is 0, so the weight is still 0 and closing begins on
            // the next frame.
            SetBlink(WeightAt(_blinkElapsed));
            float duration = CloseSeconds + HoldSeconds + OpenSeconds;
            if (_blinkElapsed < duration) return;

            // The blink is over: eyes are forced fully open before the next one is scheduled.
            _blinkElapsed = -1f;
            SetBlink(0f);
            if (_blinkQueued > 0)
            {
                // 続けてもう一度まばたきするまでの短い間。
                // The second blink of a pair starts 0.12 s after the first ends, instead of after
                // a random interval.
                _nextBlinkAt = _now + 0.12f;
                return;
            }
            // A new random interval is drawn only after a single blink or the second of a pair.
            _nextBlinkAt = _now + NextInterval();
        }

        /// <summary>まばたき開始からの経過時間 t でのまぶたの閉じ具合（0〜1）。</summary>
        public float WeightAt(float t)
        {
            // With defaults, t = 0.0275 gives 0.5 while closing, 0.07 is in the hold (1), 0.1275
            // gives 0.5 while opening, and 0.17 or more gives 0. The 1e-4 floor avoids dividing by
            // a zero duration.
            if (t <= 0f) return 0f;
            if (t < CloseSeconds) return Mathf.Clamp01(t / Mathf.Max(1e-4f, CloseSeconds));
            t -= CloseSeconds;
            if (t < HoldSeconds) return 1f;
            t -= HoldSeconds;
            if (t < OpenSeconds) return 1f - Mathf.Clamp01(t / Mathf.Max(1e-4f, OpenSeconds));
            return 0f;
        }

        void SetBlink(float w)
        {
            // BlinkWeight tracks the value even when the VRM has no expression runtime to receive
            // it.
            BlinkWeight = w;
            var runtime = _instance != null ? _instance.Runtime : null;
            if (runtime?.Expression == null)
            {
                return;
            }

            runtime.Expression.SetWeight(ExpressionKey.Blink, w);
        }

        float NextInterval()
        {
            // Uniform in [MinInterval, MaxInterval).
            return MinInterval + (float)_rng.NextDouble() * (MaxInterval - MinInterval);
        }

        void TickLookAt(float deltaTime, Vector2? cursorWorld)
        {
            if (_lookTarget == null)
            {
                return;
            }

            Vector3 goal = LookForwardPoint();
            if (LookAtCursorEnabled && cursorWorld.HasValue && _head != null)
            {
                Vector2 cursor = cursorWorld.Value;
                // The distance is measured in the XY plane only, because the head position is
                // converted to a Vector2.
                if (Vector2.Distance(cursor, _head.position) <= LookAtRangeUnits)
                {
                    // Keeps the cursor's x and y but stays CursorDepth in front of the head in z,
                    // so the eyes do not aim into the head's own plane.
                    goal = new Vector3(cursor.x, cursor.y, _head.position.z - CursorDepth);
                }
            }

            // Frame-rate-independent easing. At 60 fps with LookAtLerp 8, each frame closes about
            // 12.5% of the remaining gap (1 − e^(−8/60)).
            _lookTarget.position = Vector3.Lerp(_lookTarget.position, goal, 1f - Mathf.Exp(-LookAtLerp * deltaTime));
        }

        /// <summary>
        /// カーソルを追っていないときの目標（頭の真正面）。頭が無ければ原点。
        /// </summary>
        Vector3 LookForwardPoint()
        {
            if (_head == null)
            {
                return Vector3.zero;
            }

            // 目標を頭の真正面に置く。
            return _head.position + new Vector3(0f, 0f, -CursorDepth);
        }
    }
}
