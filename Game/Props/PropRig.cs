/*
 * Attaches a loaded prop (a blade, an optional holster, an optional projectile and an optional
 * bowstring) to a humanoid character and recomputes where each piece sits every frame. SetupAsync
 * loads the models under a "Props" child of the character, finds bones and animator layers, and
 * records reference bone rotations. The host then calls TickInput for stance input and Tick each
 * frame: Tick advances the swing, the draw progress and the grip layer, and then Apply places the
 * holster, blade, projectile and string. Every pose starts from the bone's current rotation
 * relative to its recorded reference, and is then blended with stance, swing-path and draw-arc
 * poses. TryGetHandGoal and TryGetBodyAdjust pass the same pose math to HandIkRelay and to the
 * body. Teardown zeroes the layers this class drove and destroys the objects it created.
 */
namespace App.Game.Props;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using App.Game.Settings;

/// <summary>
/// キャラの手に小道具を持たせ、腰に収納できるようにする。
///
/// 向きの決め方は VRMA と同じ — 各フレームで「手ボーンの現在の回転 × 握りの補正」
/// として求める。子オブジェクトの localRotation はアニメで上書きされるので使わない。
/// </summary>
public sealed class PropRig : IDisposable, HandIkRelay.IIkGoalSource
{
    /// <summary>
    /// Loads the prop models. Teardown disposes it.
    /// </summary>
    private readonly PropLoader _loader = new();
    /// <summary>
    /// Renderers of the blade model and, if present, the bowstring line. SetPropVisible enables or
    /// disables all of them together.
    /// </summary>
    private readonly List<Renderer> _propRenderers = new();
    private readonly List<Renderer> _projectileRenderers = new();
    /// <summary>
    /// The projectile model's transform, the bone it rides on while nocked, and that bone's
    /// reference rotation taken at setup.
    /// </summary>
    private Transform? _projectile;
    private Transform? _projectileBone;
    private Quaternion _projectileBoneRef = Quaternion.identity;
    /// <summary>
    /// Share of draw progress spent following the arc along the holster. The remaining 0.25 blends
    /// into the hand pose. Below this share the blade also reports no cutting edge.
    /// </summary>
    public const float ArcFraction = 0.75f;
    /// <summary>
    /// Animator layer names for the finger grip. The left name is used when the hold bone is
    /// LeftHand.
    /// </summary>
    public const string GripLayerName = "RightHandGrip";
    public const string LeftGripLayerName = "LeftHandGrip";
    /// <summary>
    /// The grip layer weight moves by deltaTime / 0.12 per frame, so a full fade takes 0.12 s.
    /// </summary>
    private const float GripFadeSeconds = 0.12f;
    /// <summary>
    /// The swing layer ramps in over the first 0.06 s after the swing start and out over the last
    /// 0.12 s of the action.
    /// </summary>
    private const float SwingFadeInSeconds = 0.06f;
    private const float SwingFadeOutSeconds = 0.12f;
    /// <summary>
    /// Width of the ramp that blends hand pose into swing-path pose at both ends of a swing, also
    /// used as the IK weight.
    /// </summary>
    private const float SwingBlendSeconds = 0.1f;
    /// <summary>
    /// Offset of the left hand from the right-hand grip along the blade's local up axis. Local up
    /// points to the tip, so a negative value places the left hand toward the pommel. It is scaled
    /// by the character's scale.
    /// </summary>
    private const float LeftGripOffsetY = -0.14f;
    /// <summary>
    /// Sideways distance of the elbow hint from the chest anchor. Its sign comes from the side
    /// argument of ElbowHint.
    /// </summary>
    private const float ElbowHintSide = 0.38f;
    /// <summary>
    /// Factor applied to every left-hand IK weight, so the left hand never gets more than 0.75.
    /// </summary>
    private const float LeftHandIkWeight = 0.75f;
    /// <summary>
    /// Flight state. _projectileFlyFrom is the release point, _projectilePrev is the last frame's
    /// position used for the wall raycast, and _projectileStruck hides the arrow after a hit until
    /// the next motion or stance toggle.
    /// </summary>
    private Vector3 _projectileFlyFrom;
    private bool _projectileFlying;
    private Vector3 _projectilePrev;
    private bool _projectileStruck;
    /// <summary>
    /// Mask for the "Wall" layer. A value of 0 means the layer does not exist, and then wall hits
    /// are skipped.
    /// </summary>
    private int _wallMask;
    private Transform? _propRoot;
    private Transform? _katana;
    private Transform? _saya;
    private Transform? _handBone;
    private Transform? _leftHandBone;
    private Transform? _hipBone;
    private Transform? _chestBone;
    private Transform? _charRoot;
    /// <summary>
    /// Bone rotations relative to the character root at setup time. Carry uses them to turn a
    /// bone's current rotation into character-root axes.
    /// </summary>
    private Quaternion _handRef = Quaternion.identity;
    private Quaternion _hipRef = Quaternion.identity;
    /// <summary>
    /// A layer index of -1 means the layer is missing or there is no controller. Every user checks
    /// for &gt;= 0 before touching the animator.
    /// </summary>
    private int _gripLayer = -1;
    private int _swingLayer = -1;
    private float _drawSeconds = 0.45f;
    private bool _handIk = true;
    private bool _projectileNocked;
    private Vector3 _projectileNockWorld;
    private LineRenderer? _stringLine;
    private PropStringDef? _stringDef;
    private bool _stringWasNocked;
    private Vector3 _stringReleaseLocal;
    /// <summary>
    /// Swing time at which the string was last held at the nock. -1 means none has been recorded.
    /// </summary>
    private float _stringReleaseSwingTime = -1f;
    /// <summary>
    /// Hip height divided by the 0.901 m reference. It scales body drops along swing paths.
    /// </summary>
    private float _statureRatio = 1f;
    private SwingPath.Body _body;
    private PropAttach? _hold;
    private PropAttach? _wear;
    /// <summary>
    /// Seconds into the current action, or -1 when no action is playing. IsSwinging tests this
    /// field alone.
    /// </summary>
    private float _swingTime = -1f;
    private bool _visible = true;
    private PropDefinition? _def;
    private HandIkRelay? _ik;
    private Animator? _animator;
    private int _swingStateHash;
    /// <summary>
    /// Length of the active action, or SwingPose.Length when no action has been set.
    /// </summary>
    private float SwingSeconds => _swingAction != null ? _swingAction.seconds : SwingPose.Length;
    private float _gripWeight;
    private Phase _phase = Phase.Sheathed;
    /// <summary>
    /// Draw progress: 0 is fully in the holster and 1 is fully in hand. SetDrawProgress derives
    /// _phase from it.
    /// </summary>
    private float _drawProgress;
    private int _stanceLayer = -1;
    /// <summary>
    /// Stance state. _stanceT is the target pose parameter (0..1) and _stanceApplied is the value
    /// last sent to the animator. _stanceWeight ramps toward on or off, and _stanceWeightApplied is
    /// the weight that pose blending reads.
    /// </summary>
    private PropStanceDef? _stance;
    private int _stanceStateHash;
    private bool _stanceOn;
    private int _stanceKey;
    private float _stanceT;
    private float _stanceWeight;
    private float _stanceApplied;
    private float _stanceWeightApplied;
    /// <summary>
    /// Path ids compared case-insensitively against PropActionDef.path by PathIs.
    /// </summary>
    public const string PathKesaGiri = "KesaGiri";
    public const string PathUpright = "Upright";
    public const string PathAim = "Aim";
    public const string PathIai = "Iai";
    /// <summary>
    /// Length in metres of the straight pull used when the definition has no "Katana" draw arc.
    /// </summary>
    private const float StraightDrawLength = 0.6f;
    private PropProjectileDef? _stanceProjectile;
    private float _aimWeight;
    private float _swingStart;
    private Vector3 _projectileFlyDir = Vector3.forward;
    private PropActionDef? _swingAction;
    /// <summary>
    /// Seconds until WatchArms may log again. It is set to 2 after each warning.
    /// </summary>
    private float _armWatchCooldown;

    public bool IsReady => _katana != null;
    public Phase Current => _phase;
    public float Progress => _drawProgress;
    public bool IsDrawn => _phase == Phase.Held;
    public bool HasSaya => _saya != null;
    public bool IsSwinging => _swingTime >= 0f;
    /// <summary>
    /// A small threshold so that a stance weight still easing toward 0 does not count as being in
    /// stance.
    /// </summary>
    public bool InStance => _stanceWeightApplied > 0.001f;
    public bool HasStance => _stance is { IsValid: true };
    public bool StanceOn => _stanceOn;
    public float StanceProgress => _stanceApplied;
    private bool StanceIsAim => _stance is { IsValid: true, Mode: PropStanceMode.Aim };
    private bool StanceIsKeys => _stance is { IsValid: true, Mode: PropStanceMode.Keys };
    public float AimDegrees => StanceIsAim ? StancePose.AimDegrees(_stanceApplied) : 0f;

    /// <summary>
    /// 振りの斬る区間だけ、刃の根元と切先のワールド位置を返す。
    /// </summary>
    public bool TryGetCuttingBlade(out Vector3 grip, out Vector3 tip)
    {
        // Outputs are cleared first so every early false return leaves them at default.
        grip = default;
        tip = default;
        if (_katana == null || !_visible || !IsSwinging) return false;
        if (!PathCuts(_swingAction, _swingTime)) return false;
        // While the blade is still on its holster arc (progress below 0.75), it produces no
        // cutting edge even during a swing.
        if (_saya != null && _drawProgress < ArcFraction) return false;   // 鞘の中では当たり判定も出さない
        grip = _katana.position;
        // The tip lies along the blade's local up axis. Its length is SwingPath.GripToTip scaled
        // by the blade's world scale, so a blade scaled to 0.5 gives half the reach.
        tip = grip + _katana.up * (SwingPath.GripToTip * _katana.lossyScale.x);
        return true;
    }

    /// <summary>袈裟斬りと居合の、刃が当たる区間か。</summary>
    private static bool PathCuts(PropActionDef? act, float time)
    {
        if (act == null) return false;
        // KesaGiri cuts only between SwingPose.Times[2] and Times[4], both ends included. Iai
        // defers to IaiPath.IsCutting. Other paths never cut.
        if (PathIs(act, PathKesaGiri)) return time >= SwingPose.Times[2] && time <= SwingPose.Times[4];
        if (PathIs(act, PathIai)) return IaiPath.IsCutting(time);
        return false;
    }

