using System;
using System.IO;
using App.Game;
using App.Game.Settings;
using App.Infrastructure.Input;
using UnityEngine;
using Xunit;

namespace App.Tests
{
    public class RulesTests
    {
        [Fact]
        public void VrmArgumentSkipsExeAndOptionValues()
        {
            Assert.Equal("a.VRM", VrmPathResolver.FindVrmArgument(new[] { "app.vrm", "-vrm", "opt.vrm", "x.txt", "a.VRM", "b.vrm" }));
            Assert.Equal("m.vrm", VrmPathResolver.FindVrmArgument(new[] { "app", "-flag", "", "m.vrm" }));
            Assert.Null(VrmPathResolver.FindVrmArgument(new[] { "app", "-flag", "m.vrm" }));
            Assert.Null(VrmPathResolver.FindVrmArgument(null));
        }

        [Fact]
        public void VrmPathIsChosenInFourSteps()
        {
            Func<string, bool> exists = p => p == "/cmd.vrm" || p == "/cfg.vrm";
            var exeDir = new[] { "/d/_x.vrm", "/d/b.vrm", "/d/C.vrm", "/d/B.vrm" };
            VrmPathResolver.Source s;
            Assert.Equal("/cmd.vrm", VrmPathResolver.Resolve("/cmd.vrm", "/cfg.vrm", exists, () => exeDir, out s));
            Assert.Equal(VrmPathResolver.Source.CommandLine, s);
            Assert.Equal("/cfg.vrm", VrmPathResolver.Resolve("/gone.vrm", "/cfg.vrm", exists, () => exeDir, out s));
            Assert.Equal(VrmPathResolver.Source.Configured, s);
            // 序数順・大文字小文字無視で先頭、同名は入力順
            Assert.Equal("/d/b.vrm", VrmPathResolver.Resolve(null, " ", exists, () => exeDir, out s));
            Assert.Equal(VrmPathResolver.Source.ExeDirBecauseUnset, s);
            Assert.Equal("/d/b.vrm", VrmPathResolver.Resolve(null, "/gone.vrm", exists, () => exeDir, out s));
            Assert.Equal(VrmPathResolver.Source.ExeDirBecauseMissing, s);
            Assert.Null(VrmPathResolver.Resolve(null, "/gone.vrm", exists, () => Array.Empty<string>(), out s));
            Assert.Equal(VrmPathResolver.Source.NotFound, s);
        }

        [Fact]
        public void SettingsStoreLoadsMigratesBacksUpAndSaves()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            string tmp = Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("HOME", tmp);
            try
            {
                string path = SettingsStore.Path, bak = path + ".bak";
                Assert.StartsWith(tmp, path);

                // 無ければ既定値で、ファイルは作らない
                Assert.Equal(AppSettings.CurrentSchemaVersion, SettingsStore.Load().schemaVersion);
                Assert.False(File.Exists(path));

                // 旧版は移行してから補完し、書き戻す
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "{\"schemaVersion\":1,\"multiMonitor\":false,\"propsEnabled\":false,\"defaultPropId\":\"\",\"avatarHeightPx\":0,\"vrmPath\":\"v.vrm\"}");
                var s = SettingsStore.Load();
                Assert.True(s.multiMonitor && s.propsEnabled);
                Assert.Equal("katana", s.defaultPropId);
                Assert.Equal(160, s.avatarHeightPx);
                var saved = JsonUtility.FromJson<AppSettings>(File.ReadAllText(path));
                Assert.Equal(AppSettings.CurrentSchemaVersion, saved.schemaVersion);
                Assert.Equal("katana", saved.defaultPropId);

                // 現行版は移行しない
                s.multiMonitor = false;
                Assert.True(SettingsStore.Save(s));
                Assert.False(File.Exists(path + ".tmp"));
                Assert.False(SettingsStore.Load().multiMonitor);
                Assert.Equal("v.vrm", SettingsStore.Load().vrmPath);

