/*
 * Each test starts the player through PlayerRun.Run with a fresh directory, a desktop script and
 * optional command-line flags, then checks the returned log text. Self-test and soak flags drive
 * most runs, while the keyboard test appends scripted key events. Numeric checks pull captured
 * values out of the log with PlayerRun.Numbers and a regular expression.
 */
using System.Linq;
using Xunit;

namespace App.Tests
{
    /// <summary>跳躍・足場・ブロック・埋没・ソーク・キーボード操作のジョブ。</summary>
    public class WorldJobTests
    {
        [Fact]
        public void JumpSelfTestReachesTheDesignHeight()
        {
            string log = PlayerRun.Run(PlayerRun.NewDir("jump"), PlayerRun.Desktop, 30, "-selftest-jump");

            // 頂点はフレームごとに測るので、重いフレームでは低めに出る。3 回のうち最も高い回が設計値
            // （PlayerTuning.PredictedJumpHeight）から 3% 以内
            float[] diffs = PlayerRun.Numbers(log, @"\[Jump\] 到達高さ .*設計値 .* 差 (-?[\d.]+)%");
            // Three jump attempts must be logged; only the best must fall within ±3%, so diffs of
            // -5, -2.4 and -4 pass on -2.4.
            Assert.Equal(3, diffs.Length);
            Assert.InRange(diffs.Max(), -3f, 3f);
            Assert.Contains("[SelfTest] 完了", log);
        }

        [Fact]
        public void PlatformSelfTestPasses()
        {
            string log = PlayerRun.Run(PlayerRun.NewDir("platform"), PlayerRun.Desktop, 40, "-selftest-platform");

            Assert.Contains("[PlatTest] 候補 2 本", log);
            Assert.Contains("[PlatTest] PASS", log);
        }

        [Fact]
        public void BlockSelfTestPasses()
        {
            string log = PlayerRun.Run(PlayerRun.NewDir("block"), PlayerRun.Desktop, 40, "-selftest-block");

            Assert.Contains("[BlockTest] OK  下から叩くと跳ねる", log);
            Assert.Contains("[BlockTest] PASS", log);
        }

        [Fact]
        public void BuriedAvatarIsPushedUpOntoTheWindowThatCoveredIt()
        {
            // 床の x=150 に立たせ、5 秒目に窓を重ねる（上辺は足元の 40px 上）
            string log = PlayerRun.Run(PlayerRun.NewDir("buried"), PlayerRun.Desktop +
                "at 5 move 0x30020 50 1000 450 1040\n" + PlayerRun.QuitAt(9), 30, "-selftest-buried", "150");

            Assert.Contains("[BuriedTest] 床に配置 S=(150,1040)", log);
            int i = log.IndexOf("[Player] 埋没を上へ押し出した");
            Assert.True(i >= 0, log);
            // 押し出した先（窓の上辺 y=-4.6）に立ったまま、床へすり抜けない
            string after = log.Substring(i);
            Assert.DoesNotContain("[Jump]", after);
            Assert.Contains("pos=(-8.10,-3.7", after);
        }

        [Fact]
        public void SoakLogsRealFiguresEachIntervalAndQuits()
        {
            string log = PlayerRun.Run(PlayerRun.NewDir("soak"), PlayerRun.Desktop, 30,
                "-soak", "1", "-soak-settle", "1", "-soak-minutes", "0.1");

            Assert.Contains("[SelfTest] soak 計測モード interval=1s", log);
            Assert.Contains("[Soak] 基準を確定", log);
            // The pattern requires a non-zero handle count, two windows and zero pads on each
            // sampled line, and it captures the working-set megabytes.
            float[] ws = PlayerRun.Numbers(log, @"\[Soak\] t=\d+s live=\S+ raw=\S+ ws=([\d.]+)MB priv=[\d.]+MB gc=\d+ handles=[1-9]\d* .* windows=2 pads=0");
            Assert.True(ws.Length >= 3, log);
            Assert.All(ws, w => Assert.True(w > 1f));
            // The 0.1-minute budget equals 6 seconds, which is the figure the quit line must
            // report.
            Assert.Contains("[Soak] 予定の 6s に達したので終了する", log);
            Assert.Contains("[Soak] 総括", log);
        }

        [Fact]
        public void KeyboardMovesAndJumpsTheAvatar()
        {
            // 窓なし（タスクバーだけ）: 床に落ちてから D で右へ 1 秒、SPACE で跳ぶ
            string desk = string.Join("\n", PlayerRun.Desktop.Split('\n').Take(4)) + @"
at 4 key down D
at 5 key up D
at 6 key down SPACE
at 6.5 key up SPACE
" + PlayerRun.QuitAt(9);
            string log = PlayerRun.Run(PlayerRun.NewDir("keys"), desk, 30);

            Assert.Contains("[Boot] JUMP", log);
            // At least one logged jump height must lie strictly between 1.9 and 2.2 units.
            Assert.Contains(PlayerRun.Numbers(log, @"\[Jump\] 到達高さ ([\d.]+) u"), h => h > 1.9f && h < 2.2f);
            // Any logged x position above 3 shows that holding D moved the avatar right.
            Assert.Contains(PlayerRun.Numbers(log, @"\| pos=\((-?[\d.]+),"), x => x > 3f);
            Assert.Contains("[Boot] global command: Quit", log);
        }
    }
}