    /// <summary>いま小道具がふさいでいる手。</summary>
    public IdleLimbs OccupiedLimbs
    {
        get
        {
            // A hidden prop frees both hands. Stance and swing take both hands. A held prop takes
            // the hand named by the hold bone.
            if (_katana == null || !_visible) return IdleLimbs.None;
            if (InStance || IsSwinging) return IdleLimbs.BothHands;
            if (_phase == Phase.Sheathed) return IdleLimbs.None;
            return _hold?.bone == "LeftHand" ? IdleLimbs.LeftHand : IdleLimbs.RightHand;
        }
    }

    /// <summary>
    /// モデルを生成して取り付ける。返り値は取り付けられたか。
    /// </summary>
    public async Task<bool> SetupAsync(
        GameObject vrmGameObject,
        AppSettings settings,
        PropDefinition def,
        CancellationToken ct = default)
    {
        // Teardown runs before the argument checks, so a call with null arguments still removes
        // any previous prop.
        Teardown();
        if (vrmGameObject == null || settings == null || def == null) return false;
        _def = def;

        Animator? animator = vrmGameObject.GetComponent<Animator>();
        // Humanoid bone lookup is required for every bone below. A generic rig is refused with a
        // warning.
        if (animator == null || !animator.isHuman)
        {
            Debug.LogWarning("[Prop] Humanoid の Animator が無いので小道具を付けられない");
            return false;
        }

        _animator = animator;
        _handIk = settings.propHandIk;
        // GetMask returns 0 when no "Wall" layer exists. That 0 later disables wall hits.
        _wallMask = LayerMask.GetMask("Wall");
        _drawSeconds = def.drawSeconds;
        _hold = def.hold;
        _wear = def.wear;
        // Hold and wear bone names are parsed as HumanBodyBones names. If either is missing, setup
        // stops before any model loads.
        _handBone = FindBone(animator, _hold.bone);
        _leftHandBone = animator.GetBoneTransform(HumanBodyBones.LeftHand);
        _hipBone = FindBone(animator, _wear.bone);
        if (_handBone == null || _hipBone == null) return false;

        // The grip layer is chosen by hold side. A missing layer only logs a warning, and setup
        // continues without finger grip.
        _gripLayer = FindLayer(
            animator,
            _hold.bone == "LeftHand" ? LeftGripLayerName : GripLayerName,
            "指は握らない");
        // Stance is resolved before loading so its layer index and state hash are ready when the
        // model appears.
        ResolveStance(def);

        // Loading awaits and observes ct. A failed blade load returns false without creating the
        // Props root.
        GameObject? sword = await _loader.LoadAsync(PropCatalog.ResolveModel(def, def.model), "Avatar", ct);
        if (sword == null) return false;

        // The Props root sits at the character origin with identity rotation and unit scale, so
        // every prop shares the character's space and render layer.
        _propRoot = new GameObject("Props").transform;
        _propRoot.SetParent(vrmGameObject.transform, false);
        _propRoot.localPosition = Vector3.zero;
        _propRoot.localRotation = Quaternion.identity;
        _propRoot.localScale = Vector3.one;
        _propRoot.gameObject.layer = vrmGameObject.layer;

        _katana = sword.transform;
        _katana.SetParent(_propRoot, false);
        // Appends the blade's renderers, including inactive ones, to the list Teardown cleared.
        _katana.GetComponentsInChildren(true, _propRenderers);

        // With a holster the prop starts sheathed at progress 0. Without one it starts held at
        // progress 1, and Draw and Sheathe become no-ops.
        GameObject? sayaObject = def.HasHolster
            ? await _loader.LoadAsync(PropCatalog.ResolveModel(def, def.holster), "Avatar", ct)
            : null;
        if (sayaObject != null)
        {
            _saya = sayaObject.transform;
            _saya.SetParent(_propRoot, false);
            _phase = Phase.Sheathed;
            _drawProgress = 0f;
        }
        else
        {
            _phase = Phase.Held;
            _drawProgress = 1f;
        }

        // The elbow hint anchor falls back from UpperChest to Chest to Spine. If all are missing,
        // ElbowHint uses the hand bone.
        _chestBone = animator.GetBoneTransform(HumanBodyBones.UpperChest)
            ?? animator.GetBoneTransform(HumanBodyBones.Chest)
            ?? animator.GetBoneTransform(HumanBodyBones.Spine);

        // Only the first action that has a projectile model supplies the projectile, which is also
        // the one used by the aiming stance.
        PropProjectileDef? projDef = FindProjectile(def);
        if (projDef != null)
        {
            GameObject? proj = await _loader.LoadAsync(PropCatalog.ResolveModel(def, projDef.model), "Avatar", ct);
            if (proj != null)
            {
                _projectile = proj.transform;
                _projectile.SetParent(_propRoot, false);
                _projectile.GetComponentsInChildren(true, _projectileRenderers);
                _projectileBone = FindBone(animator, projDef.bone);
                // The projectile starts hidden. ApplyProjectile shows it only during the right
                // window of a shot or while nocked.
                SetProjectileVisible(false);
                _stanceProjectile = projDef;
            }
        }

        // The bowstring is a three-point world-space line: upper tip, centre and lower tip.
        // ApplyString rewrites it each Apply.
        if (def.bowstring != null && def.bowstring.IsValid)
        {
            _stringDef = def.bowstring;
            var lineGo = new GameObject("Bowstring");
            lineGo.transform.SetParent(_propRoot, false);
            lineGo.layer = _propRoot.gameObject.layer;

            _stringLine = lineGo.AddComponent<LineRenderer>();
            _stringLine.useWorldSpace = true;
            _stringLine.positionCount = 3;
            _stringLine.numCapVertices = 2;
            _stringLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _stringLine.receiveShadows = false;

            UnityEngine.Material? stringMat = _loader.CreateColored(
                "Bowstring (MToon)", _stringDef.ParseColor());
            if (stringMat != null) _stringLine.material = stringMat;
            // The line is added to the prop renderers so it hides and shows with the prop.
            _propRenderers.Add(_stringLine);
        }

        // 手の IK。必須ではない。
        if (_handIk)
        {
            // An existing relay on the character is reused, and this rig becomes its goal source.
            _ik = vrmGameObject.GetComponent<HandIkRelay>();
            if (_ik == null) _ik = vrmGameObject.AddComponent<HandIkRelay>();
            _ik.Source = this;
        }

        // Order matters here. References must be captured while the bones are in their setup pose
        // and before any Apply. MeasureStature needs _propRoot's parent. ApplyAttach sets scales
        // and runs the first Apply.
        CaptureBoneReference();
        MeasureStature();
        ApplyAttach(def);
        Apply();
        Debug.Log($"[Prop] 取り付け完了 '{def.id}' " +
                  $"hand={_hold.bone} wear={_wear.bone} " +
                  $"収納={(_saya != null ? "あり" : "なし")} " +
                  $"arc={def.drawArc} " +
                  $"動作={def.actions.Count}個");
        return true;
    }

    /// <summary>
    /// 振っていないときの骨の回転を記録する — VRM の向き補正の係数。
    /// </summary>
    private void CaptureBoneReference()
    {
        // Each reference is the bone's rotation in the character root's frame. If the bone has not
        // moved since, Carry returns exactly the root's rotation, so hold and wear offsets are
        // authored in character axes.
        Transform? vrm = _propRoot != null ? _propRoot.parent : null;
        if (vrm == null) return;
        Quaternion inv = Quaternion.Inverse(vrm.rotation);
        if (_handBone != null) _handRef = inv * _handBone.rotation;
        if (_hipBone != null) _hipRef = inv * _hipBone.rotation;
        if (_projectileBone != null) _projectileBoneRef = inv * _projectileBone.rotation;
    }

    private static PropProjectileDef? FindProjectile(PropDefinition def)
    {
        // Returns the first action whose projectile has a model, or null when none has one.
        if (def?.actions == null) return null;
        foreach (PropActionDef a in def.actions)
            if (a?.projectile != null && a.projectile.HasModel) return a.projectile;
        return null;
    }

    private void MeasureStature()
    {
        _charRoot = _propRoot != null ? _propRoot.parent : null;
        if (_charRoot == null || _hipBone == null) return;
        // Hip height is measured in the character's local space, so the root's transform does not
        // affect it.
        float hipY = _charRoot.InverseTransformPoint(_hipBone.position).y;
        // Example: a hip height of 0.80 gives a ratio of 0.80 / 0.901 ≈ 0.888. A hip height at or
        // below 0.1 is treated as unreadable and gives 1.
        _statureRatio = hipY > 0.1f
            ? hipY / 0.901f
            : 1f;
        _body = MeasureBody();
        Debug.Log($"[Prop] 体格比 {_statureRatio:F3}（腰高 {hipY:F3}m / 基準 0.901m） " +
                  $"肩中心 {_body.ShoulderCenter} 半幅 {_body.ShoulderHalfWidth:F3}m " +
                  $"腕長 {_body.ArmLength:F3}m");
        if (!_body.IsValid)
            Debug.LogWarning("[Prop] 肩か腕のボーンが読めず、斬撃の軌道を体格に合わせられない");
    }

    private SwingPath.Body MeasureBody()
    {
        if (_animator == null || _charRoot == null) return default;
        // Bone positions in character-local space. A missing bone returns Vector3.zero, which the
        // check below treats as unreadable.
        Vector3 P(HumanBodyBones b)
        {
            Transform? t = _animator.GetBoneTransform(b);
            return t == null ? Vector3.zero : _charRoot.InverseTransformPoint(t.position);
        }
        Vector3 shL = P(HumanBodyBones.LeftUpperArm);
        Vector3 shR = P(HumanBodyBones.RightUpperArm);
        Vector3 elR = P(HumanBodyBones.RightLowerArm);
        Vector3 wrR = P(HumanBodyBones.RightHand);
        // Without both shoulders and the right wrist the Body stays default, and paths that need a
        // valid body return no pose.
        if (shL == Vector3.zero || shR == Vector3.zero || wrR == Vector3.zero) return default;
        // Arm length is the sum of the upper-arm and forearm segments, not the straight
        // shoulder-to-wrist distance.
        float arm = Vector3.Distance(shR, elR) + Vector3.Distance(elR, wrR);
        return new SwingPath.Body(
            (shL + shR) * 0.5f,
            Mathf.Abs(shL.x - shR.x) * 0.5f,
            arm,
            P(HumanBodyBones.Hips));
    }

