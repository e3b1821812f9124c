using System.IO;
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
        public void QuitHotkeyFromSettingsReplacesTheDefault()
        {
            // 終了を Ctrl+Shift+Alt+X にした設定。既定の Q は何もしない、一時停止 P は既定のまま
            string dir = PlayerRun.NewDir("hotkeys");
            string data = Path.Combine(dir, "home", ".config", "unity3d", "DefaultCompany", "App");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "settings.json"), @"{ ""hotkeys"": { ""quit"": ""Ctrl+Shift+Alt+X"" } }");
            string log = PlayerRun.Run(dir, PlayerRun.Desktop + PlayerRun.QuitAt(4) + @"
at 4.5 key up Q
at 5 key down P
at 5.5 key up P
at 6 key down X
", 30);

            int pause = log.IndexOf("[Boot] global command: TogglePause");
            Assert.True(pause >= 0, log);
            Assert.True(log.IndexOf("[Boot] global command: Quit") > pause, log);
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
