using Xunit;

namespace App.Tests
{
    public class StartJobTests
    {
        [Fact]
        public void StartsAndQuitsOnTheQuitHotkey()
        {
            string log = PlayerRun.Run(PlayerRun.NewDir("start"), PlayerRun.Desktop + PlayerRun.QuitAt(4), 30);

            Assert.Contains("[Boot] ready.", log);
            Assert.Contains("[Cloak] 表示する", log);
            Assert.Contains("[Boot] global command: Quit", log);
            Assert.DoesNotContain("[PlayerRun] timeout", log);
        }

        [Fact]
        public void WindowsSelfTestListsTheWindowsAndBuildsTheirTops()
        {
            string log = PlayerRun.Run(PlayerRun.NewDir("windows"), PlayerRun.Desktop, 30, "-selftest-windows");

            // タスクバーを除く窓 2 枚の上辺と床の線が足場になる
            Assert.Contains("取得 2 件", log);
            Assert.Contains("[Win] geometry: tops=3 walls=4", log);
            Assert.Contains("[Win] OK: 座標一致", log);
            Assert.Contains("[SelfTest] ウィンドウ列挙 完了", log);
        }
    }
}
