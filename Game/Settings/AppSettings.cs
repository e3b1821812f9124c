/*
 * Holds every persistent app setting as public fields for Unity's JsonUtility, with constants that
 * bound the numeric ranges. The constructor supplies defaults for a new instance. FillMissing,
 * which SettingsStore.Load runs after parsing, replaces null references and out-of-range numbers
 * and asks each prop profile and block entry to fill its own gaps. SettingsStore reads and writes
 * instances and stamps schemaVersion with CurrentSchemaVersion.
 */
using System;
using System.Collections.Generic;
using App.Game.Props;

namespace App.Game.Settings
{
    /// <summary>
    /// アプリ全体の永続設定。
    /// <para>置き場 &lt;dataDir&gt;/settings.json（<see cref="SettingsStore"/> 参照）。</para>
    /// </summary>
    [Serializable]
    public sealed class AppSettings
    {
        /// <summary>
        /// The constructor and SettingsStore.Save write this value, and SettingsStore.Migrate
        /// compares stored numbers with it. Raising it therefore makes every older file migrate and
        /// be re-saved on its next load.
        /// </summary>
        public const int CurrentSchemaVersion = 11;

        /// <summary>アバター拡大率の下限。</summary>
        public const float MinAvatarScale = 1f;

        /// <summary>アバター拡大率の上限。</summary>
        public const float MaxAvatarScale = 10f;

        /// <summary>待機中の小動作の間隔（秒）の下限。</summary>
        public const float MinFidgetDelay = 0.5f;

        /// <summary>待機中の小動作の間隔（秒）の上限（2 分）。</summary>
        public const float MaxFidgetDelay = 120f;

        /// <summary>ブロックの一辺の下限（ピクセル）。</summary>
        public const int MinBlockSizePx = 16;

        /// <summary>ブロックの一辺の上限（ピクセル）。</summary>
        public const int MaxBlockSizePx = 256;

        /// <summary>刺さったままにできる矢の数の上限。</summary>
        public const int MaxStuckArrowLimit = 128;

        /// <summary>火花エフェクトの表示秒数の上限。</summary>
        public const float MaxHitSparkSeconds = 5f;

        /// <summary>
        /// This holds the version read from the file, which Load compares with CurrentSchemaVersion
        /// before migrating.
        /// </summary>
        public int schemaVersion;

        // ---- アバター・表示 ----
        /// <summary>起動時に読み込む VRM のパス。</summary>
        public string vrmPath;
        /// <summary>アバターの身長（ピクセル）。既定 160。</summary>
        public int avatarHeightPx;
        /// <summary>同時表示の最大数（1〜8、既定 4）。</summary>
        public int maxAvatars;
        /// <summary>ファイル関連付けを登録する。</summary>
        public bool registerFileAssociation;

        /// <summary>アバターの拡大率（1〜10）。</summary>
        public float avatarScale;

        // ---- ディスプレイ・ヒット判定 ----
        /// <summary>対象モニタの番号（0 以上）。</summary>
        public int monitorIndex;
        /// <summary>マルチモニタ同時監視。既定 true。</summary>
        public bool multiMonitor;
        /// <summary>ヒット判定方式（既定 "Opacity"）。</summary>
        public string hitTestMode;
        /// <summary>ヒット判定の余白（ピクセル、既定 8）。</summary>
        public int hitTestMarginPx;
        /// <summary>角丸ウィンドウの角を内側へ詰める量（ピクセル）。</summary>
        public int shrinkRoundedCornersPx;
        /// <summary>
        /// The constructor sets this to 1 pixel, and FillMissing does not check it.
        /// </summary>
        public int gapTolerancePx;
        public bool oneWayPlatforms;
        public bool generateWalls;
        /// <summary>壁による移動制限。</summary>
        public bool wallCollision;

        /// <summary>タスクバーを床・壁の生成対象に含める。</summary>
        public bool includeTaskbar;

        /// <summary>窓列挙から除外するクラス名。</summary>
        public List<string> excludeClassNames;
        /// <summary>窓列挙から除外するプロセスの実行ファイル名（既定 Widgets.exe）。</summary>
        public List<string> excludeProcessNames;

        /// <summary>窓判定の更新間隔（ms）。</summary>
        public int throttleMs;
        /// <summary>ポーリング間隔（ms）。</summary>
        public int pollMs;

        /// <summary>窓列挙ポールの間隔（ms）。既定 5 秒。</summary>
        public int remapIntervalMs;
        /// <summary>生成する collider 数の上限。</summary>
        public int maxColliders;

        /// <summary>大域ホットキーの割り当て。</summary>
        public Hotkeys hotkeys;

