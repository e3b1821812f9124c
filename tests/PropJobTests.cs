/*
 * Runs the player's prop, arrow, slash and remap self-tests, and scripted pad and key input
 * against the mock desktop. Each test then checks the log for PASS lines or specific boot and prop
 * messages. The remap test runs twice in one folder, so the second run reads what the first saved
 * under that HOME.
 */
using Xunit;

namespace App.Tests
{
    /// 小道具・矢・斬撃・パッドのジョブ。
    public class PropJobTests
    {
        [Fact]
        public void ArrowSelfTestPasses()
        {
            // This self-test needs no VRM argument.
            string log = PlayerRun.Run(PlayerRun.NewDir("arrow"), PlayerRun.Desktop, 30, "-selftest-arrow");
            Assert.Contains("[ArrowTest] PASS", log);
        }

        [Fact]
        public void SlashSelfTestPasses()
        {
            // 一番大きい窓（Documents）を斬る。手前の Notepad と重なると斬ってすぐ戻るので離しておく
            string desk = PlayerRun.Desktop.Replace("300 420 1100 900", "100 420 900 900");
            // Moves Notepad from x 300–1100 to 100–900 so it no longer overlaps Documents.
            string log = PlayerRun.Run(PlayerRun.NewDir("slash"), desk, 30, "-selftest-slash");
            Assert.Contains("[SlashTest] PASS", log);
        }

        [Fact]
        public void RemapIsSavedAndReadAfterRestart()
        {
            string dir = PlayerRun.NewDir("remap");
            // The "pad 0" line connects pad 0 to the mock desktop.
            string desk = PlayerRun.Desktop + "pad 0\n";
            Assert.Contains("[RemapTest] PASS", PlayerRun.Run(dir, desk, 30, "-selftest-remap"));
            // The same folder, and so the same HOME, lets the verify run read the saved mapping.
            Assert.Contains("[RemapTest] 永続化 PASS", PlayerRun.Run(dir, desk, 30, "-selftest-remap-verify"));
        }

        [Fact]
        public void PadStickMovesTheAvatar()
        {
            // The stick is pushed right at 4 s, released at 7 s, and the quit keys follow at 9 s.
            string log = PlayerRun.Run(PlayerRun.NewDir("padmove"), PlayerRun.Desktop + @"
pad 0
at 4 pad 0 lx 30000
at 7 pad 0 lx 0
" + PlayerRun.QuitAt(9), 30);
            // 毎秒の状態行の最後の位置が、出発点 x=0 から右へ動いている
            var x = PlayerRun.Numbers(log, @"pad=True .* pos=\((-?[\d.]+),");
            Assert.NotEmpty(x);
            // Checks the last reported x. The log is passed as the failure message.
            Assert.True(x[^1] > 1f, log);
        }

        [Fact]
        public void F5ReloadsThePropDefinition()
        {
            string dir = PlayerRun.NewDir("reload");
            // F5 is pressed and released twice, at 6 s and at 7.5 s.
            string log = PlayerRun.Run(dir, PlayerRun.Desktop + @"
at 6 key down F5
at 6.3 key up F5
at 7.5 key down F5
at 7.8 key up F5
" + PlayerRun.QuitAt(9), 30, PlayerRun.Vrm(dir));
            Assert.Contains("[Prop] 取り付け完了 'katana'", log);
            Assert.Contains("[Boot] 小道具 'katana' の定義を読み直した", log);
        }

        [Fact]
        public void PadButtonBoundInPropJsonDrawsTheKatana()
        {
            // katana/prop.json: draw = パッド West（XInput の X = 0x4000）
            string dir = PlayerRun.NewDir("draw");
            // The button goes down and up twice, at 6 s and at 7.5 s, before the quit at 9 s.
            string log = PlayerRun.Run(dir, PlayerRun.Desktop + @"
pad 0
at 6 pad 0 buttons 0x4000
at 6.3 pad 0 buttons 0
at 7.5 pad 0 buttons 0x4000
at 7.8 pad 0 buttons 0
" + PlayerRun.QuitAt(9), 30, PlayerRun.Vrm(dir));
            Assert.Contains("[Boot] 割り当て: 抜刀・納刀 = パッド West", log);
            Assert.Contains("[Boot] 小道具の動作 'draw' -> Drawing", log);
        }
    }
}
