/*
 * Runs extra avatar lanes next to the main avatar. Each lane is a GameObject with a Rigidbody2D, a
 * capsule collider, a PlayerController, a VRM loader, an animator, an expression and optional
 * props. AddAsync builds a lane, loads its VRM, registers it with the hit tester, applies settings
 * and then sets up props. A lane whose load fails is destroyed and never listed. Each frame Tick
 * drives each lane in a fixed order: pad input, occupied limbs, animation, props, face. Router,
 * ProjectileStruck and PrepareProjectiles are set by the owner, and when one is null its step is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Game.Props;
using App.Game.Settings;
using App.Infrastructure.Input;
using App.Infrastructure.Overlay;
using App.Infrastructure.Win32;
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// 複数アバター用の追加レーン管理。
    ///
    /// メインのアバターは Bootstrap が今まで通り持つ。その残りのレーンをここで面倒を見る。
    /// ・レーンはアバター 1 体分（Rigidbody2D・コライダー・VRM ローダー・Animator・表情・プロップ）
    /// ・数の上限は設定の maxAvatars（メインを含む）
    /// </summary>
    public sealed class CompanionAvatarManager : IDisposable
    {
        /// <summary>
        /// One lane's parts. Props stays null until prop setup gives a result.
        /// </summary>
        public sealed class Companion
        {
            public GameObject    Root;
            public PlayerController Player;
            public VrmAvatarLoader  Loader;
            public AvatarAnimator   Anim;
            public AvatarExpression Face;
            public string        Path;
            /// <summary>このレーンのプロップ。</summary>
            public PropSetup.Slot Props;
            /// <summary>
            /// A null Path gives an empty name instead of an exception.
            /// </summary>
            public string FileName => System.IO.Path.GetFileName(Path ?? "");
        }

        readonly PlayerTuning _tuning;
        readonly RuntimeAnimatorController _controller;
        readonly AppSettings _settings;
        readonly WorldBounds _bounds;
        readonly ScreenMapper _screen;
        readonly AvatarHitTester _hit;
        readonly List<Companion> _list = new List<Companion>();
        readonly float _recentEventSeconds;
        /// <summary>
        /// Incremented on each add that gets past the limit, failed ones included, so root names
        /// stay distinct.
        /// </summary>
        int _serial;

        public IReadOnlyList<Companion> All { get { return _list; } }
        public int Count { get { return _list.Count; } }

        /// <summary>入力の振り分け。無いときはレーンへ入力を流さない。</summary>
        public AvatarInputRouter Router;

        /// <summary>
        /// レーンのプロップが飛ばした物の当たりの受け取り先。作る側が繋いでおく。
        /// </summary>
        public Action<PropRig.ProjectileStrike> ProjectileStruck;

        /// <summary>
        /// レーンにプロップを付けたとき、その飛ばす物の用意をさせる。作る側が繋ぐ。
        /// </summary>
        public Func<PropDefinition, System.Threading.Tasks.Task> PrepareProjectiles;

        /// <summary>プレイヤーからレーンを引く。</summary>
        public Companion FindByPlayer(PlayerController p)
        {
            if (p == null) return null;
            foreach (var c in _list) if (c.Player == p) return c;
            return null;
        }

        /// <summary>今いるレーンの VRM ファイル名（登場順）。</summary>
        public IEnumerable<string> VrmFileNames()
        {
            foreach (var c in _list) yield return c.FileName;
        }

        /// <summary>
        /// maxAvatars counts the main avatar. With maxAvatars 3 the list is full at 2 companions;
        /// with 0 or 1 it is always full.
        /// </summary>
        public bool IsFull => _list.Count >= Mathf.Max(0, _settings.maxAvatars - 1);

        public CompanionAvatarManager(PlayerTuning tuning, RuntimeAnimatorController controller,
                                      AppSettings settings, WorldBounds bounds, ScreenMapper screen,
                                      AvatarHitTester hit, float recentEventSeconds)
        {
            _tuning = tuning;
            _controller = controller;
            // Settings are required because IsFull, AddAsync and ApplySettings read them. Bounds,
            // screen, hit tester and tuning are checked for null where they are used.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _bounds = bounds;
            _screen = screen;
            _hit = hit;
            _recentEventSeconds = recentEventSeconds;
        }

        /// <summary>アバターを 1 体増やす。</summary>
        public async System.Threading.Tasks.Task<bool> AddAsync(string path)
        {
            if (IsFull)
            {
                Debug.LogWarning("[Companion] 上限 maxAvatars=" + _settings.maxAvatars + " のため追加しない: " + path);
                return false;
            }

            var c = new Companion { Path = path };

            // メインと同じ作り
            c.Root = new GameObject("Companion" + (++_serial));
            // The root stays inactive while components are added. PlayerController is then only
            // brought up at activation, after its tuning and avatar root are set.
            c.Root.SetActive(false);
            c.Root.AddComponent<Rigidbody2D>();
            var col = c.Root.AddComponent<CapsuleCollider2D>();
            col.direction = CapsuleDirection2D.Vertical;
            col.size = new Vector2(0.5f, 1.6f);

            var avatarRoot = new GameObject("AvatarRoot");
            avatarRoot.transform.SetParent(c.Root.transform, false);
            // The default collider offset is zero, so y = 0 - 1.6 * 0.5 = -0.8, the bottom of the
            // capsule.
            avatarRoot.transform.localPosition =
                new Vector3(0f, col.offset.y - col.size.y * 0.5f, 0f);
            avatarRoot.transform.localEulerAngles = new Vector3(0f, 90f, 0f);

            var player = c.Root.AddComponent<PlayerController>();
            player.SetTuning(_tuning);
            player.SetAvatarRoot(avatarRoot.transform);
            c.Root.SetActive(true);
            c.Player = player;
            player.BodyScale = _settings.avatarScale;

            _bounds?.ApplyTo(player);
            // The handler captures this lane, so Respawn looks up the lane's current index when it
            // falls.
            player.FellOutOfWorld += () => Respawn(c);
            // The count before adding is the new lane's index, so the first companion spawns at
            // index 0.
            player.Teleport(SpawnPoint(_list.Count));

            // VRM（Bootstrap.LoadVrmAsync と同じ）
            c.Loader = new VrmAvatarLoader(avatarRoot.transform, _settings.avatarHeightPx * _settings.avatarScale);
            c.Anim = new AvatarAnimator(_controller, _tuning != null ? _tuning.moveSpeed : 0f);

            // The callback binds the loaded model's Animator before the rest of the setup runs.
            bool ok = await c.Loader.LoadAsync(path, loaded =>
            {
                var anim = loaded.GetComponent<Animator>();
                c.Anim.Bind(anim);
            });
            // The failed lane is torn down before it is added to the list, so Tick and Respawn
            // never see it.
            if (!ok) { Debug.LogError("[Companion] VRM 読込に失敗した: " + path); Destroy(c); return false; }

            c.Anim.RefreshRunReference();
            c.Face = new AvatarExpression();
            c.Face.Bind(c.Loader.Current);
            // The lane joins the list before props are set up. RefreshPropsAsync needs that,
            // because it ignores lanes that are not listed.
            _list.Add(c);
            _hit?.SetTarget(c.Player, c.Loader.CurrentGameObject);
            ApplySettings(c);
            await SetupPropsFor(c);

            Debug.Log("[Companion] " + System.IO.Path.GetFileName(path) + " を追加した "
                      + "（メイン + " + _list.Count + " 体 / 上限 " + _settings.maxAvatars + "）");
            return true;
        }

        /// <summary>
        /// Rebuilds a lane's props. It leaves Props null when no model is loaded. ProjectileStruck
        /// is subscribed only at setup, so a handler assigned later reaches existing lanes only
        /// after a refresh.
        /// </summary>
        async System.Threading.Tasks.Task SetupPropsFor(Companion c)
        {
            c.Props?.Dispose();
            c.Props = null;
            if (c.Loader?.CurrentGameObject == null) return;

            var props = await PropSetup.SetupAsync(c.Loader.CurrentGameObject, c.Path, _settings, "Companion");
            // A refresh started earlier may have finished during the await; its props are replaced.
            c.Props?.Dispose();
            c.Props = props;
            // With no rig there is nothing to hook up and no projectiles to prepare.
            if (c.Props?.Rig == null) return;

            if (ProjectileStruck != null) c.Props.Rig.ProjectileStruck += ProjectileStruck;
            if (PrepareProjectiles != null) await PrepareProjectiles(c.Props.Def);
        }

        /// <summary>
        /// レーンのプロップを作り直す（設定が変わったときに、いま居るレーンへも入れる）。
        /// </summary>
        public async System.Threading.Tasks.Task RefreshPropsAsync(Companion c)
        {
            if (c == null || !_list.Contains(c)) return;
            await SetupPropsFor(c);
            // Tick only sets limbs when props are ready, so this is where limbs held by removed or
            // unready props are reset to None.
            if (c.Anim != null)
                c.Anim.SetOccupiedLimbs(c.Props != null && c.Props.IsReady ? c.Props.Rig.OccupiedLimbs : IdleLimbs.None);
        }

        /// <summary>出現位置。ワールドが用意できていなければ原点の周り。</summary>
        Vector2 SpawnPoint(int index)
        {
            var center = _bounds != null && _bounds.IsReady && _screen != null
                       ? _bounds.SpawnPoint(_screen) : Vector2.zero;
            // 中心はメインの出現位置。以降は左右交互にずらす
            int k = index + 1;
            // k = index + 1, and (k + 1) / 2 is integer division. Index 0 gives +0.6, 1 gives
            // -0.6, 2 gives +1.2, 3 gives -1.2.
            float offset = 0.6f * ((k + 1) / 2) * (k % 2 == 1 ? 1f : -1f);
            return new Vector2(center.x + offset, center.y);
        }

        /// <summary>ワールドの外へ落ちたときの復帰。</summary>
        public void Respawn(Companion c)
        {
            if (c?.Player == null) return;
            int i = _list.IndexOf(c);
            // A lane not in the list falls back to index 0.
            c.Player.Teleport(SpawnPoint(i < 0 ? 0 : i));
        }

        /// <summary>毎フレーム。</summary>
        public void Tick(float dt, bool platformChangedRecently, Vector2? cursorWorld)
        {
            foreach (var c in _list)
            {
                if (c.Anim == null || c.Player == null) continue;

                // Without a router the assignment is Kind.None and no input is fed to the player
                // this frame.
                var res = Router != null ? Router.ResolveFor(c.FileName, false) : new PadAssignment.Resolved(PadAssignment.Kind.None, "");
                if (Router != null)
                {
                    var gi = Router.PadGameInput(in res);
                    c.Player.FeedInput(gi.Move.x, gi.JumpDown, gi.JumpHeld);
                }

                // プロップが使っている手足をアニメへ伝える
                bool hasProps = c.Props != null && c.Props.IsReady;
                if (hasProps) c.Anim.SetOccupiedLimbs(c.Props.Rig.OccupiedLimbs);

                var ctx = IdleProbe.Sample(c.Player);
                ctx.PlatformChanged = platformChangedRecently;
                // True when the player landed within the last _recentEventSeconds.
                ctx.JustLanded = (Time.time - c.Player.LastLandedTime) < _recentEventSeconds;

                c.Anim.Tick(c.Player.Velocity, c.Player.IsGrounded, ctx, dt);
                var yaw = c.Anim.Fidgets.DesiredYaw;
                // The override is only written when a fidget asks for a yaw; otherwise the
                // previous value is left in place.
                if (yaw.HasValue) c.Player.FacingOverrideYaw = yaw;

                // プロップはアニメの後
                if (hasProps)
                {
                    // Pad bindings run first, then the rig's input, its update, then its arm
                    // check, all in the same frame.
                    TickPropBindings(c, in res);
                    c.Props.Rig.TickInput(dt);
                    c.Props.Rig.Tick(dt);
                    c.Props.Rig.WatchArms(dt);
                }

                c.Face?.Tick(dt, cursorWorld);
            }
        }

        /// <summary>
        /// レーンに振り分けたパッドの入力をプロップの操作へ流す。
        /// </summary>
        void TickPropBindings(Companion c, in PadAssignment.Resolved res)
        {
            if (Router == null || c.Props.Bindings == null) return;
            // A lambda cannot capture an in parameter, so it is copied to a local first.
            var r = res;
            // This uses Time.deltaTime rather than the dt passed to Tick.
            PropBindingTicker.Tick(
                c.Props.Rig, c.Props.Bindings, Time.deltaTime,
                pad  => Router.WasPadPressed(in r, pad),
                pad  => Router.IsPadPressed(in r, pad),
                null, null, "Companion " + c.FileName);
        }

        /// <summary>ワールドを作り直したら各レーンへ当て直す。</summary>
        public void DistributeWorld()
        {
            // Without bounds nothing is reapplied.
            foreach (var c in _list) _bounds?.ApplyTo(c.Player);
        }

        public void ApplySettings()
        {
            foreach (var c in _list) ApplySettings(c);
        }

        void ApplySettings(Companion c)
        {
            if (c.Anim != null)
            {
                c.Anim.Fidgets.Enabled = _settings.fidgetsEnabled;
                c.Anim.Fidgets.ApplyDisabled(_settings.disabledFidgets);
                // The delay is held to 0.5 to 120 seconds: 0 becomes 0.5 and 300 becomes 120.
                c.Anim.Fidgets.SetDelay(Mathf.Clamp(_settings.fidgetDelaySeconds, 0.5f, 120f));
                // Parsing ignores case, and an unknown or empty value falls back to Keep.
                c.Anim.Fidgets.FacingPolicy = Enum.TryParse(_settings.fidgetFacing, true, out IdleFidgetDirector.FacingPolicyKind fp)
                    ? fp : IdleFidgetDirector.FacingPolicyKind.Keep;
                c.Anim.Postures.Enabled = _settings.posturesEnabled;
                c.Anim.Postures.ApplyDisabled(_settings.disabledPostures);
            }
            if (c.Face != null)
            {
                c.Face.BlinkEnabled = _settings.blinkEnabled;
                c.Face.LookAtCursorEnabled = _settings.lookAtCursorEnabled;
            }
        }

        public void ApplyScale(float scale)
        {
            foreach (var c in _list)
            {
                // Target height is avatarHeightPx times the given scale; settings.avatarScale is
                // not read or changed here.
                c.Loader?.SetTargetHeightPx(_settings.avatarHeightPx * scale);
                if (c.Player != null) c.Player.BodyScale = scale;
                c.Anim?.RefreshRunReference();
            }
        }

        /// <summary>
        /// Teardown runs in this order: remove the hit target, dispose props, unbind face and
        /// animator, dispose the loader, then destroy the root.
        /// </summary>
        void Destroy(Companion c)
        {
            if (c == null) return;
            if (c.Player != null) _hit?.RemoveTarget(c.Player);
            c.Props?.Dispose();
            c.Props = null;
            c.Face?.Unbind();
            c.Anim?.Unbind();
            c.Loader?.Dispose();
            if (c.Root != null) UnityEngine.Object.Destroy(c.Root);
        }

        public void Dispose()
        {
            foreach (var c in _list) Destroy(c);
            // The list is cleared only after every lane has been torn down.
            _list.Clear();
        }
    }
}