        /// <summary>スティックの不感帯。</summary>
        public float stickDeadZone;
        /// <summary>無効化した待機中の小動作の名前一覧。</summary>
        public List<string> disabledFidgets;
        /// <summary>待機中の小動作の全体有効無効。</summary>
        public bool fidgetsEnabled;
        /// <summary>姿勢のランダム展示の有効無効。</summary>
        public bool posturesEnabled;
        /// <summary>無効化した姿勢の名前一覧。</summary>
        public List<string> disabledPostures;
        /// <summary>ドラッグの有効無効。</summary>
        public bool dragEnabled;
        /// <summary>待機中の小動作の間隔（秒）。既定 3。</summary>
        public float fidgetDelaySeconds;
        /// <summary>待機中の小動作の向き（既定 "Keep"）。</summary>
        public string fidgetFacing;
        /// <summary>常時稼働：まばたき。</summary>
        public bool blinkEnabled;
        /// <summary>常時稼働：カーソルへの視線追従。</summary>
        public bool lookAtCursorEnabled;

        /// <summary>右手への小道具の表示。</summary>
        public bool propsEnabled;

        /// <summary>小道具を持つ手の IK の有効無効。</summary>
        public bool propHandIk;

        /// <summary>小道具の一覧。</summary>
        public List<Props.PropProfile> propProfiles;

        /// <summary>再生開始時に選ぶ小道具の識別（空なら有効な先頭を使う）。</summary>
        public string defaultPropId;

        // ---- ブロック ----

        /// <summary>ブロックの機能の有効無効。</summary>
        public bool blocksEnabled;

        /// <summary>ブロックの一辺（ピクセル、既定 64）。</summary>
        public int blockSizePx;

        /// <summary>ブロックの一覧。</summary>
        public List<Blocks.BlockEntry> blocks;

        // ---- ブロックツールバー ----

        /// <summary>ブロックツールバーを表示する。</summary>
        public bool toolbarVisible;

        /// <summary>ブロックツールバーの絶対座標 X。未保存なら <see cref="UnsetPos"/>。</summary>
        public int toolbarX;

        /// <summary>ブロックツールバーの絶対座標 Y。未保存なら <see cref="UnsetPos"/>。</summary>
        public int toolbarY;

        /// <summary>未設定を表す座標のセンチネル。</summary>
        public const int UnsetPos = int.MinValue;

        // ---- 弓矢 ----

        /// <summary>矢がウィンドウへ刺さる。</summary>
        public bool arrowsStickToWindows;

        /// <summary>刺さったままにできる矢の最大数。</summary>
        public int maxStuckArrows;

        /// <summary>窓に刺さった時の火花エフェクトの表示秒数。</summary>
        public float hitSparkSeconds;

        /// <summary>窓が裂けるエフェクトの有効無効。</summary>
        public bool windowSlashEnabled;

        /// <summary>窓が裂けるエフェクトの表示秒数の上限（既定 20 秒）。</summary>
        public float windowSlashMaxSeconds;

        /// <summary>デバッグ用オーバーレイの表示。</summary>
        public bool showDebugOverlay;

        /// <summary>パッドのボタン割り当ての上書き。</summary>
        public List<PadMappingOverride> padMappings;

