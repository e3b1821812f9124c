/*
 * Drives a Rigidbody2D player from per-frame input: FeedInput stores move and jump state,
 * FixedUpdate turns it into velocity using PlayerTuning and a JumpGate, and Update turns the child
 * avatar toward the facing direction and eases its seat offset. Grounding is a thin downward
 * BoxCast against the Platform and Floor layers. While grabbed, the body is Kinematic and follows
 * a dragged target through MovePosition, and the smoothed drag speed becomes the throw velocity on
 * release. Body scale resizes the capsule and avatar offset rather than the transform, and each
 * physics step ends by clamping X and checking the kill zone.
 */
using System;
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// Rigidbody2D プレイヤーの移動と接地判定。
    ///
    /// - 通常は Dynamic。掴んで運ぶ間（<see cref="BeginGrab"/>）だけ Kinematic にして MovePosition で追従させる。
    /// - 壁に押し付けたときに引っかからないよう、カプセルの摩擦は 0 にする。
    /// </summary>
    [RequireComponent(typeof(Rigidbody2D))]
    public sealed class PlayerController : MonoBehaviour
    {
        /// <summary>
        /// FixedUpdate does nothing while this is null, so movement, grounding and the kill zone
        /// all stop.
        /// </summary>
        [SerializeField] private PlayerTuning _tuning;
        [SerializeField] private Transform _avatarRoot;
        [Tooltip("左右反転の補間速度（度/秒）")]
        [SerializeField] private float _turnSpeedDeg = 720f;

        [Tooltip("しぐさで向きを変えるのにかける秒数。角度によらずこの時間で回る。Idle_Turn クリップの長さ (1.100 秒) と揃えること")]
        [SerializeField] private float _fidgetTurnSeconds = 1.10f;

        /// <summary>
        /// FloorTopY and HalfWidth are kill-zone inputs; HalfWidth starts at float.MaxValue, so the
        /// sideways kill test cannot fire until it is set.
        /// </summary>
        public float FloorTopY { get; set; }
        public float HalfWidth { get; set; } = float.MaxValue;
        /// <summary>ワールド X の下限。-inf で無効。</summary>
        public float MinX { get; set; } = float.NegativeInfinity;
        /// <summary>ワールド X の上限。+inf で無効。</summary>
        public float MaxX { get; set; } = float.PositiveInfinity;
        public bool IsGrounded { get; private set; }
        /// <summary>最後に接地した Time.time。</summary>
        public float LastLandedTime { get; private set; } = float.NegativeInfinity;
        public int Facing => _facing > 0 ? 1 : -1;
        /// <summary>掴んで運んでいる最中。物理演算を Kinematic に切り替え、ドラッグを追従する。</summary>
        public bool IsGrabbed { get; private set; }

        private Rigidbody2D _rb;
        private CapsuleCollider2D _capsule;
        private JumpGate _jump;
        private int _groundMask;
        private float _facing = 1f;
        /// <summary>
        /// Recomputed each time FacingOverrideYaw is set to a value, so every override turn
        /// finishes in about _fidgetTurnSeconds.
        /// </summary>
        private float _facingTurnSpeed = 180f;   // FacingOverrideYaw を目標にしたとき avatarRoot.localEuler.y がどの速度で回るか

        // -- ボディサイズ -------------------------------------------------
        private float _bodyScale = 1f;
        private Vector2 _capsuleSize0;   // Awake で取った BodyScale = 1 のときのサイズ
        private Vector2 _capsuleOffset0;
        private Vector3 _avatarRootLocal0;
        /// <summary>
        /// False until Awake captures the base sizes; before that ApplyBodyScale does nothing, so a
        /// BodyScale set early is only stored and then applied from Awake.
        /// </summary>
        private bool _capsuleBaseCaptured;

        public float BodyScale
        {
            get => _bodyScale;
            set
            {
                // Scales are kept in 0.1 to 20; e.g. 0 becomes 0.1 and 50 becomes 20.
                var clamped = Mathf.Clamp(value, 0.1f, 20f);
                if (Mathf.Approximately(clamped, _bodyScale)) return;
                // カプセル半高の増減分だけ位置を上下させ、床へのめり込みを防ぐ
                float oldHalfH = CapsuleHalfHeight;
                _bodyScale = clamped;
                ApplyBodyScale();
                if (_rb != null)
                {
                    // With a zero capsule offset, going from scale 1 to 2 raises half height from
                    // 0.8 to 1.6, so the body moves up 0.8 and its bottom stays on the floor;
                    // SyncTransforms lets physics queries see the move at once.
                    _rb.position = _rb.position + new Vector2(0f, CapsuleHalfHeight - oldHalfH);
                    Physics2D.SyncTransforms();
                }
            }
        }

        private void ApplyBodyScale()
        {
            if (_capsule == null || !_capsuleBaseCaptured) return;
            // transform のスケールは使わず、カプセルのサイズとオフセットを直接スケールする。
            _capsule.size = _capsuleSize0 * _bodyScale;
            _capsule.offset = _capsuleOffset0 * _bodyScale;
            // アバターの位置も同じ倍率で合わせる。
            ApplyAvatarRootPosition();
        }

        private void ApplyAvatarRootPosition()
        {
            if (_avatarRoot == null || _avatarRoot == transform) return;
            // The seat offset is added after scaling, so it is not multiplied by body scale.
            _avatarRoot.localPosition = _avatarRootLocal0 * _bodyScale + new Vector3(0f, _seatOffset, 0f);
        }

        /// <summary>
        /// しぐさ用のシートオフセット (u)。avatarRoot をこの分だけ上下にずらす。
        /// 値は目標値として保持し、<see cref="Update"/> で <see cref="SeatMoveSeconds"/> かけて追従する。
        /// </summary>
        public float SeatOffset
        {
            get => _seatOffsetTarget;
            set
            {
                if (Mathf.Approximately(_seatOffsetTarget, value)) return;
                _seatOffsetTarget = value;
                // Speed is set so the remaining gap closes in SeatMoveSeconds: from 0 to 0.35
                // gives 1 u/s.
                _seatSpeed = Mathf.Abs(value - _seatOffset) / SeatMoveSeconds;
            }
        }

        /// <summary>シートオフセットの移動にかける時間 (s)。</summary>
        public const float SeatMoveSeconds = 0.35f;

        /// <summary>avatarRoot の現在の yaw（度）。avatarRoot が無ければ 0。</summary>
        public float AvatarYaw => _avatarRoot != null ? _avatarRoot.localEulerAngles.y : 0f;

        /// <summary>avatarRoot の向き（yaw、度）を強制する。null で移動方向に従う向きに戻す。</summary>
        public float? FacingOverrideYaw
        {
            get => _facingOverride;
            set
            {
                // Setting the same value again returns here and does not restart the turn speed.
                if (_facingOverride == value) return;
                _facingOverride = value;
                // 角度によらず _fidgetTurnSeconds で回り切るよう旋回速度を決める
                if (value.HasValue && _avatarRoot != null)
                {
                    float delta = Mathf.Abs(Mathf.DeltaAngle(_avatarRoot.localEulerAngles.y, value.Value));
                    // Example: yaw 90 to target -90 is a 180-degree gap, giving about 163.6 deg/s
                    // over 1.1 s; the 0.05 s floor keeps the divisor from reaching zero.
                    _facingTurnSpeed = delta / Mathf.Max(0.05f, _fidgetTurnSeconds);
                }
            }
        }
        private float? _facingOverride;

        /// <summary>avatarRoot の yaw が目標の向きに揃ったか（差 1 度未満）。</summary>
        public bool IsFacingSettled
        {
            get
            {
                if (_avatarRoot == null) return true;
                // Yaw 90 faces right and -90 faces left, the same targets Update uses.
                float target = _facingOverride ?? (_facing > 0 ? 90f : -90f);
                return Mathf.Abs(Mathf.DeltaAngle(_avatarRoot.localEulerAngles.y, target)) < 1f;
            }
        }

        /// <summary>Rigidbody の速度。Rigidbody が無ければ 0。</summary>
        public Vector2 Velocity => _rb != null ? _rb.linearVelocity : Vector2.zero;

        /// <summary>カプセルの高さの半分 (u)。カプセルが無いときは 0.8。</summary>
        public float CapsuleHalfHeight => _capsule != null ? _capsule.size.y * 0.5f : 0.8f;

        /// <summary>カプセルの幅の半分 (u)。カプセルが無いときは 0.25。</summary>
        public float CapsuleHalfWidth => _capsule != null ? _capsule.size.x * 0.5f : 0.25f;

        /// <summary>足元（カプセル下端中央）のワールド座標。</summary>
        public Vector2 FeetWorld => _capsule != null
            ? (Vector2)transform.position + _capsule.offset + new Vector2(0f, -CapsuleHalfHeight)
            : (Vector2)transform.position;

        /// <summary>
        /// Raised from CheckKillZone on every fixed step while the body is outside the zone, not
        /// just once.
        /// </summary>
        public event Action FellOutOfWorld;

        public PlayerTuning Tuning => _tuning;

        // ============================== 初期化 ==============================

        private void Awake()
        {
            _rb = GetComponent<Rigidbody2D>();
            // Forced to Dynamic whatever the inspector says; only grabbing switches it to
            // Kinematic.
            _rb.bodyType = RigidbodyType2D.Dynamic;
            _rb.freezeRotation = true;
            // 高速落下でのすり抜けを防ぐ
            _rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            // Interpolation smooths the rendered position between fixed steps.
            _rb.interpolation = RigidbodyInterpolation2D.Interpolate;

            // 垂直カプセル: 幅 0.5u = 50px、身長 1.6u = 160px。
            _capsule = GetComponent<CapsuleCollider2D>();
            // An existing capsule keeps its authored size; the 0.5 by 1.6 default is used only
            // when none is present.
            if (_capsule == null)
            {
                _capsule = gameObject.AddComponent<CapsuleCollider2D>();
                _capsule.direction = CapsuleDirection2D.Vertical;
                _capsule.size = new Vector2(0.5f, 1.6f);
            }
            // A zero-friction material is created and assigned on every Awake, replacing whatever
            // material was set before.
            _capsule.sharedMaterial = new PhysicsMaterial2D("PlayerZeroFriction")
            {
                friction = 0f,
                bounciness = 0f,
            };

            var playerLayer = LayerMask.NameToLayer("Player");
            // NameToLayer returns -1 when the layer does not exist, in which case the object's
            // layer is left as it was.
            if (playerLayer >= 0) gameObject.layer = playerLayer;

            // avatarRoot が自分自身だと向きの回転で 2D コライダーが潰れる
            if (_avatarRoot == transform)
            {
                Debug.LogError("[Player] _avatarRoot が自分自身に設定されている。回転で 2D コライダーが潰れるため、子の AvatarRoot を指定すること。今回は回転を無効化する");
                _avatarRoot = null;
            }
            // The same Platform and Floor layers PlatformColliderManager gives to top lines and
            // floors; the Wall layer is left out, so walls never count as ground.
            _groundMask = LayerMask.GetMask("Platform", "Floor");
            _capsuleSize0 = _capsule.size;
            _capsuleOffset0 = _capsule.offset;
            _avatarRootLocal0 = (_avatarRoot != null && _avatarRoot != transform) ? _avatarRoot.localPosition : Vector3.zero;
            // Set before ApplyBodyScale so any scale assigned before Awake is applied now.
            _capsuleBaseCaptured = true;
            ApplyBodyScale();
            _jump.Reset();

            VerifyColliderIsUsable();

            Debug.Log($"[Player] layer={LayerMask.LayerToName(gameObject.layer)} " +
                      $"capsule={_capsule.size} " +
                      $"bounds={_capsule.bounds.size} rb={_rb.bodyType}/{_rb.collisionDetectionMode}");
        }

        // ============================== 外部からの設定 ==============================

        public void SetTuning(PlayerTuning t) => _tuning = t;
        /// <summary>
        /// Before Awake this only stores the transform, and Awake does the check; afterwards the
        /// base position is taken again from the new root's current localPosition.
        /// </summary>
        public void SetAvatarRoot(Transform t)
        {
            _avatarRoot = t;
            // Awake が済んだ後に渡されたら、Awake と同じく自分自身は外し、基準位置を取り直す
            if (!_capsuleBaseCaptured) return;
            if (_avatarRoot == transform)
            {
                Debug.LogError("[Player] _avatarRoot が自分自身に設定されている。回転で 2D コライダーが潰れるため、子の AvatarRoot を指定すること。今回は回転を無効化する");
                _avatarRoot = null;
            }
            _avatarRootLocal0 = _avatarRoot != null ? _avatarRoot.localPosition : Vector3.zero;
        }

        /// <summary>毎フレームの入力を受け取る。実際の反映は固定ステップ側で行う。</summary>
        public void FeedInput(float moveX, bool jumpDown, bool jumpHeld)
        {
            // Overwritten on every call; Update also reads it to decide facing.
            _moveX = moveX;
            // Update と FixedUpdate の間で押下を取りこぼさないよう、立てたままにしておく。
            if (jumpDown) _jumpPressedLatch = true;
            _jumpHeld = jumpHeld;
        }

        // ============================== 入力 ==============================

        private float _moveX;
        private bool _jumpPressedLatch;
        private bool _jumpHeld;

        // ============================== 掴んで運ぶ ==============================

        private Vector2 _grabTarget;
        private Vector2 _grabVelocity;
        private Vector2 _grabPrev;

        // シートオフセット（avatarRoot の上下ずらし）
        //   _seatOffset：現在値 (u)
        //   _seatOffsetTarget：目標値
        //   _seatSpeed：追従速度 (u/秒)
        private float _seatOffset;
        private float _seatOffsetTarget;
        private float _seatSpeed;

        /// <summary>掴んでいる間の投げ速度推定の平滑化係数。</summary>
        private const float ThrowSmoothing = 0.35f;

        /// <summary>掴んでいる間の目標位置を更新する。</summary>
        public void UpdateGrab(Vector2 worldPosition)
        {
            // Calls made while not grabbed are ignored.
            if (!IsGrabbed) return;
            _grabTarget = worldPosition;
        }

        /// <summary>掴んで運び始める。Kinematic に切り替え、入力とジャンプ状態を捨てる。</summary>
        public void BeginGrab(Vector2 worldPosition)
        {
            if (IsGrabbed) return;
            IsGrabbed = true;
            _grabTarget = worldPosition;
            // Taking _grabPrev from the body means the first step measures the jump from the body
            // to the drag point.
            _grabPrev = _rb.position;
            _grabVelocity = Vector2.zero;
            _rb.linearVelocity = Vector2.zero;
            // Kinematic so gravity and collisions stop moving the body while MovePosition drives
            // it.
            _rb.bodyType = RigidbodyType2D.Kinematic;
            // 掴む前の入力を持ち越さない
            _moveX = 0f;
            _jumpPressedLatch = false;
            _jumpHeld = false;
            _jump.Reset();
            IsGrounded = false;
        }

        /// <summary>離す。Dynamic に戻し、運んでいた速度（上限 <see cref="MaxThrowSpeed"/>）で投げる。</summary>
        public void EndGrab()
        {
            if (!IsGrabbed) return;
            IsGrabbed = false;
            // Dynamic に戻してから速度を与える
            _rb.bodyType = RigidbodyType2D.Dynamic;
            // The throw is capped in length, not per axis: a grab velocity of (30, 0) leaves as
            // (18, 0).
            _rb.linearVelocity = Vector2.ClampMagnitude(_grabVelocity, MaxThrowSpeed);
            _grabVelocity = Vector2.zero;
        }

        /// <summary>離したときの投げ速度の上限 (u/s)。</summary>
        public float MaxThrowSpeed = 18f;

        /// <summary>
        /// Order each step: ground check, jump-gate tick, clear the latch, horizontal speed, jump
        /// or cut, gravity scale, fall cap, write velocity, clamp X, then kill zone.
        /// </summary>
        private void FixedUpdate()
        {
            if (_tuning == null) return;
            float dt = Time.fixedDeltaTime;

            // 掴んでいる間はドラッグ位置へ MovePosition し、移動量から投げ速度を推定する
            if (IsGrabbed)
            {
                // Example: dt 0.02 and a drag of 0.1 u give 5 u/s measured; lerping from 0 by 0.35
                // gives 1.75 u/s.
                Vector2 measured = (_grabTarget - _grabPrev) / Mathf.Max(dt, 1e-5f);
                _grabVelocity = Vector2.Lerp(_grabVelocity, measured, ThrowSmoothing);
                _grabPrev = _grabTarget;
                _rb.MovePosition(_grabTarget);
                // Kept false while grabbed, so touching down after release counts as a new landing
                // for LastLandedTime.
                IsGrounded = false;
                return;
            }

            bool wasGrounded = IsGrounded;
            IsGrounded = CheckGrounded();
            // LastLandedTime only changes on the step grounding goes from false to true.
            if (IsGrounded && !wasGrounded) LastLandedTime = Time.time;

            _jump.Tick(dt, IsGrounded, _jumpPressedLatch, _jumpHeld);
            // Cleared after the tick has seen it, so one press counts in exactly one fixed step.
            _jumpPressedLatch = false;

            Vector2 v = _rb.linearVelocity;

            // ---- 左右移動（Rigidbody2D）----
            float targetVx = _moveX * _tuning.moveSpeed;
            // Deceleration applies whenever the target speed is near zero, i.e. no input.
            float accel = Mathf.Abs(targetVx) > 0.01f ? _tuning.acceleration : _tuning.deceleration;
            if (!IsGrounded) accel *= _tuning.airControlFactor;
            // Example: target 6 u/s, acceleration 40 and dt 0.02 change speed by 0.8 per step on
            // the ground, or 0.48 in the air with factor 0.6.
            v.x = Mathf.MoveTowards(v.x, targetVx, accel * dt);

            // ---- ジャンプ ----
            if (_jump.TryConsumeJump(_tuning))
            {
                // A jump sets upward speed outright; the cut is only checked on steps where no
                // jump fired.
                v.y = _tuning.jumpVelocity;
            }
            else if (_jump.ShouldCutJump(v.y))
            {
                v.y *= _tuning.jumpCutMultiplier;
            }

            // ---- 重力 ----
            _rb.gravityScale = v.y > 0f ? _tuning.gravityScaleUp : _tuning.gravityScaleDown;

            // Only the downward speed is capped; upward speed is left alone.
            if (v.y < -_tuning.maxFallSpeed) v.y = -_tuning.maxFallSpeed;

            _rb.linearVelocity = v;

            // ワールド X の範囲に収める
            ApplyWorldXLimit();

            // Runs after the X clamp, so the sideways kill test sees the clamped position.
            CheckKillZone();
        }

        // ============================== アバター向き ==============================

        private void Update()
        {
            // Without an avatar root the whole method is skipped, including seat-offset easing.
            if (_avatarRoot == null) return;

            // シートオフセットを目標値へ追従させる
            if (!Mathf.Approximately(_seatOffset, _seatOffsetTarget))
            {
                // The 0.01 u/s floor keeps the offset moving even when _seatSpeed was computed as
                // zero.
                _seatOffset = Mathf.MoveTowards(_seatOffset, _seatOffsetTarget, Mathf.Max(0.01f, _seatSpeed) * Time.deltaTime);
                ApplyAvatarRootPosition();
            }

            // 移動入力があれば向きを更新し、強制向きは解除する
            if (Mathf.Abs(_moveX) > 0.01f)
            {
                _facing = Mathf.Sign(_moveX);
                // Goes through the property, so an override is dropped as soon as there is
                // movement input.
                FacingOverrideYaw = null;
            }

            bool overridden = _facingOverride.HasValue;
            float targetYaw = _facingOverride ?? (_facing > 0f ? 90f : -90f);
            float turnSpeed = overridden ? _facingTurnSpeed : _turnSpeedDeg;
            Vector3 euler = _avatarRoot.localEulerAngles;
            // MoveTowardsAngle turns the shorter way round and never overshoots the target.
            euler.y = Mathf.MoveTowardsAngle(euler.y, targetYaw, turnSpeed * Time.deltaTime);
            _avatarRoot.localEulerAngles = euler;
        }

        // ============================== 接地判定 ==============================

        private bool CheckGrounded()
        {
            if (_capsule == null) return false;

            // カプセル下端のすぐ下を薄い箱でキャストする
            Bounds b = _capsule.bounds;
            // Example: a capsule 0.5 wide with ratio 0.9 casts a box 0.45 wide and 0.02 tall,
            // starting 0.01 above the capsule bottom.
            var size = new Vector2(b.size.x * _tuning.groundCheckWidthRatio, 0.02f);
            RaycastHit2D hit = Physics2D.BoxCast(
                new Vector2(b.center.x, b.min.y + 0.01f), size, 0f,
                Vector2.down, _tuning.groundCheckDistance, _groundMask);

            if (hit.collider == null) return false;
            // 急斜面や壁の側面は接地とみなさない
            if (hit.normal.y <= 0.5f) return false;  // cos(60°) ≒ 0.5

            // 上昇中（ジャンプ直後）は接地扱いにしない
            if (_rb.linearVelocity.y > 0.01f) return false;

            return true;
        }

        /// <summary>rb の位置をワールド X の範囲に収め、範囲の外へ向かう速度を捨てる。</summary>
        private void ApplyWorldXLimit()
        {
            Vector2 pos = _rb.position;
            float x = ClampX(pos.x, CapsuleHalfWidth, MinX, MaxX);
            // Exact comparison: when the body is already inside the range nothing is written.
            if (x == pos.x) return;
            _rb.position = new Vector2(x, pos.y);
            Vector2 v = _rb.linearVelocity;
            // Only velocity pointing further out of range is cleared; speed back toward the inside
            // is kept.
            if ((x > pos.x && v.x < 0f) || (x < pos.x && v.x > 0f))
                _rb.linearVelocity = new Vector2(0f, v.y);
        }

        /// <summary>
        /// ワールド X をプレイヤー半幅ぶん内側の範囲に収める。
        /// 範囲が半幅の 2 倍より狭いときは中央に寄せる（純粋）。
        /// </summary>
        public static float ClampX(float x, float halfWidth, float minX, float maxX)
        {
            float lo = minX + halfWidth;
            float hi = maxX - halfWidth;
            // Example: minX 0, maxX 0.4 and half width 0.25 give lo 0.25 above hi 0.15, so the
            // result is the centre, 0.2.
            if (lo > hi) return (minX + maxX) * 0.5f;
            return Mathf.Clamp(x, lo, hi);
        }

        /// <summary>コライダーが潰れていないか確かめる。X/Y 軸回転やスケール 0 だと 2D コライダーの大きさが 0 になる</summary>
        private void VerifyColliderIsUsable()
        {
            Bounds b = _capsule.bounds;
            // Both extents must be above 0.0001 u for the collider to count as usable.
            if (b.size.x > 0.0001f && b.size.y > 0.0001f) return;

            Debug.LogError(
                $"[Player] コライダーが潰れている: size={_capsule.size} bounds={b.size} " +
                $"lossyScale={transform.lossyScale} rotation={transform.rotation.eulerAngles}。" +
                "2D コライダーが XY 平面から外れている可能性がある（Y/X 軸回転・scale 0）");
        }

        /// <summary>床より下、または画面外に出たら <see cref="FellOutOfWorld"/> を通知する（kill zone）。</summary>
        private void CheckKillZone()
        {
            Vector2 pos = _rb.position;
            // Example: FloorTopY 0 and killZoneBelowFloor 3 trigger once the body is below y = -3.
            bool below = pos.y < FloorTopY - _tuning.killZoneBelowFloor;
            bool outside = Mathf.Abs(pos.x) > HalfWidth + _tuning.killZoneOutsideScreen;
            if (below || outside)
            {
                Debug.LogWarning($"[Player] kill zone: pos=({pos.x:F2},{pos.y:F2}) floorTopY={FloorTopY:F2} halfWidth={HalfWidth:F2}");
                FellOutOfWorld?.Invoke();
            }
        }

        /// <summary>指定位置へ押し出す。必要なら縦速度を 0 にする。</summary>
        public void PushOutTo(Vector2 worldPosition, bool zeroVerticalVelocity)
        {
            // Writes the body position directly, then syncs transforms so the next physics query
            // sees it.
            _rb.position = worldPosition;
            if (zeroVerticalVelocity)
                _rb.linearVelocity = new Vector2(_rb.linearVelocity.x, 0f);
            Physics2D.SyncTransforms();
        }

        /// <summary>指定位置へ瞬間移動し、速度と入力状態を捨てる。</summary>
        public void Teleport(Vector2 worldPosition)
        {
            // Clears velocity, input and jump state but leaves IsGrabbed and the body type
            // unchanged.
            _rb.position = worldPosition;
            _rb.linearVelocity = Vector2.zero;
            _moveX = 0f;
            _jumpPressedLatch = false;
            _jumpHeld = false;
            _jump.Reset();
            IsGrounded = false;
        }
    }
}
