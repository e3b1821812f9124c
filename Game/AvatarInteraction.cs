/*
 * Handles mouse interaction with the desktop avatar. Tick drains queued window mouse events and
 * resolves each left press against the toolbar first, then a placed block, then an avatar. Motion
 * past a small threshold turns the press into a drag that moves the block or drives the player's
 * grab. A right press opens a context menu drawn in OnGUI, which leads to the settings panel, the
 * toolbar toggle, block removal, remap and quit. PushForce and PopForce keep the overlay forced
 * interactive while a drag or UI is active. Setup must run before Tick does anything, and saving
 * is left to SettingsChanged handlers.
 */
using System;
using System.Collections.Generic;
using App.Domain;
using App.Game.Blocks;
using App.Game.Settings;
using App.Infrastructure.Overlay;
using App.Infrastructure.Win32;
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// Each press keeps its target in _grabBlock or _grabPlayer until Release or OnDisable clears
    /// them. The public delegates and events are optional hooks; every call site checks them for
    /// null or uses ?.Invoke.
    /// </summary>
    public sealed class AvatarInteraction : MonoBehaviour
    {
        // 上から生やしたツールバー。
        // 押す＝その下に置く／押して引っ張る＝配置位置を決めてから置く。
        const float TbPad    = 8f;
        /// <summary>
        /// Width of the dotted drag handle drawn at the left of the bar, before the first block
        /// button.
        /// </summary>
        const float TbGrip   = 12f;
        const float TbGap    = 6f;
        const float TbBtnW   = 62f;
        const float TbBtnH   = 72f;
        const float TbIconH  = 48f;
        const float TbCloseW = 22f;
        const float TbDropGap = 12f;   // 「真下に置く」時のすき間

        /// <summary>
        /// Works out to 56 + 68 × N for N block kinds, e.g. 3 kinds gives 8+12+6 + 186 + 12 +
        /// 6+22+8 = 260 GUI px. It is evaluated once, so BlockKinds.All must not change length
        /// afterwards.
        /// </summary>
        static readonly float TbWidth = TbPad + TbGrip + TbGap
                                      + BlockKinds.All.Length * TbBtnW
                                      + (BlockKinds.All.Length - 1) * TbGap
                                      + TbGap + TbCloseW + TbPad;
        /// <summary>
        /// One button row plus padding above and below: 72 + 16 = 88 px.
        /// </summary>
        const float TbHeight = TbBtnH + TbPad * 2f;

        /// <summary>
        /// Unclamped top-left of the toolbar in GUI coordinates; ToolbarRect clamps it to the
        /// screen each time it is read.
        /// </summary>
        Vector2 _toolbarPos;
        /// <summary>
        /// Set once the saved or default position has been computed, so EnsureToolbarPos does not
        /// overwrite a position the user has since dragged.
        /// </summary>
        bool _toolbarPosReady;
        /// <summary>
        /// True from a press on the bar's empty area until Release or OnDisable; while set, Drag
        /// moves the bar instead of a block or avatar.
        /// </summary>
        bool _toolbarDragging;
        /// <summary>
        /// Cursor minus bar top-left at the press, so the bar keeps its place under the cursor
        /// instead of jumping its corner to it.
        /// </summary>
        Vector2 _toolbarDragOffset;

        /// <summary>
        /// Toolbar label styles shared by all instances, built lazily on the first toolbar draw by
        /// EnsureToolbarStyles.
        /// </summary>
        static GUIStyle _tbName, _tbClose, _tbHint;

        /// <summary>
        /// Collaborators stored by Setup; Tick returns early until the messages source and a ready
        /// mapper exist.
        /// </summary>
        ScreenMapper _mapper;
        OverlayWindowService _overlay;
        WindowMessageSource _messages;
        AvatarHitTester _hit;
        PlayerController _player;
        AvatarAnimator _anim;
        AppSettings _settings;

        // アバター選択（複数体）。気泡窓チャンネルの座標から掴んだ本人を解く（GetLocalPlayer 経由）
        public Func<Vector2, PlayerController> AvatarPicker;
        PlayerController _grabPlayer;          // いま掴んでいる本人（メニューの対象も）

        // メニュー（小道具・操作源）の供給元。Composition Root が繋ぐ
        public Func<PlayerController, AvatarUiInfo> DescribeAvatar;
        /// <summary>
        /// Queried once in OpenSettingsWindow and cached in _propChoices and _padChoices for the
        /// settings panel's choice rows.
        /// </summary>
        public Func<List<PropChoice>> ListProps;
        public Func<List<PadChoice>> ListPads;
        /// <summary>
        /// Invoked from DrawChoiceRow with the menu's target avatar and the picked prop id or pad
        /// key.
        /// </summary>
        public Action<PlayerController, string> AvatarPropChanged;
        public Action<PlayerController, string> AvatarPadChanged;

        /// <summary>
        /// Set on each right press that opens the menu; null when the press hit only a block or the
        /// toolbar, in which case DrawAvatarSection draws nothing.
        /// </summary>
        PlayerController _menuTarget;          // 開いたメニューの対象
        List<PropChoice> _propChoices;
        List<PadChoice> _padChoices;

        // 利用者の配置ブロック。掴んで動かす。ブロックが 1 つもなくても掴めるのはアバター
        public Func<Vector2, DesktopBlock> BlockPicker;
        /// <summary>
        /// Receives the world position and kind to add; a null result means nothing was placed and
        /// the toolbar press grabs nothing.
        /// </summary>
        public Func<Vector2, BlockKind, DesktopBlock> BlockAddRequested;
        public Action<DesktopBlock> BlockRemoveRequested;
        public Action<DesktopBlock> BlockMoved;
        /// <summary>
        /// May be unset or return null for a kind; DrawKindButton then draws a "？" label in place
        /// of the icon.
        /// </summary>
        public Func<BlockKind, Texture2D> BlockIcon;
        DesktopBlock _grabBlock;          // いま掴んでいるブロック（null ならアバター）
        DesktopBlock _menuBlock;          // メニューの対象ブロック

        /// <summary>
        /// Whether this component currently holds one push on the overlay; PushForce and PopForce
        /// check it so at most one push is ever outstanding.
        /// </summary>
        bool _forced;
        /// <summary>
        /// While set, left presses are ignored. It is cleared by the next LeftUp, or by Tick when
        /// the left button is seen up without a queued LeftUp.
        /// </summary>
        bool _swallowUntilUp;
        /// <summary>
        /// GUI position of the right press that opened the menu; also anchors the settings window
        /// when it opens.
        /// </summary>
        Vector2 _menuScreen;

        /// <summary>
        /// Which overlay UI is shown; OnGUI draws the menu or the settings panel from this, and any
        /// value but None keeps the force held.
        /// </summary>
        public enum Ui { None, Menu, Settings }

        public Ui Current { get; private set; } = Ui.None;

        /// <summary>なにかのドラッグ中。コンポジタが押し下げ／スリープ遷移を抑える。</summary>
        public bool IsDragging { get; private set; }

        /// <summary>強制クリックスルーを掴んでいるか（ドラッグ中〜UI 表示中。Composition Root が被覆窓へ昇格するか見る）。</summary>
        public bool HoldsInteractive
        {
            // True from the first PushForce until a PopForce that is allowed to run, i.e. once no
            // drag and no UI remain.
            get { return _forced; }
        }

        /// <summary>掴んで動かせる設定。Tick が毎フレーム参照する。</summary>
        bool _grabAllowed = true;

        /// <summary>
        /// Defaults used until ApplySettings runs; the panel edits these fields and CollectSettings
        /// writes them back.
        /// </summary>
        float _delaySeconds = 3f;
        float _avatarScale = 1f;
        /// <summary>
        /// Label/action pairs for the context menu, rebuilt by BuildMenuItems each time the menu
        /// opens so the block and toolbar entries match the click.
        /// </summary>
        readonly List<(string Label, Action Action)> _menuItems =
            new List<(string, Action)>();

        /// <summary>終了要求。Composition Root が QuitApp へ繋ぐ。</summary>
        public event Action QuitRequested;

        /// <summary>パッドのボタン設定の要求。Composition Root が BeginRemap へ繋ぐ。</summary>
        public event Action RemapRequested;

        /// <summary>設定の変更。呼び側が保存する。</summary>
        public event Action SettingsChanged;

        /// <summary>表示の大きさの変更。Composition Root が本人へ当てて保存する。</summary>
        public event Action<float> AvatarScaleChanged;

        /// <summary>髪・目まわりの変更（こまめな点滅 / カーソルを見る）。Composition Root が顔（AvatarExpression）へ繋ぐ。</summary>
        public event Action FaceSettingsChanged;

        /// <summary>
        /// Stores the collaborators, then copies saved settings in so the controls start from
        /// stored values.
        /// </summary>
        public void Setup(ScreenMapper mapper, OverlayWindowService overlay,
                          WindowMessageSource messages, AvatarHitTester hit,
                          PlayerController player, AvatarAnimator anim, AppSettings settings)
        {
            _mapper = mapper;
            _overlay = overlay;
            _messages = messages;
            _hit = hit;
            _player = player;
            _anim = anim;
            _settings = settings;

            ApplySettings();
        }

        /// <summary>settings の値を実装へ写す。</summary>
        public void ApplySettings()
        {
            // Without settings the built-in defaults stay in effect.
            if (_settings == null) return;

            _grabAllowed = _settings.dragEnabled;
            // Out-of-range stored values are pulled in, e.g. 0.1 becomes 0.5 and 200 becomes 120
            // seconds.
            _delaySeconds = Mathf.Clamp(_settings.fidgetDelaySeconds, 0.5f, 120f);
            // Scale is kept between 1 and 10 times; a stored 0 becomes 1.
            _avatarScale = Mathf.Clamp(_settings.avatarScale, 1f, 10f);
            _facing = ParseFacing(_settings.fidgetFacing);

            // The fields above are applied even when no animator is attached; only the director
            // toggles need it.
            if (_anim == null) return;
            _anim.Fidgets.Enabled = _settings.fidgetsEnabled;
            _anim.Fidgets.ApplyDisabled(_settings.disabledFidgets);
            _anim.Fidgets.SetDelay(_delaySeconds);
            _anim.Fidgets.FacingPolicy = _facing;

            _anim.Postures.Enabled = _settings.posturesEnabled;
            _anim.Postures.ApplyDisabled(_settings.disabledPostures);
        }

        /// <summary>
        /// Matches the stored name case-insensitively; a null, empty or unknown name falls back to
        /// Keep.
        /// </summary>
        static IdleFidgetDirector.FacingPolicyKind ParseFacing(string s)
        {
            if (Enum.TryParse(s, true, out IdleFidgetDirector.FacingPolicyKind kind))
                return kind;
            return IdleFidgetDirector.FacingPolicyKind.Keep;
        }

        /// <summary>制御パネルの値を settings へ書き出す。保存は呼び側。</summary>
        void CollectSettings()
        {
            // Without settings the panel edits stay local and nothing is written.
            if (_settings == null) return;

            // Only fields the panel owns are written here; the blink and look toggles write into
            // settings directly when clicked.
            _settings.dragEnabled = _grabAllowed;
            _settings.fidgetDelaySeconds = _delaySeconds;
            _settings.avatarScale = _avatarScale;
            _settings.fidgetFacing = _facing.ToString();
            if (_anim != null)
            {
                // The fidget and posture on/off lists live in the animator's directors while the
                // panel is open, so they are read back from there.
                _settings.fidgetsEnabled = _anim.Fidgets.Enabled;
                _settings.disabledFidgets = _anim.Fidgets.CollectDisabled();
                _settings.posturesEnabled = _anim.Postures.Enabled;
                _settings.disabledPostures = _anim.Postures.CollectDisabled();

                // Delay and facing are edited only in local fields, so they are pushed to the
                // fidget director here as well.
                _anim.Fidgets.SetDelay(_delaySeconds);
                _anim.Fidgets.FacingPolicy = _facing;
            }
        }

        /// <summary>
        /// Called by the owner once per frame. It drains the queued events first, so a LeftUp
        /// already in the queue releases the press before the button state is polled.
        /// </summary>
        public void Tick()
        {
            // Nothing is handled until Setup has supplied the messages source and the mapper can
            // convert coordinates.
            if (_messages == null || _mapper == null || !_mapper.IsReady) return;

            MouseEvent ev;
            // Every queued event is handled in arrival order within one Tick.
            while (_messages.TryDequeueMouse(out ev))
                Handle(in ev);

            // forced 中の左の Up を取りこぼしたときの救済
            if (_swallowUntilUp && !WindowMessageSource.IsButtonDown(rightButton: false))
                _swallowUntilUp = false;

            // ドラッグ中に外で左が離されたら、キャプチャが残らないよう畳んでから離脱する
            if ((_pressed || IsDragging) && !WindowMessageSource.IsButtonDown(rightButton: false))
                Release();
            else if (_pressed || IsDragging)
                Drag();
        }

        /// <summary>
        /// Converts the event's screen point to world once; toolbar tests use the GUI conversion of
        /// the same point instead.
        /// </summary>
        void Handle(in MouseEvent ev)
        {
            Vector2 world = _mapper.ToWorld(ev.X, ev.Y);

            switch (ev.Kind)
            {
                // A press that follows a UI-closing click is ignored whole, down to its LeftUp.
                case MouseEventKind.LeftDown:
                    // UI を閉じたクリックの続きは Up まで飲む
                    if (_swallowUntilUp) return;

                    // While the menu or settings are open, left presses belong to OnGUI, so they
                    // are swallowed here.
                    if (Current != Ui.None)
                    {
                        // メニュー／設定の表示中の押下 → Up まで飲む
                        _swallowUntilUp = true;
                        return;
                    }
                    // ツールバー（一番手前）→ ブロック → アバターの順に当てる
                    if (HandleToolbarDown(_mapper.ToGui(ev.X, ev.Y), world)) return;
                    // BlockPicker is optional; when unset or when it finds nothing, the press
                    // falls through to the avatar test.
                    DesktopBlock block = BlockPicker?.Invoke(world);
                    if (block != null)
                    {
                        _grabBlock = block;
                        _pressed = true;
                        _pressWorld = world;
                        // The offset keeps the block where it sat relative to the cursor, e.g.
                        // block at (1, 2) pressed at (1.2, 2.1) gives (-0.2, -0.1), which Drag
                        // adds back to each cursor position.
                        _grabOffset = block.WorldPosition - world;
                        return;
                    }
                    // 望むときだけ掴む。当たり判定は気泡窓チャンネルの問い合わせ
                    // 複数体では当たり判定（ブリッジ）は立っているチャンネルの「和集合」だから、
                    // 当たりを許すのが自分のチャンネルか、当たった座標の本人で引く（自前の bbox の当たりを持たない）
                    if (!_grabAllowed || _player == null) return;
                    // Asks which player lies under the press; see PickAvatar for how the answer
                    // depends on the hit tester.
                    PlayerController picked = PickAvatar(world);
                    if (picked == null) return; // 本人のチャンネルの外（または未対応の座標）→ クリックスルー
                    // GrabbedPlayer returns this player for the rest of the press; Release sets it
                    // back to null.
                    _grabPlayer = picked;
                    _pressed = true;
                    _pressWorld = world;
                    // Same offset idea as for blocks, measured from the player's transform
                    // position.
                    _grabOffset = (Vector2)picked.transform.position - world;
                    break;

                // Any left release ends swallowing; Release itself returns early when no drag was
                // under way.
                case MouseEventKind.LeftUp:
                    _swallowUntilUp = false;
                    Release();
                    break;

                // A right press never starts a grab; it closes open UI or opens the menu.
                case MouseEventKind.RightDown:
                    // メニュー／設定が開いている間の右クリック → 閉じる
                    if (Current != Ui.None)
                    {
                        CloseUi();
                        return;
                    }
                    // Both a block and a player are looked up; the menu opens if either is hit or
                    // the press lands on the visible toolbar, otherwise the press is ignored.
                    _menuBlock = BlockPicker?.Invoke(world);
                    PlayerController clicked = PickAvatar(world);
                    if (_menuBlock == null && clicked == null
                        && !ToolbarContainsGui(_mapper.ToGui(ev.X, ev.Y))) return;
                    // May be null; the menu still opens, and the avatar section of the settings
                    // panel is then skipped.
                    _menuTarget = clicked;
                    // Opens at the raw screen point; OpenMenu converts it to GUI coordinates.
                    OpenMenu(ev.X, ev.Y);
                    break;
            }
        }

        /// <summary>クリック位置の本人（本人のチャンネルの中、または未対応の座標なら store の本人）。</summary>
        PlayerController PickAvatar(Vector2 world)
        {
            // ブリッジ（当たり判定は和集合で常に通る）を使わないなら、自分のチャンネルだけで当てる
            if (_hit == null || !_hit.HasTargetOf<PlayerController>())
                return _player;
            // When a picker is wired it decides alone, and a null answer means the press missed
            // every avatar.
            if (AvatarPicker != null) return AvatarPicker(world);
            // フォールバック（Composition Root が繋ぎ忘れ）: 自前の bbox で当てる
            return _hit.ContainsWorld(world) ? _player : null;
        }

        /// <summary>掴んでいる本人（掴んだ本人。古参チャンネルへ物理を与えている最中に store が切り替わっても同じ本人を曳く）。</summary>
        PlayerController GrabbedPlayer => _grabPlayer != null ? _grabPlayer : _player;

        /// <summary>
        /// Runs each Tick while a press is held. Block and avatar presses only become drags after
        /// the threshold; toolbar moves are handled separately.
        /// </summary>
        void Drag()
        {
            // Toolbar moves bypass the threshold because HandleToolbarDown already set IsDragging.
            if (_toolbarDragging) { DragToolbar(); return; }

            Vector2 cursorWorld;
            // The position is polled from the mapper rather than taken from events; if it cannot
            // be read this frame, nothing moves.
            if (!_mapper.TryGetCursorWorld(out cursorWorld)) return;
            // A grabbed block excludes the avatar, so only one target moves per press.
            PlayerController grab = _grabBlock != null ? null : GrabbedPlayer;
            if (_grabBlock == null && grab == null) return;

            // Crossing the threshold happens once per press: the flag is set, the overlay forced,
            // the mouse captured and BeginGrab called, in that order.
            if (!IsDragging)
            {
                // 少し動いたらドラッグ扱い（押しただけでは何もしない＝Downで解決した候補を掴み直さない）
                if ((cursorWorld - _pressWorld).magnitude * 100f
                    < DragThresholdPx) return;

                // Threshold example: world distance times 100 is compared with 3, so moving 0.02
                // world units gives 2 and stays a click, while 0.04 gives 4 and starts the drag.
                IsDragging = true;
                PushForce();
                _messages.CaptureMouse(); // ドラッグ中の Up を必ず受ける
                grab?.BeginGrab(cursorWorld + _grabOffset); // その場で捕まる（拍手→画面内を読む→運転中へ）
            }

            // The block is positioned directly; the player is steered through UpdateGrab and may
            // answer with its own motion.
            if (_grabBlock != null) _grabBlock.SetWorldPosition(cursorWorld + _grabOffset);
            else grab.UpdateGrab(cursorWorld + _grabOffset);
        }

        /// <summary>
        /// Ends the current press. Flags are cleared before any callback runs, so a handler that
        /// reads IsDragging already sees false.
        /// </summary>
        void Release()
        {
            // 上から生やしたツールバーを抜いて離した（引き抜いて底へ置いた＝そこに固定）
            if (_toolbarDragging)
            {
                // A toolbar drag began with IsDragging already set, so it always holds capture and
                // force and both are released here.
                _toolbarDragging = false;
                _pressed = false;
                IsDragging = false;
                _messages.ReleaseMouse();  // 押下中のキャプチャを畳む
                CommitToolbarPos();
                PopForce();                // 表示中は持ち直す（Composition Root）
                return;
            }

            // Captured before clearing, since capture release and EndGrab only apply when the
            // threshold was crossed.
            bool wasDragging = IsDragging;
            _pressed = false;
            IsDragging = false;

            // Targets are copied to locals, then the fields are cleared, so the press leaves no
            // grab behind even on the click-only path.
            DesktopBlock block = _grabBlock;
            PlayerController grab = block != null ? null : GrabbedPlayer;
            _grabPlayer = null; // 投げ終わり＝いま掴んでいる本人を手放す
            _grabBlock = null;

            // A plain click never pushed force or captured the mouse, so there is nothing to undo.
            if (!wasDragging) return; // クリック（ドラッグなし）は何もしない

            _messages.ReleaseMouse();
            if (block != null) BlockMoved?.Invoke(block);          // 土台へ再結線
            else grab?.EndGrab();

            // Skipped by PopForce if a menu or settings window is still open.
            PopForce();
        }

        /// <summary>
        /// Switching to Menu before PushForce matters little here, but it makes any later PopForce
        /// keep the force until CloseUi.
        /// </summary>
        void OpenMenu(int screenX, int screenY)
        {
            Current = Ui.Menu;

            // GUI 座標へ変換して出す
            _menuScreen = _mapper.ToGui(screenX, screenY);
            // Entries depend on _menuBlock and toolbar visibility, so they are rebuilt on every
            // open.
            BuildMenuItems();
            PushForce();
        }

        /// <summary>メニュー／設定を閉じる。</summary>
        void CloseUi()
        {
            // Closing twice is harmless: the second call sees None and does nothing.
            if (Current == Ui.None) return;
            Current = Ui.None;
            // Only the block target is cleared; _menuTarget is replaced by the next right press.
            _menuBlock = null;
            // Runs after Current is set to None, so PopForce is allowed unless a drag is still
            // active.
            PopForce();
        }

        // ---- forced-interactive（Composition Root が HWND に当てて戻す）----
        void PushForce()
        {
            // Repeated pushes collapse into one, matching the single pop in PopForce.
            if (_forced) return;
            _forced = true;
            _overlay?.PushForceInteractive();
        }

        void PopForce()
        {
            // A pop without a held push does nothing.
            if (!_forced) return;
            // ドラッグ中・UI 表示中は払わない
            if (IsDragging || Current != Ui.None) return;
            _forced = false;
            _overlay?.PopForceInteractive();
        }

        /// <summary>
        /// Drops held force, swallowing and any grab so a disabled component leaves neither capture
        /// nor a held avatar behind.
        /// </summary>
        void OnDisable()
        {
            // 無効で戻っても掴みっぱなしを残さない。
            // OnDisable は Awake で寝かせたときも呼ばれる（まだ Setup 前）＝ そこでは何も触らない。
            if (_forced)
            {
                // Uses the overlay's reset call instead of a pop, and clears the local flag first.
                _forced = false;
                _overlay?.ResetForceInteractive();
            }

            _swallowUntilUp = false;

            // ドラッグ中に外れたら、キャプチャを離して掴みを解く（プロセス終了でも実行される）
            bool wasToolbarDragging = _toolbarDragging;
            // The toolbar-drag flag is read before clearing so the grab cleanup below does not
            // hand a toolbar drag to EndGrab.
            _toolbarDragging = false;
            // Only an active drag holds capture and a player grab; a press below the threshold
            // holds neither.
            if (IsDragging)
            {
                IsDragging = false;
                _messages?.ReleaseMouse();
                // A block or toolbar drag ends here without EndGrab; only an avatar grab is ended.
                PlayerController grab = wasToolbarDragging || _grabBlock != null ? null : GrabbedPlayer;
                _grabPlayer = null;
                _grabBlock = null;
                if (grab != null) grab.EndGrab();
            }
        }

        // ---- 描画（右クリックメニュー / 設定パネル）----
        void OnGUI()
        {
            // UI 表示中の左押下は、続く Up まで飲む準備をしておく
            if (Current != Ui.None
                && Event.current.type == EventType.MouseDown
                && Event.current.button == 0)
            {
                // Set here as well as in Handle, so the LeftDown that arrives through the message
                // queue for the same click is ignored.
                _swallowUntilUp = true;
            }

            // Drawn first so the menu and settings, drawn after it, appear on top.
            DrawToolbar();   // ツールバー（メニュー／設定はその手前へ）

            // At most one of the two panels is drawn in each OnGUI call.
            if (Current == Ui.Menu) DrawMenu();
            else if (Current == Ui.Settings) DrawSettings();
        }

        /// <summary>
        /// Shared menu and panel styles, built lazily by EnsureStyles on first draw.
        /// </summary>
        static GUIStyle _item, _title, _note, _heading;

        /// <summary>
        /// Menu geometry: each row 30 px tall with 6 px padding on every side.
        /// </summary>
        const int MenuW = 212;
        const int MenuItemH = 30;
        const int MenuPad = 6;

        /// <summary>
        /// Fixed settings window size; both clamps keep it within the screen when it fits.
        /// </summary>
        const int SettingsW = 440;
        const int SettingsH = 640;
        const float TitleBarH = 40f;
        const float TabH = 26f;

        /// <summary>
        /// Runs once per GUI event while the menu is open: it lays out, tests for an outside click,
        /// then draws rows and fires at most one action.
        /// </summary>
        void DrawMenu()
        {
            EnsureStyles();

            // Guards against drawing before any items were built; normally OpenMenu has already
            // filled the list.
            if (_menuItems.Count == 0) BuildMenuItems();

            int count = _menuItems.Count;
            // Example: with a block entry there are 5 rows, so 30 × 5 + 12 = 162 px; without one,
            // 132 px.
            int h = MenuItemH * count + MenuPad * 2;

            // Keeps the menu fully on screen, e.g. a right press at x 1900 on a 1920-wide screen
            // draws the menu from 1708.
            float x = Mathf.Clamp(_menuScreen.x, 0f, Screen.width - MenuW);
            float y = Mathf.Clamp(_menuScreen.y, 0f, Screen.height - h);
            _menuRect = new Rect(x, y, MenuW, h);

            // 枠外クリック → 閉じる（どちらも飲む）
            if (Event.current.type == EventType.MouseDown
                && !_menuRect.Contains(Event.current.mousePosition))
            {
                // A press outside the menu closes it; the press itself is consumed.
                CloseUi();
                // Marks the event used so later GUI code in this call does not act on it.
                Event.current.Use();
                return;
            }

            // Drop shadow offset 2 px down-right, drawn before the panel.
            Fill(new Rect(_menuRect.x + 2f, _menuRect.y + 2f, _menuRect.width, _menuRect.height),
                 new Color(0f, 0f, 0f, 0.35f));
            Fill(_menuRect, new Color(0.13f, 0.14f, 0.16f, 0.97f));

            for (int i = 0; i < count; i++)
            {
                // Returns right after an action, because the action may close the UI or rebuild
                // _menuItems.
                if (MenuItem(i, _menuItems[i].Label)) { _menuItems[i].Action?.Invoke(); return; }
            }
        }

        /// <summary>
        /// Last laid-out menu rectangle, reused by MenuItem for row placement and hit tests.
        /// </summary>
        Rect _menuRect;
        Rect _settingsRect;
        Vector2 _settingsScroll;
        /// <summary>
        /// Kept while the window is open and reset by OpenSettingsWindow on each opening.
        /// </summary>
        Vector2 _settingsPos;          // 設定ウィンドウの左上（ドラッグで動かせる）
        bool _settingsDragging;
        Vector2 _settingsDragOffset;
        /// <summary>
        /// Selected tab index: 0 for general, 1 for fidgets.
        /// </summary>
        int _settingsTab;
        /// <summary>
        /// Current facing choice; ParseFacing seeds it and CollectSettings writes it back as its
        /// enum name.
        /// </summary>
        IdleFidgetDirector.FacingPolicyKind _facing;
        /// <summary>
        /// Set while the scale slider value differs from the last value announced through
        /// AvatarScaleChanged.
        /// </summary>
        bool _scaleDirty;

        /// <summary>
        /// Compared with world distance times 100 in Drag, which treats 100 pixels as one world
        /// unit; BeginPlacing uses the same 100 factor.
        /// </summary>
        const float DragThresholdPx = 3f;

        /// <summary>
        /// Set at each left press that may become a drag; _pressed stays true until Release.
        /// </summary>
        Vector2 _pressWorld;
        bool _pressed;
        Vector2 _grabOffset;              // 掴んだ瞬間の「なりたい場所 − 掴んだ座標」

        /// <summary>
        /// Draws one menu row with a hover highlight and returns true only for a press inside it.
        /// </summary>
        bool MenuItem(int index, string label)
        {
            const int ItemH = MenuItemH, Pad = MenuPad;
            // Row i starts 6 + 30 × i px below the menu top and spans the menu width minus both
            // paddings.
            var r = new Rect(_menuRect.x + Pad, _menuRect.y + Pad + index * ItemH,
                             _menuRect.width - Pad * 2f, ItemH);

            bool hover = r.Contains(Event.current.mousePosition);
            if (hover) Fill(r, new Color(0.24f, 0.45f, 0.78f, 0.95f));

            GUI.Label(r, label, _item);

            // Consume runs only when both earlier tests pass, since && stops at the first false.
            return Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition)
                   && Consume();
        }

        /// <summary>
        /// Always returns true so it can sit at the end of a condition chain.
        /// </summary>
        static bool Consume()
        {
            // 押された扱いにしてイベントを使い切る
            Event.current.Use();
            return true;
        }

        /// <summary>
        /// Runs once per GUI event while settings are open: it clamps and drags the window, closes
        /// it on an outside press, then draws the tabs and footer.
        /// </summary>
        void DrawSettings()
        {
            EnsureStyles();

            // ウィンドウの左上を使って（ドラッグで動いた場所を保つ。画面からはみ出さないよう戻す）
            _settingsPos.x = Mathf.Clamp(_settingsPos.x, 0f, Mathf.Max(0, Screen.width - SettingsW));
            // Both axes are clamped on every draw, so a window dragged past an edge or a smaller
            // screen pulls it back inside.
            _settingsPos.y = Mathf.Clamp(_settingsPos.y, 0f, Mathf.Max(0, Screen.height - SettingsH));

            // The rectangle uses the position just clamped, so the drawing and the hit tests below
            // agree.
            var r = new Rect(_settingsPos.x, _settingsPos.y, SettingsW, SettingsH);
            _settingsRect = r;   // 描画とクリック先の判定に同じ値を使う

            // タイトルバーのドラッグ
            var bar = new Rect(r.x, r.y, r.width, TitleBarH);
            // GUI-space mouse position of the current event, shared by the three event branches.
            Vector2 mouse = Event.current.mousePosition;

            switch (Event.current.type)
            {
                // A press on the title bar starts a move; a press inside the body is left for the
                // controls.
                case EventType.MouseDown:
                    if (bar.Contains(mouse))
                    {
                        _settingsDragging = true;
                        // Example: window at (100, 50), press at (160, 60) gives offset (60, 10),
                        // so later drags keep that grip point.
                        _settingsDragOffset = mouse - _settingsPos;
                        Event.current.Use();
                    }
                    else if (!r.Contains(mouse))
                    {
                        // 枠外クリック → 閉じる（どちらも飲む）
                        Apply();
                        // An outside press applies pending edits, closes, and consumes the event.
                        CloseUi();
                        Event.current.Use();
                        return;
                    }
                    break;

                case EventType.MouseDrag:
                    if (_settingsDragging)
                    {
                        // Moves freely here; the next draw's clamp keeps it on screen.
                        _settingsPos = mouse - _settingsDragOffset;
                        Event.current.Use();
                    }
                    break;

                case EventType.MouseUp:
                    // Only a title-bar drag consumes the release; other releases reach the
                    // controls.
                    if (_settingsDragging) { _settingsDragging = false; Event.current.Use(); }
                    break;
            }

            // Shadow 3 px down-right, then the panel body, then a darker title bar.
            Fill(new Rect(r.x + 3f, r.y + 3f, r.width, r.height), new Color(0f, 0f, 0f, 0.35f));
            Fill(r, new Color(0.13f, 0.14f, 0.16f, 0.98f));
            Fill(bar, new Color(0.10f, 0.11f, 0.13f, 1f));

            // 18 px side margins: with the 440 px window the content width is 404.
            float x = r.x + 18f, w = r.width - 36f;

            GUI.Label(new Rect(x, r.y + 8f, 120f, 26f), "設定", _title);
            GUI.Label(new Rect(x + 60f, r.y + 13f, w - 60f, 20f), "ここをドラッグで移動", _note);

            // Content starts 8 px below the 40 px title bar.
            float y = r.y + TitleBarH + 8f;

            // ---- タブ ----
            string[] tabs = { "一般", "しぐさ" };
            // Two tabs with an 8 px gap: (404 − 8) / 2 = 198 px each.
            float tabW = (w - 8f) / tabs.Length;

            for (int i = 0; i < tabs.Length; i++)
            {
                var tr = new Rect(x + i * (tabW + 8f), y, tabW, TabH);
                bool on = _settingsTab == i;
                if (on) Fill(tr, new Color(0.24f, 0.45f, 0.78f, 0.95f));
                // Clicking the tab that is already selected changes nothing.
                if (GUI.Button(tr, tabs[i]) && !on) _settingsTab = i;
            }

            // Tab row height plus a 12 px gap before the tab content.
            y += TabH + 12f;

            // この場で編集した入力が 1 つでもあれば、枠外クリックへ持ち越さずこの場で反映する
            bool changed = false;

            // Both tabs report edits through the same flag so a single Apply below covers either
            // tab.
            if (_settingsTab == 0) DrawGeneralTab(x, y, w, ref changed);
            else DrawFidgetTab(x, y, w, r, ref changed);

            // Footer note sits 62 px above the bottom, left of the close button.
            GUI.Label(new Rect(x, r.yMax - 62f, w - 110f, 18f),
                "変更はすぐ反映され、settings.json に保存されます", _note);

            // The close button applies and closes in the same order as an outside press.
            if (GUI.Button(new Rect(r.xMax - 118f, r.yMax - 42f, 100f, 28f), "閉じる"))
            {
                // Apply runs before CloseUi so the edits are collected and announced before the UI
                // state changes.
                Apply();
                CloseUi();
            }

            // 入力が変わったときだけ反映して保存する（開いただけでは保存しない）
            if (changed) Apply();
        }

        /// <summary>
        /// Each control compares its returned value with the stored one and marks a change only on
        /// difference, so an unchanged draw saves nothing.
        /// </summary>
        void DrawGeneralTab(float x, float y, float w, ref bool changed)
        {
            // The avatar section's height varies; its returned y places the toggles below it.
            y = DrawAvatarSection(x, y, w);

            // Only the local flag changes here; CollectSettings copies it to settings.dragEnabled.
            bool grab = GUI.Toggle(new Rect(x, y, w, 22f), _grabAllowed,
                " マウスで掴んで動かせるようにする");
            if (grab != _grabAllowed) { _grabAllowed = grab; changed = true; }
            y += 24f;

            bool posture = GUI.Toggle(new Rect(x, y, w, 22f),
                _anim != null && _anim.Postures.Enabled,
                " 立ち姿を数分ごとに変える");
            // With no animator the toggle shows off and clicks are ignored.
            if (_anim != null && posture != _anim.Postures.Enabled)
            {
                _anim.Postures.Enabled = posture;
                changed = true;
            }
            y += 24f;

            // Blink and cursor-look are written straight into settings and also raise
            // FaceSettingsChanged for immediate effect.
            bool blink = GUI.Toggle(new Rect(x, y, w, 22f), _settings.blinkEnabled,
                " まばたきする");
            if (blink != _settings.blinkEnabled)
            {
                _settings.blinkEnabled = blink;
                changed = true;
                FaceSettingsChanged?.Invoke();
            }
            y += 24f;

            bool look = GUI.Toggle(new Rect(x, y, w, 22f), _settings.lookAtCursorEnabled,
                " マウスカーソルを目で追う");
            if (look != _settings.lookAtCursorEnabled)
            {
                _settings.lookAtCursorEnabled = look;
                changed = true;
                FaceSettingsChanged?.Invoke();
            }
            // A slightly larger gap separates the toggles from the scale caption below.
            y += 28f;

            GUI.Label(new Rect(x, y, w, 20f), "表示の大きさ（今を 1 倍として 1〜10 倍）", _note);
            y += 20f;

            // The slider reads and writes the local scale only; saving waits for the MouseUp
            // branch below.
            float scale = GUI.HorizontalSlider(
                new Rect(x, y + 4f, w - 60f, 18f), _avatarScale, 1f, 10f);
            // Rounded to tenths, e.g. 2.34 → 23.4 → 23 → 2.3.
            scale = Mathf.Round(scale * 10f) * 0.1f;
            // Approximately avoids marking tiny float noise from the slider as a change.
            if (!Mathf.Approximately(scale, _avatarScale))
            {
                _avatarScale = scale;
                _scaleDirty = true;
            }
            // Shows the value already rounded, with one decimal.
            GUI.Label(new Rect(x + w - 52f, y, 52f, 20f), string.Format("x{0:F1}", _avatarScale), _note);

            // During a slider drag only _avatarScale changes; the scale event and the save fire
            // once on MouseUp, so resizing is not applied on every frame. rawType still reads
            // MouseUp after the slider has used its release.
            if (_scaleDirty && Event.current.rawType == EventType.MouseUp)
            {
                _scaleDirty = false;
                AvatarScaleChanged?.Invoke(_avatarScale);
                changed = true;
            }
        }

        /// <summary>
        /// Draws the fidget controls: master toggle, delay, facing, and a scrolling list of
        /// per-entry toggles with preview buttons.
        /// </summary>
        void DrawFidgetTab(float x, float y, float w, Rect r, ref bool changed)
        {
            // May be null when no animator is attached; the list below is then left empty.
            var director = _anim?.Fidgets;

            // With no director the toggle shows off, and the value is still used to grey the list.
            bool enabled = GUI.Toggle(new Rect(x, y, w, 22f), director != null && director.Enabled,
                " 待機中のしぐさを有効にする");
            if (director != null && enabled != director.Enabled)
            {
                director.Enabled = enabled;
                changed = true;
            }
            y += 26f;

            GUI.Label(new Rect(x, y, w, 20f), string.Format("しぐさを始めるまで: {0:F1} 秒", _delaySeconds), _note);
            y += 20f;

            // The slider covers 0.5 to 30 s, though ApplySettings accepts stored values up to 120.
            float delay = GUI.HorizontalSlider(new Rect(x, y + 4f, w - 60f, 18f), _delaySeconds, 0.5f, 30f);
            // Rounded to half seconds, e.g. 3.3 → 6.6 → 7 → 3.5 s.
            delay = Mathf.Round(delay * 2f) * 0.5f;
            if (!Mathf.Approximately(delay, _delaySeconds)) { _delaySeconds = delay; changed = true; }
            GUI.Label(new Rect(x + w - 52f, y, 52f, 20f), string.Format("{0:F1}s", _delaySeconds), _note);
            y += 28f;

            // しぐさのときの向き（正面／ランダム／変更なし）
            GUI.Label(new Rect(x, y, w, 20f), "しぐさのときの向き", _note);
            y += 22f;

            // policies and labels are parallel arrays: the same index gives a facing and its
            // caption.
            var policies = new[] {
                IdleFidgetDirector.FacingPolicyKind.Front,
                IdleFidgetDirector.FacingPolicyKind.Random,
                IdleFidgetDirector.FacingPolicyKind.Keep
            };
            string[] labels = { "正面", "ランダム", "変更なし" };
            // Three buttons share the width with two 4 px gaps.
            float fw = (w - 8f) / 3f;

            for (int i = 0; i < policies.Length; i++)
            {
                var fr = new Rect(x + i * (fw + 4f), y, fw, 24f);
                bool on = _facing == policies[i];
                if (on) Fill(fr, new Color(0.24f, 0.45f, 0.78f, 0.95f));
                // Clicking the selected facing does nothing; a different one marks a change.
                if (GUI.Button(fr, labels[i]) && !on) { _facing = policies[i]; changed = true; }
            }
            y += 32f;

            GUI.Label(new Rect(x, y, w, 18f), "しぐさの種類", _heading);
            y += 20f;

            GUI.Label(new Rect(x, y, w, 18f), "チェックを入れる（または ▶）と、その場で再生して確かめられます", _note);
            y += 22f;

            // しぐさごとの有効／無効とプレビュー
            float listH = r.yMax - 70f - y;
            // The list fills down to 70 px above the window bottom, leaving room for the footer
            // note and close button.
            var listRect = new Rect(x, y, w, listH);
            // Each row takes 26 px plus 4 px top padding, e.g. 10 entries give 264 px; 20 px is
            // left for the vertical scrollbar.
            var content = new Rect(0f, 0f, w - 20f, IdleFidgetDirector.Table.Length * 26f + 4f);

            // Scroll position persists across frames in _settingsScroll; rows are laid out in
            // content coordinates.
            _settingsScroll = GUI.BeginScrollView(listRect, _settingsScroll, content);

            if (director != null)
            {
                for (int i = 0; i < IdleFidgetDirector.Table.Length; i++)
                {
                    // Row top within the scroll content, matching the 26 px pitch used for its
                    // height.
                    float rowY = 4f + i * 26f;

                    // 親のトグルを切ったら全部いっしょに効かなくなるので、見てわかるよう淡色にして触れないようにする
                    using (new GUIEnabledScope(enabled))
                    {
                        // The director is the source of truth for each entry's on state; nothing
                        // is cached locally.
                        bool on = director.IsEntryEnabled(i);
                        bool onTog = GUI.Toggle(new Rect(4f, rowY, content.width - 44f, 22f),
                            on, " " + DisplayName(i));
                        if (onTog != on)
                        {
                            director.SetEntryEnabled(i, onTog);
                            changed = true;
                            // Turning an entry on also plays it once so the user can see it.
                            if (onTog) director.Preview(i, PreviewYaw());   // ON にしたときも確かめる
                        }
                    }

                    // The preview button sits outside the enabled scope, so it still works when
                    // the master toggle is off.
                    if (GUI.Button(new Rect(content.width - 36f, rowY, 32f, 22f), "▶"))
                        director.Preview(i, PreviewYaw());
                }
            }

            // Must pair with BeginScrollView above even when the director is null.
            GUI.EndScrollView();
        }

        /// <summary>アバターの操作UI（気泡窓チャンネルを実行しているウィンドウの責務）。小道具・操作・表示の大きさ。返り値 = 次の y。</summary>
        float DrawAvatarSection(float x, float y, float w)
        {
            // Draws nothing without a menu target or describer, and returns y unchanged so the
            // caller's layout continues.
            if (_menuTarget == null || DescribeAvatar == null) return y;
            AvatarUiInfo info = DescribeAvatar(_menuTarget);
            // Nothing is drawn for an invalid description or one without a file name.
            if (!info.Valid || string.IsNullOrEmpty(info.VrmFileName)) return y;

            // The heading style is normally built by EnsureStyles; the note style stands in if it
            // is not.
            GUI.Label(new Rect(x, y, w, 20f), "このキャラクター: " + info.VrmFileName
                + (info.IsMain ? "（メイン）" : ""), _heading ?? _note);
            y += 24f;

            // ---- 小道具（カタログ＝モデル別。ポーズで持つ／気泡側が検出して実体化する）----
            GUI.Label(new Rect(x, y, 70f, 20f), "小道具", _note);
            // The empty id stands for no prop and is always offered first.
            var propChoices = new List<(string Id, string Label, bool Enabled)>
                { ("", "持たない", true) };
            if (_propChoices != null)
                foreach (PropChoice c in _propChoices) propChoices.Add((c.Id, c.Label, true));
            // The row is indented 74 px past its caption; picking calls AvatarPropChanged with the
            // menu target.
            y = DrawChoiceRow(x + 74f, y, w - 74f, propChoices, info.PropId,
                v => AvatarPropChanged?.Invoke(_menuTarget, v));

            y += 4f;

            // ---- 操作源（この本人のコントローラ）----
            GUI.Label(new Rect(x, y, 70f, 20f), "操作", _note);
            // Pad choices are built fresh each frame from the cached list.
            var padChoices = new List<(string Key, string Label, bool Enabled)>();
            // "auto" is offered only to the main avatar.
            if (info.IsMain) padChoices.Add(("auto", "自動", true));
            padChoices.Add(("none", "なし", true));
            if (_padChoices != null)
                foreach (PadChoice c in _padChoices)
                    padChoices.Add((c.Key, c.Connected ? c.Label : c.Label + " (切断中)", c.Connected));
            // Disconnected pads are listed but greyed out and cannot be picked.
            y = DrawChoiceRow(x + 74f, y, w - 74f, padChoices, info.PadValue,
                v => AvatarPadChanged?.Invoke(_menuTarget, v));

            // An 8 px gap before whatever follows the section.
            return y + 8f;
        }

        /// <summary>選択肢行（ボタン群の折り返し。選択中を塗る。列数は固定の 2）。押された選択肢で onPick を呼ぶ。返り値 = 次の y。</summary>
        float DrawChoiceRow(float x, float y, float w,
                            List<(string Id, string Label, bool Enabled)> choices,
                            string selected, Action<string> onPick)
        {
            // Two columns with a 4 px gap share the width.
            float bw = (w - 4f) / 2f;
            for (int k = 0; k < choices.Count; k++)
            {
                (string id, string label, bool enabled) = choices[k];
                // Column is k % 2 and row k / 2, e.g. k = 3 lands in column 1, row 1, 28 px down.
                var r = new Rect(x + (k % 2) * (bw + 4f), y + (k / 2) * 28f, bw, 24f);
                // Case-insensitive match marks the current choice; its button is highlighted and
                // does not fire.
                bool on = string.Equals(id, selected, StringComparison.OrdinalIgnoreCase);
                if (on) Fill(r, new Color(0.24f, 0.45f, 0.78f, 0.95f));
                // The scope greys disabled entries, and the enabled test also stops a pick if a
                // click still gets through.
                using (new GUIEnabledScope(enabled))
                    if (GUI.Button(r, label) && !on && enabled) onPick?.Invoke(id);
            }
            // Rows round up, e.g. 5 choices give 3 rows and return y + 84.
            int rows = (choices.Count + 2 - 1) / 2;
            return y + rows * 28f;
        }

        /// <summary>
        /// Previews face the main player's current yaw, or the director's right-facing yaw when no
        /// player is set.
        /// </summary>
        float PreviewYaw()
        {
            return _player != null ? _player.AvatarYaw : IdleFidgetDirector.YawRight;
        }

        /// <summary>
        /// Collects panel values into settings and then announces the change; saving happens in the
        /// event's handlers.
        /// </summary>
        void Apply()
        {
            CollectSettings();
            SettingsChanged?.Invoke();
        }

        // ---- ツールバー（上から生やしたドロッガー）----

        public struct AvatarUiInfo
        {
            /// <summary>
            /// When false, the settings panel skips the avatar section entirely.
            /// </summary>
            public bool Valid;
            public string VrmFileName;
            public bool IsMain;
            public string PropId;
            public string PadValue;        // "auto" / "none" / キー
        }

        public struct PadChoice
        {
            /// <summary>
            /// When false, the choice is labelled as disconnected and drawn disabled.
            /// </summary>
            public string Key;
            public string Label;
            public bool Connected;
        }

        public struct PropChoice
        {
            /// <summary>
            /// Passed to AvatarPropChanged when picked; the empty id is reserved for no prop.
            /// </summary>
            public string Id;
            public string Label;
        }
        /// <summary>
        /// Read fresh from settings each time, so a menu toggle takes effect on the next draw;
        /// false without settings.
        /// </summary>
        public bool ToolbarVisible =>
            _settings != null && _settings.toolbarVisible;

        /// <summary>
        /// The new value is read before CloseUi so it flips from the state shown in the menu.
        /// </summary>
        void ToggleToolbarFromMenu()
        {
            bool next = !ToolbarVisible;
            CloseUi();
            SetToolbarVisible(next);
        }

        /// <summary>
        /// No change and no event when the value already matches or settings are missing.
        /// </summary>
        void SetToolbarVisible(bool value)
        {
            if (_settings == null || _settings.toolbarVisible == value) return;
            _settings.toolbarVisible = value;
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Clamps on every read; Max(0, ...) pins the bar at 0 when the screen is smaller than it.
        /// </summary>
        Rect ToolbarRect()
        {
            EnsureToolbarPos();
            float x = Mathf.Clamp(_toolbarPos.x, 0f, Mathf.Max(0f, Screen.width - TbWidth));
            float y = Mathf.Clamp(_toolbarPos.y, 0f, Mathf.Max(0f, Screen.height - TbHeight));
            return new Rect(x, y, TbWidth, TbHeight);
        }

        void EnsureToolbarPos()
        {
            // Waits until the mapper is ready, then runs once.
            if (_toolbarPosReady || _mapper == null || !_mapper.IsReady) return;
            _toolbarPosReady = true;

            // int.MinValue in either coordinate means no saved position, so the default is used.
            if (_settings != null && _settings.toolbarX != int.MinValue
                && _settings.toolbarY != int.MinValue)
            {
                // Saved values are screen coordinates and are converted to GUI space here.
                _toolbarPos = _mapper.ToGui(_settings.toolbarX, _settings.toolbarY);
                return;
            }
            // 既定：作業領域の上からぶら下がる（左上の座標は GUI／Screen でどちらも y 下向き）
            RectI wa = _mapper.WorkAreaRect;
            // Centre of the work area, 24 px below its top edge, as a GUI point.
            Vector2 top = _mapper.ToGui(wa.Left + wa.Width / 2, wa.Top + 24);
            // Shifts left by half the bar width so the bar is centred on that point.
            _toolbarPos = new Vector2(top.x - TbWidth * 0.5f, top.y);
        }

        /// <summary>クリック先の判定: ツールバー（GUI 座標）。</summary>
        public bool ToolbarContainsGui(Vector2 gui)
            => ToolbarVisible && ToolbarRect().Contains(gui);

        /// <summary>
        /// Lets world-space callers test the toolbar; false until the mapper is ready or when
        /// hidden.
        /// </summary>
        public bool ToolbarContainsWorld(Vector2 world)
        {
            if (!ToolbarVisible || _mapper == null || !_mapper.IsReady) return false;
            return ToolbarRect().Contains(GuiFromWorld(world));
        }

        /// <summary>
        /// Goes through screen coordinates because the mapper converts GUI only from screen points.
        /// </summary>
        Vector2 GuiFromWorld(Vector2 world)
        {
            PointI p = _mapper.ToScreen(world);
            return _mapper.ToGui(p.X, p.Y);
        }

        /// <summary>
        /// Returns true when the press belongs to the toolbar, so Handle stops before the block and
        /// avatar tests.
        /// </summary>
        bool HandleToolbarDown(Vector2 gui, Vector2 world)
        {
            if (!ToolbarVisible) return false;
            Rect bar = ToolbarRect();
            if (!bar.Contains(gui)) return false;

            // The close button is tested before the kind buttons.
            if (CloseButtonRect(bar).Contains(gui))
            {
                SetToolbarVisible(false);
                return true;
            }
            // A press on a kind button starts placing that kind right away.
            for (int k = 0; k < BlockKinds.All.Length; k++)
            {
                if (ButtonRect(bar, k).Contains(gui))
                {
                    BeginPlacing(BlockKinds.All[k], bar, gui, world);
                    return true;
                }
            }
            // 押して引っ張る（バーの余白）＝ ツールバーを動かす（引き抜いて底へ置けば固定される）
            _toolbarDragging = true;
            // A press on the bar's padding or grip moves the toolbar.
            _toolbarDragOffset = gui - bar.position;
            _pressed = true;
            // Unlike a block or avatar press, this counts as a drag at once, with no threshold.
            IsDragging = true;
            PushForce();
            _messages.CaptureMouse();   // ドラッグ中の Up を必ず受ける
            return true;
        }

        /// <summary>押した位置の真下へブロックを置いて、そのまま掴む。押したその下に置くと少しすき間。</summary>
        void BeginPlacing(BlockKind kind, Rect bar, Vector2 gui, Vector2 world)
        {
            // Without an add handler, the press is still consumed by the caller but nothing is
            // placed.
            if (BlockAddRequested == null) return;

            // Taller kinds are pulled down further so their top stays clear of the bar.
            float scale = BlockKinds.SizeScale(kind);
            float blockSizePx = _settings != null ? _settings.blockSizePx : 64;
            // Example: press 40 px above the bar bottom, scale 1, size 64: 40 + 12 + 32 = 84 px
            // below the cursor.
            float drag = bar.yMax - gui.y + TbDropGap
                         + 0.5f * scale * blockSizePx;  // クリックで中心を置く前提のブロックは縦の半分だけ引く
            // Pixels to world units by the same factor of 100 used for the drag threshold, e.g. 84
            // px → −0.84.
            var offset = new Vector2(0f, -drag / 100f);

            // The block is created at the offset spot; a null result aborts before any grab state
            // is set.
            DesktopBlock block = BlockAddRequested(world + offset, kind);
            if (block == null) return;

            // Any earlier avatar grab is dropped so Drag moves only the new block.
            _grabPlayer = null;
            _grabBlock = block;
            _grabOffset = offset;
            _pressed = true;
            _pressWorld = world;
            // Placing is a drag from the start, so the block follows the cursor with no threshold
            // and Release later fires BlockMoved.
            IsDragging = true;
            PushForce();
            _messages.CaptureMouse();
        }

        /// <summary>
        /// Moves the bar to follow the cursor, keeping the grip offset; clamping happens when the
        /// rect is read.
        /// </summary>
        void DragToolbar()
        {
            Vector2 cursorWorld;
            if (!_mapper.TryGetCursorWorld(out cursorWorld)) return;
            // World → screen → GUI keeps the bar in the same space as _toolbarDragOffset.
            _toolbarPos = GuiFromWorld(cursorWorld) - _toolbarDragOffset;
        }

        /// <summary>
        /// Runs when a toolbar drag ends and stores the on-screen position.
        /// </summary>
        void CommitToolbarPos()
        {
            if (_settings == null || _mapper == null || !_mapper.IsReady) return;
            // Uses the clamped rect, so a position dragged off screen is saved at the edge.
            PointI want = _mapper.ToScreenFromGui(ToolbarRect().position);
            // Stops when unchanged, so a press without movement raises no event.
            if (_settings.toolbarX == want.X && _settings.toolbarY == want.Y) return;
            _settings.toolbarX = want.X;
            _settings.toolbarY = want.Y;
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Example: index 2 starts 8 + 12 + 6 + 2 × 68 = 162 px from the bar's left.
        /// </summary>
        static Rect ButtonRect(Rect bar, int index)
            => new Rect(bar.x + TbPad + TbGrip + TbGap + index * (TbBtnW + TbGap),
                        bar.y + TbPad, TbBtnW, TbBtnH);

        /// <summary>
        /// 22 px square at the top-right, inset by the 8 px padding.
        /// </summary>
        static Rect CloseButtonRect(Rect bar)
            => new Rect(bar.xMax - TbPad - TbCloseW, bar.y + TbPad, TbCloseW, TbCloseW);

        /// <summary>
        /// Built once; the _tbName null check guards all three styles.
        /// </summary>
        static void EnsureToolbarStyles()
        {
            if (_tbName != null) return;
            _tbName = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Color.white }
            };
            _tbClose = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.82f, 0.84f, 0.88f) }
            };
            _tbHint = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.88f, 0.9f, 0.94f) }
            };
        }

        /// <summary>
        /// Draws only; every press on the bar is handled in HandleToolbarDown from the message
        /// queue.
        /// </summary>
        void DrawToolbar()
        {
            if (!ToolbarVisible || _mapper == null || !_mapper.IsReady) return;
            EnsureStyles();
            EnsureToolbarStyles();

            Rect bar = ToolbarRect();
            Vector2 mouse = Event.current.mousePosition;

            // Shadow 2 px right and 3 px down, then the opaque bar body.
            Fill(new Rect(bar.x + 2f, bar.y + 3f, bar.width, bar.height), new Color(0f, 0f, 0f, 0.35f));
            Fill(bar, new Color(0.13f, 0.14f, 0.16f, 1f));

            // 「押して引っ張る」ハンドル
            DrawGrip(new Rect(bar.x + TbPad, bar.y + TbPad, TbGrip, TbBtnH));

            // Buttons use the same ButtonRect as the press test, so drawing and hits line up.
            for (int i = 0; i < BlockKinds.All.Length; i++)
                DrawKindButton(ButtonRect(bar, i), BlockKinds.All[i], mouse);

            // The close button turns red while hovered.
            Rect close = CloseButtonRect(bar);
            if (close.Contains(mouse)) Fill(close, new Color(0.62f, 0.24f, 0.24f, 1f));
            GUI.Label(close, "\u00d7", _tbClose);

            // The hint strip appears 4 px under the bar only while the cursor is over it.
            if (bar.Contains(mouse))
            {
                var hint = new Rect(bar.x, bar.yMax + 4f, bar.width, 20f);
                Fill(hint, new Color(0.13f, 0.14f, 0.16f, 1f));
                GUI.Label(hint, "クリックで真下に置く / そのまま動かせる", _tbHint);
            }
        }

        /// <summary>
        /// Two columns of 3 px dots, 6 px apart; for a 72 px handle the loop draws 11 rows, from +6
        /// to +66.
        /// </summary>
        static void DrawGrip(Rect r)
        {
            Color dot = new Color(0.45f, 0.48f, 0.54f, 1f);
            for (float y = r.y + 6f; y < r.yMax - 4f; y += 6f)
            {
                Fill(new Rect(r.x + 2f, y, 3f, 3f), dot);
                Fill(new Rect(r.x + 7f, y, 3f, 3f), dot);
            }
        }

        /// <summary>
        /// Hover is tested against the current event's mouse position, so the highlight follows the
        /// cursor.
        /// </summary>
        void DrawKindButton(Rect r, BlockKind kind, Vector2 mouse)
        {
            bool hover = r.Contains(mouse);
            Fill(r, hover ? new Color(0.24f, 0.45f, 0.78f, 1f)
                          : new Color(0.20f, 0.21f, 0.24f, 1f));

            // Icons are fetched on every draw; caching is left to the provider.
            Texture2D icon = BlockIcon != null ? BlockIcon(kind) : null;
            var iconRect = new Rect(r.x + 6f, r.y + 5f, r.width - 12f, TbIconH);
            if (icon != null) GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
            else GUI.Label(iconRect, "？", _tbName);

            GUI.Label(new Rect(r.x, r.y + TbIconH + 6f, r.width, 18f),
                      BlockKinds.DisplayName(kind), _tbName);
        }

        /// <summary>
        /// Built once; the _item null check guards all four styles.
        /// </summary>
        static void EnsureStyles()
        {
            if (_item != null) return;

            _item = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(12, 8, 0, 0),
                wordWrap = false,
                normal = { textColor = Color.white },
                hover = { textColor = Color.white },
            };

            _title = new GUIStyle(GUI.skin.label)
            {
                fontSize = 17,
                normal = { textColor = Color.white },
            };

            _heading = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white },
            };

            _note = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                wordWrap = true,
                normal = { textColor = new Color(0.75f, 0.78f, 0.82f) },
            };
        }

        /// <summary>
        /// Tints the white texture with the given colour, then restores GUI.color so later drawing
        /// is untouched.
        /// </summary>
        static void Fill(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// Gives 4 entries, or 5 when the right press hit a block.
        /// </summary>
        void BuildMenuItems()
        {
            _menuItems.Clear();

            // ブロック上の右クリック＝そのブロックのメニュー（消すのは 1 つだけ）
            if (_menuBlock != null)
                _menuItems.Add(("このブロックを消す", RemoveMenuBlock));

            if (ToolbarVisible)
                _menuItems.Add(("ツールバーを隠す", ToggleToolbarFromMenu));
            else
                _menuItems.Add(("ツールバーを表示", ToggleToolbarFromMenu));

            _menuItems.Add(("設定...", OpenSettingsWindow));
            _menuItems.Add(("パッドのボタン設定...", RemapFromMenu));
            _menuItems.Add(("終了", QuitFromMenu));
        }

        /// <summary>
        /// The target is copied first because CloseUi clears _menuBlock.
        /// </summary>
        void RemoveMenuBlock()
        {
            DesktopBlock target = _menuBlock;
            CloseUi();
            BlockRemoveRequested?.Invoke(target);
        }

        /// <summary>
        /// The UI closes, dropping the force, before the quit request fires.
        /// </summary>
        void QuitFromMenu()
        {
            CloseUi();
            QuitRequested?.Invoke();
        }

        /// <summary>
        /// Closes the menu before announcing the remap request.
        /// </summary>
        void RemapFromMenu()
        {
            CloseUi();
            RemapRequested?.Invoke();
        }

        /// <summary>
        /// Switches straight from Menu to Settings without CloseUi, so the force pushed by OpenMenu
        /// stays held.
        /// </summary>
        void OpenSettingsWindow()
        {
            Current = Ui.Settings;
            // Both lists are fetched once per opening; later changes to the sources show up only
            // when settings are reopened.
            _propChoices = ListProps?.Invoke();
            _padChoices = ListPads?.Invoke();
            // 押した位置の左上寄りに開く（画面からはみ出さないよう戻す）
            _settingsPos = new Vector2(
                Mathf.Clamp(_menuScreen.x - 220f, 0f, Mathf.Max(0, Screen.width - SettingsW)),
                Mathf.Clamp(_menuScreen.y - 20f, 0f, Mathf.Max(0, Screen.height - SettingsH)));
            // A title-bar drag is never carried over from an earlier opening.
            _settingsDragging = false;
        }

        /// <summary>
        /// Falls back to the table's raw name when no label is listed.
        /// </summary>
        static string DisplayName(int i)
        {
            string name = IdleFidgetDirector.Table[i].Name;
            return Labels.TryGetValue(name, out string label) ? label : name;
        }

        /// <summary>
        /// Display labels keyed by fidget name; a name missing here is shown as is.
        /// </summary>
        static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            { "Idle_HeadTilt",      "首をかしげる" },
            { "Idle_Shrug",         "肩をすくめる" },
            { "Idle_NeckRoll",      "首を回す" },
            { "Idle_LookAtUser",    "こちらを見る" },
            { "Idle_Stretch",       "伸びをする" },
            { "Idle_StepInPlace",   "足踏みする" },
            { "Idle_LookUp",        "見上げる（頭上に窓があるとき）" },
            { "Idle_LookDown",      "下を覗き込む（足場の端にいるとき）" },
            { "Idle_Point",         "指を差す" },
            { "Idle_ScratchHead",   "頭を掻く" },
            { "Idle_RubEyes",       "目をこする" },
            { "Idle_ClearThroat",   "咳払いをする" },
            { "Idle_Ponder",        "顎に手を当てて考える" },
            { "Idle_Clap",          "拍手する" },
            { "Idle_StretchArms",   "腕を前へ伸ばす" },
            { "Idle_LeanWall",      "壁に寄りかかる" },
            { "Idle_Wobble",        "狭い足場でよろける" },
            { "Idle_Brace",         "足場が動いたら踏ん張る" },
            { "Idle_CheckFooting",  "足場が変わったら足元を確かめる" },
            { "Idle_DustOff",       "落下の後に埃を払う" },
            { "Idle_StepBack",      "端から後ずさる" },
            { "Idle_LookBack",      "背中側の切れ目を振り返る" },
            { "Idle_Nod",           "うなずく" },
            { "Idle_HeadShake",     "首を横に振る" },
            { "Idle_LookAround",    "きょろきょろ見回す" },
            { "Idle_Sway",          "体を左右に揺らす" },
            { "Idle_ShoulderRoll",  "肩を回す" },
            { "Idle_DeepBreath",    "深呼吸する" },
            { "Idle_ArmDangle",     "腕をぶらぶらさせる" },
            { "Idle_Bow",           "会釈する" },
            { "Idle_LeanIn",        "顔を近づけて覗き込む" },
            { "Idle_Shiver",        "身震いする" },
            { "Idle_Sigh",          "ため息をつく" },
            { "Idle_ArchBack",      "背中を反らす" },
            { "Idle_TwistBody",     "体をひねる" },
            { "Idle_SideStretch",   "体側を伸ばす" },
            { "Idle_HeelRaise",     "かかとを上げ下げする" },
            { "Idle_LegJiggle",     "貧乏ゆすりをする" },
            { "Idle_Wave",          "手を振る" },
            { "Idle_Yawn",          "あくびをする" },
            { "Idle_Tiptoe",        "つま先立ちで遠くを見る" },
            { "Idle_BendForward",   "前屈する" },
            { "Idle_Banzai",        "万歳する" },
            { "Idle_FistPump",      "ガッツポーズをする" },
            { "Idle_OneLegBalance", "片足立ちでバランスを取る" },
            { "Idle_Bounce",        "その場で跳ねる" }
        };

        /// <summary>中身が無効なときは淡色にして触れなくする（親が無効なら子も無効のまま）。</summary>
        readonly struct GUIEnabledScope : IDisposable
        {
            readonly bool _prev;
            /// <summary>
            /// Enabled only when both the new value and the enclosing state are true, and Dispose
            /// restores the previous state.
            /// </summary>
            public GUIEnabledScope(bool value) { _prev = GUI.enabled; GUI.enabled = value && _prev; }
            public void Dispose() => GUI.enabled = _prev;
        }
    }
}