        /// <summary>
        /// 欠損項目・範囲外の値を既定値で補完する。
        /// </summary>
        public void FillMissing()
        {
            // Only null is replaced, so an empty vrmPath is kept; empty is also the constructor's
            // value.
            if(vrmPath == null)
            {
                vrmPath = "";
            }

            if(hitTestMode == null)
            {
                hitTestMode = "Opacity";
            }

            if(excludeClassNames == null)
            {
                excludeClassNames = new List<string>();
            }

            if(excludeProcessNames == null)
            {
                // A missing list becomes empty, without the Widgets.exe entry the constructor
                // adds.
                excludeProcessNames = new List<string>();
            }

            if(hotkeys == null)
            {
                hotkeys = new Hotkeys();
            }

            if(padMappings == null)
            {
                padMappings = new List<PadMappingOverride>();
            }

            if(disabledFidgets == null)
            {
                disabledFidgets = new List<string>();
            }

            if(disabledPostures == null)
            {
                disabledPostures = new List<string>();
            }

            // Zero or negative heights fall back to 160, while any positive height is kept with no
            // upper bound.
            if(avatarHeightPx <= 0)
            {
                avatarHeightPx = 160;
            }

            // The range is 1 to 8 inclusive, so 0 or 9 both become 4.
            if(maxAvatars < 1 || 8 < maxAvatars)
            {
                maxAvatars = 4;
            }

            // The bounds are inclusive: 1 and 10 are kept, while 0.5 or 12 reset to 1.
            if(avatarScale < MinAvatarScale || MaxAvatarScale < avatarScale)
            {
                avatarScale = 1f;
            }

            // 0.5 and 120 are kept, while 0.2 or 300 become 3.
            if(fidgetDelaySeconds < MinFidgetDelay || fidgetDelaySeconds > MaxFidgetDelay)
            {
                fidgetDelaySeconds = 3f;
            }

            // Unlike vrmPath, an empty facing string is replaced with "Keep" as well.
            if(string.IsNullOrEmpty(fidgetFacing))
            {
                fidgetFacing = "Keep";
            }

            // A negative index is clamped to 0; indexes past the last monitor are not checked
            // here.
            if(monitorIndex < 0)
            {
                monitorIndex = 0;
            }

            // The dead zone must lie in [0, 1), so exactly 1 is rejected and becomes 0.18.
            if(stickDeadZone < 0f || stickDeadZone >= 1f)
            {
                stickDeadZone = 0.18f;
            }

            if(propProfiles == null)
            {
                propProfiles = new List<PropProfile>();
            }

            // The list was made non-null just above; null entries are skipped by ?. and stay in
            // the list.
            foreach(PropProfile p in propProfiles)
            {
                p?.FillMissing();
            }

            if(defaultPropId == null)
            {
                // An empty id means the first enabled prop, whereas a fresh AppSettings uses
                // "katana", so a file with null here starts with the first enabled prop instead.
                defaultPropId = "";
            }

            if(blocks == null)
            {
                blocks = new List<Blocks.BlockEntry>();
            }

            // As with prop profiles, the list is created first and then each non-null entry fills
            // its own defaults.
            foreach(Blocks.BlockEntry b in blocks)
            {
                b?.FillMissing();
            }

            // 16 and 256 are kept, while 8 or 300 become 64.
            if(blockSizePx < MinBlockSizePx || blockSizePx > MaxBlockSizePx)
            {
                blockSizePx = 64;
            }

            // Out-of-range values become 24.
            if(maxStuckArrows < 1 || maxStuckArrows > MaxStuckArrowLimit)
            {
                maxStuckArrows = 24;
            }

            // 0 is allowed and keeps sparks off.
            if(hitSparkSeconds < 0f || hitSparkSeconds > MaxHitSparkSeconds)
            {
                hitSparkSeconds = 1f;
            }

            // The accepted range is 1 to 600 seconds, and anything else, including 0, returns to
            // 20.
            if(windowSlashMaxSeconds < 1f || windowSlashMaxSeconds > 600f)
            {
                windowSlashMaxSeconds = 20f;
            }
        }

        /// <summary>
        /// Fields not assigned here keep the language default, so toolbarVisible, showDebugOverlay,
        /// wallCollision, includeTaskbar and monitorIndex start false or 0. toolbarX and toolbarY
        /// start at UnsetPos so a saved position can be told apart from none.
        /// </summary>
        public AppSettings()
        {
            schemaVersion = CurrentSchemaVersion;
            vrmPath = "";
            avatarHeightPx = 160;
            maxAvatars = 4;
            registerFileAssociation = true;
            avatarScale = 1f;
            multiMonitor = true;
            hitTestMode = "Opacity";
            hitTestMarginPx = 8;
            gapTolerancePx = 1;
            oneWayPlatforms = true;
            generateWalls = true;
            excludeClassNames = new List<string>();
            // This is the only default exclusion, and FillMissing does not add it back if the list
            // is null.
            excludeProcessNames = new List<string>{ "Widgets.exe" };
            throttleMs = 100;
            pollMs = 500;
            remapIntervalMs = 5000;
            maxColliders = 400;
            hotkeys = new Hotkeys();
            stickDeadZone = 0.18f;
            disabledFidgets = new List<string>();
            fidgetsEnabled = true;
            posturesEnabled = true;
            disabledPostures = new List<string>();
            dragEnabled = true;
            fidgetDelaySeconds = 3f;
            fidgetFacing = "Keep";
            blinkEnabled = true;
            lookAtCursorEnabled = true;
            propsEnabled = true;
            propHandIk = true;
            propProfiles = new List<PropProfile>();
            // Migrate also sets "katana" when a file older than version 5 leaves this empty.
            defaultPropId = "katana";
            blocksEnabled = true;
            blockSizePx = 64;
            blocks = new List<Blocks.BlockEntry>();
            toolbarX = UnsetPos;
            toolbarY = UnsetPos;
            arrowsStickToWindows = true;
            maxStuckArrows = 24;
            hitSparkSeconds = 1f;
            windowSlashEnabled = true;
            windowSlashMaxSeconds = 20f;
            padMappings = new List<PadMappingOverride>();
        }

        /// <summary>
        /// A new override has empty strings for vid, pid and name and an empty buttons list, so
        /// none of its fields start null.
        /// </summary>
        [Serializable]
        public sealed class PadMappingOverride
        {
            public string vid = "", pid = "", name = "";
            public List<string> buttons = new List<string>();
        }

        /// <summary>
        /// FillMissing replaces only a null Hotkeys object, not null or empty strings inside one.
        /// </summary>
        [Serializable]
        public sealed class Hotkeys
        {
            public string quit = "Ctrl+Shift+Alt+Q";
            public string pause = "Ctrl+Shift+Alt+P";
            public string respawn = "Ctrl+Shift+Alt+R";
            public string debug = "Ctrl+Shift+Alt+D";
        }
    }
}
