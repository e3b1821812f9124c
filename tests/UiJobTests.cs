using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace App.Tests
{
    /// <summary>マウスの UI（右クリックメニュー、設定、ツールバーのブロック、掴んで投げる）。アバターは窓 memo の上 (960,338) に立つ。</summary>
    public class UiJobTests
    {
        // アバターの上で右クリックしてメニューを開く
        const string Menu = @"
at 5 mouse move 960 340
at 5.5 mouse down right
at 5.7 mouse up right
";

        /// <summary>
        /// Every run starts from the shared desktop description, then the test's timed lines, and
        /// loads the avatar from PlayerRun.Vrm(dir).
        /// </summary>
        static string Run(string dir, string input)
            => PlayerRun.Run(dir, PlayerRun.Desktop + input, 20, PlayerRun.Vrm(dir));

        /// <summary>
        /// Takes the first settings.json found anywhere under home; if none was written, the index
        /// throws before any assertion runs.
        /// </summary>
        static string Settings(string dir)
            => File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "home"), "settings.json", SearchOption.AllDirectories)[0]);

        [Fact]
        public void RightClickOnTheAvatarOpensTheMenu()
        {
            // メニューの 4 番目「終了」
            string log = Run(PlayerRun.NewDir("ui-menu"), Menu + @"
at 6.2 mouse move 1060 450
at 6.6 mouse down left
at 6.8 mouse up left
");
            Assert.Contains("[Boot] メニューから終了", log);
            Assert.DoesNotContain("[PlayerRun] timeout", log);
        }

        [Fact]
        public void PadButtonSetupFromTheMenuIsSaved()
        {
            // 「パッドのボタン設定...」→ A B X Y BACK START LB RB を押し、L2 と R2 は画面中央のウィザードで
            // 「スキップ」(720,610)、L3 R3 を押す
            string dir = PlayerRun.NewDir("ui-remap");
            // The "pad 0" line comes before the menu click, so the pad exists when the button
            // wizard opens.
            string input = Menu + "pad 0\nat 6.2 mouse move 1060 420\nat 6.6 mouse down left\nat 6.8 mouse up left\n";
            double t = 7.2;
            // Twelve steps, two of them skips, leave the 10 assigned buttons the log reports. At
            // 0.4 s per step, the last release is at 11.6 + 0.2 = 11.8, before the quit at 13.
            foreach (string b in new[] { "0x1000", "0x2000", "0x4000", "0x8000", "0x20", "0x10", "0x100", "0x200", "skip", "skip", "0x40", "0x80" })
            {
                // A button is held from t and released to 0 at t+0.2, so each step is a separate
                // press.
                input += string.Format(CultureInfo.InvariantCulture, b == "skip"
                    ? "at {0:F1} mouse move 720 610\nat {1:F1} mouse down left\nat {2:F1} mouse up left\n"
                    : "at {0:F1} pad 0 buttons {3}\nat {2:F1} pad 0 buttons 0\n", t, t + 0.1, t + 0.2, b);
                t += 0.4;
            }
            string log = Run(dir, input + PlayerRun.QuitAt(13));

            Assert.Contains("[Remap] 完了: 10 ボタンを割り当てた", log);
            // Whitespace is stripped so the check does not depend on JSON indentation; the names
            // follow press order with the skips left out.
            Assert.Contains("\"buttons\":[\"South\",\"East\",\"West\",\"North\",\"L1\",\"R1\",\"Back\",\"Start\",\"L3\",\"R3\"]",
                Regex.Replace(Settings(dir), @"\s", ""));
        }

        [Fact]
        public void SettingsWindowSliderLandsInSettingsJson()
        {
            // 「設定...」→ 窓 (740,320) の表示の大きさのスライダーを 2.1 倍へ引いて離す
            // → タブ「しぐさ」→ 待ち時間のスライダーを 16 秒へ
            string dir = PlayerRun.NewDir("ui-settings");
            string log = Run(dir, Menu + @"
at 6.2 mouse move 1060 390
at 6.6 mouse down left
at 6.8 mouse up left
at 7.0 mouse move 777 659
at 7.1 mouse down left
at 7.2 mouse move 800 659
at 7.3 mouse up left
at 7.5 mouse move 1060 380
at 7.6 mouse down left
at 7.7 mouse up left
at 7.9 mouse move 900 465
at 8.1 mouse down left
at 8.3 mouse move 940 465
at 8.5 mouse up left
" + PlayerRun.QuitAt(9));
            Assert.Contains("[Boot] global command: Quit", log);
            Assert.Contains("[Boot] 表示倍率 x2.10 を適用した", log);
            Assert.Contains("\"fidgetDelaySeconds\": 16,", Settings(dir));
        }

        [Fact]
        public void BlockFromTheToolbarIsKeptAndRestored()
        {
            // 「ツールバーを表示」→ ツールバーの 1 つ目を押したまま (500,300) へ運んで離す
            string dir = PlayerRun.NewDir("ui-block");
            string log = Run(dir, Menu + @"
at 6.2 mouse move 1060 360
at 6.6 mouse down left
at 6.8 mouse up left
at 7.2 mouse move 887 60
at 7.6 mouse down left
at 7.9 mouse move 700 200
at 8.2 mouse move 500 300
at 8.6 mouse up left
" + PlayerRun.QuitAt(9));
            Assert.Contains("[Block] question を追加した", log);
            Assert.Matches("\"kind\": \"question\",\\s*\"x\": 500,\\s*\"y\": 396", Settings(dir));

            // Second run on the same directory with no input, so the block can only come from the
            // saved settings.
            log = Run(dir, PlayerRun.QuitAt(5));
            Assert.Contains("[Block] 1 個を配置した", log);
        }

        [Fact]
        public void AvatarIsDraggedUpAndThrown()
        {
            // 押して 20 px ずつ上へ（340 → 80）、動かしながら離す
            string input = "at 5 mouse move 960 340\nat 5.3 mouse down left\n";
            // Thirteen 20 px steps take y from 340 to 80. The last move is at 5.5 + 13 × 0.02 =
            // 5.76, the same time as the release, so the avatar is let go while still moving.
            for (int i = 1; i <= 13; i++)
                input += string.Format(CultureInfo.InvariantCulture, "at {0:F2} mouse move 960 {1}\n", 5.5 + i * 0.02, 340 - 20 * i);
            string log = Run(PlayerRun.NewDir("ui-drag"), input + "at 5.76 mouse up left\n" + PlayerRun.QuitAt(9));

            // 床から 2 u 以上運ばれ、離されて落ちて着地した
            Match m = Regex.Match(log, @"\[Jump\] 到達高さ ([\d.]+) u");
            Assert.True(m.Success, log);
            Assert.True(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) > 2f, m.Value);
        }
    }
}