    /// <summary>
    /// Diagnostic check. It warns when the left hand comes within 0.15 m of either right-arm
    /// segment, and then waits 2 s before checking again.
    /// </summary>
    public void WatchArms(float deltaTime)
    {
        _armWatchCooldown -= deltaTime;
        if (_animator == null || _charRoot == null || _armWatchCooldown > 0f) return;
        Vector3 L(HumanBodyBones b)
        {
            Transform? t = _animator.GetBoneTransform(b);
            return t == null ? Vector3.zero : _charRoot.InverseTransformPoint(t.position);
        }
        Vector3 leftHand = L(HumanBodyBones.LeftHand);
        Vector3 shR = L(HumanBodyBones.RightUpperArm);
        Vector3 elR = L(HumanBodyBones.RightLowerArm);
        Vector3 wrR = L(HumanBodyBones.RightHand);
        // The distance is the closest of the shoulder-to-elbow and elbow-to-wrist segments, using
        // PointSegment.
        float d = Mathf.Min(PointSegment(leftHand, shR, elR), PointSegment(leftHand, elR, wrR));
        if (d >= 0.15f) return;
        _armWatchCooldown = 2f;
        // Layer weights are logged with the warning to show which layer was driving the arm at the
        // time.
        float grip = _gripLayer >= 0 ? _animator.GetLayerWeight(_gripLayer) : 0f;
        float swing = _swingLayer >= 0 ? _animator.GetLayerWeight(_swingLayer) : 0f;
        Debug.LogWarning(
            $"[ArmWatch] 左手が右腕まで {d:F3}m。" +
            $"phase={_phase} swinging={IsSwinging} " +
            $"レイヤー重み[握り={grip:F2} 斬撃={swing:F2}] " +
            $"左手={leftHand} 右肩={shR} 右肘={elR} 右手={wrR}");
    }