                // 壊れたファイルは .bak へ退避（古い .bak は置き換え）して既定値
                File.WriteAllText(bak, "old");
                File.WriteAllText(path, "{ not json");
                Assert.Equal("", SettingsStore.Load().vrmPath);
                Assert.False(File.Exists(path));
                Assert.Equal("{ not json", File.ReadAllText(bak));
                Assert.False(SettingsStore.Save(null));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", home);
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            }
        }

        static LogicalPadState Map(float x, float y, int hat, uint buttons = 0, PadMapping mapping = null)
            => PadMapper.Map(new RawPadState { LeftX = x, LeftY = y, Hat = hat, Buttons = buttons, Connected = true }, mapping);

        [Fact]
        public void PadStickDeadZoneAndButtons()
        {
            Assert.Equal(0f, Map(0.17f, 0f, -1).Move.sqrMagnitude);
            Assert.Equal(0.5f, Map(0.59f, 0f, -1).Move.x, 4);
            Assert.Equal(1f, Map(3f, 0f, -1).Move.x, 4);
            Assert.False(PadMapper.Map(new RawPadState { LeftX = 1f, Buttons = 1 }, null).Connected);

            var m = new PadMapping { Buttons = new LogicalButton?[] { null, LogicalButton.Start } };
            var st = Map(0f, 0f, -1, 0b111, m);
            Assert.Equal(1u << (int)LogicalButton.Start, st.Buttons);
            Assert.True(Map(0f, 0f, -1, 1).IsPressed(LogicalButton.South));   // 表が無ければ既定の並び
        }

        [Fact]
        public void PadHatDrivesDPadAndMoveOnlyInsideDeadZone()
        {
            var ne = Map(0.1f, 0f, 1);
            Assert.True(ne.IsPressed(LogicalButton.DPadUp) && ne.IsPressed(LogicalButton.DPadRight));
            Assert.False(ne.IsPressed(LogicalButton.DPadDown) || ne.IsPressed(LogicalButton.DPadLeft));
            Assert.Equal(0.7071f, ne.Move.x, 3);
            Assert.Equal(0.7071f, ne.Move.y, 3);
            Assert.Equal(-1f, Map(0f, 0f, 6).Move.x);

            var stick = Map(0f, -1f, 2);
            Assert.Equal(-1f, stick.Move.y, 4);
            Assert.True(stick.IsPressed(LogicalButton.DPadRight));
            Assert.Equal(0u, Map(0f, 0f, 8).Buttons);
        }

        static JumpGate Grounded()
        {
            var g = new JumpGate();
            g.Reset();
            g.Tick(0.02f, true, false, false);
            return g;
        }

        [Fact]
        public void JumpGateCoyoteTimeAndBuffer()
        {
            var t = ScriptableObject.CreateInstance<PlayerTuning>();   // coyote 0.08 s / buffer 0.10 s

            var g = Grounded();
            g.Tick(0.07f, false, true, true);
            Assert.True(g.TryConsumeJump(t));
            g.Tick(0.02f, false, true, true);
            Assert.False(g.TryConsumeJump(t));                          // 着地するまで次は跳べない

            g = Grounded();
            g.Tick(0.09f, false, true, true);
            Assert.False(g.TryConsumeJump(t));
            g.Tick(0.05f, true, false, true);
            Assert.True(g.TryConsumeJump(t));                           // 先行入力が着地で発動

            g = Grounded();
            g.Tick(0.2f, false, true, true);
            g.Tick(0.11f, true, false, true);
            Assert.False(g.TryConsumeJump(t));                          // 期限切れの先行入力
        }

        [Fact]
        public void JumpGateCutsOncePerJumpOnlyWhileRisingReleased()
        {
            var t = ScriptableObject.CreateInstance<PlayerTuning>();
            var g = Grounded();
            g.Tick(0.02f, true, true, true);
            Assert.True(g.TryConsumeJump(t));
            g.Tick(0.02f, false, false, true);
            Assert.False(g.ShouldCutJump(5f));
            g.Tick(0.02f, false, false, false);
            Assert.False(g.ShouldCutJump(-1f));
            Assert.True(g.ShouldCutJump(5f));
            Assert.False(g.ShouldCutJump(5f));

            g.Tick(0.02f, true, true, false);
            Assert.True(g.TryConsumeJump(t));
            Assert.True(g.ShouldCutJump(5f));
        }

        [Fact]
        public void GrabResetDoesNotCutTheThrow()
        {
            var g = new JumpGate();
            g.Reset();
            g.Tick(0.02f, false, false, false);
            Assert.False(g.ShouldCutJump(5f));
        }

        [Fact]
        public void PadAssignmentParsing()
        {
            Assert.Equal(PadAssignment.Kind.Auto, PadAssignment.Resolve(" ", true).Kind);
            Assert.Equal(PadAssignment.Kind.None, PadAssignment.Resolve(null, false).Kind);
            Assert.Equal(PadAssignment.Kind.Auto, PadAssignment.Resolve("AUTO", false).Kind);
            Assert.Equal(PadAssignment.Kind.None, PadAssignment.Resolve("None", true).Kind);
            Assert.Equal(PadAssignment.Kind.Auto, PadAssignment.Resolve(" auto ", false).Kind);
            var pad = PadAssignment.Resolve(" XINPUT#0 ", true);
            Assert.Equal(PadAssignment.Kind.Pad, pad.Kind);
            Assert.Equal("XINPUT#0", pad.Key);
        }
    }
}
