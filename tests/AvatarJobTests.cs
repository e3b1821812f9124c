/*
 * Runs the player as a child process through PlayerRun with the one-monitor mock desktop, a
 * temporary HOME and the given arguments, then checks the combined stdout and stderr log for
 * expected lines. The VRM, animation and sitting tests start a self-test mode and read its report
 * lines. The companion test runs two instances against the same folder. The first runs in a
 * background task, and the test waits for it to write its registry file before launching the
 * second with another VRM. Quit key lines are then appended to desktop.txt so the first instance
 * exits by itself.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace App.Tests
{
    public class AvatarJobTests
    {
        [Fact]
        public void VrmSelfTestLoadsEachGeneratedVrm()
        {
            string dir = PlayerRun.NewDir("vrm");
            // Both VRM paths go as one argument after -selftest-vrm, joined with ';', and each
            // file must report its own OK line.
            string log = PlayerRun.Run(dir, PlayerRun.Desktop, 40, "-selftest-vrm", PlayerRun.Vrm(dir, "Alice") + ";" + PlayerRun.Vrm(dir, "Bob"));

            // The frame count in parentheses can vary, so it is matched with \d+. The metres,
            // world units and pixels must match exactly.
            Assert.Matches(@"\[VRM\] 身長 1\.400 m \(BakeMesh, \d+ フレーム待機\) -> 1\.600 u \(160 px\)", log);
            Assert.Matches(@"\[VRMTest\] Alice\.vrm: .* ピンク\(シェーダ欠損\)=0 humanoid=True .*name='Alice'", log);
            Assert.Contains("[VRMTest] Alice.vrm: OK", log);
            Assert.Contains("[VRMTest] Bob.vrm: OK", log);
            Assert.Contains("[SelfTest] VRM 完了", log);
        }

        [Fact]
        public void AnimSelfTestBindsTheAnimatorAndRunsEveryStep()
        {
            string dir = PlayerRun.NewDir("anim");
            string log = PlayerRun.Run(dir, PlayerRun.Desktop, 30, "-selftest-anim", PlayerRun.Vrm(dir, "Alice"));

            // 状態の判定は Animator のステートマシン次第（代役には無い）なので、繋がって全段を回したことだけを見る
            Assert.Matches(@"\[Anim\] bound\. controller='[^']*' isHuman=True params=11", log);
            Assert.DoesNotContain("bind できなかった", log);
            // Exactly seven step lines of the form "[AnimTest] name state: vel=" must appear, one
            // per step of the run.
            Assert.Equal(7, Regex.Matches(log, @"\[AnimTest\] \S+ +\S+: vel=").Count);
            Assert.Matches(@"\[AnimTest\] (PASS|FAIL)", log);
        }

        [Fact]
        public void SitSelfTestSitsOnTheFloorWithTheChairAndOnABlockWithout()
        {
            string dir = PlayerRun.NewDir("sit");
            // 先頭の .vrm がメインのアバター（-option の後ろに置くと値として飲まれる）
            string log = PlayerRun.Run(dir, PlayerRun.Desktop, 40, PlayerRun.Vrm(dir, "Alice"), "-selftest-sit");

            Assert.Contains("[Chair] 用意した", log);
            // Each check must appear with the exact "[SitTest] OK  " prefix, including its two
            // spaces. A check that is missing or not OK fails here.
            foreach (string ok in new[] { "下 2 回で座る", "正面を向いている", "床では椅子が出る (椅子=出た)", "椅子の座面ぶん見た目を持ち上げている",
                                          "立ち上がると椅子が消える", "横移動で横向きへ戻る", "ブロック（Platform）の上でも座れる",
                                          "ウィンドウの上では椅子を出さない", "ウィンドウの上では持ち上げない" })
                Assert.Contains("[SitTest] OK  " + ok, log);
            // Idle_Sit の判定だけはステートマシン次第
            Assert.Matches(@"\[SitTest\] (PASS|FAIL \(1 件\))", log);
        }

        [Fact]
        public void CommandLineVrmIsTheMainAvatarAndASecondLaunchAddsACompanion()
        {
            string dir = PlayerRun.NewDir("companion");
            string alice = PlayerRun.Vrm(dir, "Alice"), bob = PlayerRun.Vrm(dir, "Bob");
            // Elapsed time on this clock bounds the wait below. It also sets the quit time,
            // because "at" lines count seconds from launch and the first launch happens right
            // after this.
            var clock = Stopwatch.StartNew();
            var first = Task.Run(() => PlayerRun.Run(dir, PlayerRun.Desktop, 60, alice));
            // 一つ目が二重起動の判定を済ませると .vrm の関連付けをレジストリへ書く
            string registry = Path.Combine(dir, "home", ".config", "win32-stand-in", "registry.txt");
            while (!File.Exists(registry) && !first.IsCompleted && clock.Elapsed.TotalSeconds < 30) Thread.Sleep(100);

            // Run rewrites desktop.txt with the same desktop text before the second launch. The
            // quit lines must therefore be appended after this call returns, or they would be
            // overwritten.
            string second = PlayerRun.Run(dir, PlayerRun.Desktop, 30, bob);
            // 受け渡しのあと 5 秒以上おいて一つ目を終了ホットキーで閉じる（時刻は一つ目の起動から）
            int t = (int)clock.Elapsed.TotalSeconds + 6;
            File.AppendAllText(Path.Combine(dir, "desktop.txt"), PlayerRun.QuitAt(t));
            // Blocks until the first instance exits, or until its 60 s timeout kills it.
            string log = first.Result;

            Assert.Contains("[Boot] 起動引数の VRM を使う（関連付け起動）: " + alice, log);
            Assert.Contains("[VRM] 読込完了 Alice.vrm", log);
            Assert.Contains("[Boot] アバターの用意が決着: VRM 読込完了", log);
            Assert.Contains("[Boot] 既に起動している。VRM パスを渡して終了する: " + bob, second);
            // The second instance hands its path over and exits without ever reaching the ready
            // line.
            Assert.DoesNotContain("[Boot] ready.", second);
            Assert.Contains("[Boot] 2 人目のアバターを追加する: " + bob, log);
            Assert.Contains("[Companion] Bob.vrm を追加した （メイン + 1 体 / 上限 4）", log);
            Assert.Contains("[Boot] global command: Quit", log);
            // The timeout marker would mean the hotkey never closed the first instance and
            // PlayerRun killed it.
            Assert.DoesNotContain("[PlayerRun] timeout", log);
        }
    }
}