    /// <summary>
    /// Distance from p to segment ab. The projection u is clamped to 0..1. Example: p=(1,1,0), a=0,
    /// b=(2,0,0) gives u=0.5, closest point (1,0,0), distance 1. A near-zero segment falls back to
    /// the distance to a.
    /// </summary>
    private static float PointSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        float ab2 = ab.sqrMagnitude;
        if (ab2 < 1e-9f) return Vector3.Distance(p, a);
        float u = Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab2);
        return Vector3.Distance(p, a + ab * u);
    }

    private void LogArms()
    {
        if (_animator == null || _charRoot == null) return;
        // Prints each arm bone in character-local space with explicit signs, or "?" for a missing
        // bone.
        string P(HumanBodyBones b)
        {
            Transform? t = _animator.GetBoneTransform(b);
            if (t == null) return "?";
            Vector3 lp = _charRoot.InverseTransformPoint(t.position);
            return $"({lp.x:+0.00;-0.00},{lp.y:+0.00;-0.00},{lp.z:+0.00;-0.00})";
        }
        Debug.Log($"[PropDiag] 右 肩{P(HumanBodyBones.RightUpperArm)} 肘{P(HumanBodyBones.RightLowerArm)} 手{P(HumanBodyBones.RightHand)}");
        Debug.Log($"[PropDiag] 左 肩{P(HumanBodyBones.LeftUpperArm)} 肘{P(HumanBodyBones.LeftLowerArm)} 手{P(HumanBodyBones.LeftHand)}");
    }
    // ─── 姿勢 ────────────────────────────────────────────────────────────

    /// <summary>
    /// 骨の今の回転を、取り付け時の回転から見た VRM 基準の補正量で表す。
    /// </summary>
    private static Quaternion Carry(Transform bone, Quaternion reference)
    {
        // Rotation carried by the bone since setup, expressed so it can be multiplied onto offsets
        // authored in character axes.
        return bone.rotation * Quaternion.Inverse(reference);
    }

    /// <summary>
    /// 現在の設定から位置・姿勢・収納状態を計算し直す。
    /// シーン上で付けた/直した小道具をキャラに反映するのに呼ぶ。
    /// </summary>
    public void ApplyAttach(PropDefinition def)
    {
        // Re-reads hold, wear, draw time and stance from def without resetting stance on/off or
        // the current key, then reapplies.
        if (def == null || _katana == null) return;
        _def = def;
        _hold = def.hold;
        _wear = def.wear;
        _drawSeconds = def.drawSeconds;
        ResolveStance(def, keepState: true);
        // A running swing keeps playing if def still has an action with the same id. Otherwise the
        // swing is cancelled, and the next UpdateSwing zeroes its layer because _swingTime is
        // negative.
        if (IsSwinging && _swingAction != null)
        {
            PropActionDef? again = def.FindAction(_swingAction.id);
            if (again != null)
            {
                _swingAction = again;
            }
            else
            {
                _swingTime = -1f;
                _swingStart = 0f;
                _swingAction = null;
            }
        }
        // Hold and wear scales should match because the draw arc is evaluated in holster space but
        // blends into the hand pose. A mismatch is only logged.
        if (!Mathf.Approximately(_hold.scale, _wear.scale))
        {
            Debug.LogWarning($"[Prop] katanaHold.scale ({_hold.scale}) と " +
                             $"sayaWear.scale ({_wear.scale}) が違う。" +
                             "抜刀の軌跡がずれるので揃えること");
        }
        // Both scales are uniform, taken from the definition's single scale value.
        _katana.localScale = Vector3.one * _hold.scale;
        if (_saya != null) _saya.localScale = Vector3.one * _wear.scale;
        Apply();
    }

    public void Draw()
    {
        // Does nothing without a holster or when already drawing or held. UpdateDraw then moves
        // the progress.
        if (_saya == null || _phase == Phase.Held || _phase == Phase.Drawing) return;
        _phase = Phase.Drawing;
    }

    public void Sheathe()
    {
        if (_saya == null || _phase == Phase.Sheathed || _phase == Phase.Sheathing) return;
        // Sheathing cancels any swing. UpdateSwing zeroes that layer on the next Tick.
        _swingTime = -1f;
        _phase = Phase.Sheathing;
    }

    public void Toggle()
    {
        // A blade that is drawing or held goes to Sheathe. A sheathed or sheathing blade goes to
        // Draw.
        if (_phase == Phase.Held || _phase == Phase.Drawing) Sheathe();
        else Draw();
    }

    // ─── 構え ──────────────────────────────────────────────────────────

    private void ResolveStance(PropDefinition? def, bool keepState = false)
    {
        // An invalid stance is treated as none. keepState false resets on/off and all stance
        // weights, as after setup.
        _stance = def?.stance != null && def.stance.IsValid ? def.stance : null;
        if (!keepState)
        {
            _stanceOn = false;
            _stanceWeight = 0f;
            _stanceWeightApplied = 0f;
            _aimWeight = 0f;
        }
        if (_stance == null)
        {
            // Without a stance the stance layer is marked missing. UpdateStance and ToggleStance
            // check this.
            _stanceLayer = -1;
            return;
        }
        if (_animator != null)
        {
            _stanceLayer = FindLayer(_animator, _stance.layer, "構えの姿勢が出ない");
            _stanceStateHash = Animator.StringToHash(_stance.state);
        }
        // n is at least 1 so that the clamps below stay in range even with no keys.
        int n = Mathf.Max(1, _stance.keys.Count);
        if (StanceIsKeys)
        {
            // A fresh keyed stance starts at the middle key. With 5 keys that is key 2 (parameter
            // 0.5), and with 4 keys it is key 2 (parameter 0.667). With keepState the current key
            // is only clamped to the new key count.
            _stanceKey = keepState
                ? Mathf.Clamp(_stanceKey, 0, n - 1)
                : Mathf.Clamp(n / 2, 0, n - 1);
            if (!keepState)
            {
                _stanceT = _stanceApplied = KeyParam(_stanceKey);
            }
        }
        else if (!keepState)
        {
            // 狙い構えは仰角 0 から始める。
            _stanceT = _stanceApplied = StancePose.AimParam(0f);
        }
    }

    private float KeyParam(int index)
    {
        int n = _stance?.keys.Count ?? 0;
        // Spreads key indices evenly over 0..1. Example: key 3 of 5 gives 3/4 = 0.75. With one key
        // or none it gives 0.
        return n <= 1 ? 0f : Mathf.Clamp01(index / (float)(n - 1));
    }

    /// <summary>
    /// 構えを切り替える。段を持つ構えでは段に合わせて抜刀・納刀し、構えを解くと納刀する。
    /// </summary>
    public bool ToggleStance()
    {
        if (_stance is not { IsValid: true }) return false;
        // Refused while an Iai motion drives the draw, because SyncDraw would fight the motion's
        // draw progress.
        if (MotionDrivesDraw) return false;
        if (_stanceLayer < 0)
        {
            Debug.LogWarning($"[Prop] 構えのレイヤー '{_stance.layer}' が無い。" +
                             "メニュー App/Animation/構えのポーズを組み込む を実行すること");
            return false;
        }
        // Flips stance on or off. SyncDraw then draws or sheathes to match the current key.
        _stanceOn = !_stanceOn;
        if (_stanceOn) _projectileStruck = false;   // 構えるたびに的を当て直せるように
        SyncDraw();
        return true;
    }

    /// <summary>
    /// 構えの段を動かす。狙い構えは押している間だけ仰角を連続で変え、段を持つ構えは
    /// 押した瞬間に隣の段へ移る。
    /// </summary>
    private bool StepStance(int step, bool down, bool held, float deltaTime)
    {
        if (_stance is not { IsValid: true } || step == 0) return false;
        if (MotionDrivesDraw) return false;
        if (!_stanceOn) return false;

        // The aiming stance moves continuously while held. The parameter changes by
        // degreesPerSecond / 180 per second, so at 90°/s the full 0..1 range takes 2 s.
        if (StanceIsAim)
        {
            if (!held) return false;
            const float fullScale = 180f;
            _stanceT = Mathf.Clamp01(_stanceT + step * _stance.degreesPerSecond * deltaTime / fullScale);
            return true;
        }

        // A keyed stance moves only on the press frame. The next key is the current index minus
        // step, clamped, so a positive step moves to a lower index. Pressing at an end changes
        // nothing and returns false.
        if (!down) return false;
        int n = Mathf.Max(1, _stance.keys.Count);
        int next = Mathf.Clamp(_stanceKey - step, 0, n - 1);
        if (next == _stanceKey) return false;
        _stanceKey = next;
        SyncDraw();
        return true;
    }

    /// <summary>
    /// 段を持つ構えで、いまの段が抜いた姿勢なら抜刀し、それ以外は納刀する。
    /// </summary>
    private void SyncDraw()
    {
        if (_saya == null) return;
        // Draws when stance is on, the stance is keyed and the current key is a drawn key. In
        // every other case it sheathes. With no holster it does nothing.
        if (_stanceOn && StanceIsKeys && _stance!.DrawnAt(_stanceKey)) Draw();
        else Sheathe();
    }

    public void TickInput(float deltaTime)
    {
        // Does nothing until a blade is attached.
        if (_katana == null) return;
        UpdateStance(deltaTime);
    }

    private void UpdateStance(float deltaTime)
    {
        // Without a usable stance the weights drop to 0 at once, but an Aim-path action can still
        // supply aim weight.
        if (_stance == null || !_stance.IsValid || _animator == null)
        {
            _stanceWeight = 0f;
            _stanceWeightApplied = 0f;
            _stanceApplied = _stanceT;
            _aimWeight = ShootAimWeight();
            return;
        }

        float target = _stanceOn ? 1f : 0f;
        // The weight ramps at 1 / enterSeconds per second. An enterSeconds of 0 or less makes it
        // jump in a single frame.
        _stanceWeight = Mathf.MoveTowards(_stanceWeight, target,
            _stance.enterSeconds > 0f ? deltaTime / _stance.enterSeconds : 1f);
        if (StanceIsKeys)
        {
            // For keyed stances, the parameter glides toward the current key's parameter at the
            // rate StanceStepRate gives.
            _stanceT = Mathf.MoveTowards(_stanceT, KeyParam(_stanceKey), deltaTime * StanceStepRate());
        }

        if (_stanceLayer >= 0)
        {
            // Example: a stance weight of 1 with the swing layer at 0.6 puts the stance layer at
            // 0.4.
            float cut = _swingLayer >= 0 ? _animator.GetLayerWeight(_swingLayer) : 0f;
            // 斬撃レイヤーが効いている分だけ構えを弱める。
            _animator.SetLayerWeight(_stanceLayer, Mathf.Clamp01(_stanceWeight * (1f - cut)));
            // The state is restarted at normalized time _stanceT every frame, so the parameter
            // chooses the pose shown.
            _animator.Play(_stanceStateHash, _stanceLayer, Mathf.Clamp01(_stanceT));
        }
        _stanceApplied = _stanceT;
        _stanceWeightApplied = _stanceWeight;
        // Aim weight is the larger of the aiming stance's weight and the shot's own aim weight.
        _aimWeight = Mathf.Max(
            StanceIsAim ? _stanceWeight : 0f,
            ShootAimWeight());
    }

    /// <summary>
    /// 段の間を動く速さ（段の割合／秒）。抜いた段と納めた段をまたぐときは抜刀の秒数で動かす。
    /// </summary>
    private float StanceStepRate()
    {
        // Rate in parameter per second for covering one key segment in stepSeconds. Example: 5
        // keys and 0.25 s give a segment of 0.25 and a rate of 1/s.
        int n = Mathf.Max(2, _stance!.keys.Count);
        float segment = 1f / (n - 1);
        float seconds = _stance.stepSeconds;
        if (_saya != null)
        {
            // The key nearest the current parameter is compared with the target key. If one is
            // drawn and the other is not, the move takes drawSeconds so the pose keeps pace with
            // the blade's draw.
            int nextKey = Mathf.Clamp(Mathf.RoundToInt(_stanceT * (n - 1)), 0, n - 1);
            if (_stance.DrawnAt(nextKey) != _stance.DrawnAt(_stanceKey)) seconds = _drawSeconds;
        }
        // The 0.01 s floor keeps a zero step time from dividing by zero.
        return segment / Mathf.Max(0.01f, seconds);
    }

    /// <summary>
    /// 狙い動作の重み（0..1）。放つまでは 1、その後は動作の終わりへ向けて 0 に下げる。
    /// </summary>
    private float ShootAimWeight()
    {
        // Only Aim-path actions add aim weight.
        if (!IsSwinging || !IsAimPath(_swingAction)) return 0f;
        PropProjectileDef? proj = _swingAction!.projectile;
        // Release is the projectile's releaseSeconds, or the end of the action when there is no
        // projectile model.
        float release = proj != null && proj.HasModel ? proj.releaseSeconds : SwingSeconds;
        if (_swingTime <= release) return 1f;
        // After release the weight falls linearly to 0 at the end. Example: length 1.0 and release
        // 0.6 give 0.5 at 0.8 s.
        return Mathf.Clamp01(
            (SwingSeconds - _swingTime) / Mathf.Max(0.01f, SwingSeconds - release));
    }

    /// <summary>
    /// Case-insensitive comparison of the action's path with a path id. A null action never
    /// matches.
    /// </summary>
    private static bool PathIs(PropActionDef? a, string id)
        => a != null && string.Equals(a.path, id, System.StringComparison.OrdinalIgnoreCase);
    private static bool IsAimPath(PropActionDef? a) => PathIs(a, PathAim);

    /// <summary>
    /// 動作が刀の出し入れを持つか。このフレームにアニメが刀を握らせているかどうかではなく、
    /// 動作の定義で決める（クリップの刀の縮尺に依らない）。
    /// </summary>
    private bool MotionDrivesDraw =>
        IsSwinging && _swingAction is { drivesDraw: true } && PathIs(_swingAction, PathIai);

    /// <summary>
    /// 手の姿勢に構えの姿勢を混ぜる重み。
    /// </summary>
    private float PropStanceBlend
        => StanceIsAim ? _aimWeight : _stanceWeightApplied;

    /// <summary>段を持つ構えで手を IK で運ぶ重み。振りの間は振りに譲る。</summary>
    private float StanceHandWeight()
    {
        // Example: a stance weight of 1 with SwingBlend at 0.4 gives a stance hand weight of 0.6.
        if (!StanceIsKeys || _stanceWeightApplied <= 0.001f) return 0f;
        return _stanceWeightApplied * (1f - SwingBlend());
    }

    /// <summary>矢を番えて構えているか。</summary>
    private bool StanceNocks => StanceIsAim && _stance is { nocked: true } && _stanceWeightApplied > 0.5f;

    /// <summary>
    /// Single-press form: down true, not held, no time step.
    /// </summary>
    public bool Trigger(string actionId) => Trigger(actionId, true, false, 0f);

    /// <summary>
    /// down means pressed this frame and held means still pressed. Only StanceStep uses held and
    /// deltaTime.
    /// </summary>
    public bool Trigger(string actionId, bool down, bool held, float deltaTime)
    {
        if (_def == null || string.IsNullOrWhiteSpace(actionId)) return false;
        PropActionDef? act = _def.FindAction(actionId);
        if (act == null)
        {
            Debug.LogWarning($"[Prop] 未定義の動作 '{actionId}'（小道具 '{_def.id}'）");
            return false;
        }
        switch (act.Kind)
        {
            case PropActionKind.ToggleDraw:
                // ToggleDraw is ignored without a holster.
                if (!down || _saya == null) return false;
                Toggle();
                return true;
            case PropActionKind.ToggleHold:
                if (!down) return false;
                // ToggleHold flips visibility. Apply enforces it again every frame.
                SetHeld(!_visible);
                return true;
            case PropActionKind.ToggleStance:
                if (!down) return false;
                return ToggleStance();
            case PropActionKind.StanceStep:
                return StepStance(act.step, down, held, deltaTime);
            // Gesture and any unknown kind start a motion on press.
            case PropActionKind.Gesture:
            default:
                if (!down) return false;
                return PlayMotion(act);
        }
    }

    public void SetHeld(bool held)
    {
        _visible = held;
        // Renderers switch immediately. ApplyProjectile also reads _visible to hide the
        // projectile.
        SetPropVisible(held);
    }

    // ─── 動作レイヤー ──────────────────────────────────────────────────

    /// <summary>
    /// 動作を再生する。振りの途中・隠している間・条件の抜刀や構えが満たされない間は始めない。
    /// </summary>
    private bool PlayMotion(PropActionDef act)
    {
        // A motion never interrupts a running swing and never starts while the prop is hidden.
        if (_animator == null || IsSwinging) return false;
        if (!_visible) return false;
        // The requirement to be drawn only applies with a holster, because without one the blade
        // is always held.
        if (act.requiresDrawn && _saya != null && !IsDrawn) return false;
        if (!string.IsNullOrWhiteSpace(act.requiresStance))
        {
            // A stance requirement needs a keyed stance that is on, past half weight, and whose
            // current key id matches case-insensitively.
            if (!_stanceOn || !StanceIsKeys || _stanceWeight < 0.5f) return false;
            PropStanceKey key = _stance!.keys[Mathf.Clamp(_stanceKey, 0, _stance.keys.Count - 1)];
            if (key == null || !string.Equals(key.id, act.requiresStance, System.StringComparison.OrdinalIgnoreCase))
                return false;
        }
        // The layer index and state hash are looked up only when the action object changes, so
        // repeated plays of one action reuse them.
        if (!ReferenceEquals(_swingAction, act))
        {
            _swingLayer = _animator.runtimeAnimatorController != null
                ? _animator.GetLayerIndex(act.layer)
                : -1;
            _swingStateHash = Animator.StringToHash(act.state);
            _swingAction = act;
        }
        // The missing-layer warning repeats on every attempt, because _swingAction stays set while
        // the index stays -1.
        if (_swingLayer < 0)
        {
            Debug.LogWarning($"[Prop] レイヤー '{act.layer}' が無い。動作 '{act.id}' は再生できない。" +
                             "メニュー App/Animation/刀の握りポーズを組み込む を実行すること");
            return false;
        }
        // Length mismatches with the built-in path clips are only warned about, with a tolerance
        // of 0.05 s.
        if (PathIs(act, PathKesaGiri) && Mathf.Abs(act.seconds - SwingPose.Length) > 0.05f)
        {
            Debug.LogWarning($"[Prop] 動作 '{act.id}' の seconds={act.seconds:F2} が " +
                             $"クリップの長さ {SwingPose.Length:F2} とずれている");
        }
        if (PathIs(act, PathIai) && Mathf.Abs(act.seconds - IaiPath.Length) > 0.05f)
        {
            Debug.LogWarning($"[Prop] 動作 '{act.id}' の seconds={act.seconds:F2} が " +
                             $"クリップの長さ {IaiPath.Length:F2} とずれている");
        }
        // Starting from a stance can skip the action's opening. Example: seconds 1.2 and
        // fromStanceSeconds 0.3 start at normalized time 0.25. Stance turns off, and SyncDraw
        // sheathes if a holster exists.
        float from = 0f;
        if (_stanceOn && act.fromStanceSeconds > 0f && act.fromStanceSeconds < act.seconds)
        {
            from = act.fromStanceSeconds;
            _stanceOn = false;
            SyncDraw();
        }
        _animator.Play(_swingStateHash, _swingLayer, act.seconds > 0f ? from / act.seconds : 0f);
        // _swingStart records the start point so the fade-in and blend ramps count from where
        // playback began, not from 0.
        _swingTime = from;
        _swingStart = from;
        _projectileStruck = false;
        return true;
    }

    // ─── 毎フレーム ──────────────────────────────────────────────────

    public void Tick(float deltaTime)
    {
        // Order matters. The swing clock advances first, so Iai draw progress and grip use this
        // frame's time, and Apply runs last on the updated state.
        if (_katana == null) return;
        UpdateSwing(deltaTime);
        UpdateDraw(deltaTime);
        UpdateGrip(deltaTime);
        Apply();
    }

    private void UpdateDraw(float deltaTime)
    {
        if (_saya == null) return;
        // During an Iai draw motion, progress is a function of swing time and the manual phase
        // stepping is skipped.
        if (MotionDrivesDraw)
        {
            SetDrawProgress(IaiPath.DrawAt(_swingTime));
            return;
        }
        // Linear progress. Example: drawSeconds 0.45 at 60 fps adds about 0.037 per frame, about
        // 27 frames in total. Zero seconds completes in one frame.
        float step = _drawSeconds > 0f ? deltaTime / _drawSeconds : 1f;
        if (_phase == Phase.Drawing) SetDrawProgress(_drawProgress + step);
        else if (_phase == Phase.Sheathing) SetDrawProgress(_drawProgress - step);
    }

    private void SetDrawProgress(float progress)
    {
        // Phase follows the value. At 1 it becomes Held and at 0 Sheathed. In between, the
        // direction of change sets Drawing or Sheathing, and a change under 1e-6 keeps the current
        // phase.
        float clamped = Mathf.Clamp01(progress);
        bool risingEdge = clamped > _drawProgress + 1e-6f;
        bool fallingEdge = clamped < _drawProgress - 1e-6f;
        _drawProgress = clamped;
        if (_drawProgress >= 1f) _phase = Phase.Held;
        else if (_drawProgress <= 0f) _phase = Phase.Sheathed;
        else if (risingEdge) _phase = Phase.Drawing;
        else if (fallingEdge) _phase = Phase.Sheathing;
    }

    private void UpdateGrip(float deltaTime)
    {
        if (_gripLayer < 0 || _animator == null) return;
        // The fingers grip whenever the blade is out of the holster or a stance is active.
        float target = (_phase == Phase.Sheathed && !InStance) ? 0f : 1f;
        float step = deltaTime / GripFadeSeconds;
        _gripWeight = Mathf.MoveTowards(_gripWeight, target, step);
        _animator.SetLayerWeight(_gripLayer, _gripWeight);
    }

    private void UpdateSwing(float deltaTime)
    {
        if (_swingLayer < 0 || _animator == null) return;
        // While idle, the swing layer is forced back to 0. This also finishes cancellations that
        // only reset _swingTime.
        if (_swingTime < 0f)
        {
            if (_animator.GetLayerWeight(_swingLayer) > 0f) _animator.SetLayerWeight(_swingLayer, 0f);
            return;
        }
        _swingTime += deltaTime;
        float weight;
        float elapsedInMotion = _swingTime - _swingStart;
        // Fade-in counts from the swing start and fade-out from the action's end. Example: length
        // 1.0 at time 0.94 gives (1 − 0.94) / 0.12 = 0.5.
        if (elapsedInMotion < SwingFadeInSeconds) weight = elapsedInMotion / SwingFadeInSeconds;
        else if (_swingTime > SwingSeconds - SwingFadeOutSeconds) weight = Mathf.Max(0f, (SwingSeconds - _swingTime) / SwingFadeOutSeconds);
        else weight = 1f;
        _animator.SetLayerWeight(_swingLayer, Mathf.Clamp01(weight));
        // The swing ends when its clock reaches the action length. The weight is zeroed in the
        // same frame.
        if (_swingTime >= SwingSeconds)
        {
            _swingTime = -1f;
            _animator.SetLayerWeight(_swingLayer, 0f);
        }
    }

    // ─── 姿勢の計算 ──────────────────────────────────────────────────

    private void Apply()
    {
        // Visibility is reapplied each time so that newly added or reloaded renderers match
        // _visible.
        SetPropVisible(_visible);
        if (_saya != null && _hipBone != null
            && SayaPose(out Vector3 sayaPos, out Quaternion sayaRot))
        {
            _saya.SetPositionAndRotation(sayaPos, sayaRot);
        }
        // The blade pose needs the holster pose, which it recomputes itself.
        if (ComputeSwordPose(out Vector3 pos, out Quaternion rot))
        {
            _katana.SetPositionAndRotation(pos, rot);
        }
        // The projectile comes before the string because ApplyString reads the nock state
        // ApplyProjectile sets this frame.
        ApplyProjectile();
        ApplyString();
    }

    /// <summary>
    /// いまの鞘のワールド姿勢。腰のボーンに付け、居合の間は鞘を引いて傾ける。
    /// </summary>
    private bool SayaPose(out Vector3 pos, out Quaternion rot)
    {
        pos = default;
        rot = Quaternion.identity;
        if (_saya == null || _hipBone == null) return false;
        // Hip carry turns the wear offset and rotation, authored in character axes, into the hip's
        // current frame.
        Quaternion carry = Carry(_hipBone, _hipRef);
        Quaternion worn = Quaternion.Euler(_wear!.eulerAngles);
        // The pull is 0 outside Iai draw motions, which leaves the plain worn pose.
        float pull = MotionDrivesDraw ? IaiPath.SayaPullAt(_swingTime) : 0f;
        Vector3 wearPos = _wear!.position;
        // The pull slides the holster along its own worn up axis by SayaPullMeters times pull.
        if (pull > 0f) wearPos += worn * Vector3.up * (IaiPath.SayaPullMeters * pull);
        // The pitch and yaw of the pull are applied before the worn rotation, and the roll after
        // it, about the holster's own axis.
        rot = carry
              * Quaternion.Euler(-IaiPath.SayaPullPitch * pull, IaiPath.SayaPullYaw * pull, 0f)
              * worn
              * Quaternion.Euler(0f, IaiPath.SayaPullRoll * pull, 0f);
        // The wear offset scales with the hip bone's world scale.
        pos = _hipBone.position + carry * (wearPos * _hipBone.lossyScale.x);
        return true;
    }

    /// <summary>
    /// 鞘のローカル点をワールドへ送る。鞘が無ければ剣の位置を返す。
    /// </summary>
    private Vector3 SayaPoint(Vector3 local)
    {
        // Without a holster pose, the blade's position is returned. If there is no blade either,
        // the local point itself is returned.
        if (!SayaPose(out Vector3 pos, out Quaternion rot))
            return _katana != null ? _katana.position : local;
        return pos + rot * (local * _saya!.lossyScale.x);
    }

    /// <summary>剣のワールド姿勢を求める。</summary>
    private bool ComputeSwordPose(out Vector3 pos, out Quaternion rot)
    {
        // The base is the hand pose blended with any stance. A swing path replaces it in
        // proportion to SwingBlend.
        BasePose(out Vector3 basePos, out Quaternion baseRot);
        if (TrySwordPose(basePos, baseRot, out Vector3 bp, out Quaternion br))
        {
            basePos = bp;
            baseRot = br;
        }
        if (_saya == null)
        {
            pos = basePos;
            rot = baseRot;
            return true;
        }
        // 抜刀の弧は鞘に沿わせ、終わりで手の姿勢へ受け渡す。
        float sheathed = Mathf.Clamp01(_drawProgress / ArcFraction);
        float grip = Mathf.Clamp01((_drawProgress - ArcFraction) / (1f - ArcFraction));
        grip = grip * grip * (3f - 2f * grip);
        EvaluateDraw(sheathed, out Vector3 drawPos, out Quaternion drawRot);
        Quaternion sayaRot;
        Vector3 sayaPos;
        SayaPose(out _, out sayaRot);
        // The arc point is given in holster space, and SayaPoint scales it by the holster's world
        // scale.
        sayaPos = SayaPoint(drawPos);
        Quaternion drawWorldRot = sayaRot * drawRot;
        pos = Vector3.Lerp(sayaPos, basePos, grip);
        rot = Quaternion.Slerp(drawWorldRot, baseRot, grip);
        return true;
    }
    /// <summary>手に持たせた剣の姿勢に構えの姿勢を混ぜる。</summary>
    private void BasePose(out Vector3 pos, out Quaternion rot)
    {
        HandPose(out pos, out rot);
        // A stance blend at or below 0.001 leaves the plain hand pose.
        float w = PropStanceBlend;
        if (w <= 0.001f) return;
        if (TryStancePose(out Vector3 stancePos, out Quaternion stanceRot))
        {
            pos = Vector3.Lerp(pos, stancePos, w);
            rot = Quaternion.Slerp(rot, stanceRot, w);
        }
    }

    /// <summary>構えの剣のワールド姿勢。狙い構えは手の位置のまま狙いの向きにする。</summary>
    private bool TryStancePose(out Vector3 pos, out Quaternion rot)
    {
        pos = default;
        rot = Quaternion.identity;
        if (_charRoot == null || _stance == null || !_stance.IsValid) return false;
        if (StanceIsAim)
        {
            // The aiming stance keeps the hand's position and replaces only the rotation.
            HandPose(out pos, out var _);
            rot = AimRotation();
            return true;
        }
        // Keyed stances place the blade from the measured body and need shoulders and arm length.
        if (!_body.IsValid) return false;
        StancePose.EvaluateKatana(_stanceApplied, in _body, out Vector3 root, out Vector3 line);
        pos = _charRoot.TransformPoint(root);
        rot = _charRoot.rotation * SwingPath.Rotation(line);
        return true;
    }

    /// <summary>狙いの剣の向き。体の向きに仰角と握りの補正を重ねる。</summary>
    private Quaternion AimRotation()
    {
        // Applies the body's yaw frame, then pitch by the aim angle (negative about x tilts
        // upward), then the grip correction.
        return _charRoot!.rotation
               * Quaternion.Euler(-AimDegrees, 0f, 0f)
               * Quaternion.Euler(_hold!.eulerAngles);
    }

    /// <summary>
    /// 体側の IK に渡す手の目標（<see cref="HandIkRelay.IIkGoalSource"/>）。
    /// 振り・構え・抜刀の途中だけ目標を出す。
    /// </summary>
    public bool TryGetHandGoal(
        AvatarIKGoal goal,
        out Vector3 position,
        out Quaternion rotation,
        out Vector3 elbowHint,
        out float positionWeight,
        out float rotationWeight,
        out float hintWeight)
    {
        position = default;
        rotation = Quaternion.identity;
        elbowHint = default;
        positionWeight = rotationWeight = hintWeight = 0f;
        if (_katana == null) return false;
        // Nothing is returned while fully sheathed, unless a stance is active.
        if (_phase == Phase.Sheathed && !InStance) return false;

        float stance = StanceHandWeight();

        if (goal == AvatarIKGoal.RightHand)
        {
            // Right-hand priority: a KesaGiri or Iai path, then a keyed stance, then the hand
            // travelling to the hilt during a draw or sheathe.
            float swing = PathDrivesHands ? SwingIkWeight() : 0f;
            if (swing > 0.001f)
            {
                // The hand goal is the inverse of the blade pose, so the IK hand lands where the
                // blade's grip is.
                if (!ComputeSwordPose(out Vector3 gp, out Quaternion gr)) return false;
                GripToHand(gp, gr, mirror: false, out position, out rotation);
                positionWeight = swing;
                // Only position and hint weights are set. The rotation weight stays 0 in every
                // branch.
                elbowHint = ElbowHint(1f);
                hintWeight = swing;
                return true;
            }

            if (stance > 0.001f && StanceIsKeys)
            {
                if (!ComputeSwordPose(out Vector3 gp, out Quaternion gr)) return false;
                GripToHand(gp, gr, mirror: false, out position, out rotation);
                positionWeight = stance;
                elbowHint = ElbowHint(1f);
                hintWeight = stance;
                return true;
            }

            // 抜き終えた後はアニメに任せ、抜刀・納刀の途中だけ手を柄へ運ぶ。
            if (_phase == Phase.Held) return false;
            // The hand reaches the hilt during the first quarter of the draw progress. For
            // example, _drawProgress = 0.1 gives weight 0.4.
            float q = Mathf.Clamp01(Mathf.Min(_drawProgress * 4f, 1f));
            if (q <= 0f) return false;
            // Targets the blade's current transform, as placed by the last Apply.
            GripToHand(_katana.position, _katana.rotation, mirror: false, out position, out rotation);
            positionWeight = q;
            elbowHint = ElbowHint(1f);
            hintWeight = q;
            return true;
        }

        // The left hand follows the same swing weight, scaled down by 0.75.
        float swingLeft = PathDrivesHands && _leftHandBone != null ? SwingIkWeight() * LeftHandIkWeight : 0f;
        if (swingLeft > 0.001f && _charRoot != null)
        {
            if (!ComputeSwordPose(out Vector3 gp, out Quaternion gr)) return false;
            // The left grip sits 0.14 m toward the pommel along the blade, scaled by the
            // character.
            var off = new Vector3(0f, LeftGripOffsetY, 0f) * _charRoot.lossyScale.x;
            Vector3 leftHandGrip = gp + gr * off;
            // In an Iai motion, the left hand starts at the holster mouth and moves onto the grip
            // as LeftOnGripAt rises.
            if (PathIs(_swingAction, PathIai) && _saya != null)
            {
                float on = IaiPath.LeftOnGripAt(_swingTime);
                leftHandGrip = Vector3.Lerp(SayaPoint(new Vector3(0f, StancePose.SayaMouthOffsetY, 0f)), leftHandGrip, on);
            }
            // mirror flips the grip's sideways offset for the left hand.
            GripToHand(leftHandGrip, gr, mirror: true, out position, out rotation);
            positionWeight = swingLeft;
            elbowHint = ElbowHint(-1f);
            hintWeight = swingLeft;
            return true;
        }

        // 段を持つ構えでは左手を鞘から柄へ運ぶ。
        if (stance > 0.001f && StanceIsKeys && _leftHandBone != null && _charRoot != null)
        {
            if (!ComputeSwordPose(out Vector3 gp, out Quaternion gr)) return false;
            var off = new Vector3(0f, LeftGripOffsetY, 0f) * _charRoot.lossyScale.x;
            Vector3 leftHandGrip = gp + gr * off;
            // In a keyed stance the left hand moves from the holster mouth to the grip with draw
            // progress. Example: progress 0.5 places it halfway.
            Vector3 shown = _saya != null ? SayaPoint(new Vector3(0f, StancePose.SayaMouthOffsetY, 0f)) : leftHandGrip;
            GripToHand(Vector3.Lerp(shown, leftHandGrip, Mathf.Clamp01(_drawProgress)), gr,
                mirror: true, out position, out rotation);
            positionWeight = stance * LeftHandIkWeight;
            elbowHint = ElbowHint(-1f);
            hintWeight = positionWeight;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A triangular ramp over 0.1 s at each end. Example: 0.05 s after the start it is 0.5, in
    /// mid-swing it is 1, and 0.05 s before the end it is 0.5.
    /// </summary>
    private float SwingBlend()
    {
        if (!IsSwinging) return 0f;
        float n = SwingBlendSeconds;
        return Mathf.Clamp01(Mathf.Min(
            (_swingTime - _swingStart) / n,
            (SwingSeconds - _swingTime) / n));
    }

    /// <summary>振りの IK の重み。入口と出口で同じ幅に補間する。</summary>
    private float SwingIkWeight()
    {
        return SwingBlend();
    }

    /// <summary>
    /// 振りと狙いに合わせた体幹の下げ・旋回・傾き。
    /// </summary>
    public bool TryGetBodyAdjust(
        out Vector3 up, out float dropMeters, out float yawDegrees, out float pitchDegrees, out float weight)
    {
        up = Vector3.up;
        dropMeters = 0f;
        yawDegrees = 0f;
        pitchDegrees = 0f;
        weight = 0f;
        if (_charRoot == null) return false;
        up = _charRoot.up;
        // Iai body adjustment comes from IaiPath. The drop scales with stature and character
        // scale, and the angles do not scale.
        if (IsSwinging && PathIs(_swingAction, PathIai))
        {
            IaiPath.BodyAdjust(_swingTime, out float d, out float y, out float p);
            dropMeters = d * (_statureRatio * _charRoot.lossyScale.x);
            yawDegrees = y;
            pitchDegrees = p;
            weight = SwingIkWeight();
            return weight > 0.001f;
        }
        // After the Iai branch, this covers KesaGiri only. Samples use the normalized swing time.
        if (PathDrivesHands)
        {
            float u = Mathf.Clamp01(_swingTime / SwingSeconds);
            float scale = _statureRatio * _charRoot.lossyScale.x;
            dropMeters = SwingPath.SampleDrop(u) * scale;
            yawDegrees = SwingPath.SampleYaw(u);
            pitchDegrees = SwingPath.SampleLean(u);
            weight = SwingIkWeight();
            return weight > 0.001f;
        }
        // The aiming lean applies when no path drives the body. Its sign is negated so that a
        // higher aim leans back.
        if (StanceIsAim && _aimWeight > 0.001f)
        {
            // 仰角に応じて上体を反らす。
            pitchDegrees = -StancePose.AimLeanDegrees(AimDegrees);
            weight = Mathf.Clamp01(_aimWeight);
            return true;
        }
        return false;
    }

    private Vector3 ElbowHint(float side)
    {
        // The hint is the chest (or hand) position plus an offset in character axes, scaled by the
        // anchor: side × 0.38 sideways, 0.12 down and 0.1 forward. side +1 is for the right arm
        // and −1 for the left.
        var anchor = _chestBone != null ? _chestBone : _handBone!;
        float scale = anchor.lossyScale.x;
        Transform? vrm = _propRoot != null ? _propRoot.parent : null;
        Quaternion currentVrmRot = vrm != null ? vrm.rotation : anchor.rotation;
        return anchor.position + currentVrmRot
               * new Vector3(side * ElbowHintSide, -0.12f, 0.1f) * scale;
    }

    /// <summary>手の姿勢へ振りの軌道を混ぜた位置・姿勢。軌道の無い振りでは何もしない。</summary>
    private bool TrySwordPose(Vector3 handPos, Quaternion handRot, out Vector3 pos, out Quaternion rot)
    {
        pos = default;
        rot = Quaternion.identity;
        // Returns false when the action has no path pose or the blend is effectively 0, and the
        // caller then keeps its base pose.
        if (!TryPathPose(out Vector3 gripPos, out Quaternion gripRot)) return false;
        float blend = SwingBlend();
        if (blend <= 0.001f) return false;
        pos = Vector3.Lerp(handPos, gripPos, blend);
        rot = Quaternion.Slerp(handRot, gripRot, blend);
        return true;
    }

    private bool TrySwordPose(out Vector3 pos, out Quaternion rot)
    {
        BasePose(out Vector3 handPos, out Quaternion handRot);
        return TrySwordPose(handPos, handRot, out pos, out rot);
    }

    /// <summary>
    /// 袈裟斬りと居合は、振りの軌道が両手を運ぶ。
    /// </summary>
    private bool PathDrivesHands
        => IsSwinging && (PathIs(_swingAction, PathKesaGiri) || PathIs(_swingAction, PathIai));

    /// <summary>
    /// 振りの軌道上の剣のワールド姿勢。
    /// </summary>
    private bool TryPathPose(out Vector3 pos, out Quaternion rot)
    {
        pos = default;
        rot = Quaternion.identity;
        if (!IsSwinging || _charRoot == null) return false;
        if (_swingAction == null) return false;
        // The Upright path keeps the hand position but fixes the blade's direction to the body
        // plus the grip correction, ignoring hand rotation.
        if (PathIs(_swingAction, PathUpright))
        {
            HandPose(out pos, out _);
            rot = _charRoot.rotation * Quaternion.Euler(_hold!.eulerAngles);
            return true;
        }
        if (IsAimPath(_swingAction))
        {
            // 狙いは手の位置のまま狙いの向きにする。
            HandPose(out pos, out _);
            rot = AimRotation();
            return true;
        }
        if (PathIs(_swingAction, PathIai))
        {
            if (!_body.IsValid) return false;
            // Iai gives the blade's root and rotation in body space, with contact and onGrip
            // values for the sheathing phase.
            IaiPath.Regime regime = IaiPath.Evaluate(_swingTime, in _body,
                out Vector3 root, out Quaternion line, out float contact, out float onGrip);
            pos = _charRoot.TransformPoint(root);
            rot = _charRoot.rotation * line;
            // During the sheathing phase, the pose blends toward the holster pose by onGrip so the
            // blade slides into the mouth.
            if (regime == IaiPath.Regime.Noto && onGrip > 0f
                && TryNotoPose(contact, out Vector3 sayaPos, out Quaternion sayaRot))
            {
                pos = Vector3.Lerp(pos, sayaPos, onGrip);
                rot = Quaternion.Slerp(rot, sayaRot, onGrip);
            }
            return true;
        }
        if (!PathIs(_swingAction, PathKesaGiri)) return false;
        // KesaGiri samples the path at normalized time, clamped to 0..1.
        SwingPath.Evaluate(Mathf.Clamp01(_swingTime / SwingSeconds), in _body,
            out Vector3 p, out Vector3 l, true);
        pos = _charRoot.TransformPoint(p);
        rot = _charRoot.rotation * SwingPath.Rotation(l);
        return true;
    }

    /// <summary>
    /// 納刀の姿勢。鞘の向きに沿わせ、接触位置に応じて刀を鞘口から出した位置を求める。
    /// </summary>
    private bool TryNotoPose(float contact, out Vector3 pos, out Quaternion rot)
    {
        pos = default;
        rot = Quaternion.identity;
        if (_saya == null || _katana == null) return false;
        if (!SayaPose(out Vector3 sayaPos, out Quaternion sayaRot)) return false;
        // The arc's end point (t = 1) is taken as the blade's fully sheathed pose in holster
        // space.
        DrawArc.Evaluate(1f, out Vector3 notoLocal, out Quaternion notoRot);
        rot = sayaRot * notoRot;
        Vector3 notoWorld = sayaPos + sayaRot * (notoLocal * _saya.lossyScale.x);
        Vector3 upWorld = rot * Vector3.up;
        // The blade is pushed out along its own tip direction by NotoFull minus contact, scaled by
        // the blade's world scale. The smaller the contact, the further out it sits.
        pos = notoWorld + upWorld * ((IaiPath.NotoFull - contact) * _katana.lossyScale.x);
        return true;
    }

    /// <summary>抜刀の弧。刀の弧の指定が無ければまっすぐ引き抜く。</summary>
    private void EvaluateDraw(float t, out Vector3 localPos, out Quaternion localRot)
    {
        // Only drawArc "Katana", matched case-insensitively, uses the curved arc.
        if (_def != null && string.Equals(_def.drawArc, "Katana", System.StringComparison.OrdinalIgnoreCase))
        {
            DrawArc.Evaluate(t, out localPos, out localRot);
            return;
        }
        localRot = Quaternion.identity;
        // The straight pull slides along the holster's −y. Example: t 0.5 gives −0.3 m before
        // holster scale.
        localPos = new Vector3(0f, -t * StraightDrawLength, 0f);
    }

    /// <summary>手のボーンに持たせた剣のワールド姿勢</summary>
    private void HandPose(out Vector3 pos, out Quaternion rot)
    {
        // The grip offset and rotation are authored in character axes and carried by the hand
        // bone. The offset scales with the hand's world scale.
        Quaternion carry = Carry(_handBone!, _handRef);
        rot = carry * Quaternion.Euler(_hold!.eulerAngles);
        pos = _handBone!.position + carry * (_hold.position * _handBone.lossyScale.x);
    }

    /// <summary>
    /// 剣のワールド姿勢から、それを握る手のワールド姿勢を求める。
    /// 左手は握りの横位置を左右反転する。
    /// </summary>
    private void GripToHand(Vector3 gripPos, Quaternion katanaRot, bool mirror,
                            out Vector3 handPos, out Quaternion handRot)
    {
        Quaternion gripCorrection = Quaternion.Euler(_hold!.eulerAngles);
        // Inverts HandPose: since blade rotation = carry × grip, the hand bone rotation = blade ×
        // grip⁻¹ × reference.
        handRot = katanaRot * Quaternion.Inverse(gripCorrection) * _handRef;
        Quaternion carry = handRot * Quaternion.Inverse(_handRef);
        var gripOffset = _hold.position;
        if (mirror) gripOffset.x = -gripOffset.x;
        // The grip offset is undone from the blade position to give the hand bone position.
        handPos = gripPos - carry * (gripOffset * _handBone!.lossyScale.x);
    }

    // ─── 矢 ────────────────────────────────────────────────────────

    /// <summary>
    /// 矢は番えている間は手に付け、放った後は番えたときの向きへ飛ばす。
    /// 飛ぶ距離はキャラの縮尺に比例させる。
    /// </summary>
    private void ApplyProjectile()
    {
        // Reset every frame, so ApplyString sees a nock only when this frame set one.
        _projectileNocked = false;
        if (_projectile == null) return;
        // The active action's projectile wins. Otherwise the stance's projectile is used.
        PropProjectileDef? p = _swingAction != null && _swingAction.projectile != null && _swingAction.projectile.HasModel
            ? _swingAction.projectile
            : _stanceProjectile;
        // Nocking in stance applies only when no action is running.
        bool nocked = !IsSwinging && StanceNocks;   // 構えて番えた状態（撃っていない）
        if ((!IsSwinging && !nocked) || !_visible || p == null || !p.HasModel
            || _projectileBone == null || _charRoot == null)
        {
            SetProjectileVisible(false);
            _projectileFlying = false;
            return;
        }
        // While nocked in stance, time is held at appearSeconds, which shows the arrow in its
        // pre-release pose.
        float t = nocked ? p.appearSeconds : _swingTime;
        if (t < p.appearSeconds)
        {
            SetProjectileVisible(false);
            _projectileFlying = false;
            return;
        }

        Vector3 pos;
        Quaternion rot;
        // Before release the arrow rides its bone and points from nock to grip. Each frame updates
        // the release point and direction that the flight will use.
        if (t < p.releaseSeconds)
        {
            Quaternion carry = Carry(_projectileBone, _projectileBoneRef);
            pos = _projectileBone.position + carry * (p.holdOffset * _projectileBone.lossyScale.x);
            _projectileFlyDir = NockToGrip(pos);
            rot = ArrowRotation(_projectileFlyDir);
            _projectileFlying = false;
            _projectileFlyFrom = pos;
            _projectileNocked = true;
            _projectileNockWorld = pos;
        }
        else
        {
            // After release the arrow flies straight from the last nocked point. Example: flySpeed
            // 10, 0.2 s and scale 1 put it 2 m out. After a hit or flySeconds it hides.
            float fly = t - p.releaseSeconds;
            if (_projectileStruck || fly > p.flySeconds)
            {
                SetProjectileVisible(false);
                _projectileFlying = false;
                return;
            }
            // The first flight frame starts the wall-test segment at the release point.
            if (!_projectileFlying) _projectilePrev = _projectileFlyFrom;
            _projectileFlying = true;
            rot = ArrowRotation(_projectileFlyDir);
            pos = _projectileFlyFrom + _projectileFlyDir * (p.flySpeed * fly * _charRoot.lossyScale.x);
            // Each frame's movement is tested as one segment, so a fast arrow cannot skip a wall
            // between frames.
            if (TryStrikeWall(_projectilePrev, pos, rot, p))
            {
                SetProjectileVisible(false);
                _projectileFlying = false;
                return;
            }
            _projectilePrev = pos;
        }
        SetProjectileVisible(true);
        _projectile.SetPositionAndRotation(pos, rot);
    }

    private Vector3 NockToGrip(Vector3 tail)
    {
        Vector3 d = _katana!.position - tail;
        // 0.0225 is 0.15² in squared metres. A nock within 15 cm of the grip aims the arrow along
        // the body's forward instead.
        return d.sqrMagnitude < 0.0225f   // 15 cm 未満は向きを体の前にする
            ? _charRoot!.forward
            : d.normalized;
    }

    /// <summary>
    /// 矢を飛ぶ向きへ向ける。向きが無ければ体の向きから決める。
    /// </summary>
    private Quaternion ArrowRotation(Vector3 dir)
    {
        // A near-zero direction falls back to the body's rotation pitched 90°.
        if (dir.sqrMagnitude < 1e-6f)
            return _charRoot!.rotation * Quaternion.Euler(90f, 0f, 0f);
        // The arrow's local up points along the flight and its forward along the body's right.
        return Quaternion.LookRotation(_charRoot!.right, dir.normalized);
    }

    /// <summary>2D の壁に当たったら当たりを知らせる。<see cref="ProjectileStruck"/> の購読がない間は当たりを取らない。</summary>
    private bool TryStrikeWall(Vector3 from, Vector3 to, Quaternion rotation, PropProjectileDef p)
    {
        // A hit is tested only when someone listens, a Wall layer exists and the body is known.
        if (ProjectileStruck == null || _wallMask == 0 || _charRoot == null) return false;
        // The test uses only x and y, ignoring z, because the walls are 2D colliders.
        var step = new Vector2(to.x - from.x, to.y - from.y);
        float dist = step.magnitude;
        if (dist < 1e-4f) return false;
        RaycastHit2D hit = Physics2D.Raycast(from, step / dist, dist, _wallMask);
        if (hit.collider == null) return false;
        _projectileStruck = true;
        // The hit point keeps the arrow's z. DirX is +1 or −1 from the flight direction's x sign.
        ProjectileStruck(new ProjectileStrike(
            new Vector3(hit.point.x, hit.point.y, to.z), rotation, _projectile!.lossyScale.x,
            _projectileFlyDir.x >= 0f ? 1 : -1,
            PropCatalog.ResolveModel(_def, p.model)));
        return true;
    }

    /// <summary>
    /// 矢が壁に当たったときの位置・向き・縮尺・左右・模型。
    /// </summary>
    public readonly struct ProjectileStrike
    {
        /// <summary>
        /// Values captured at impact: the hit point, the arrow's world rotation, its world scale,
        /// its horizontal sign and its resolved model path.
        /// </summary>
        public readonly Vector3 Point;
        public readonly Quaternion Rotation;   // 当たったときの矢の向き（ワールド）
        public readonly float Scale;
        public readonly int DirX;
        public readonly string ModelPath;      // 解決済みの模型パス
        public ProjectileStrike(Vector3 point, Quaternion rotation, float scale, int dirX, string modelPath)
        {
            Point = point;
            Rotation = rotation;
            Scale = scale;
            DirX = dirX;
            ModelPath = modelPath;
        }
    }

    /// <summary>矢が壁に当たったとき呼ばれる。</summary>
    public event Action<ProjectileStrike>? ProjectileStruck;

    /// <summary>
    /// 弓の弦。番えている間は矢の位置へ引き、放した後は減衰振動で元へ戻す。
    /// </summary>
    private void ApplyString()
    {
        if (_stringLine == null || _stringDef == null || _katana == null) return;
        // Tips are defined in blade-local space, so the string follows the bow's transform.
        Vector3 upper = _katana.TransformPoint(_stringDef.upperTip);
        Vector3 lower = _katana.TransformPoint(_stringDef.lowerTip);
        Vector3 restCenter = (_stringDef.upperTip + _stringDef.lowerTip) * 0.5f;

        Vector3 center;
        if (_projectileNocked)
        {
            // While nocked, the centre is pinned to the nock. The point is stored in bow-local
            // space along with the swing time, so the release animation starts from there.
            center = _projectileNockWorld;
            _stringWasNocked = true;
            _stringReleaseLocal = _katana.InverseTransformPoint(center);
            _stringReleaseSwingTime = _swingTime;
        }
        else
        {
            Vector3 localTarget = restCenter;
            // After release, the centre swings back only while the same swing continues and less
            // than 0.3 s has passed. After that it sits at rest.
            if (_stringWasNocked && IsSwinging && _stringReleaseSwingTime >= 0f)
            {
                float elapsed = _swingTime - _stringReleaseSwingTime;
                if (elapsed >= 0f && elapsed < 0.3f)
                {
                    // 放した弦を減衰振動で戻す
                    float wobble = Mathf.Exp(-14f * elapsed) * Mathf.Cos(2f * Mathf.PI * 9f * elapsed);
                    localTarget = restCenter + (_stringReleaseLocal - restCenter) * wobble;
                }
                else _stringWasNocked = false;
            }
            else
            {
                _stringWasNocked = false;
            }
            center = _katana.TransformPoint(localTarget);
        }

        // Width is twice the radius, at least 6 mm, scaled by the bow's world scale.
        _stringLine.widthMultiplier = Mathf.Max(_stringDef.radius * 2f, 0.006f) * _katana.lossyScale.x;
        _stringLine.SetPosition(0, upper);
        _stringLine.SetPosition(1, center);
        _stringLine.SetPosition(2, lower);
    }

    private void SetProjectileVisible(bool visible)
    {
        // A renderer is only touched when its state differs, and destroyed renderers are skipped.
        for (int i = 0; i < _projectileRenderers.Count; i++)
        {
            Renderer? rend = _projectileRenderers[i];
            if (rend != null && rend.enabled != visible) rend.enabled = visible;
        }
    }

    private void SetPropVisible(bool visible)
    {
        for (int i = 0; i < _propRenderers.Count; i++)
        {
            Renderer? r = _propRenderers[i];
            if (r != null && r.enabled != visible) r.enabled = visible;
        }
    }

    /// <summary>骨の名前を Humanoid のボーンへ解決する。</summary>
    private static Transform? FindBone(Animator animator, string boneName)
    {
        // The name must match a HumanBodyBones member exactly. Enum.TryParse here is
        // case-sensitive.
        if (!Enum.TryParse(boneName, out HumanBodyBones bone))
        {
            Debug.LogError($"[Prop] ボーン名が不正: '{boneName}'。HumanBodyBones の名前で指定すること（例 RightHand / Hips）");
            return null;
        }
        Transform? t = animator.GetBoneTransform(bone);
        if (t == null) Debug.LogError($"[Prop] このモデルに {bone} が無い");
        return t;
    }

    /// <summary>名前でレイヤーを引く。無ければ警告する。</summary>
    private static int FindLayer(Animator animator, string name, string consequence)
    {
        // Without a controller this returns −1 silently. Only a missing layer on an existing
        // controller logs a warning.
        if (animator.runtimeAnimatorController == null) return -1;
        int index = animator.GetLayerIndex(name);
        if (index < 0)
        {
            Debug.LogWarning($"[Prop] レイヤー '{name}' が無い。{consequence}。" +
                             "メニュー App/Animation/刀の握りポーズを組み込む を実行すること");
        }
        return index;
    }

    public void LogDiagnostics()
    {
        // Dumps axes, offsets, layer weights and stance state for checking how the prop lines up.
        static string V(Vector3 v) => $"({v.x:F2},{v.y:F2},{v.z:F2})";
        if (_katana == null) { Debug.Log("[PropDiag] 小道具が付いていない"); return; }
        Transform? charRoot = _propRoot != null ? _propRoot.parent : null;
        if (charRoot != null)
            Debug.Log($"[PropDiag] VRM root  fwd={V(charRoot.forward)} right={V(charRoot.right)} up={V(charRoot.up)}");
        Debug.Log($"[PropDiag] Hips bone  fwd={V(_hipBone!.forward)} right={V(_hipBone.right)} up={V(_hipBone.up)}");
        Debug.Log($"[PropDiag] RightHand  fwd={V(_handBone!.forward)} right={V(_handBone.right)} up={V(_handBone.up)}");
        Debug.Log($"[PropDiag] katana pos={V(_katana.position)} " +
                  $"切先={V(_katana.up)} 刃={V(_katana.forward)} scale={_katana.lossyScale.x:F3}");
        if (_saya != null)
            Debug.Log($"[PropDiag] saya   pos={V(_saya.position)} 鐺={V(_saya.up)} 刃側={V(_saya.forward)}");
        Debug.Log($"[PropDiag] hold pos={V(_hold!.position)} euler={V(_hold.eulerAngles)} / " +
                  $"wear pos={V(_wear!.position)} euler={V(_wear.eulerAngles)}");
        string layers = _animator == null
            ? "?"
            : $"握り={(_gripLayer >= 0 ? _animator.GetLayerWeight(_gripLayer) : 0f):F2} " +
              $"斬撃={(_swingLayer >= 0 ? _animator.GetLayerWeight(_swingLayer) : 0f):F2}";
        LogArms();
        if (HasStance)
            Debug.Log($"[PropDiag] 構え on={_stanceOn} s={_stanceApplied:F2} " +
                      $"重み={_stanceWeightApplied:F2} 姿勢={_stanceKey} " +
                      $"仰角={AimDegrees:F0}度 後傾={StancePose.AimLeanDegrees(AimDegrees):F0}度 " +
                      $"レイヤー={(_stanceLayer >= 0 ? _animator!.GetLayerWeight(_stanceLayer) : 0f):F2}");
        Debug.Log($"[PropDiag] phase={_phase} u={_drawProgress:F2} grip={_gripWeight:F2} " +
                  $"レイヤー重み[{layers}] swinging={IsSwinging} ik={(_ik != null ? "あり" : "なし")}");
    }

    // ─── 片付け ──────────────────────────────────────────────────────

    public void Teardown()
    {
        // Render lists are cleared so the next SetupAsync starts from empty lists.
        _propRenderers.Clear();
        _projectileRenderers.Clear();
        _projectile = null;
        _projectileBone = null;
        _projectileBoneRef = Quaternion.identity;
        _projectileFlying = false;
        _projectileNocked = false;
        _projectileStruck = false;
        _stringLine = null;
        _stringDef = null;
        _stringWasNocked = false;
        _stringReleaseSwingTime = -1f;
        if (_animator != null && _animator.runtimeAnimatorController != null)
        {
            // Animator は残るので、レイヤーの重みを戻さないと組み込みを外しても効いたまま
            if (_gripLayer >= 0) _animator.SetLayerWeight(_gripLayer, 0f);
            if (_swingLayer >= 0) _animator.SetLayerWeight(_swingLayer, 0f);
            if (_stanceLayer >= 0) _animator.SetLayerWeight(_stanceLayer, 0f);
        }
        _animator = null;
        _stance = null;
        _stanceProjectile = null;
        _stanceLayer = -1;
        _stanceOn = false;
        _stanceKey = 0;
        _stanceT = _stanceApplied = 0f;
        _stanceWeight = _stanceWeightApplied = 0f;
        _aimWeight = 0f;
        _swingStart = 0f;
        _projectileFlyDir = Vector3.forward;
        // Layer indices are reset after their weights were zeroed above.
        _gripLayer = _swingLayer = -1;
        _gripWeight = 0f;
        _swingTime = -1f;
        // Cleared with the layer, so the next PlayMotion resolves the layer again.
        _swingAction = null;
        _katana = null;
        _saya = null;
        _handBone = null;
        _leftHandBone = null;
        _hipBone = null;
        _chestBone = null;
        _charRoot = null;
        _statureRatio = 1f;
        _body = default;
        // Detaches from the relay so it stops asking this rig for hand goals.
        if (_ik != null) { _ik.Source = null; _ik = null; }
        if (_propRoot != null)
        {
            // Destroy is deferred and only valid in play mode. In edit mode DestroyImmediate is
            // used.
            if (Application.isPlaying) UnityEngine.Object.Destroy(_propRoot.gameObject);
            else UnityEngine.Object.DestroyImmediate(_propRoot.gameObject);
            _propRoot = null;
        }
        _handRef = Quaternion.identity;
        _hipRef = Quaternion.identity;
        _phase = Phase.Sheathed;
        _drawProgress = 0f;
        // The loader's resources are released last, after the objects using them are destroyed.
        _loader.Dispose();
    }

    /// <summary>
    /// Disposing is the same as Teardown.
    /// </summary>
    public void Dispose() => Teardown();

    /// <summary>
    /// Drawing and Sheathing are transitional phases that SetDrawProgress sets from the direction
    /// of progress. Held and Sheathed are only reached at progress 1 and 0.
    /// </summary>
    public enum Phase
    {
        Sheathed,
        Drawing,
        Held,
        Sheathing
    }
}
