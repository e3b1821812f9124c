/*
 * Starts and runs a desktop-overlay platformer in which a VRM avatar or a stub body walks on the
 * tops of other windows. Awake sends a second launch's VRM path to the first instance and quits.
 * Otherwise it loads settings, creates the overlay window, input, hit testing and companion
 * services, and reads any self-test flags from the command line. Once the overlay reports its
 * HWND, OnHwndReady wires window messages, hotkeys, the WinEvent hook, colliders and the window
 * watcher, then starts WaitForStableScreen. That coroutine builds the world, blocks, arrows, chair
 * and avatar, and sets _ready. From then on Update feeds input and LateUpdate drives animation and
 * the face; every window-geometry change passes through OnGeometryApplied, and OnDisable tears
 * everything down in reverse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using App.Domain;
using App.Game.Arrows;
using App.Game.Blocks;
using App.Game.Effects;
using App.Game.Props;
using App.Game.Settings;
using App.Game.Slash;
using App.Infrastructure.Input;
using App.Infrastructure.Overlay;
using App.Infrastructure.Win32;
using UnityEngine;
using UnityEngine.InputSystem;

namespace App.Game
{
    /// <summary>
    /// エントリーポイント。
    /// 画面スケール／ワールド境界の基盤。Screen はメインスレッド専用。
    /// </summary>
    public sealed class Bootstrap : MonoBehaviour
    {
        /// <summary>
        /// Awake reads this stub's PlayerController. Its "AvatarRoot" child is the parent for the
        /// loaded VRM, and its "AvatarRoot/StubVisual" child is switched off while a VRM is shown
        /// and back on when loading fails with no avatar present.
        /// </summary>
        [Tooltip("仮プレイヤー。VRM ではなくキューブ")]
        [SerializeField] private Transform _playerStub;
        /// <summary>
        /// If left unassigned, Awake falls back to Camera.main. ApplyCamera forces it orthographic
        /// with the size from ScreenMapper, and VerifyCoordinateRoundTrip uses it to check where
        /// world points land on screen.
        /// </summary>
        [SerializeField] private Camera _camera;
        /// <summary>
        /// Optional. When set, it goes to the main PlayerController and to the companion manager,
        /// and its moveSpeed seeds AvatarAnimator; a missing asset gives the animator a speed of 0.
        /// </summary>
        [SerializeField] private PlayerTuning _tuning;

        /// <summary>
        /// The same controller serves the main AvatarAnimator and every companion created by
        /// CompanionAvatarManager.
        /// </summary>
        [Tooltip("PlayerAnimator.controller。クリップは未入手で空ステート")]
        [SerializeField] private RuntimeAnimatorController _animatorController;

        /// <summary>
        /// WaitForStableScreen continues once width and height have repeated this many times in a
        /// row, which means four equal samples. Example: samples 1280x720, 1920x1080, 1920x1080,
        /// 1920x1080, 1920x1080 give counter values 0, 0, 1, 2, 3, so the loop ends on the fifth
        /// sample.
        /// </summary>
        private const int StableFrames = 3;
        /// <summary>
        /// This limit is measured in unscaled time. When it is reached, startup continues with
        /// whatever size the screen has at that point, and a warning is logged.
        /// </summary>
        private const float StableTimeoutSeconds = 2f;

        private AppSettings _settings;
        private OverlayWindowService _overlay;
        private ScreenMapper _screen;
        private WindowMessageSource _messages;
        private GamepadHub _pads;
        private InputHandler _input;
        private AvatarHitTester _hitTester;
        private WorldBounds _bounds;
        private VrmAvatarLoader _vrm;
        private AvatarAnimator _anim;
        private readonly AvatarExpression _face = new AvatarExpression();
        private PropRig _props;
        private string _vrmPath;
        private PropDefinition _propDef;
        private List<PropBinding> _propBindings;
        private WindowEnumerator _windowEnum;
        private WinEventHookSource _winHook;
        private DebugOverlay _debug;
        private WindowWatcher _watcher;
        /// <summary>
        /// The value -1 turns the buried-floor placement off; -selftest-buried sets it to a screen
        /// X. WaitForStableScreen then waits for the first collider rebuild before placing the
        /// player at that X on the work-area bottom.
        /// </summary>
        private int _buriedTestX = -1;
        /// <summary>
        /// It starts at negative infinity so that the "geometry changed recently" checks in
        /// LateUpdate are false until OnGeometryApplied runs for the first time.
        /// </summary>
        private float _lastGeometryTime = float.NegativeInfinity;
        /// <summary>
        /// Used as the window for "recent" in several places: geometry changes and landings in
        /// LateUpdate, the companion tick, and the waits in the sit and block tests.
        /// </summary>
        private const float RecentEventSeconds = 0.6f;
        private PadRemapUI _remap;
        private AvatarInteraction _interaction;
        /// <summary>
        /// The value -1 means the countdown to revealing the startup cloak has not started.
        /// UpdateStartupCloak sets it to RevealDelayFrames once both _ready and _avatarSettled are
        /// true.
        /// </summary>
        private int _revealCountdown = -1;
        /// <summary>
        /// アバターの用意（複数 VRM の読み込みで何体になるか）が決着したか。
        /// 決着していない間は undecorated の自分のウィンドウ（明るい 1280×720 の
        /// 方形）が一瞬見えるため、幕で隠しておく。
        /// </summary>
        private bool _avatarSettled;
        /// <summary>
        /// With a value of 2, the reveal happens on the third UpdateStartupCloak call after the
        /// conditions are met, because the post-decrement check sees 2, then 1, then 0.
        /// </summary>
        private const int RevealDelayFrames = 2;
        private readonly AvatarPoseDirector _pose = new AvatarPoseDirector();
        private PadMappingDb _mappingDb;
        private PlatformColliderManager _platforms;
        private BlockManager _blocks;
        private StuckArrowManager _arrows;
        private HitSparkManager _sparks;
        private WindowSlashManager _slash;
        private ChairProp _chair;
        /// <summary>
        /// The default seat height in world units. ApplyPose replaces it with a measured value
        /// greater than 0.05 whenever the avatar stands still on the ground.
        /// </summary>
        private float _seatHeight = 0.45f;
        private SingleInstanceIpc _ipc;
        /// <summary>
        /// VRM paths received from later launches wait here until no main or companion load is
        /// running and startup is complete. PumpIpc takes one path per frame.
        /// </summary>
        private readonly Queue<string> _ipcVrmQueue = new Queue<string>();
        /// <summary>
        /// The .vrm path found in this process's command line. A secondary instance forwards it;
        /// the primary instance passes it to ResolveVrmPath as the highest-priority source.
        /// </summary>
        private string _cmdLineVrm;
        private CompanionAvatarManager _companions;

        /// <summary>メインの VRM 読み込みが走っている間は追加読み込みを保留する</summary>
        private bool _vrmBusy;

        /// <summary>アバター別の入力ルーティング</summary>
        private AvatarInputRouter _router;

        /// <summary>
        /// The main avatar's pad assignment, recomputed at the top of every ready Update. The
        /// TickPropBindings closures read it to ask the router about the pad that belongs to the
        /// main avatar.
        /// </summary>
        private PadAssignment.Resolved _mainRes = new PadAssignment.Resolved(PadAssignment.Kind.Auto, "");
        /// <summary>
        /// Built once in Awake from the settings' taskbar and exclusion lists, and handed to the
        /// WindowWatcher when the HWND arrives.
        /// </summary>
        private WindowFilterSettings _windowFilter;

        /// <summary>-selftest-windows: ウィンドウ列挙の自己テスト</summary>
        private bool _windowsSelfTest;
        /// <summary>
        /// Each test flag is set from its own command-line switch in Awake. A set flag starts one
        /// coroutine after startup, and most of those coroutines quit the application when they
        /// finish.
        /// </summary>
        private bool _platformSelfTest;
        private bool _blockSelfTest;
        /// <summary>
        /// During the block test, Update feeds these to the player. The down flag is cleared right
        /// after one frame so it acts as a single press. The held flag stays set until the test
        /// clears it, which makes the jump hold longer.
        /// </summary>
        private bool _blockJumpDown;
        private bool _blockJumpHeld;
        private bool _arrowSelfTest;
        private bool _slashSelfTest;
        private bool _sitSelfTest;
        /// <summary>
        /// Synthetic axes for the sit test. Update sends X to the player as movement. X and Y
        /// together go only to the pose director, so Y can trigger the front and sit poses without
        /// moving the body.
        /// </summary>
        private float _sitTestMoveX;
        private float _sitTestMoveY;
        private bool _remapSelfTest;
        private bool _remapVerify;
        private string _animSelfTestVrm;
        private string[] _vrmSelfTestPaths;
        private PlayerController _player;
        /// <summary>
        /// Set at the end of the setup in WaitForStableScreen. Before that, Update only ticks the
        /// overlay, the cloak, router reservations and input, and PumpIpc does not run.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Frame time and frame count are summed until at least 3 seconds have passed. Update then
        /// logs their ratio and resets both.
        /// </summary>
        private float _fpsAccum;
        private int _fpsFrames;

        // ----- self-test （-selftest-jump で起動時に自動ジャンプ試験）-----
        private bool _selfTest;
        /// <summary>
        /// Jump test state machine. Phase 0 waits for ground, phase 1 holds jump for 0.8 seconds,
        /// and phase 2 waits for landing. _selfTestDone counts finished jumps, and the test quits
        /// after 3.
        /// </summary>
        private int _selfTestPhase;
        private float _selfTestHold;
        private int _selfTestDone;
        /// <summary>
        /// State used by MeasureJump. _groundedY follows the last grounded height, _jumpStartY and
        /// _apexY bound the current airborne stretch, and _everGrounded ignores the first fall
        /// before the player has ever touched ground.
        /// </summary>
        private float _jumpStartY;
        private float _apexY;
        private float _groundedY;
        /// <summary>
        /// Starts true so that a player who is airborne on the first measured frame does not count
        /// as a takeoff.
        /// </summary>
        private bool _prevGrounded = true;
        private bool _everGrounded;

        // ----- 診断 -----
        private bool _kbdAnyKeySeen;
        /// <summary>
        /// Sticky flags showing whether the Input System keyboard ever reported any key or Space.
        /// They appear in the periodic [Kbd] log.
        /// </summary>
        private bool _kbdSpaceSeen;

        /// <summary>
        /// True from takeoff until the next grounded frame; MeasureJump logs the reached height
        /// when this ends.
        /// </summary>
        private bool _measuringJump;

        // ----- パッド抜き差し計測 -----
        private bool _prevPadConnected;
        /// <summary>
        /// Hot-plug tracking ignores everything until a pad has been seen connected once.
        /// _disconnectedAt and the maximum stick magnitude are recorded while unplugged and
        /// reported on reconnect.
        /// </summary>
        private bool _padSeenOnce;
        private float _disconnectedAt = -1f;
        private float _maxMoveWhileDisconnected;

        // ----- アイドル動作の診断ログ（変化があったときだけ出す）-----
        private string _loggedPosture;
        /// <summary>
        /// The last logged posture and fidget names. LogIdleChanges writes a line only when either
        /// one differs from these.
        /// </summary>
        private string _loggedFidget;

        // ----- アニメ自己テスト（-selftest-anim <vrm>）-----
        private bool _animOverride;
        /// <summary>
        /// When _animOverride is set, LateUpdate drives the animator with these fixed values
        /// instead of the player's real velocity and grounding.
        /// </summary>
        private Vector2 _animOverrideVel;
        private bool _animOverrideGrounded;

        /// <summary>
        /// Exposes the current handler. OnHwndReady replaces the instance, so a stored reference
        /// can go stale.
        /// </summary>
        public InputHandler Input => _input;
        /// <summary>
        /// This property hides UnityEngine.Screen inside the class, which is why every read of the
        /// real screen size is written out in full as UnityEngine.Screen.
        /// </summary>
        public ScreenMapper Screen => _screen;

        /// <summary>
        /// Builds every service that does not need the overlay HWND and wires their events.
        /// Anything that needs a window handle is deferred to OnHwndReady, and anything that needs
        /// a stable screen size is deferred to WaitForStableScreen.
        /// </summary>
        private void Awake()
        {
            // 二重起動 = ダブルクリックで開いた VRM をメインにしない方の実行。
            // そちらは第一インスタンスへ VRM を渡して終了する
            _cmdLineVrm = VrmPathResolver.FindVrmArgument(Environment.GetCommandLineArgs());
            // The single-instance check is skipped in the editor. A secondary instance forwards
            // its path, or an empty string when there is none, then disables this component so
            // Update and LateUpdate stop, and returns before any overlay or service exists.
            if (!Application.isEditor)
            {
                _ipc = SingleInstanceIpc.TryAcquirePrimary(out var secondary);
                if (secondary)
                {
                    UnityEngine.Debug.Log("[Boot] 既に起動している。VRM パスを渡して終了する: " + (_cmdLineVrm ?? "(なし)"));
                    SingleInstanceIpc.ForwardToPrimary(_cmdLineVrm ?? "");
                    enabled = false;
                    Application.Quit();
                    return;
                }
            }

            // Settings load only after the instance check, so a forwarding secondary never reads
            // or registers anything.
            _settings = SettingsStore.Load();
            // .vrm ダブルクリックでビューアを起動させる登録。
            // エディタでは行わない: Unity の実行ファイルを登録すると Unity Editor で .vrm が開かれてしまう
            if (!Application.isEditor && _settings.registerFileAssociation)
                VrmFileAssociation.Register(VrmFileAssociation.CurrentExePath());
            // Called before the overlay exists. OnScreenChanged calls it again later, because a
            // move to another display can change the refresh rate.
            ApplyFrameRate();

            // 計測
            UnityEngine.Debug.Log(
                $"[Boot] dpiAwareness = {DpiScope.DescribeCurrentAwareness()}  " +
                $"runInBackground={Application.runInBackground}");

            if (_camera == null) _camera = Camera.main;

            // Only the exact string "Bounds" selects bounds hit testing; any other value,
            // including an empty one, selects opacity.
            var mode = _settings.hitTestMode == "Bounds"
                       ? HitTestMode.Bounds
                       : HitTestMode.Opacity;
            _overlay = OverlayWindowService.Create(mode, _settings.monitorIndex, _settings.multiMonitor);
            // Without an overlay nothing else is built and the component turns itself off. Every
            // later step checks fields for null, so the teardown in OnDisable still works on this
            // partial state.
            if (_overlay == null) { enabled = false; return; }
            _screen = new ScreenMapper();
            _hitTester = new AvatarHitTester(_screen, _overlay) { MarginPx = _settings.hitTestMarginPx };
            // The rest of startup is event-driven from here. OnHwndReady runs when the overlay has
            // a window handle and then starts the stable-screen wait.
            _overlay.HwndReady += OnHwndReady;

            // キャプチャ用。通常起動では絶対に走らない
            var cmdArgs = Environment.GetCommandLineArgs();
            // Every switch is matched as an exact whole argument anywhere on the command line.
            // Several can be active at once; each one only starts its own coroutine.
            _selfTest = Array.IndexOf(cmdArgs, "-selftest-jump") >= 0;
            if (_selfTest) UnityEngine.Debug.Log("[SelfTest] jump 計測モード");
            _remapSelfTest = Array.IndexOf(cmdArgs, "-selftest-remap") >= 0;
            _remapVerify = Array.IndexOf(cmdArgs, "-selftest-remap-verify") >= 0;
            _platformSelfTest = Array.IndexOf(cmdArgs, "-selftest-platform") >= 0;
            if (_platformSelfTest) UnityEngine.Debug.Log("[SelfTest] 足場乗り検証モード");
            _blockSelfTest = Array.IndexOf(cmdArgs, "-selftest-block") >= 0;
            if (_blockSelfTest) UnityEngine.Debug.Log("[SelfTest] はてなブロック検証モード");
            _arrowSelfTest = Array.IndexOf(cmdArgs, "-selftest-arrow") >= 0;
            if (_arrowSelfTest) UnityEngine.Debug.Log("[SelfTest] 刺さる矢の検証モード");
            _slashSelfTest = Array.IndexOf(cmdArgs, "-selftest-slash") >= 0;
            if (_slashSelfTest) UnityEngine.Debug.Log("[SelfTest] ウィンドウを斬る検証モード");
            _sitSelfTest = Array.IndexOf(cmdArgs, "-selftest-sit") >= 0;
            if (_sitSelfTest) UnityEngine.Debug.Log("[SelfTest] 座る検証モード");
            _windowsSelfTest = Array.IndexOf(cmdArgs, "-selftest-windows") >= 0;
            if (_windowsSelfTest) UnityEngine.Debug.Log("[SelfTest] ウィンドウ列挙モード");
            var animIdx = Array.IndexOf(cmdArgs, "-selftest-anim");
            // Switches that take a value need a following argument. A trailing switch without a
            // value is ignored and produces no log.
            if (animIdx >= 0 && animIdx + 1 < cmdArgs.Length)
            {
                _animSelfTestVrm = cmdArgs[animIdx + 1];
                UnityEngine.Debug.Log("[SelfTest] アニメ遷移モード: " + _animSelfTestVrm);
            }

            // -selftest-vrm <p1;p2;...> : VRM を順に読み込み、高さ・マテリアルを採点する
            var vrmIdx = Array.IndexOf(cmdArgs, "-selftest-vrm");
            if (vrmIdx >= 0 && vrmIdx + 1 < cmdArgs.Length)
            {
                // Paths are separated by semicolons, and each one is trimmed when RunVrmSelfTest
                // loads it.
                _vrmSelfTestPaths = cmdArgs[vrmIdx + 1].Split(';');
                UnityEngine.Debug.Log("[SelfTest] VRM 読込モード: " + string.Join(" , ", _vrmSelfTestPaths));
            }

            // -selftest-buried <screenX> : プレイヤーを screenX の床に立たせる
            var buriedIdx = Array.IndexOf(cmdArgs, "-selftest-buried");
            // A value that does not parse as an integer leaves the buried test off, because
            // _buriedTestX stays -1.
            if (buriedIdx >= 0 && buriedIdx + 1 < cmdArgs.Length
                && int.TryParse(cmdArgs[buriedIdx + 1], out var bx))
            {
                _buriedTestX = bx;
                UnityEngine.Debug.Log($"[SelfTest] 埋没テストモード: S x={bx} の床に立たせる");
            }

            // -soak [秒] [-soak-settle 秒] [-soak-minutes 分] : 長時間運転で一定間隔ごとに計測ログを出す
            var soakIdx = Array.IndexOf(cmdArgs, "-soak");
            if (soakIdx >= 0)
            {
                var interval = 60f;
                // float.TryParse writes 0 into interval when parsing fails. For example, "-soak
                // -soak-minutes 5" tries to parse "-soak-minutes", gets 0, and the next line turns
                // that back into 60.
                if (soakIdx + 1 < cmdArgs.Length) float.TryParse(cmdArgs[soakIdx + 1], out interval);
                // Any interval below one second, whether parsed or caused by a failed parse,
                // becomes 60 seconds.
                if (interval < 1f) interval = 60f;
                var monitor = gameObject.AddComponent<SoakMonitor>();
                monitor.IntervalSec = interval;
                var settleIdx = Array.IndexOf(cmdArgs, "-soak-settle");
                if (settleIdx >= 0 && settleIdx + 1 < cmdArgs.Length
                                   && float.TryParse(cmdArgs[settleIdx + 1], out var settle) && settle >= 0f)
                    monitor.SettleSec = settle;
                var minutesIdx = Array.IndexOf(cmdArgs, "-soak-minutes");
                if (minutesIdx >= 0 && minutesIdx + 1 < cmdArgs.Length
                                    && float.TryParse(cmdArgs[minutesIdx + 1], out var minutes) && minutes > 0f)
                    monitor.QuitAfterSec = minutes * 60f;
                // The lambda reads the fields each time it is called, so services created later in
                // startup show up in later reports. Any service that is still missing reports -1.
                monitor.ExtraInfo = () =>
                    $"colliders={_platforms?.ActiveCount ?? -1} " +
                    $"created={_platforms?.CreatedCount ?? -1} " +
                    $"rebuilds={_watcher?.RebuildCount ?? -1} " +
                    $"windows={_watcher?.LastSnapshot?.Count ?? -1} " +
                    $"pads={_pads?.Sources?.Count ?? -1}";
                UnityEngine.Debug.Log($"[SelfTest] soak 計測モード interval={interval:F0}s");
            }

            _windowEnum = new WindowEnumerator();
            _windowFilter = new WindowFilterSettings
            {
                IncludeTaskbar = _settings.includeTaskbar,
                ExcludeClassNames = _settings.excludeClassNames,
                ExcludeProcessNames = _settings.excludeProcessNames
            };
            _debug = gameObject.AddComponent<DebugOverlay>();
            // Left unset until OnHwndReady, so the overlay does not show coordinates before
            // ScreenMapper has a window.
            _debug.Screen = null; // HWND が確保されるまでは未設定
            _debug.Enumerator = _windowEnum;
            _debug.Visible = _settings.showDebugOverlay;
            // アバターの HUD。Bootstrap は VRM 情報を持ち、DebugOverlay は表示だけ担う
            _debug.ExtraHud = () => _vrm != null && !string.IsNullOrEmpty(_vrm.MetaSummary)
                ? "VRM " + _vrm.MetaSummary : "VRM (未読込)";

            _bounds = new WorldBounds();

            // Created before the HWND exists. It receives the same bounds, screen mapper and hit
            // tester instances that are filled in later, and its projectile hooks are attached in
            // WaitForStableScreen.
            _companions = new CompanionAvatarManager(
                _tuning, _animatorController, _settings, _bounds, _screen, _hitTester, RecentEventSeconds);

            if (_playerStub != null)
            {
                _player = _playerStub.GetComponent<PlayerController>();
                if (_player != null)
                {
                    if (_tuning != null) _player.SetTuning(_tuning);
                    _player.BodyScale = _settings.avatarScale;
                    // Falling out of the world calls Respawn. OnDisable removes this handler.
                    _player.FellOutOfWorld += Respawn;
                }
                else UnityEngine.Debug.LogWarning("[Boot] PlayerStub に PlayerController が付いていない");
            }

            // The bundled mapping database is only the fallback. LookupMapping checks the user's
            // entries in the settings first.
            _mappingDb = PadMappingDb.LoadFromResources();
            _pads = new GamepadHub(LookupMapping);
            _remap = gameObject.AddComponent<PadRemapUI>();
            _remap.Completed += OnRemapCompleted;

            // 入力ルーティング。ゲートは Excluded オーバーレイ向けの
            // _input.Paused と「再割り当て中」だけ。フルスクリーン等の foreground ゲートは
            // アバターごとに掛ける（留守番の VRM がフルスクリーンアプリの上でも動けるように）
            _router = new AvatarInputRouter(_pads, _settings)
            {
                IsPaused = () => _input != null && _input.Paused,
                IsSuppressed = () => _remap != null && _remap.IsActive,
            };
            // Lets the pad hub ask the router whether a pad key is reserved, so reservations made
            // by the router affect how the hub hands out pads.
            _pads.IsReserved = _router.IsReservedKey;

            if (_companions != null)
            {
                _companions.Router = _router;
            }
            _interaction = gameObject.AddComponent<AvatarInteraction>();
            _interaction.QuitRequested += () =>
            {
                UnityEngine.Debug.Log("[Boot] メニューから終了");
                Application.Quit();
            };
            _interaction.RemapRequested += BeginRemap;
            _interaction.SettingsChanged += SaveSettingsQuietly;
            _interaction.SettingsChanged += () => _companions?.ApplySettings();
            _interaction.AvatarScaleChanged += ApplyAvatarScale;
            _interaction.FaceSettingsChanged += () =>
            {
                _face.BlinkEnabled = _settings.blinkEnabled;
                _face.LookAtCursorEnabled = _settings.lookAtCursorEnabled;
                // 留守番を作った後でも反映する（次に起動した 2 体目が古い設定で始まらない）
                _companions?.ApplySettings();
            };
            // The cast gives null when the hit object is something other than a PlayerController,
            // so the UI treats a hit on a block as "no avatar".
            _interaction.AvatarPicker = w => _hitTester.HitTest(w) as PlayerController;
            _interaction.DescribeAvatar = DescribeAvatarForUi;
            _interaction.ListProps = ListPropChoices;
            _interaction.ListPads = ListPadChoices;
            _interaction.AvatarPropChanged = OnAvatarPropChanged;
            _interaction.AvatarPadChanged = OnAvatarPadChanged;
            _interaction.BlockPicker = w => _hitTester.HitTest<DesktopBlock>(w);
            _interaction.BlockAddRequested = OnBlockAddRequested;
            _interaction.BlockRemoveRequested = OnBlockRemoveRequested;
            _interaction.BlockMoved = OnBlockMoved;
            _interaction.BlockIcon = k => _blocks?.Icon(k);
            // Toolbar areas count as interactive for hit testing, so clicks on them are caught
            // even where no avatar is drawn.
            _hitTester.ExtraInteractive = w => _interaction != null && _interaction.ToolbarContainsWorld(w);

            // This first handler has no message source, so no hotkeys are registered yet.
            // OnHwndReady disposes it and creates a new one with the window's messages.
            _input = new InputHandler(_pads, null);
            _input.GlobalCommandReceived += OnGlobalCommand;
            _input.PausedChanged += p => UnityEngine.Debug.Log($"[Boot] input paused = {p}");
        }

        /// <summary>
        /// Returns the user's remapped layout for a pad if the settings contain one, and otherwise
        /// the bundled database entry. IDs are compared as four-digit uppercase hex without regard
        /// to case, so VID 0x1A2B matches "1a2b". The first matching entry wins.
        /// </summary>
        private PadMapping LookupMapping(ushort vid, ushort pid)
        {
            foreach (var o in _settings.padMappings)
            {
                if (!string.Equals(o.vid, vid.ToString("X4"), StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(o.pid, pid.ToString("X4"), StringComparison.OrdinalIgnoreCase)) continue;
                // The array has one slot per saved button. Blank or unrecognised names stay null,
                // which leaves that physical button unassigned.
                var arr = new LogicalButton?[o.buttons.Count];
                for (var i = 0; i < o.buttons.Count; i++)
                    if (!string.IsNullOrWhiteSpace(o.buttons[i]) &&
                        Enum.TryParse(o.buttons[i], true, out LogicalButton lb)) arr[i] = lb;
                // The " (ユーザー設定)" suffix on the name is what the remap tests search for to tell a
                // user mapping from a database mapping.
                return new PadMapping { Name = o.name + " (ユーザー設定)", Buttons = arr };
            }
            return _mappingDb.Lookup(vid, pid);
        }

        private void OnRemapCompleted(IGamepadSource src,
            IReadOnlyDictionary<int, LogicalButton> assigned)
        {
            var entry = PadRemapUI.ToSettings(src, assigned);
            // Every earlier entry for the same VID and PID is removed before the new one is
            // appended, so each pad keeps at most one user mapping.
            _settings.padMappings.RemoveAll(o =>
                string.Equals(o.vid, entry.vid, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(o.pid, entry.pid, StringComparison.OrdinalIgnoreCase));
            _settings.padMappings.Add(entry);
            SettingsStore.Save(_settings);
            // The hub looks mappings up again through LookupMapping, so the new layout takes
            // effect without a restart.
            _pads.RefreshMapping();
            UnityEngine.Debug.Log($"[Remap] settings.json に保存した: VID_{entry.vid}&PID_{entry.pid}");
        }

        public void BeginRemap()
        {
            // Remapping always targets the pad the hub currently considers active; when there is
            // none, only a warning is logged.
            if (_pads?.Active == null) { UnityEngine.Debug.LogWarning("[Remap] パッドが接続されていない"); return; }
            _remap.Begin(_pads.Active);
        }

        /// <summary>
        /// Runs once the overlay has a window handle. It creates everything that needs the HWND and
        /// then waits for the screen size to settle.
        /// </summary>
        private void OnHwndReady(nint hwnd)
        {
            _messages = new WindowMessageSource(hwnd, _settings.hotkeys);
            // Display, DPI and system-setting changes make the screen mapper recalculate. Further
            // reactions come through _screen.Changed.
            _messages.LayoutChanged += () =>
            {
                UnityEngine.Debug.Log("[Boot] layout changed (WM_SETTINGCHANGE / DISPLAYCHANGE / DPICHANGED)");
                _screen.Recalculate();
            };

            // 入力ハンドラを再生成（ホットキー登録を含む）
            _input.Dispose();
            _input = new InputHandler(_pads, _messages);
            _input.GlobalCommandReceived += OnGlobalCommand;
            _input.PausedChanged += p => UnityEngine.Debug.Log($"[Boot] input paused = {p}");

            // The window is set before subscribing to Changed, so OnScreenChanged does not run for
            // the initial setup. WaitForStableScreen handles that setup instead.
            _screen.SetWindow(hwnd);
            _screen.Changed += OnScreenChanged;

            _debug.Screen = _screen; // HWND が出来たので座標表示を有効にする

            // winevent hook
            _winHook = new WinEventHookSource();
            _winHook.Start();
            // 前面ウィンドウが変わるたびに最前面を取り直す
            // （外部のトップモストウィンドウの後ろへ回り込まないように）
            _winHook.ForegroundChanged += () => _overlay?.ReassertTopmost();
            _debug.Hook = _winHook;

            // The collider manager is parented to this transform and takes its one-way, wall and
            // maximum-collider settings once, at creation.
            _platforms = new PlatformColliderManager(transform, _screen)
            {
                OneWayPlatforms = _settings.oneWayPlatforms,
                WallCollision = _settings.wallCollision,
                MaxColliders = _settings.maxColliders
            };

            // The watcher is given the WinEvent hook so window changes can trigger rescans, with
            // the throttle and poll intervals taken from the settings.
            _watcher = new WindowWatcher(_windowEnum, _winHook, _screen, _windowFilter)
            {
                ThrottleMs = _settings.throttleMs,
                PollMs = _settings.pollMs
            };
            // Every new geometry passes through OnGeometryApplied, which updates colliders, pushes
            // out buried avatars and feeds the debug overlay.
            _watcher.GeometryApplied += OnGeometryApplied;

            // Started as a coroutine because it has to wait across frames for the screen size to
            // settle.
            StartCoroutine(WaitForStableScreen());
        }

        /// <summary>
        /// Waits for a settled screen size, then builds the world and every game service in
        /// dependency order, picks and loads the avatar, and sets _ready.
        /// </summary>
        private IEnumerator WaitForStableScreen()
        {
            // Awake 直後は Screen サイズが 1280x720 になり得る
            var lastW = -1; var lastH = -1; var stable = 0; var t = 0f;
            // Each iteration compares the current size with the previous sample, so one frame with
            // an unsettled size resets the streak to zero.
            while (t < StableTimeoutSeconds)
            {
                var w = UnityEngine.Screen.width;
                var h = UnityEngine.Screen.height;
                stable = (w == lastW && h == lastH) ? stable + 1 : 0;
                lastW = w; lastH = h;
                if (stable >= StableFrames) break;
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            if (stable < StableFrames)
                UnityEngine.Debug.LogWarning($"[Boot] Screen サイズが {StableTimeoutSeconds} 秒で安定しなかった。続行する");
            // The mapper must be recalculated before the camera size and world bounds are derived
            // from it, and the bounds must exist before blocks, the spawn point and companion
            // distribution can use them.
            _screen.Recalculate();
            ApplyCamera();
            RebuildWorld();

            _blocks = new BlockManager(transform, _screen, _hitTester, _settings);
            _blocks.Changed += SaveSettingsQuietly;
            // Rebuild creates the blocks stored in the settings. Every later change saves the
            // settings quietly through the Changed event.
            _blocks.Rebuild();

            _arrows = new StuckArrowManager(transform, _screen, _settings);

            // 座ったアバターの下へ出す椅子。準備できない間は座っても椅子なし（座面ぶん持ち上げない）
            _chair = new ChairProp(transform);
            // The chair loads in the background. Until it is ready, sitting on the floor shows no
            // chair.
            _chair.PrepareAsync(VrmPathResolver.ExeDirectory());

            _sparks = new HitSparkManager(transform);

            _slash = new WindowSlashManager(transform, _screen, _settings);

            // 留守番の小道具が放った弾も、メインと同じ火花・刺さる矢の管理へ回す
            if (_companions != null)
            {
                // Companion projectiles reach the same spark and arrow handling as the main
                // avatar's. Arrow models for a companion's prop are prepared through the same
                // routine.
                _companions.ProjectileStruck = OnProjectileStruck;
                _companions.PrepareProjectiles = PrepareStuckArrowsAsync;
            }

            // Passes a large elapsed time so the watcher produces the initial window regions
            // straight away, before the first Update tick.
            _watcher.Tick(999f); // 初期 WindowRegions
            // Respawn needs bounds that are ready, which RebuildWorld has just produced.
            Respawn();
            // Self-test coroutines start after this point, so they can rely on the services above.
            _ready = true;

            if (_windowsSelfTest) StartCoroutine(RunWindowsSelfTest());
            if (_platformSelfTest) StartCoroutine(RunPlatformSelfTest());
            if (_blockSelfTest) StartCoroutine(RunBlockSelfTest());
            if (_sitSelfTest) StartCoroutine(RunSitSelfTest());
            if (_arrowSelfTest) StartCoroutine(RunArrowSelfTest());
            if (_slashSelfTest) StartCoroutine(RunSlashSelfTest());
            if (_remapSelfTest) StartCoroutine(RunRemapSelfTest());
            if (_remapVerify) StartCoroutine(RunRemapVerify());

            // VRM 読み込み。V1 では AvatarRoot 配下へ生成する
            var avatarRoot = _playerStub != null ? _playerStub.Find("AvatarRoot") : null;
            if (avatarRoot != null)
            {
                // The target height in pixels is the configured height times the display scale.
                // ApplyAvatarScale recomputes it the same way later.
                _vrm = new VrmAvatarLoader(avatarRoot, _settings.avatarHeightPx * _settings.avatarScale);
                _anim = new AvatarAnimator(_animatorController, _tuning != null ? _tuning.moveSpeed : 0f);
                // The animation test takes precedence over the VRM test, which takes precedence
                // over normal loading. Both tests load their own models, so the cloak is released
                // immediately instead of waiting for a load.
                if (_animSelfTestVrm != null)
                {
                    StartCoroutine(RunAnimSelfTest());
                    MarkAvatarSettled("アニメ自己テスト");
                }
                else if (_vrmSelfTestPaths != null)
                {
                    StartCoroutine(RunVrmSelfTest());
                    MarkAvatarSettled("VRM 自己テスト");
                }
                else
                {
                    var vrmPath = ResolveVrmPath();
                    if (vrmPath != null)
                    {
                        // The stub is hidden before loading starts. LoadVrmAsync shows it again
                        // only if the load fails and no avatar exists.
                        SetStubVisible(false);
                        // Not awaited, so the coroutine continues while the load runs. _vrmBusy
                        // stays set until the load finishes.
                        _ = LoadMainVrmTracked(vrmPath);
                    }
                    else MarkAvatarSettled("VRM 指定なし");
                }
            }
            else
            {
                UnityEngine.Debug.LogWarning("[Boot] AvatarRoot が無いため VRM を読み込めない");
                MarkAvatarSettled("AvatarRoot なし");
            }

            UnityEngine.Debug.Log($"[Boot] ready. scale={_screen.Scale:F3}  client={_screen.ClientRect}  " +
                                  $"monitor={_screen.MonitorRect}  workArea={_screen.WorkAreaRect}");

            // 埋没テスト用の配置。指定した screenX の床（ワークエリア下端）に立たせる
            // 床のコライダーは初回の再計算が反映されてから出来る。先に置くと長いフレームの間に床を抜けて落ちる
            while (_buriedTestX >= 0 && _watcher.RebuildCount == 0) yield return null;
            if (_buriedTestX >= 0 && _player != null)
            {
                var w = _screen.ToWorld(_buriedTestX, _bounds.WorkAreaBottom);
                // Teleport places the capsule centre, so half the capsule height is added to put
                // the feet on the floor line.
                _player.Teleport(new Vector2(w.x, w.y + _player.CapsuleHalfHeight));
                UnityEngine.Debug.Log(
                    $"[BuriedTest] 床に配置 S=({_buriedTestX},{_bounds.WorkAreaBottom}) " +
                    $"-> W=({w.x:F2},{w.y + _player.CapsuleHalfHeight:F2})。" +
                    $"ここへウィンドウを重ねると埋没する");
            }

            // A scale that differs from 1.0 by more than 0.01 means screen pixels and client
            // pixels no longer map one to one. It is logged as an error, and startup continues.
            if (Mathf.Abs(_screen.Scale - 1f) > 0.01f)
                UnityEngine.Debug.LogError(
                    $"[Boot] scale = {_screen.Scale:F3} != 1.0。DPI 仮想化が起きている（設計書 §3.3 / R-5）");
        }

        // ================================================================
        // フレームレート
        // ================================================================

        private void ApplyFrameRate()
        {
            // 計測：240Hz ディスプレイで quality=0(VSync off, 無制限) だと 57.5fps まで落ちた
            var rr = UnityEngine.Screen.currentResolution.refreshRateRatio;
            // A zero denominator means the refresh rate is unknown, and 60 Hz is assumed.
            var hz = rr.denominator != 0 ? (double)rr.numerator / rr.denominator : 60.0;
            var rounded = Mathf.RoundToInt((float)hz);
            // Every branch aims at about 60 fps. Worked cases: 59.94 Hz rounds to 60 and gives
            // vSyncCount 1; 120 gives 2; 240 gives 4; 144 is not a multiple of 60, so VSync is
            // turned off and the frame rate is capped at 60; 50 Hz syncs to every refresh and logs
            // a warning.
            if (rounded < 60)
            {
                QualitySettings.vSyncCount = 1;
                Application.targetFrameRate = -1;
                UnityEngine.Debug.LogWarning(
                    $"[Boot] リフレッシュレートが {hz:F0}Hz。60fps は出せないため VSync 同期にする。" +
                    "ディスプレイ設定・ケーブル・ポートの帯域を確認すること");
            }
            else if (rounded % 60 == 0)
            {
                QualitySettings.vSyncCount = rounded / 60;
                Application.targetFrameRate = -1;
            }
            else
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = 60;
            }
            UnityEngine.Debug.Log($"[Boot] refreshRate={hz:F2}Hz -> vSyncCount={QualitySettings.vSyncCount} " +
                                  $"targetFrameRate={Application.targetFrameRate}");
        }

        /// <summary>
        /// Gives the watcher fresh build options, clipped to the world bounds or, before bounds
        /// exist, to the monitor. It does nothing until both the watcher and the mapper are ready.
        /// </summary>
        private void UpdateBuildOptions()
        {
            if (_watcher == null || !_screen.IsReady) return;
            var region = _bounds.BoundsRect.IsEmpty ? _screen.MonitorRect : _bounds.BoundsRect;
            var opt = BuildOptions.Default(region, _screen.WorkAreaRect);
            opt.GapTolerancePx = _settings.gapTolerancePx;
            opt.ShrinkRoundedCornersPx = _settings.shrinkRoundedCornersPx;
            opt.AddBounds = true;
            opt.GenerateWalls = _settings.generateWalls;
            _watcher.Options = opt;
        }

        /// <summary>
        /// Rebuilds the world bounds from the current screen, then passes them on in order: the
        /// watcher's clip rectangle, the build options, the player's limits and, once the bounds
        /// are ready, the companions' spawn areas.
        /// </summary>
        private void RebuildWorld()
        {
            _bounds.MultiMonitor = _settings.multiMonitor;
            _bounds.Rebuild(_screen);
            // ワールドの外のウィンドウは見ない
            if (_watcher != null) _watcher.ClipRect = _bounds.BoundsRect;
            UpdateBuildOptions();
            _bounds.ApplyTo(_player);
            // 留守番の持ち場を分けるのは境界が決まってから
            if (_bounds.IsReady) _companions?.DistributeWorld();
        }

        /// <summary>
        /// Called at startup, by the respawn command, when the player falls out of the world, and
        /// when a buried player cannot be pushed out. It does nothing until the bounds are ready.
        /// </summary>
        private void Respawn()
        {
            if (_player == null || !_bounds.IsReady) return;
            var p = _bounds.SpawnPoint(_screen);
            _player.Teleport(p);
            UnityEngine.Debug.Log($"[Boot] respawn at ({p.x:F2},{p.y:F2})");
        }

        // ================================================================
        // VRM
        // ================================================================

        /// <summary>メインの VRM 読み込み。走っている間は _vrmBusy を立て、追加の読み込みを保留させる。
        /// 失敗しても finally で解除するだけで、リトライはしない。</summary>
        private async Task LoadMainVrmTracked(string path)
        {
            // While this flag is set, PumpIpc holds back further paths from other launches. It is
            // cleared whether the load succeeds or throws.
            _vrmBusy = true;
            try { await LoadVrmAsync(path); }
            finally { _vrmBusy = false; }
        }

        /// <summary>
        /// _vrmPath is recorded before loading, so prop profile lookups use the requested file even
        /// if loading fails. The callback binds the animator to the new model's Animator as soon as
        /// the model exists.
        /// </summary>
        private async Task LoadVrmAsync(string path)
        {
            _vrmPath = path;
            var ok = await _vrm.LoadAsync(path, go => _anim?.Bind(go.GetComponent<Animator>()));
            if (!ok)
            {
                UnityEngine.Debug.LogError(
                    $"[Boot] VRM 読込に失敗した: {path}");
                // After a failed load, the stub comes back only when no avatar is currently
                // loaded, so a previous avatar stays visible instead.
                if (_vrm.CurrentGameObject == null) SetStubVisible(true); // 仮プレイヤーへ戻す
                MarkAvatarSettled("VRM 読込失敗");
                return;
            }
            SetStubVisible(false);
            // After a successful load, hit testing, the interaction UI, the run reference, face
            // settings and face binding all switch to the new model, and then the cloak is
            // released.
            _hitTester.SetTarget(_player, _vrm.CurrentGameObject);
            _interaction?.Setup(_screen, _overlay, _messages, _hitTester, _player, _anim, _settings);
            _anim?.RefreshRunReference();
            _face.BlinkEnabled = _settings.blinkEnabled;
            _face.LookAtCursorEnabled = _settings.lookAtCursorEnabled;
            _face.Bind(_vrm.Current);
            MarkAvatarSettled("VRM 読込完了");

            // 小道具。取り付けは VRM の読み込みごと一本道
            await SetupPropsAsync();
        }

        /// <summary>
        /// Called only from Update when _props exists and is ready, because the log line reads the
        /// prop state.
        /// </summary>
        private void LogIdleChanges()
        {
            var posture = _anim.Postures.CurrentName;
            var fidget = _anim.Fidgets.CurrentName;
            if (posture == _loggedPosture && fidget == _loggedFidget) return;
            _loggedPosture = posture;
            _loggedFidget = fidget;
            UnityEngine.Debug.Log("[Idle] 立ち姿=" + posture +
                                  " しぐさ=" + (string.IsNullOrEmpty(fidget) ? "-" : fidget) +
                                  " ステート=" + _anim.CurrentStateName + " " +
                                  $"小道具={_props.Current} 塞がっている手={_props.OccupiedLimbs}");
        }

        /// <summary>
        /// Reloads the attachment settings of the prop on the main avatar. It does nothing when no
        /// prop rig is ready.
        /// </summary>
        private void ReloadPropAttach()
        {
            if (_props == null || !_props.IsReady)
            {
                UnityEngine.Debug.Log("[Boot] 小道具が付いていないので取り付け設定の読み直しは無効");
                return;
            }
            // props/*.json を書き換えたあとにアプリを再起動せずに反映する。
            // 取り付け寸法は props/*.json に入っているので、定義も読み直す
            var reloaded = SettingsStore.Load();
            _settings.propProfiles = reloaded.propProfiles;
            _settings.defaultPropId = reloaded.defaultPropId;
            var scanned = PropCatalog.Scan(VrmPathResolver.ExeDirectory());
            // The prop is looked up again by its current id. If its file is gone, nothing changes.
            var def = PropCatalog.Find(scanned, _propDef?.id);
            if (def == null)
            {
                UnityEngine.Debug.LogWarning("[Boot] 小道具の定義を読み直せなかった");
                return;
            }
            _propDef = def;
            // Bindings are resolved again from the new definition plus the profile stored for the
            // main VRM's file name.
            _propBindings = PropProfiles.Resolve(def,
                PropProfiles.Find(reloaded.propProfiles, Path.GetFileName(_vrmPath ?? "")));
            _props.ApplyAttach(def);
            UnityEngine.Debug.Log($"[Boot] 小道具 '{def.id}' の定義を読み直した " +
                                  $"hold=({def.hold.position}, {def.hold.eulerAngles}) " +
                                  $"wear=({def.wear.position}, {def.wear.eulerAngles})");
            _props.LogDiagnostics();
            if (_anim != null)
                UnityEngine.Debug.Log($"[Boot] 待機: 立ち姿={_anim.Postures.CurrentName} " +
                                      $"しぐさ={_anim.Fidgets.CurrentName} ステート={_anim.CurrentStateName} " +
                                      $"塞がっている手={_props.OccupiedLimbs}");
        }

        /// <summary>
        /// Replaces the main avatar's prop: it clears the old rig and state, runs PropSetup for the
        /// current model, and prepares arrow models for the new prop. It is a no-op when no VRM is
        /// loaded.
        /// </summary>
        private async Task SetupPropsAsync()
        {
            _props?.Dispose();
            _props = null;
            _propDef = null;
            _propBindings = null;
            if (_vrm == null || _vrm.CurrentGameObject == null) return;

            var slot = await PropSetup.SetupAsync(_vrm.CurrentGameObject, _vrmPath, _settings, "Boot");
            // A null slot means no prop applies, so the avatar stays empty-handed.
            if (slot == null) return;
            // A setup started earlier may have finished during the await; its rig is replaced.
            _props?.Dispose();
            _props = slot.Rig;
            _propDef = slot.Def;
            _propBindings = slot.Bindings;
            // Projectile hits from the main prop go to sparks and stuck arrows through
            // OnProjectileStruck.
            _props.ProjectileStruck += OnProjectileStruck;
            // 突き刺さる矢の土台。メインの小道具は await しているので、ここでなら十分に早い
            await PrepareStuckArrowsAsync(slot.Def);
        }

        private string MainVrmFileName()
        {
            return Path.GetFileName(_vrmPath ?? "");
        }

        /// <summary>
        /// Called every Update, so the router always knows which VRM files the main avatar and the
        /// companions are showing.
        /// </summary>
        private void RefreshRouterReservations()
        {
            _router?.RefreshReservations(MainVrmFileName(), _companions?.VrmFileNames());
        }

        /// <summary>
        /// Combines the input from an assigned pad with the keyboard. Buttons are ORed together.
        /// The pad's stick wins unless its squared length is below 0.0001, which means magnitude
        /// below 0.01; for example, a pad at (0.005, 0) with the keyboard at (1, 0) gives (1, 0).
        /// </summary>
        private static GameInput MergeMainInput(GameInput pad, in GameInput kb)
        {
            var m = pad;
            if (m.Move.sqrMagnitude < 0.0001f) m.Move = kb.Move;
            m.JumpHeld |= kb.JumpHeld;
            m.JumpDown |= kb.JumpDown;
            m.RespawnDown |= kb.RespawnDown;
            m.ToggleDebugDown |= kb.ToggleDebugDown;
            m.LoadVrmDown |= kb.LoadVrmDown;
            m.ReloadPropsDown |= kb.ReloadPropsDown;
            return m;
        }

        /// <summary>
        /// Reports which VRM file the picked avatar shows, whether it is the main avatar, and its
        /// prop and pad settings. It returns a default value with Valid false when the avatar is
        /// unknown or has no file, for example the main stub before any VRM has loaded.
        /// </summary>
        private AvatarInteraction.AvatarUiInfo DescribeAvatarForUi(PlayerController p)
        {
            string file = null;
            var isMain = false;
            if (p != null && p == _player)
            {
                file = MainVrmFileName();
                isMain = true;
            }
            else
            {
                var c = _companions?.FindByPlayer(p);
                if (c != null) file = c.FileName;
            }
            if (string.IsNullOrEmpty(file)) return default(AvatarInteraction.AvatarUiInfo);

            // The router's stored pad value is resolved the same way Update resolves the main
            // avatar, with the main flag set, so the menu shows the effective assignment.
            var res = PadAssignment.Resolve(_router?.PadValueFor(file), isMain);
            var info = default(AvatarInteraction.AvatarUiInfo);
            info.Valid = true;
            info.VrmFileName = file;
            info.IsMain = isMain;
            info.PropId = PropProfiles.ResolvePropId(_settings.propProfiles, file, _settings.defaultPropId) ?? "";
            // Auto and None map to the fixed words "auto" and "none"; any other kind shows its pad
            // key.
            info.PadValue = res.Kind == PadAssignment.Kind.Auto ? "auto"
                           : res.Kind == PadAssignment.Kind.None ? "none"
                           : res.Key;
            return info;
        }

        /// <summary>
        /// Scans the prop folder next to the executable on every call, so newly added prop files
        /// show up without a restart. An empty display name falls back to the id.
        /// </summary>
        private List<AvatarInteraction.PropChoice> ListPropChoices()
        {
            var defs = PropCatalog.Scan(VrmPathResolver.ExeDirectory());
            var list = new List<AvatarInteraction.PropChoice>();
            foreach (var d in defs)
                list.Add(new AvatarInteraction.PropChoice
                {
                    Id = d.id,
                    Label = string.IsNullOrEmpty(d.displayName) ? d.id : d.displayName
                });
            return list;
        }

        private List<AvatarInteraction.PadChoice> ListPadChoices()
        {
            var list = new List<AvatarInteraction.PadChoice>();
            if (_router == null) return list;
            foreach (var (key, label, connected) in _router.ListPads())
                list.Add(new AvatarInteraction.PadChoice
                {
                    Key = key,
                    Label = label,
                    Connected = connected
                });
            return list;
        }

        /// <summary>
        /// Returns the prop profile for a VRM file, creating one if none exists. A new profile is
        /// seeded with the currently resolved prop id, so changing only the pad keeps the avatar's
        /// prop.
        /// </summary>
        private PropProfile UpsertProfile(string vrmFileName)
        {
            var p = PropProfiles.Find(_settings.propProfiles, vrmFileName);
            if (p == null)
            {
                p = new PropProfile
                {
                    vrm = vrmFileName,
                    propId = PropProfiles.ResolvePropId(_settings.propProfiles, vrmFileName, _settings.defaultPropId) ?? "",
                };
                _settings.propProfiles.Add(p);
            }
            return p;
        }

        /// <summary>
        /// The choice is saved first and then applied. The main avatar rebuilds its rig, and a
        /// companion refreshes only its own props.
        /// </summary>
        private void OnAvatarPropChanged(PlayerController p, string propId)
        {
            var info = DescribeAvatarForUi(p);
            if (!info.Valid) return;
            UpsertProfile(info.VrmFileName).propId = propId ?? "";
            SaveSettingsQuietly();
            UnityEngine.Debug.Log(
                $"[Boot] {info.VrmFileName} の小道具を '{(string.IsNullOrEmpty(propId) ? "なし" : propId)}' に変更した");
            if (info.IsMain) _ = SetupPropsAsync();
            else
            {
                var c = _companions?.FindByPlayer(p);
                if (c != null) _ = _companions.RefreshPropsAsync(c);
            }
        }

        /// <summary>
        /// Refreshing the hub's mappings lets the new assignment take effect without a restart. The
        /// router picks up the profile on its next resolve.
        /// </summary>
        private void OnAvatarPadChanged(PlayerController p, string padValue)
        {
            var info = DescribeAvatarForUi(p);
            if (!info.Valid) return;
            UpsertProfile(info.VrmFileName).pad = padValue ?? "";
            SaveSettingsQuietly();
            _pads?.RefreshMapping();
            UnityEngine.Debug.Log($"[Boot] {info.VrmFileName} の操作を '{padValue}' に変更した");
        }

        /// <summary>入力に応じて小道具の振る舞いを切り替える</summary>
        private void TickPropBindings()
        {
            // Bails out until a prop rig is ready and bindings exist. Pad queries go through the
            // router for the pad assigned to the main avatar, and key queries go through the input
            // handler.
            if (_props == null || !_props.IsReady || _propBindings == null || _input == null) return;
            bool WasPadPressed(LogicalButton pad) =>
                _router != null && _router.WasPadPressed(_mainRes, pad);
            bool IsPadPressed(LogicalButton pad) =>
                _router != null && _router.IsPadPressed(_mainRes, pad);

            PropBindingTicker.Tick(
                _props, _propBindings, Time.deltaTime,
                WasPadPressed,
                IsPadPressed,
                key => _input.WasKeyPressed(key),
                key => _input.IsKeyPressed(key),
                "Boot");
        }

        // ================================================================
        // 自己テスト: VRM を一体ずつ順に読み込む
        // ================================================================

        private IEnumerator RunVrmSelfTest()
        {
            // Loads each listed VRM in turn. Each one replaces the previous model, and after 2
            // seconds a report is written for it; the application quits after the last file.
            foreach (var path in _vrmSelfTestPaths)
            {
                var task = LoadVrmAsync(path.Trim());
                while (!task.IsCompleted) yield return null;
                // 0 / 5 / 30 / 120 フレーム後を採る（ロード直後の跳ね上がりの確認）
                int elapsed = 0;
                // The frame counter carries over between samples, so the heights are taken 0, 5,
                // 30 and 120 frames after each load finishes.
                foreach (var at in new[] { 0, 5, 30, 120 })
                {
                    while (elapsed < at) { yield return null; elapsed++; }
                    UnityEngine.Debug.Log($"[HeightTrace] +{at}f: " +
                        $"{VrmAvatarLoader.MeasureRenderedHeight(_vrm.CurrentGameObject) * 100f:F1}px");
                }
                yield return new WaitForSeconds(2f);
                ReportVrm(path.Trim());
            }
            UnityEngine.Debug.Log("[SelfTest] VRM 完了");
            Application.Quit();
        }

        /// <summary>
        /// Logs renderer, material, shader, humanoid and spring counts for the loaded model. The
        /// verdict is OK when no material uses the error shader and at least one renderer is
        /// enabled.
        /// </summary>
        private void ReportVrm(string path)
        {
            var go = _vrm.CurrentGameObject;
            if (go == null)
            {
                UnityEngine.Debug.LogError($"[VRMTest] {Path.GetFileName(path)}: インスタンスが無い");
                return;
            }

            var renderers = go.GetComponentsInChildren<Renderer>(true);
            int visible = 0, mtoon = 0, total = 0, pink = 0;
            foreach (var r in renderers)
            {
                if (r.enabled) visible++;
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    total++;
                    var sh = m.shader != null ? m.shader.name : "(null)";
                    if (sh.Contains("MToon")) mtoon++;
                    if (sh == "Hidden/InternalErrorShader") pink++;
                }
            }

            var animator = go.GetComponent<Animator>();
            var instances = go.GetComponentsInChildren<UniVRM10.Vrm10Instance>(true);
            int springs = 0;
            var inst = go.GetComponent<UniVRM10.Vrm10Instance>();
            if (inst != null && inst.SpringBone != null && inst.SpringBone.Springs != null)
                springs = inst.SpringBone.Springs.Count;

            // The combined bounds start from the first renderer and grow to enclose the rest. With
            // no renderers they stay empty, and the height reads 0.
            var bounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds();
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);

            UnityEngine.Debug.Log(
                $"[VRMTest] {Path.GetFileName(path)}: renderers={renderers.Length} visible={visible} " +
                $"materials={total} MToon={mtoon} ピンク(シェーダ欠損)={pink} " +
                $"humanoid={animator != null && animator.isHuman} springs={springs} " +
                $"worldHeight={bounds.size.y:F3}u ({bounds.size.y * 100f:F0}px) " +
                $"meta=[{_vrm.MetaSummary}]");

            UnityEngine.Debug.Log($"[VRMTest] {Path.GetFileName(path)}: " +
                                  (pink == 0 && visible > 0 ? "OK" : "NG"));
        }

        // ================================================================
        // 自己テスト: アニメ遷移（-selftest-anim <vrm>）
        // Animator に速度を直接流し込み、状態遷移を観察する
        // ================================================================

        private IEnumerator RunAnimSelfTest()
        {
            // Loads the model, then takes over the animator with fixed velocity and grounding
            // values. It checks the resulting state names, that each pose moves, and that
            // different states give different poses. Each failure adds one to the count.
            var task = LoadVrmAsync(_animSelfTestVrm);
            while (!task.IsCompleted) yield return null;
            if (_anim == null || !_anim.IsBound)
            {
                UnityEngine.Debug.LogError("[AnimTest] Animator を bind できなかった");
                Application.Quit();
                yield break;
            }
            // From here on, LateUpdate feeds the override values instead of the player's physics.
            _animOverride = true;

            int fails = 0;
            // The last row moves at 0.05 units per second while grounded and still expects Idle.
            var expects = new (string label, Vector2 vel, bool grounded, string expect)[]
            {
                ("接地・静止",       new Vector2(0f, 0f),  true,  "Idle"),
                ("接地・移動",       new Vector2(5f, 0f),  true,  "Run"),
                ("空中・上昇",       new Vector2(0f, 5f),  false, "Jump"),
                ("空中・下降",       new Vector2(0f, -5f), false, "Fall"),
                ("着地して静止",     new Vector2(0f, 0f),  true,  "Idle"),
                ("空中・移動中上昇", new Vector2(5f, 5f),  false, "Jump"),
                ("接地・微速",       new Vector2(0.05f, 0f), true, "Idle"),
            };

            var animator = _vrm.CurrentGameObject != null ? _vrm.CurrentGameObject.GetComponent<Animator>() : null;
            var poses = new Dictionary<string, Vector3[]>();

            foreach (var step in expects)
            {
                _animOverrideVel = step.vel;
                _animOverrideGrounded = step.grounded;
                yield return new WaitForSeconds(0.40f);

                var actual = _anim.CurrentStateName;
                var ok = actual == step.expect;
                if (!ok) fails++;
                UnityEngine.Debug.Log(
                    $"[AnimTest] {(ok ? "OK " : "NG ")} {step.label}: " +
                    $"vel=({step.vel.x},{step.vel.y}) grounded={step.grounded} " +
                    $"-> {actual} (期待 {step.expect})");

                // 同一状態でポーズが変化しているか。Idle は揺らぎ、Run は歩行で必ず動く
                var p1 = PoseSample(animator);
                yield return new WaitForSeconds(0.25f);
                var p2 = PoseSample(animator);
                var dist = PoseDistance(p1, p2);
                // The first pose seen for each state is kept for the comparisons between states
                // below.
                if (!poses.ContainsKey(actual)) poses[actual] = p2;
                if (actual == "Jump")
                {
                    // Jump はクリップが単発で再生が終わるため静止を期待しない
                    UnityEngine.Debug.Log($"[AnimTest] --  {actual}: 移動量 {dist:F4}m（単発クリップのため判定対象外）");
                }
                else
                {
                    var posed = dist > 0.001f;
                    if (!posed) fails++;
                    UnityEngine.Debug.Log($"[AnimTest] {(posed ? "OK " : "NG ")} {actual}: 0.25s でポーズが変化 " +
                                          $"(移動量 {dist:F4}m)");
                }
            }

            // 状態ごとにポーズが違っているか
            var names = new List<string>(poses.Keys);
            names.Sort();
            for (var i = 0; i < names.Count; i++)
                for (var j = i + 1; j < names.Count; j++)
                {
                    var d = PoseDistance(poses[names[i]], poses[names[j]]);
                    var diff = d > 0.05f;
                    if (!diff) fails++;
                    UnityEngine.Debug.Log($"[AnimTest] {(diff ? "OK " : "NG ")} " +
                                          $"{names[i]} と {names[j]} のポーズが異なる (差 {d:F4}m)");
                }

            UnityEngine.Debug.Log($"[AnimTest] {(fails == 0 ? "PASS" : $"FAIL ({fails} 件)")}");
            Application.Quit();
        }

        /// <summary>
        /// Runs the same push-out check for the main player and every companion, each with its own
        /// way to respawn.
        /// </summary>
        private void PushOutIfBuried(PlatformGeometry prev, PlatformGeometry now)
        {
            PushOutIfBuried(_player, prev, now, Respawn);
            if (_companions != null)
                foreach (var c in _companions.All)
                    PushOutIfBuried(c.Player, prev, now, () => _companions.Respawn(c));
        }

        /// <summary>
        /// The player is passed in, so the same logic serves the main player and every companion.
        /// Each one gets its own respawn action.
        /// </summary>
        private void PushOutIfBuried(PlayerController player, PlatformGeometry prev, PlatformGeometry now, Action respawn)
        {
            // Checks only when the mapper is ready and a new geometry exists.
            if (player == null || now == null || _screen == null || !_screen.IsReady) return;

            Vector2 feetW = player.FeetWorld;
            PointI foot = _screen.ToScreen(feetW);
            // 足元の 2px 上を判定点にする
            PointI probe = new PointI(foot.X, foot.Y - 2);

            // A point that was already solid before the change means the player walked onto
            // existing ground. Only ground that appears under a player counts as burying it.
            if (prev != null && prev.IsSolid(probe))
                return; // もともと歩行可能。移動して乗るのは正常

            if (!now.IsSolid(probe))
                return; // 埋没していない

            // The search for a top edge above the probe covers at most 64 px.
            int up = now.FindTopEdgeAbove(probe.X, probe.Y, 64);
            int wl = now.FindNearestWallX(probe.Y, probe.X, true);
            int wr = now.FindNearestWallX(probe.Y, probe.X, false);

            // The finders return int.MinValue or int.MaxValue when nothing is found, and that
            // becomes an infinite distance. The right-hand wall search uses MaxValue as its "not
            // found" value.
            int dUp = (up == int.MinValue) ? int.MaxValue : (probe.Y - up);
            int dL = (wl == int.MinValue) ? int.MaxValue : (probe.X - wl);
            int dR = (wr == int.MaxValue) ? int.MaxValue : (wr - probe.X);
            // 壁コライダーを付けないモードでは横押し出しの候補から外す
            if (!_settings.wallCollision) dL = dR = int.MaxValue;

            // A side exit is rejected if the capsule's centre would end up more than this far from
            // the world's centre X. For example, a half width of 9.6 and a capsule half width of
            // 0.25 allow up to 9.35.
            float room = _bounds.HalfWidth - player.CapsuleHalfWidth;
            // The target stands clear of the wall by the capsule's half width plus 0.02 units.
            float clearance = player.CapsuleHalfWidth + 0.02f;
            float leftX = dL == int.MaxValue ? 0f : _screen.ToWorld(wl, probe.Y).x - clearance;
            float rightX = dR == int.MaxValue ? 0f : _screen.ToWorld(wr, probe.Y).x + clearance;
            if (dL != int.MaxValue && Mathf.Abs(leftX) > room) dL = int.MaxValue;
            if (dR != int.MaxValue && Mathf.Abs(rightX) > room) dR = int.MaxValue;

            // With no way out, a world without walls leaves the player where it is, and a world
            // with walls respawns it.
            if (dUp == int.MaxValue && dL == int.MaxValue && dR == int.MaxValue)
            {
                if (!_settings.wallCollision) return; // 壁のないモードでは横へ出られないのが正しい
                UnityEngine.Debug.LogWarning(
                    $"[Player] 埋没したが押し出し先が無い probe=({probe.X},{probe.Y})。リスポーンする");
                respawn();
                return;
            }

            // Upward wins ties, then left wins over right. For example, dUp = 10, dL = 10 and dR =
            // 4 still pushes right, because right is strictly closest, while dUp = 4 and dL = 4
            // pushes up.
            if (dUp <= dL && dUp <= dR)
            {
                // The top edge's world Y plus half the capsule height is the capsule centre that
                // puts the feet on that edge.
                var targetFeetY = _screen.ToWorld(probe.X, up).y + player.CapsuleHalfHeight;
                player.PushOutTo(new Vector2(player.transform.position.x, targetFeetY), true);
                UnityEngine.Debug.Log($"[Player] 埋没を上へ押し出した {dUp}px (S y={up})");
            }
            else if (dL <= dR)
            {
                player.PushOutTo(new Vector2(leftX, player.transform.position.y), false);
                UnityEngine.Debug.Log($"[Player] 埋没を左へ押し出した {dL}px (S x={wl})");
            }
            else
            {
                player.PushOutTo(new Vector2(rightX, player.transform.position.y), false);
                UnityEngine.Debug.Log($"[Player] 埋没を右へ押し出した {dR}px (S x={wr})");
            }
        }

        /// <summary>
        /// Asks the resolver to pick a path from the command line, the settings, or .vrm files next
        /// to the executable, and logs which source won. The caller treats a null result as "keep
        /// the stub".
        /// </summary>
        private string ResolveVrmPath()
        {
            var resolved = VrmPathResolver.Resolve(
                _cmdLineVrm, _settings.vrmPath, File.Exists, VrmPathResolver.ListExeDirVrm,
                out var source);
            // 起動引数のパスが使われなかった場合にログ
            if (!string.IsNullOrWhiteSpace(_cmdLineVrm) && source != VrmPathResolver.Source.CommandLine)
                UnityEngine.Debug.LogWarning("[Boot] 起動引数の VRM が見つからない: " + _cmdLineVrm);
            switch (source)
            {
                case VrmPathResolver.Source.CommandLine:
                    UnityEngine.Debug.Log("[Boot] 起動引数の VRM を使う（関連付け起動）: " + resolved);
                    break;
                case VrmPathResolver.Source.ExeDirBecauseUnset:
                    UnityEngine.Debug.Log("[Boot] settings.vrmPath が未設定。実行ファイルと同じ場所の VRM を使う: " + resolved);
                    break;
                case VrmPathResolver.Source.ExeDirBecauseMissing:
                    UnityEngine.Debug.LogWarning(
                        $"[Boot] settings.vrmPath のファイルが無い: {_settings.vrmPath}。実行ファイルと同じ場所の VRM を使う: {resolved}");
                    break;
                case VrmPathResolver.Source.NotFound:
                    if (string.IsNullOrWhiteSpace(_settings.vrmPath))
                        UnityEngine.Debug.Log($"[Boot] settings.vrmPath が未設定で、{VrmPathResolver.ExeDirectory()} にも .vrm が無い。仮プレイヤーのまま動作する");
                    else
                        UnityEngine.Debug.LogError(
                            $"[Boot] settings.vrmPath のファイルが無く ({_settings.vrmPath})、{VrmPathResolver.ExeDirectory()} にも .vrm が無い。仮プレイヤーのまま動作する");
                    break;
            }
            return resolved;
        }

        /// <summary>
        /// Only the stub's visual child is toggled; the player object and its physics stay active.
        /// </summary>
        private void SetStubVisible(bool visible)
        {
            var stub = _playerStub != null ? _playerStub.Find("AvatarRoot/StubVisual") : null;
            if (stub != null) stub.gameObject.SetActive(visible);
        }

        // ================================================================
        // ポーズ採取（自己テスト用）
        // ================================================================

        private static Vector3[] PoseSample(Animator a)
        {
            // Returns six key bone positions in the animator root's local space, so moving the
            // body does not count as a pose change. A missing bone gives zero, and a non-humanoid
            // animator gives null.
            if (a == null || !a.isHuman) return null;
            var bones = new[]
            {
                HumanBodyBones.Head, HumanBodyBones.Hips,
                HumanBodyBones.LeftHand, HumanBodyBones.RightHand,
                HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot,
            };
            var root = a.transform;
            var p = new Vector3[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                var t = a.GetBoneTransform(bones[i]);
                p[i] = t != null ? root.InverseTransformPoint(t.position) : Vector3.zero;
            }
            return p;
        }

        private static float PoseDistance(Vector3[] a, Vector3[] b)
        {
            // Adds up the per-bone distances. Null or mismatched samples give -1, which fails
            // every "greater than threshold" check in the animation test.
            if (a == null || b == null || a.Length != b.Length) return -1f;
            float sum = 0f;
            for (int i = 0; i < a.Length; i++) sum += Vector3.Distance(a[i], b[i]);
            return sum;
        }

        /// <summary>
        /// Runs after physics and movement each frame. It ticks the companions, drives the main
        /// animator from the player's state, applies facing and sitting, and then ticks props, the
        /// window slash and the face.
        /// </summary>
        private void LateUpdate()
        {
            // Companions are ticked before the main-avatar checks, so they keep animating even
            // when no main animator exists.
            if (_companions != null && _companions.Count > 0)
            {
                Vector2? cursor = null;
                if (_screen != null && _screen.IsReady && _screen.TryGetCursorWorld(out var cw)) cursor = cw;
                _companions.Tick(Time.deltaTime,
                    Time.time - _lastGeometryTime < RecentEventSeconds, cursor);
            }

            if (_anim == null) return;

            if (_animOverride)
            {
                _anim.Tick(_animOverrideVel, _animOverrideGrounded);
            }
            else if (_player != null)
            {
                var ctx = IdleProbe.Sample(_player);
                ctx.PlatformChanged = Time.time - _lastGeometryTime < RecentEventSeconds;
                // Landing counts as "just landed" for the same 0.6 seconds as a recent platform
                // change.
                ctx.JustLanded = Time.time - _player.LastLandedTime < RecentEventSeconds;
                _anim.Tick(_player.Velocity, _player.IsGrounded, ctx, Time.deltaTime);
                // 振り向き中は進行方向より表示の向きを優先する
                var turn = _anim.Fidgets.DesiredYaw;
                if (turn.HasValue) _player.FacingOverrideYaw = turn;
                var poseYaw = _pose.DesiredYaw;
                if (poseYaw.HasValue) _player.FacingOverrideYaw = poseYaw;
                ApplyPose();
            }
            _props?.Tick(Time.deltaTime);
            TickWindowSlash();

            Vector2? cursorW = null;
            if (_face.IsBound && _screen != null && _screen.IsReady && _screen.TryGetCursorWorld(out var cur))
                cursorW = cur;
            _face.Tick(Time.deltaTime, cursorW);
        }

        /// <summary>
        /// Feeds the pose director with movement, jump, grounding, prop stance and grab state, and
        /// logs every pose change.
        /// </summary>
        private void TickPose(in GameInput g)
        {
            if (_player == null) return;
            var before = _pose.Current;
            _pose.Tick(new AvatarPoseDirector.Input
            {
                MoveX = g.Move.x,
                MoveY = g.Move.y,
                JumpDown = g.JumpDown,
                Grounded = _player.IsGrounded,
                StanceOn = _props != null && _props.IsReady && _props.StanceOn,
                Grabbed = _player.IsGrabbed,
            });
            if (_pose.Changed)
                UnityEngine.Debug.Log($"[Pose] {before} -> {_pose.Current}");
        }

        private void ApplyPose()
        {
            if (_player == null || _anim == null) return;
            var sitting = _pose.IsSitting;
            _anim.SetSitting(sitting);
            // 立って静止しているときに座面の高さを測り直す
            if (!sitting && _player.IsGrounded && Mathf.Abs(_player.Velocity.x) < 0.1f)
            {
                var h = _anim.MeasureSeatHeight(_player.FeetWorld.y);
                if (h > 0.05f) _seatHeight = h;
            }
            // 床の上で座るときだけ、椅子の座面ぶん持ち上げて椅子を出す
            var onFloor = sitting && _bounds.IsOnFloorLine(_screen, _player.FeetWorld, 0.1f);
            _player.SeatOffset = onFloor ? _seatHeight : 0f;

            if (onFloor && _chair != null)
            {
                var fw = _player.FeetWorld;
                _chair.Show(new Vector3(fw.x, fw.y, _player.transform.position.z), _seatHeight);
            }
            else
            {
                _chair?.Hide();
            }
        }

        /// <summary>1 回の入力を伸ばす（同じ値を一定時間流し続ける）</summary>
        private IEnumerator SitTap(float axis)
        {
            _sitTestMoveY = axis;
            yield return new WaitForSeconds(0.20f);
            _sitTestMoveY = 0f;
            yield return new WaitForSeconds(0.20f);
        }

        /// <summary>
        /// 座る挙動の検証。床の上で 下 x2 → 入力を止めて 4 秒 → 上、
        /// ブロック（=Platform）の上で 下 x2 を行い、向きと椅子の出方を採点する。
        /// </summary>
        private IEnumerator RunSitSelfTest()
        {
            // Polls every 0.25 seconds for up to 20 seconds until a VRM's animator is bound.
            for (var waited = 0f; waited < 20f && (_anim == null || !_anim.IsBound); waited += 0.25f)
                yield return new WaitForSeconds(0.25f);

            if (_player == null || _anim == null || !_bounds.IsReady)
            {
                UnityEngine.Debug.LogError("[SitTest] 準備ができていない");
                Application.Quit();
                yield break;
            }

            var fails = 0;
            void Check(bool ok, string label)
            {
                UnityEngine.Debug.Log("[SitTest] " + (ok ? "OK  " : "NG  ") + label);
                if (!ok) fails++;
            }

            Check(_anim.IsBound, "VRM が読み込まれ Animator が繋がっている");
            Check(_anim.SittingAvailable, "Animator に Sitting がある（無ければ座っても立ったまま）");
            // The player is dropped from 0.3 units above its standing height, so it lands on the
            // floor by itself.
            _player.Teleport(new Vector2(_player.transform.position.x,
                _bounds.FloorTopY + _player.CapsuleHalfHeight + 0.3f));
            yield return new WaitForSeconds(1.5f);

            UnityEngine.Debug.Log($"[SitTest] 世界: floorTopY={_bounds.FloorTopY:F2} " +
                                  $"halfWidth={_bounds.HalfWidth:F2} 足元={_player.FeetWorld.y:F2} " +
                                  "足場=" + IdleProbe.DescribeGround(_player) + " " +
                                  $"床={_bounds.IsOnFloorLine(_screen, _player.FeetWorld, 0.1f)}");
            Check(_player.IsGrounded && _bounds.IsOnFloorLine(_screen, _player.FeetWorld, 0.1f),
                $"床（タスクバーの上）に着地している (足元={_player.FeetWorld.y:F2} " +
                $"床={_bounds.FloorTopY:F2})");

            yield return SitTap(-1f);
            Check(_pose.Current == AvatarPoseDirector.Pose.Front, $"下 1 回で正面を向く (実際 {_pose.Current})");
            yield return SitTap(-1f);
            Check(_pose.Current == AvatarPoseDirector.Pose.Sit, $"下 2 回で座る (実際 {_pose.Current})");
            yield return new WaitForSeconds(1.2f);

            Check(_anim.CurrentStateName == "Idle_Sit",
                "Animator が Idle_Sit を再生している (実際 " + _anim.CurrentStateName + ")");
            var yaw = _player.AvatarYaw;
            Check(Mathf.Abs(Mathf.DeltaAngle(yaw, 180f)) < 5f, $"正面を向いている (ヨー {yaw:F1}°)");
            var chairShown = _chair != null && _chair.IsVisible;
            // A chair that could not be prepared is accepted as a pass, because without one
            // nothing can be shown.
            Check(chairShown || _chair != null && _chair.Unavailable,
                "床では椅子が出る (椅子=" + (chairShown ? "出た" : "出ない") + ")");
            Check(_player.SeatOffset > 0.05f, $"椅子の座面ぶん見た目を持ち上げている ({_player.SeatOffset:F3}u)");
            yield return new WaitForSeconds(4f);

            yield return SitTap(1f);
            // This waits out the recent-event window before checking the standing pose.
            yield return new WaitForSeconds(RecentEventSeconds);
            Check(_pose.Current == AvatarPoseDirector.Pose.Front, $"上 1 回で立ち上がる (実際 {_pose.Current})");
            Check(Mathf.Approximately(_player.SeatOffset, 0f), $"立ち上がると持ち上げが戻る ({_player.SeatOffset:F3}u)");
            Check(_chair == null || !_chair.IsVisible, "立ち上がると椅子が消える");

            _sitTestMoveX = 1f;
            yield return new WaitForSeconds(0.3f);
            _sitTestMoveX = 0f;
            Check(_pose.Current == AvatarPoseDirector.Pose.Side, $"横移動で横向きへ戻る (実際 {_pose.Current})");

            // The second half sits on a block placed above the player. A block counts as a
            // platform, so the lift and the chair must stay off there.
            if (_blocks != null)
            {
                var x = _player.transform.position.x;
                var block = _blocks.Add(new Vector2(x, _bounds.FloorTopY + 0.9f));
                if (block != null)
                {
                    var half = _player.CapsuleHalfHeight;
                    var blockTop = block.WorldPosition.y + block.Size * 0.5f;
                    _player.Teleport(new Vector2(x, blockTop + half + 0.3f));
                    yield return new WaitForSeconds(1.5f);
                    yield return SitTap(-1f);
                    yield return SitTap(-1f);
                    yield return new WaitForSeconds(1f);

                    UnityEngine.Debug.Log($"[SitTest] ブロックの上: 足元={_player.FeetWorld.y:F2} " +
                                          $"ブロック上面={blockTop:F2} 足場={IdleProbe.DescribeGround(_player)} " +
                                          $"床={_bounds.IsOnFloorLine(_screen, _player.FeetWorld, 0.1f)}");
                    Check(_pose.Current == AvatarPoseDirector.Pose.Sit,
                        $"ブロック（Platform）の上でも座れる (実際 {_pose.Current})");
                    Check(_chair == null || !_chair.IsVisible, "ウィンドウの上では椅子を出さない");
                    Check(Mathf.Approximately(_player.SeatOffset, 0f),
                        $"ウィンドウの上では持ち上げない ({_player.SeatOffset:F3}u)");
                    yield return new WaitForSeconds(2.5f);
                    _blocks.Remove(block);
                }
                else
                {
                    UnityEngine.Debug.LogWarning("[SitTest] ブロックを置けなかったので Platform 側は未検証");
                }
            }

            UnityEngine.Debug.Log("[SitTest] " + (fails == 0 ? "PASS" : $"FAIL ({fails} 件)"));
            Application.Quit();
        }

        /// <summary>
        /// Time-stamps the change for the "recent geometry" checks, applies colliders, then
        /// compares the watcher's previous geometry with the new one to push out any avatar that
        /// has become buried.
        /// </summary>
        private void OnGeometryApplied(PlatformGeometry geo)
        {
            _lastGeometryTime = Time.time;
            _platforms.Apply(geo, _bounds.WorkAreaBottom, _bounds.Floors);
            PushOutIfBuried(_watcher.Previous, geo);
            _debug.Windows = _watcher.LastSnapshot;
            _debug.Geometry = geo;
            _debug.NotifySnapshot();
            if (_windowsSelfTest)
                UnityEngine.Debug.Log(
                    $"[Win] geometry: tops={geo.TopPolylines.Count} walls={geo.WallEdges.Count} " +
                    $"degenerate={geo.DegenerateEdgeCount} build={_watcher.LastBuildMs:F2}ms " +
                    $"apply={_platforms.LastApplyMs:F2}ms colliders={_platforms.ActiveCount} " +
                    $"(reuse={_platforms.ReusedCount} new={_platforms.CreatedCount})");
        }

        // ================================================================
        // 自己テスト: パッドの再割り当て
        // ================================================================

        private IEnumerator RunRemapSelfTest()
        {
            // Feeds a fixed sequence of physical button indices into the remap UI, skips the rest,
            // then checks the saved mapping and the settings file.
            yield return new WaitForSeconds(2f);
            if (_pads.Active == null)
            {
                UnityEngine.Debug.LogError("[RemapTest] パッド未接続");
                Application.Quit();
                yield break;
            }
            var src = _pads.Active;
            UnityEngine.Debug.Log($"[RemapTest] 対象 {src.ProductName} VID_{src.VendorId:X4}&PID_{src.ProductId:X4}");
            _remap.Begin(src);
            var presses = new[] { 2, 3, 1, 4, 10, 11, 5, 6, 7, 8, 12 };
            foreach (var button in presses)
            {
                // The list is one-based, and FeedPhysicalButton takes a zero-based index.
                _remap.FeedPhysicalButton(button - 1);
                yield return null;
            }
            _remap.Skip();
            yield return null;

            var pass = true;
            if (_remap.IsActive)
            {
                UnityEngine.Debug.LogError("[RemapTest] 完了していない");
                pass = false;
            }
            var mapping = LookupMapping(src.VendorId, src.ProductId);
            if (mapping == null || !mapping.Name.Contains("ユーザー設定"))
            {
                UnityEngine.Debug.LogError("[RemapTest] ユーザー設定が引けない: " + mapping?.Name);
                pass = false;
            }
            else
            {
                if (mapping.Buttons.Length < 2 || mapping.Buttons[1] != LogicalButton.South)
                {
                    UnityEngine.Debug.LogError("[RemapTest] × が South に割り当たっていない");
                    pass = false;
                }
                if (mapping.Buttons.Length < 10 || mapping.Buttons[9] != LogicalButton.Back)
                {
                    UnityEngine.Debug.LogError("[RemapTest] SELECT が Back に割り当たっていない");
                    pass = false;
                }
                if (mapping.Buttons.Length > 12 && mapping.Buttons[12].HasValue)
                {
                    UnityEngine.Debug.LogError("[RemapTest] スキップしたボタンに割り当てが入っている");
                    pass = false;
                }
            }
            var settingsPath = SettingsStore.Path;
            if (!File.Exists(settingsPath))
            {
                UnityEngine.Debug.LogError("[RemapTest] settings.json が無い");
                pass = false;
            }
            else if (!File.ReadAllText(settingsPath).Contains("padMappings"))
            {
                UnityEngine.Debug.LogError("[RemapTest] settings.json に padMappings が書かれていない");
                pass = false;
            }
            UnityEngine.Debug.Log("[RemapTest] " + (pass ? "PASS" : "FAIL") + "（保存先 " + settingsPath + "）");
            Application.Quit();
        }

        /// <summary>
        /// Run in a later launch, after the remap test has saved its result. It checks that the
        /// saved mapping is found again after a restart.
        /// </summary>
        private IEnumerator RunRemapVerify()
        {
            yield return new WaitForSeconds(2f);
            var pass = true;
            if (_settings.padMappings.Count == 0)
            {
                UnityEngine.Debug.LogError("[RemapTest] 読み込み後に padMappings が空");
                pass = false;
            }
            var mapping = _pads.Active != null ? LookupMapping(_pads.Active.VendorId, _pads.Active.ProductId) : null;
            if (mapping == null || !mapping.Name.Contains("ユーザー設定"))
            {
                UnityEngine.Debug.LogError("[RemapTest] 再起動後にユーザー設定が引けない: " + mapping?.Name);
                pass = false;
            }
            else if (mapping.Buttons.Length < 2 || mapping.Buttons[1] != LogicalButton.South)
            {
                UnityEngine.Debug.LogError("[RemapTest] 再起動後の割り当てが違う");
                pass = false;
            }
            UnityEngine.Debug.Log($"[RemapTest] 永続化 {(pass ? "PASS" : "FAIL")}  entries={_settings.padMappings.Count}");
            Application.Quit();
        }

        // ================================================================
        // 自己テスト: ウィンドウを斬る
        // ================================================================

        private IEnumerator RunSlashSelfTest()
        {
            // Slashes the largest visible window and checks when the cut stays or is undone: after
            // moving, after being covered, after only a Z-order change, and after time runs out.
            yield return new WaitForSeconds(2.5f);
            if (_slash == null || _watcher == null || _screen == null || !_screen.IsReady)
            {
                UnityEngine.Debug.LogError("[SlashTest] 準備ができていない");
                Application.Quit();
                yield break;
            }
            IReadOnlyList<WindowRect> snapshot = _watcher.LastSnapshot;
            if (snapshot == null) snapshot = new WindowRect[0];
            var windows = new List<WindowRect>(snapshot);
            if (windows.Count == 0)
            {
                UnityEngine.Debug.LogError("[SlashTest] 斬る相手がいない。何かウィンドウを開いて再実行すること");
                Application.Quit();
                yield break;
            }
            windows.Sort((a, b) => (b.Bounds.Width * b.Bounds.Height).CompareTo(a.Bounds.Width * a.Bounds.Height));
            var target = windows[0];
            var r = target.Bounds;
            var fails = 0;
            // The blade is the diagonal of a square of side "span" centred on the window, from
            // upper right to lower left on screen. For example, an 800x600 window at (100, 100)
            // has its centre at (500, 400) and a span of 800, so the grip is at (900, 0) and the
            // tip at (100, 800).
            var span = Mathf.Max(r.Width, r.Height);
            var gripW = _screen.ToWorld(r.Left + r.Width / 2 + span * 0.5f, r.Top + r.Height / 2 - span * 0.5f);
            var tipW = _screen.ToWorld(r.Left + r.Width / 2 - span * 0.5f, r.Top + r.Height / 2 + span * 0.5f);
            var grip = new Vector3(gripW.x, gripW.y, 0f);
            var tip = new Vector3(tipW.x, tipW.y, 0f);

            var cut = _slash.TrySlash(grip, tip, windows);
            if (!cut) fails++;
            UnityEngine.Debug.Log("[SlashTest] " + (cut ? "OK " : "NG ") + " 実物のウィンドウを斬れる " +
                                  $"({r.Width}x{r.Height})");
            if (!cut)
            {
                UnityEngine.Debug.Log("[SlashTest] FAIL");
                Application.Quit();
                yield break;
            }

            // Forty refreshes of 0.016 seconds, about 0.64 seconds, with the window unchanged.
            // Then a screenshot is saved.
            for (var i = 0; i < 40; i++)
            {
                _slash.Refresh(windows, 0.016f);
                yield return null;
            }
            yield return SaveSlashShot();

            var stays = _slash.HasCut;
            if (!stays) fails++;
            UnityEngine.Debug.Log("[SlashTest] " + (stays ? "OK " : "NG ") + " そのままなら斬れたまま");

            var moved = new List<WindowRect>(windows);
            moved[0] = new WindowRect(target.Hwnd, new RectI(r.Left + 40, r.Top + 25, r.Right + 40, r.Bottom + 25), target.ZIndex);
            _slash.Refresh(moved, 0.016f);
            var restoredOnMove = !_slash.HasCut;
            if (!restoredOnMove) fails++;
            UnityEngine.Debug.Log("[SlashTest] " + (restoredOnMove ? "OK " : "NG ") + " 動かしたら元に戻る");

            _slash.TrySlash(grip, tip, windows);
            var covered = new List<WindowRect>(windows);
            // The inserted entry has the same rectangle and a Z index one lower than the target,
            // and it is placed first in the list.
            covered.Insert(0, new WindowRect(new IntPtr(0x7777), r, target.ZIndex - 1));
            _slash.Refresh(covered, 0.016f);
            var restoredOnCover = !_slash.HasCut;
            if (!restoredOnCover) fails++;
            UnityEngine.Debug.Log("[SlashTest] " + (restoredOnCover ? "OK " : "NG ") + " 手前に別の窓が来たら元に戻る");

            _slash.TrySlash(grip, tip, windows);
            var reordered = new List<WindowRect>(windows);
            reordered[0] = new WindowRect(target.Hwnd, r, target.ZIndex + 5);
            _slash.Refresh(reordered, 0.016f);
            var keptOnReorder = _slash.HasCut;
            if (!keptOnReorder) fails++;
            UnityEngine.Debug.Log("[SlashTest] " + (keptOnReorder ? "OK " : "NG ") + " Z 順が変わっただけでは戻らない");

            // A single refresh longer than the configured maximum cut time must undo the cut.
            _slash.Refresh(windows, _settings.windowSlashMaxSeconds + 1f);
            var restoredOnTime = !_slash.HasCut;
            if (!restoredOnTime) fails++;
            UnityEngine.Debug.Log("[SlashTest] " + (restoredOnTime ? "OK " : "NG ") + " 時間がたてば元に戻る");

            UnityEngine.Debug.Log("[SlashTest] " + (fails == 0 ? "PASS" : $"FAIL ({fails} 件)"));
            Application.Quit();
        }

        /// <summary>
        /// Waiting for the end of the frame makes the capture contain the finished frame. The
        /// texture is destroyed even when saving fails.
        /// </summary>
        private IEnumerator SaveSlashShot()
        {
            yield return new WaitForEndOfFrame();
            Texture2D shot = null;
            try
            {
                shot = ScreenCapture.CaptureScreenshotAsTexture();
                // The folder is resolved two levels above the data path, which is outside the
                // build's data folder.
                var dir = Path.GetFullPath(Path.Combine(Application.dataPath, "../../_logs/clips"));
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, "slash_shot.png");
                File.WriteAllBytes(file, ImageConversion.EncodeToPNG(shot));
                UnityEngine.Debug.Log("[SlashTest] 描画結果を保存した: " + file);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("[SlashTest] 保存に失敗: " + e.Message);
            }
            finally
            {
                if (shot != null) Destroy(shot);
            }
        }

        // ================================================================
        // 自己テスト: 刺さる矢
        // ================================================================

        private IEnumerator RunArrowSelfTest()
        {
            // Prepares the first projectile model it finds in any prop. It then checks sticking,
            // direction, following a moved window, hiding and expiry, segment ray hits, and spark
            // lifetime.
            yield return new WaitForSeconds(2f);
            if (_arrows == null || _screen == null || !_screen.IsReady)
            {
                UnityEngine.Debug.LogError("[ArrowTest] 準備ができていない");
                Application.Quit();
                yield break;
            }

            string model = null;
            foreach (var def in PropCatalog.Scan(VrmPathResolver.ExeDirectory()))
            {
                foreach (var action in def.actions)
                {
                    if (action?.projectile != null && action.projectile.HasModel)
                    {
                        model = PropCatalog.ResolveModel(def, action.projectile.model);
                        break;
                    }
                }
                if (model != null) break;
            }
            if (model == null)
            {
                UnityEngine.Debug.LogError("[ArrowTest] 消耗品を持つ小道具が見つからない（Props/bow が要る）");
                Application.Quit();
                yield break;
            }

            var prepare = _arrows.PrepareAsync(model);
            while (!prepare.IsCompleted) yield return null;

            var fails = 0;
            var mon = _screen.MonitorRect;
            var left = mon.Left + mon.Width / 2;
            var top = mon.Top + mon.Height / 4;
            var hwnd = new IntPtr(0x1234);
            // A 400x300 rectangle placed at the monitor's horizontal centre and a quarter of the
            // way down.
            var rect = new RectI(left, top, left + 400, top + 300);
            var windows = new List<WindowRect> { new WindowRect(hwnd, rect, 0) };
            // The hit point lies on the rectangle's left edge, 120 px below its top.
            var hitS = new PointI(rect.Left, rect.Top + 120);
            var hitW = _screen.ToWorld(hitS.X, hitS.Y);
            var strike = new PropRig.ProjectileStrike(new Vector3(hitW.x, hitW.y, 0f),
                Quaternion.Euler(90f, 0f, 0f), 1f, 1, model);

            var added = _arrows.Add(in strike, windows);
            if (!added) fails++;
            UnityEngine.Debug.Log($"[ArrowTest] {(added ? "OK " : "NG ")} ウィンドウの縁に刺さる (本数={_arrows.Count})");
            if (!added)
            {
                UnityEngine.Debug.Log("[ArrowTest] FAIL");
                Application.Quit();
                yield break;
            }

            _arrows.TryGetArrow(0, out var stuckPos, out _);
            // The factor of 100 converts world units to pixels, as elsewhere in this class. A
            // positive value means the stuck arrow sits left of the hit point.
            var ahead = (hitW.x - stuckPos.x) * 100f;
            var pointsIn = ahead > 0f;
            if (!pointsIn) fails++;
            UnityEngine.Debug.Log("[ArrowTest] " + (pointsIn ? "OK " : "NG ") + " 進行方向へ刺さる " +
                                  $"(尾が当たった点の {ahead:F1}px 手前)");

            var moved = new RectI(rect.Left + 260, rect.Top - 90, rect.Right + 260, rect.Bottom - 90);
            windows[0] = new WindowRect(hwnd, moved, 0);
            _arrows.Refresh(windows, 0.016f);
            _arrows.TryGetArrow(0, out var followPos, out var followVisible);
            // After the window moves by (+260, -90) px, the arrow must move by the same world
            // offset, within 1.5 px.
            var expected = stuckPos + (Vector3)(_screen.ToWorld(hitS.X + 260, hitS.Y - 90) - hitW);
            var drift = (followPos - expected).magnitude * 100f;
            var follows = followVisible && drift < 1.5f;
            if (!follows) fails++;
            UnityEngine.Debug.Log("[ArrowTest] " + (follows ? "OK " : "NG ") + " ウィンドウに追随する " +
                                  $"(ずれ {drift:F2}px 見えている={followVisible})");

            windows[0] = new WindowRect(hwnd, moved, 7);
            _arrows.Refresh(windows, 0.016f);
            var keeps = _arrows.Count == 1;
            if (!keeps) fails++;
            UnityEngine.Debug.Log("[ArrowTest] " + (keeps ? "OK " : "NG ") + " Z 順が変わっても消えない");

            windows.Clear();
            _arrows.Refresh(windows, 0.016f);
            _arrows.TryGetArrow(0, out _, out var visibleAfterClose);
            var hidden = _arrows.Count == 1 && !visibleAfterClose;
            if (!hidden) fails++;
            UnityEngine.Debug.Log("[ArrowTest] " + (hidden ? "OK " : "NG ") + " 閉じた直後は隠れる（最小化から戻る猶予）");

            // With no windows left, one refresh of 5.1 seconds must remove the hidden arrow.
            _arrows.Refresh(windows, 5.1f);
            var gone = _arrows.Count == 0;
            if (!gone) fails++;
            UnityEngine.Debug.Log("[ArrowTest] " + (gone ? "OK " : "NG ") + " 猶予を過ぎたら消える " +
                                  $"(本数={_arrows.Count})");

            if (!CheckSegmentRaycast()) fails++;

            // Lifetimes below 0.05 seconds are raised to 0.05. The spark must still exist at half
            // its lifetime and be gone a quarter second after it ends.
            var life = Mathf.Max(0.05f, _settings.hitSparkSeconds);
            _sparks.Spawn(new Vector3(hitW.x, hitW.y, 0f), 0.22f, life);
            var sparked = _sparks.ActiveCount == 1;
            if (!sparked) fails++;
            UnityEngine.Debug.Log("[ArrowTest] " + (sparked ? "OK " : "NG ") + " 当たった瞬間に星が出る " +
                                  $"(寿命 {life:F2}s)");

            yield return new WaitForSeconds(life * 0.5f);
            var stillShown = _sparks.ActiveCount == 1;
            if (!stillShown) fails++;
            UnityEngine.Debug.Log("[ArrowTest] " + (stillShown ? "OK " : "NG ") + " 寿命の半ばではまだ出ている");

            yield return new WaitForSeconds(life * 0.5f + 0.25f);
            var faded = _sparks.ActiveCount == 0;
            if (!faded) fails++;
            UnityEngine.Debug.Log("[ArrowTest] " + (faded ? "OK " : "NG ") + " 寿命を過ぎたら消える " +
                                  $"(残り {_sparks.ActiveCount} 個)");

            UnityEngine.Debug.Log("[ArrowTest] " + (fails == 0 ? "PASS" : $"FAIL ({fails} 件)"));
            Application.Quit();
        }

        /// <summary>壁をすり抜ける速さの矢でも、線分で判定すれば当たることを確かめる</summary>
        private bool CheckSegmentRaycast()
        {
            // A thin vertical wall at x = 50. A ray from 49.9 to 50.13 crosses it, while the
            // endpoint alone lies 0.13 past it and outside its 0.01 radius, so only a segment test
            // hits.
            var wall = new GameObject("ArrowTestWall");
            try
            {
                var layer = LayerMask.NameToLayer("Wall");
                if (layer < 0)
                {
                    UnityEngine.Debug.LogError("[ArrowTest] Wall レイヤーが無い");
                    return false;
                }
                wall.layer = layer;
                var edge = wall.AddComponent<EdgeCollider2D>();
                edge.points = new[] { new Vector2(0f, -1f), new Vector2(0f, 1f) };
                edge.edgeRadius = 0.01f;
                wall.transform.position = new Vector3(50f, 0f, 0f);
                // Needed because the collider was moved in this same frame, before physics would
                // sync it.
                Physics2D.SyncTransforms();

                var mask = LayerMask.GetMask("Wall");
                var from = new Vector2(49.9f, 0f);
                var to = new Vector2(50.13f, 0f);
                var delta = to - from;
                var segmentHit = Physics2D.Raycast(from, delta.normalized, delta.magnitude, mask).collider != null;
                var pointHit = Physics2D.OverlapPoint(to, mask) != null;
                var ok = segmentHit && !pointHit;
                UnityEngine.Debug.Log($"[ArrowTest] {(ok ? "OK " : "NG ")} 線分なら当たる={segmentHit} / " +
                                      $"点では当たらない={!pointHit}");
                return ok;
            }
            finally
            {
                Destroy(wall);
            }
        }

        // ================================================================
        // 自己テスト: はてなブロック
        // ================================================================

        private IEnumerator RunBlockSelfTest()
        {
            yield return new WaitForSeconds(2f);
            if (_player == null || _blocks == null || !_bounds.IsReady)
            {
                UnityEngine.Debug.LogError("[BlockTest] 準備ができていない");
                Application.Quit();
                yield break;
            }

            var fails = 0;
            var floorY = _bounds.FloorTopY;
            var x = _player.transform.position.x;
            var half = _player.CapsuleHalfHeight;
            // The block size in pixels is halved and divided by 100 to give a half size in world
            // units.
            var blockHalf = _settings.blockSizePx * 0.5f / 100f;

            var standOn = _blocks.Add(new Vector2(x, floorY + 0.8f));
            if (standOn == null)
            {
                UnityEngine.Debug.LogError("[BlockTest] ブロックを置けなかった");
                Application.Quit();
                yield break;
            }
            var top = standOn.WorldPosition.y + standOn.Size * 0.5f;
            _player.Teleport(new Vector2(x, top + half + 0.5f));
            yield return new WaitForSeconds(1.5f);
            var feet = _player.FeetWorld.y;
            // Standing on the block passes when the feet are within 0.08 units of its top.
            var landed = _player.IsGrounded && Mathf.Abs(feet - top) < 0.08f;
            if (!landed) fails++;
            UnityEngine.Debug.Log("[BlockTest] " + (landed ? "OK " : "NG ") + " 上に乗れる: " +
                                  $"grounded={_player.IsGrounded} 足元={feet:F3} ブロック上面={top:F3} " +
                                  $"(差 {Mathf.Abs(feet - top):F3}u)");
            _blocks.Remove(standOn);

            // The block's centre sits at the floor plus a full player height, plus half a block,
            // plus 0.1. That puts its underside 0.1 units above the standing player's head, so a
            // jump reaches it.
            var hitFromBelow = _blocks.Add(new Vector2(x, floorY + half * 2f + blockHalf + 0.1f));
            if (hitFromBelow == null)
            {
                UnityEngine.Debug.LogError("[BlockTest] 2 個目を置けなかった");
                Application.Quit();
                yield break;
            }
            var bumped = false;
            hitFromBelow.Bumped += () => bumped = true;
            _player.Teleport(new Vector2(x, floorY + half));
            yield return new WaitForSeconds(RecentEventSeconds);
            var groundedBeforeJump = _player.IsGrounded;
            _blockJumpDown = true;
            _blockJumpHeld = true;
            yield return new WaitForSeconds(0.35f);
            _blockJumpHeld = false;
            yield return new WaitForSeconds(1f);
            if (!groundedBeforeJump) fails++;
            if (!bumped) fails++;
            UnityEngine.Debug.Log("[BlockTest] " + (groundedBeforeJump ? "OK " : "NG ") + " 跳ぶ前に接地している");
            UnityEngine.Debug.Log("[BlockTest] " + (bumped ? "OK " : "NG ") + " 下から叩くと跳ねる " +
                                  $"(ブロック下面={hitFromBelow.WorldPosition.y - blockHalf:F3} " +
                                  $"頭の高さ={floorY + half * 2f:F3})");

            var dest = new Vector2(x + 1.5f, floorY + 1.25f);
            hitFromBelow.SetWorldPosition(dest);
            // The moved position must be saved and must survive Reposition within 1.5 px.
            var saved = _blocks.CommitPosition(hitFromBelow);
            _blocks.Reposition();
            var offset = (hitFromBelow.WorldPosition - dest).magnitude;
            var kept = saved && offset * 100f < 1.5f;
            if (!kept) fails++;
            UnityEngine.Debug.Log("[BlockTest] " + (kept ? "OK " : "NG ") + " 動かした位置が保たれる: " +
                                  $"保存={saved} ずれ={offset * 100f:F2}px");

            _blocks.Remove(hitFromBelow);
            if (_settings.blocks.Count != 0)
            {
                fails++;
                UnityEngine.Debug.LogError($"[BlockTest] NG  消したのに設定へ {_settings.blocks.Count} 個残っている");
            }
            else UnityEngine.Debug.Log("[BlockTest] OK  消すと設定からも消える");

            var brick = _blocks.Add(new Vector2(x, floorY + half * 2f + blockHalf + 0.1f), BlockKind.Brick);
            if (brick == null)
            {
                UnityEngine.Debug.LogError("[BlockTest] レンガを置けなかった");
                Application.Quit();
                yield break;
            }
            _player.Teleport(new Vector2(x, floorY + half));
            yield return new WaitForSeconds(RecentEventSeconds);
            _blockJumpDown = true;
            _blockJumpHeld = true;
            yield return new WaitForSeconds(0.35f);
            _blockJumpHeld = false;
            yield return new WaitForSeconds(1f);
            // Breaking is accepted if the reference now compares equal to null or if no blocks are
            // left.
            var broken = brick == null || _blocks.Count == 0;
            if (!broken) fails++;
            UnityEngine.Debug.Log("[BlockTest] " + (broken ? "OK " : "NG ") + " レンガは下から叩くと壊れる " +
                                  $"(残り {_blocks.Count} 個)");
            if (_settings.blocks.Count != 0)
            {
                fails++;
                UnityEngine.Debug.LogError($"[BlockTest] NG  壊れたのに設定へ {_settings.blocks.Count} 個残っている");
                _blocks.Remove(brick);
            }
            else UnityEngine.Debug.Log("[BlockTest] OK  壊れると設定からも消える");

            UnityEngine.Debug.Log("[BlockTest] " + (fails == 0 ? "PASS" : $"FAIL ({fails} 件)"));
            Application.Quit();
        }

        // ================================================================
        // 自己テスト: ウィンドウの足場に乗る
        // ================================================================

        private IEnumerator RunPlatformSelfTest()
        {
            // Drops the player onto up to three window tops and checks the resting height. Then it
            // walks along the highest candidate and checks that the player stays level and
            // grounded.
            yield return new WaitForSeconds(3f);
            var geo = _watcher.Current;
            if (geo == null || geo.TopPolylines.Count == 0)
            {
                UnityEngine.Debug.LogError("[PlatTest] 足場が無い");
                Application.Quit();
                yield break;
            }

            var candidates = new List<Polyline>();
            foreach (var line in geo.TopPolylines)
            {
                // Candidates start above the work-area bottom, have their midpoint and first point
                // inside the world area, and are at least 200 px wide. They are sorted top-down.
                if (line.Points.Count < 2 || line.Points[0].Y >= _bounds.WorkAreaBottom) continue;
                var area = _bounds.BoundsRect.IsEmpty ? _screen.MonitorRect : _bounds.BoundsRect;
                var x0 = line.Points[0].X;
                var x1 = line.Points[line.Points.Count - 1].X;
                var mid = (x0 + x1) / 2;
                if (mid >= area.Left && mid <= area.Right &&
                    line.Points[0].Y >= area.Top && line.Points[0].Y <= area.Bottom &&
                    Math.Abs(x1 - x0) >= 200)
                    candidates.Add(line);
            }
            candidates.Sort((a, b) => a.Points[0].Y.CompareTo(b.Points[0].Y));
            UnityEngine.Debug.Log($"[PlatTest] 候補 {candidates.Count} 本 / 全 {geo.TopPolylines.Count} 本");

            var fails = 0;
            var tested = 0;
            foreach (var line in candidates)
            {
                if (tested >= 3) break;
                tested++;
                var midX = (line.Points[0].X + line.Points[line.Points.Count - 1].X) / 2;
                var topY = line.Points[0].Y;
                _player.Teleport(_screen.ToWorld(midX, topY - 150));
                yield return new WaitForSeconds(1.5f);
                // The player is expected to come to rest 0.8 world units above the platform top,
                // within 3 px.
                var expectY = _screen.ToWorld(midX, topY).y + 0.8f;
                var restY = _player.transform.position.y;
                var errPx = Mathf.Abs(restY - expectY) * 100f;
                var ok = _player.IsGrounded && errPx <= 3f;
                if (!ok) fails++;
                UnityEngine.Debug.Log(
                    $"[PlatTest] {(ok ? "OK " : "NG ")} 足場 S({midX},{topY}) " +
                    $"幅{Math.Abs(line.Points[line.Points.Count - 1].X - line.Points[0].X)}px: " +
                    $"grounded={_player.IsGrounded} 静止Y={restY:F3} 期待{expectY:F3} 誤差{errPx:F1}px");
            }

            if (candidates.Count > 0)
            {
                var line = candidates[0];
                var midX = (line.Points[0].X + line.Points[line.Points.Count - 1].X) / 2;
                _player.Teleport(_screen.ToWorld(midX, line.Points[0].Y - 150));
                yield return new WaitForSeconds(1.2f);
                var startX = _player.transform.position.x;
                var startY = _player.transform.position.y;
                var rightX = Math.Max(line.Points[0].X, line.Points[line.Points.Count - 1].X);
                // The walk stops 100 px before the right end. For example, a right end at 1500 and
                // a midpoint at 1000 give 400 px; at a move speed of 5 that is 400 / 500 = 0.8
                // seconds, clamped to the range 0.2 to 1.
                float walkPx = Math.Max(0, rightX - midX - 100);
                var walkSeconds = Mathf.Clamp(walkPx / (_player.Tuning.moveSpeed * 100f), 0.2f, 1f);
                UnityEngine.Debug.Log($"[PlatTest] 横移動: 右へ {walkPx:F0}px 分 ({walkSeconds:F2}s) 歩く");
                for (var t = 0f; t < walkSeconds; t += Time.deltaTime)
                {
                    _player.FeedInput(1f, false, false);
                    yield return null;
                }
                _player.FeedInput(0f, false, false);
                yield return new WaitForSeconds(0.3f);
                var dx = _player.transform.position.x - startX;
                var dy = Mathf.Abs(_player.transform.position.y - startY);
                var walked = dx > 0.3f && dy < 0.2f && _player.IsGrounded;
                if (!walked) fails++;
                UnityEngine.Debug.Log(
                    $"[PlatTest] {(walked ? "OK " : "NG ")} 足場上の横移動: dx={dx:F2}u dy={dy:F2}u grounded={_player.IsGrounded}");
            }

            UnityEngine.Debug.Log("[PlatTest] " + (fails == 0 ? "PASS" : $"FAIL ({fails} 件)"));
            Application.Quit();
        }

        // ================================================================
        // 自己テスト: ウィンドウ列挙
        // ================================================================

        private IEnumerator RunWindowsSelfTest()
        {
            // Forces a fresh scan and waits for the worker thread plus one more frame. It then
            // logs every window, the hook statistics and the snapshot time against a 2 ms target,
            // and checks coordinate round trips.
            yield return new WaitForSeconds(2f);
            _watcher.Invalidate();
            _watcher.Tick(999f);
            while (_watcher.WorkerBusy) yield return null;
            yield return null;

            var snapshot = _watcher.LastSnapshot;
            UnityEngine.Debug.Log($"[Win] monitor={_screen.MonitorRect} 取得 {snapshot.Count} 件");
            foreach (var win in snapshot)
            {
                var w = win;
                var sb = new StringBuilder(256);
                WindowDiagnostics.Describe(ref w, sb);
                UnityEngine.Debug.Log($"[Win]   {sb}");
            }
            UnityEngine.Debug.Log($"[Win] winEvent active={_winHook.IsActive} events={_winHook.EventCount}");
            UnityEngine.Debug.Log($"[Win] snapshot 所要 {_windowEnum.LastElapsedMs:F2} ms (目標 < 2ms)");
            UnityEngine.Debug.Log("[Win] " + (_windowEnum.LastElapsedMs < 2.0 ? "OK" : "NG") + ": スナップショット時間");
            VerifyCoordinateRoundTrip();
            UnityEngine.Debug.Log("[SelfTest] ウィンドウ列挙 完了");
            Application.Quit();
        }

        /// <summary>
        /// Sends window corners and monitor corners screen → world → screen, and also through the
        /// camera's projection. It passes when the largest error is at most 1 px.
        /// </summary>
        private void VerifyCoordinateRoundTrip()
        {
            var worst = 0;
            var worstWhere = "";
            var checkedPoints = 0;

            void Check(int sx, int sy, string label)
            {
                var w = _screen.ToWorld(sx, sy);
                var back = _screen.ToScreen(w);
                var dx = Mathf.Abs(back.X - sx);
                var dy = Mathf.Abs(back.Y - sy);
                if (_camera != null)
                {
                    var sp = _camera.WorldToScreenPoint(new Vector3(w.x, w.y, 0f));
                    var scale = _screen.Scale <= 0f ? 1f : _screen.Scale;
                    var cx = Mathf.RoundToInt(_screen.ClientRect.Left + sp.x * scale);
                    // Unity's screen Y grows upward, so it is flipped against the screen height
                    // before scaling and offsetting by the client rectangle.
                    var cy = Mathf.RoundToInt(_screen.ClientRect.Top + (UnityEngine.Screen.height - sp.y) * scale);
                    dx = Mathf.Max(dx, Mathf.Abs(cx - sx));
                    dy = Mathf.Max(dy, Mathf.Abs(cy - sy));
                }
                var err = Mathf.Max(dx, dy);
                checkedPoints++;
                if (err > worst)
                {
                    worst = err;
                    worstWhere = $"{label} ({sx},{sy}) 誤差 {err}px";
                }
            }

            foreach (var win in _watcher.LastSnapshot)
            {
                Check(win.Bounds.Left, win.Bounds.Top, "左上");
                Check(win.Bounds.Right, win.Bounds.Top, "右上");
                Check(win.Bounds.Left, win.Bounds.Bottom, "左下");
                Check(win.Bounds.Right, win.Bounds.Bottom, "右下");
            }
            var mon = _screen.MonitorRect;
            Check(mon.Left, mon.Top, "モニタ左上");
            Check(mon.Right - 1, mon.Bottom - 1, "モニタ右下");

            UnityEngine.Debug.Log($"[Win] 座標往復 {checkedPoints} 点、最大誤差 {worst}px" +
                                  (worst > 0 ? "  (" + worstWhere + ")" : ""));
            UnityEngine.Debug.Log($"[Win] {(worst <= 1 ? "OK" : "NG")}: 座標一致 ±1px（実測 {worst}px）  scale={_screen.Scale:F4}");
        }

        // ================================================================
        // 画面・コマンド
        // ================================================================

        private void OnScreenChanged()
        {
            if (_settings.multiMonitor) _overlay?.FitToVirtualDesktop();
            ApplyFrameRate();
            ApplyCamera();
            RebuildWorld();
            _blocks?.Reposition();
            _watcher?.Invalidate();
            UpdateBuildOptions();
            UnityEngine.Debug.Log($"[Boot] screen changed. scale={_screen.Scale:F3} client={_screen.ClientRect}");
        }

        private void ApplyCamera()
        {
            if (_camera == null) return;
            _camera.orthographic = true;
            _camera.orthographicSize = _screen.OrthographicSize;
        }

        /// <summary>
        /// Handles commands from hotkeys and the in-game buttons. Unknown commands are ignored, and
        /// toggling the debug overlay also updates the in-memory settings.
        /// </summary>
        private void OnGlobalCommand(GlobalCommand cmd)
        {
            UnityEngine.Debug.Log($"[Boot] global command: {cmd}");
            switch (cmd)
            {
                case GlobalCommand.Quit:
                    Application.Quit();
                    return;
                case GlobalCommand.Respawn:
                    Respawn();
                    return;
                case GlobalCommand.ToggleDebug:
                    _settings.showDebugOverlay = !_settings.showDebugOverlay;
                    if (_debug != null) _debug.Visible = _settings.showDebugOverlay;
                    UnityEngine.Debug.Log($"[Boot] showDebugOverlay = {_settings.showDebugOverlay}");
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// The scale changes the VRM's target height (configured pixels times scale), the player's
        /// body scale, the run animation reference and every companion.
        /// </summary>
        private void ApplyAvatarScale(float scale)
        {
            _vrm?.SetTargetHeightPx(_settings.avatarHeightPx * scale);
            if (_player != null) _player.BodyScale = scale;
            _anim?.RefreshRunReference();
            _companions?.ApplyScale(scale);
            UnityEngine.Debug.Log($"[Boot] 表示倍率 x{scale:F2} を適用した");
        }

        // ================================================================
        // 斬る・刺さる・ブロック
        // ================================================================

        private void TickWindowSlash()
        {
            // Skipped during the slash test, which drives the cuts itself. The main avatar's blade
            // is tried before any companion's, and the first successful cut ends the frame's
            // attempts.
            if (_slash == null || _watcher == null || _slashSelfTest) return;
            if (TrySlashWith(_props)) return;
            if (_companions == null) return;
            foreach (var c in _companions.All)
                if (TrySlashWith(c.Props?.Rig)) return;
        }

        private bool TrySlashWith(PropRig rig)
        {
            if (rig == null || !rig.IsReady) return false;
            if (!rig.TryGetCuttingBlade(out var grip, out var tip)) return false;
            return _slash.TrySlash(grip, tip, _watcher.LastSnapshot);
        }

        /// <summary>
        /// A spark appears for every hit. An arrow sticks only once the watcher exists, because
        /// sticking needs the current window list.
        /// </summary>
        private void OnProjectileStruck(PropRig.ProjectileStrike strike)
        {
            _sparks?.Spawn(strike.Point, SparkRadius(strike.Scale), _settings.hitSparkSeconds);
            if (_arrows == null || _watcher == null) return;
            _arrows.Add(in strike, _watcher.LastSnapshot);
        }

        /// <summary>
        /// The radius grows with the hit's scale, with a minimum scale of 0.1. For example, a scale
        /// of 2 gives 0.44 and a scale of 0.05 gives 0.022.
        /// </summary>
        private static float SparkRadius(float strikeScale)
        {
            return 0.22f * Mathf.Max(0.1f, strikeScale);
        }

        /// <summary>
        /// Prepares each projectile model of a prop one after another. Actions without a model, or
        /// whose model path does not resolve, are skipped.
        /// </summary>
        private async Task PrepareStuckArrowsAsync(PropDefinition def)
        {
            if (_arrows == null || def == null || def.actions == null) return;
            foreach (var action in def.actions)
            {
                var projectile = action?.projectile;
                if (projectile == null || !projectile.HasModel) continue;
                var model = PropCatalog.ResolveModel(def, projectile.model);
                if (!string.IsNullOrWhiteSpace(model))
                    await _arrows.PrepareAsync(model);
            }
        }

        /// <summary>
        /// Settings are saved only when the block was actually added, removed or committed.
        /// </summary>
        private DesktopBlock OnBlockAddRequested(Vector2 world, BlockKind kind)
        {
            if (_blocks == null) return null;
            var block = _blocks.Add(world, kind);
            if (block != null) SaveSettingsQuietly();
            return block;
        }

        private void OnBlockRemoveRequested(DesktopBlock block)
        {
            if (_blocks == null || !_blocks.Remove(block)) return;
            SaveSettingsQuietly();
        }

        private void OnBlockMoved(DesktopBlock block)
        {
            if (_blocks == null || !_blocks.CommitPosition(block)) return;
            SaveSettingsQuietly();
        }

        /// <summary>
        /// Callers do not wait on or handle a failed save. The change stays in memory, and
        /// OnApplicationQuit tries to save again.
        /// </summary>
        private void SaveSettingsQuietly()
        {
            if (_settings == null) return;
            if (!SettingsStore.Save(_settings))
                UnityEngine.Debug.LogWarning("[Boot] settings.json の保存に失敗した。変更はこのセッション限り有効");
        }

        // ================================================================
        // 起動時の幕
        // ================================================================

        private void MarkAvatarSettled(string reason)
        {
            // Only the first call counts, so its reason is the one logged.
            if (_avatarSettled) return;
            _avatarSettled = true;
            UnityEngine.Debug.Log("[Boot] アバターの用意が決着: " + reason);
        }

        /// <summary>
        /// Ticks the cloak every frame. Once startup is ready and the avatar is settled, the reveal
        /// waits RevealDelayFrames extra frames, then reasserts topmost so the overlay stays above
        /// other windows.
        /// </summary>
        private void UpdateStartupCloak(float dt)
        {
            StartupCloak.Tick(dt);
            if (StartupCloak.Revealed) return;
            if (!_ready || !_avatarSettled) return;
            if (_revealCountdown < 0) _revealCountdown = RevealDelayFrames;
            if (_revealCountdown-- > 0) return;
            StartupCloak.Reveal("準備完了");
            _overlay?.ReassertTopmost();
        }

        // ================================================================
        // 毎フレーム
        // ================================================================

        private void Update()
        {
            var dt = Time.deltaTime;
            // Before _ready, only the overlay, the cloak, router reservations and raw input run,
            // so services created later are never touched early.
            _overlay?.Tick(dt);
            UpdateStartupCloak(dt);
            RefreshRouterReservations();
            if (!_ready)
            {
                _input?.Update(dt);
                return;
            }

            _screen.Tick(dt);
            _input.Update(dt);
            _watcher.Tick(dt);
            _hitTester.Tick();
            // The arrow and slash tests call Refresh themselves with chosen time steps, so the
            // per-frame refresh stays out of their way.
            if (!_arrowSelfTest) _arrows?.Refresh(_watcher.LastSnapshot, dt);
            _sparks?.Tick(dt, _settings.hitSparkSeconds);
            if (!_slashSelfTest) _slash?.Refresh(_watcher.LastSnapshot, dt);
            _interaction?.Tick();
            PumpIpc();

            var all = _input.Current;
            TrackHotplug(in all);
            _mainRes = _router != null
                ? _router.ResolveFor(MainVrmFileName(), true)
                : new PadAssignment.Resolved(PadAssignment.Kind.Auto, "");
            GameInput g;
            // Auto lets the main avatar take the combined input from all devices. An explicit
            // assignment reads only that pad through the router, merged with the keyboard.
            if (_mainRes.Kind == PadAssignment.Kind.Auto)
            {
                g = all;
            }
            else
            {
                var kb = _input.Keyboard;
                g = MergeMainInput(_router.PadGameInput(_mainRes), in kb);
            }

            var remapping = _remap != null && _remap.IsActive;
            // Only one source drives the player each frame, in this order: jump test, block test,
            // remap in progress (the player is held still), sit test, then normal input.
            if (_selfTest) RunSelfTest(dt);
            else if (_blockSelfTest)
            {
                _player?.FeedInput(0f, _blockJumpDown, _blockJumpHeld);
                _blockJumpDown = false;
            }
            else if (remapping) _player?.FeedInput(0f, false, false);
            else if (_sitSelfTest) _player?.FeedInput(_sitTestMoveX, false, false);
            else _player?.FeedInput(g.Move.x, g.JumpDown, g.JumpHeld);

            // The pose director is skipped during the jump and block tests and while remapping, so
            // test input and remap presses cannot change the pose.
            if (_sitSelfTest)
            {
                var sitInput = default(GameInput);
                sitInput.Move = new Vector2(_sitTestMoveX, _sitTestMoveY);
                TickPose(in sitInput);
            }
            else if (!_selfTest && !_blockSelfTest && !remapping)
            {
                TickPose(in g);
            }

            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.anyKey.isPressed) _kbdAnyKeySeen = true;
                if (keyboard.spaceKey.isPressed) _kbdSpaceSeen = true;
            }

            if (g.ToggleDebugDown) OnGlobalCommand(GlobalCommand.ToggleDebug);
            if (g.RespawnDown) OnGlobalCommand(GlobalCommand.Respawn);
            if (g.JumpDown) UnityEngine.Debug.Log("[Boot] JUMP");
            MeasureJump();
            if (g.LoadVrmDown) UnityEngine.Debug.Log("[Boot] LOAD VRM (Start + North)");

            // Prop bindings and prop input run after the player has been fed. Limbs held by a prop
            // then go to the animator before the idle log.
            TickPropBindings();
            _props?.TickInput(dt);
            if (_props != null && _props.IsReady && _anim != null)
            {
                _anim.SetOccupiedLimbs(_props.OccupiedLimbs);
                LogIdleChanges();
                _props.WatchArms(dt);
            }
            if (g.ReloadPropsDown) ReloadPropAttach();

            _fpsAccum += dt;
            _fpsFrames++;
            // Frames per second is the number of frames divided by the accumulated time. For
            // example, 180 frames in 3.0 seconds log 60.0.
            if (_fpsAccum >= 3f)
            {
                var fps = _fpsFrames / _fpsAccum;
                _fpsAccum = 0f;
                _fpsFrames = 0;
                var k = Keyboard.current;
                UnityEngine.Debug.Log("[Kbd] Keyboard.current=" + (k == null ? "null" : "ok") + " " +
                                      $"anyKeySeen={_kbdAnyKeySeen} spaceSeen={_kbdSpaceSeen} focused={Application.isFocused} " +
                                      "devices=[" + string.Join(",",
                                          UnityEngine.InputSystem.InputSystem.devices.Select(d => d.GetType().Name)) + "]");
                UnityEngine.Debug.Log(
                    $"[Boot] fps={fps:F1} scale={_screen.Scale:F3} focused={Application.isFocused} " +
                    $"pad={all.PadConnected} move=({all.Move.x:F2},{all.Move.y:F2}) " +
                    $"paused={_input.Paused} hotkeys={_messages != null && _messages.IsActive}" +
                    (_player != null
                        ? $" | pos=({_player.transform.position.x:F2},{_player.transform.position.y:F2})" +
                          $" vel=({_player.Velocity.x:F2},{_player.Velocity.y:F2}) grounded={_player.IsGrounded}"
                        : ""));
            }
        }

        /// <summary>二重起動側から渡された VRM パスを取り込み、メインまたは追加のアバターとして読み込む</summary>
        private void PumpIpc()
        {
            // Drains every message that has arrived. An empty message means another launch
            // happened without a file, so the overlay only reasserts that it is topmost.
            if (_ipc != null)
            {
                while (_ipc.TryDequeue(out var message))
                {
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        UnityEngine.Debug.Log("[Boot] 二重起動を検知した（VRM パスなし）");
                        _overlay?.ReassertTopmost();
                    }
                    else
                    {
                        _ipcVrmQueue.Enqueue(message.Trim('"'));
                    }
                }
            }

            // One path per frame at most, and none while a load is in progress or before startup
            // is complete.
            if (_ipcVrmQueue.Count == 0 || _vrmBusy || !_ready) return;
            var path = _ipcVrmQueue.Dequeue();
            // If the VRM loader exists but shows no avatar, the path becomes the main VRM.
            // Otherwise it is added as a companion, up to the configured limit.
            if (_vrm != null && _vrm.CurrentGameObject == null)
            {
                UnityEngine.Debug.Log("[Boot] ダブルクリックされた VRM をメインとして読み込む: " + path);
                SetStubVisible(false);
                _ = LoadMainVrmTracked(path);
                return;
            }
            if (_companions == null) return;
            if (_companions.IsFull)
            {
                UnityEngine.Debug.LogWarning($"[Boot] アバター上限 maxAvatars={_settings.maxAvatars} " +
                                             "のため追加しない: " + path);
                return;
            }
            // Counting starts at 2 because the main avatar is the first one.
            UnityEngine.Debug.Log($"[Boot] {_companions.Count + 2} 人目のアバターを追加する: {path}");
            _ = AddCompanionTracked(path);
        }

        /// <summary>
        /// Holds _vrmBusy for the whole add. A failure is logged rather than thrown, because the
        /// caller discards the task.
        /// </summary>
        private async Task AddCompanionTracked(string path)
        {
            _vrmBusy = true;
            try
            {
                await _companions.AddAsync(path);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[Boot] 2人目の追加に失敗した: {e}");
            }
            finally
            {
                _vrmBusy = false;
            }
        }

        // ================================================================
        // 自己テスト: ジャンプ計測（-selftest-jump）
        // ================================================================

        private void RunSelfTest(float dt)
        {
            // Three jumps are made in a row, and the application quits on the frame after the
            // third landing.
            if (_player == null) return;
            if (_selfTestDone >= 3)
            {
                UnityEngine.Debug.Log("[SelfTest] 完了");
                Application.Quit();
                return;
            }
            switch (_selfTestPhase)
            {
                case 0: // 接地を待つ
                    _player.FeedInput(0f, false, false);
                    if (_player.IsGrounded)
                    {
                        _selfTestPhase = 1;
                        _selfTestHold = 0f;
                    }
                    break;
                case 1: // ジャンプボタンを押し続ける
                    _selfTestHold += dt;
                    // Jump is pressed only on the first frame of phase 1. After one frame the hold
                    // equals dt, which is at most 1.5·dt; after two steady frames it is 2·dt, so
                    // the press is over.
                    var down = _selfTestHold <= dt * 1.5f;
                    _player.FeedInput(0f, down, true);
                    if (_selfTestHold > 0.8f) _selfTestPhase = 2;
                    break;
                case 2: // 着地を待つ
                    _player.FeedInput(0f, false, false);
                    if (_player.IsGrounded)
                    {
                        _selfTestPhase = 0;
                        _selfTestDone++;
                    }
                    break;
            }
        }

        /// <summary>
        /// Measures each jump from the last grounded Y to the highest point and compares it with
        /// the tuning's predicted height. For example, an apex 2.1 units above takeoff with a
        /// prediction of 2.0 logs +5.0%.
        /// </summary>
        private void MeasureJump()
        {
            if (_player == null) return;
            var grounded = _player.IsGrounded;
            var y = _player.transform.position.y;
            if (grounded)
            {
                _groundedY = y;
                _everGrounded = true;
            }
            if (!_everGrounded)
            {
                _prevGrounded = grounded;
                return;
            }

            // A step from grounded to airborne starts a measurement, whether it was a jump or
            // walking off an edge.
            if (_prevGrounded && !grounded)
            {
                _measuringJump = true;
                _jumpStartY = _groundedY;
                _apexY = y;
            }
            else if (_measuringJump)
            {
                if (y > _apexY) _apexY = y;
                if (grounded)
                {
                    _measuringJump = false;
                    var height = _apexY - _jumpStartY;
                    var predicted = _player.Tuning != null ? _player.Tuning.PredictedJumpHeight : 0f;
                    UnityEngine.Debug.Log(
                        $"[Jump] 到達高さ {height:F3} u ({height * 100f:F0} px)  設計値 {predicted:F3} u  " +
                        $"差 {(predicted > 0f ? (height - predicted) / predicted * 100f : 0f):F1}%");
                }
            }
            _prevGrounded = grounded;
        }

        /// <summary>
        /// Logs unplug and replug times and the largest stick magnitude seen while unplugged. Any
        /// value of 0.001 or more means input stayed stuck while the pad was gone.
        /// </summary>
        private void TrackHotplug(in GameInput g)
        {
            if (!_padSeenOnce)
            {
                if (!g.PadConnected) return;
                _padSeenOnce = true;
                _prevPadConnected = true;
                return;
            }

            if (_prevPadConnected && !g.PadConnected)
            {
                _disconnectedAt = Time.realtimeSinceStartup;
                _maxMoveWhileDisconnected = 0f;
                UnityEngine.Debug.Log($"[M16] {DateTime.Now:HH:mm:ss.fff} pad DISCONNECTED  move=({g.Move.x:F2},{g.Move.y:F2})");
            }
            else if (!_prevPadConnected && g.PadConnected)
            {
                var elapsed = Time.realtimeSinceStartup - _disconnectedAt;
                UnityEngine.Debug.Log(
                    $"[M16] {DateTime.Now:HH:mm:ss.fff} pad RECONNECTED  " +
                    $"(unplug からの経過 {elapsed:F2}s = 人の待ち時間込み)  " +
                    $"maxMoveWhileDisconnected={_maxMoveWhileDisconnected:F3} " +
                    "(" + (_maxMoveWhileDisconnected < 0.001f ? "OK: 入力は残っていない" : "NG: 入力が入りっぱなし") + ")");
            }
            else if (!g.PadConnected)
            {
                _maxMoveWhileDisconnected = Mathf.Max(_maxMoveWhileDisconnected, g.Move.magnitude);
            }
            _prevPadConnected = g.PadConnected;
        }

        /// <summary>
        /// Releases services roughly in reverse order of creation and removes the event handlers
        /// this class added. _ready is cleared at the end.
        /// </summary>
        private void OnDisable()
        {
            _messages?.Dispose();
            _messages = null;
            _input?.Dispose();
            _input = null;
            _pads?.Dispose();
            _pads = null;
            if (_watcher != null)
            {
                _watcher.GeometryApplied -= OnGeometryApplied;
                _watcher.Dispose();
                _watcher = null;
            }
            _platforms?.Dispose();
            _platforms = null;
            _blocks?.Dispose();
            _blocks = null;
            _arrows?.Dispose();
            _arrows = null;
            _chair?.Dispose();
            _chair = null;
            _sparks?.Dispose();
            _sparks = null;
            _slash?.Dispose();
            _slash = null;
            _winHook?.Dispose();
            _winHook = null;
            _face.Unbind();
            _props?.Dispose();
            _props = null;
            _companions?.Dispose();
            _companions = null;
            _ipc?.Dispose();
            _ipc = null;
            _anim?.Unbind();
            _anim = null;
            _vrm?.Dispose();
            _vrm = null;
            if (_player != null)
            {
                _player.FellOutOfWorld -= Respawn;
                _player = null;
            }
            if (_overlay != null)
            {
                _overlay.HwndReady -= OnHwndReady;
                _overlay.Dispose();
                _overlay = null;
            }
            if (_screen != null)
            {
                _screen.Changed -= OnScreenChanged;
                _screen = null;
            }
            _ready = false;
        }

        private void OnApplicationQuit()
        {
            // A final save on quit, which also covers changes whose quiet save failed earlier.
            if (_settings != null) SettingsStore.Save(_settings);
        }
    }
}
