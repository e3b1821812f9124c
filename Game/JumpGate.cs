/*
 * Tracks jump timing: Tick advances the time since the player was grounded and since the last jump
 * press. TryConsumeJump accepts a buffered press only within coyote time. ShouldCutJump reports a
 * release during ascent once per jump. _airborneSinceJump blocks a second consume until the player
 * has been grounded again, and the queries read the state Tick last wrote.
 */
namespace App.Game
{
    /// <summary>
    /// コヨーテタイムとジャンプ先行入力、ボタンを離したときのジャンプ打ち切り。
    /// </summary>
    public struct JumpGate
    {
        private float _timeSinceGrounded;
        private float _timeSinceJumpInput;
        private bool _jumpInputPending;
        private bool _jumpHeld;
        private bool _cutApplied;
        private bool _airborneSinceJump;

        public void Tick(float deltaTime, bool grounded, bool jumpPressed, bool jumpHeld)
        {
            // Held at zero while grounded and grows every airborne frame.
            _timeSinceGrounded = grounded ? 0f : _timeSinceGrounded + deltaTime;
            if (grounded) _airborneSinceJump = true;

            if (jumpPressed)
            {
                _jumpInputPending = true;
                _timeSinceJumpInput = 0f;
            }
            else
            {
                _timeSinceJumpInput += deltaTime;
            }

            _jumpHeld = jumpHeld;
        }

        /// <summary>先行入力とコヨーテタイムの範囲内ならジャンプを消費して true。</summary>
        public bool TryConsumeJump(PlayerTuning t)
        {
            if (!_jumpInputPending) return false;
            // With a buffer of 0.1, a press still pending 0.12 later is discarded for good.
            if (_timeSinceJumpInput > t.jumpBufferTime)
            {
                _jumpInputPending = false;
                return false;
            }
            // Outside coyote time the press stays pending, so landing within the buffer still
            // fires the jump.
            if (_timeSinceGrounded > t.coyoteTime) return false;
            if (!_airborneSinceJump) return false;

            _jumpInputPending = false;
            _airborneSinceJump = false;
            _cutApplied = false;
            // MaxValue keeps the coyote check failing until Tick sees ground again.
            _timeSinceGrounded = float.MaxValue;
            return true;
        }

        /// <summary>上昇中にボタンが離されたとき、一度だけ true。</summary>
        public bool ShouldCutJump(float verticalVelocity)
        {
            // Only while rising with the button up; later calls return false until a new jump
            // clears _cutApplied.
            if (_cutApplied || _jumpHeld || verticalVelocity <= 0f) return false;
            _cutApplied = true;
            return true;
        }

        public void Reset()
        {
            // MaxValue ensures no press or ground contact from before the reset can trigger a
            // jump.
            _timeSinceGrounded = float.MaxValue;
            _timeSinceJumpInput = float.MaxValue;
            _jumpInputPending = false;
            _jumpHeld = false;
            _cutApplied = true;   // 跳んでいない＝打ち切るジャンプは無い（投げの上昇を切らない）
            _airborneSinceJump = true;
        }
    }
}
