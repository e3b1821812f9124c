/*
 * Runs game components in process on the engine, advancing the simulation with
 * EngineLoop.RunFrames. The tests cover block placement and persistence, blocks hit from below by
 * a jumping player, the idle posture and fidget directors, animator rebinding, prop definition
 * parsing, hit sparks and arrows stuck to windows. The static constructor registers the layer
 * names before any test looks them up. Screen() gives a ready ScreenMapper, which turns pixel
 * positions into world positions for the tests that need it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using App.Domain;
using App.Game;
using App.Game.Arrows;
using App.Game.Blocks;
using App.Game.Effects;
using App.Game.Props;
using App.Game.Settings;
using App.Infrastructure.Win32;
using UnityEngine;
using Xunit;

namespace App.Tests
{
    public class GameTests
    {
        static GameTests()
        {
            Layers.Ensure();
        }

        static ScreenMapper Screen()
        {
            var s = new ScreenMapper();
            // Recalculate must run before ToWorld, and the test fails early if the mapper is not
            // ready after it.
            s.Recalculate();
            Assert.True(s.IsReady);
            return s;
        }

        static Transform Root(string name) => new GameObject(name).transform;

        static Transform FirstChild(Transform t)
        {
            // Gives the first child, or null when t has none.
            foreach (Transform c in t) return c;
            return null;
        }

        [Fact]
        public void BlocksAreSavedMovedReloadedAndRemoved()
        {
            var screen = Screen();
            var settings = new AppSettings();
            var blocks = new BlockManager(Root("b1"), screen, null, settings);
            // The block is placed at a world position but stored in settings as pixels, so the
            // entry must read back 500, 400.
            var block = blocks.Add(screen.ToWorld(500, 400), BlockKind.Brick);
            var entry = Assert.Single(settings.blocks);
            Assert.Equal(("brick", 500, 400), (entry.kind, entry.x, entry.y));
            Assert.Equal(LayerMask.NameToLayer("Platform"), block.gameObject.layer);

            block.SetWorldPosition(screen.ToWorld(620, 300));
            // The first commit reports true because the block moved. The second has nothing new to
            // save and reports false.
            Assert.True(blocks.CommitPosition(block));
            Assert.False(blocks.CommitPosition(block));
            // Reposition places blocks again from the saved pixels. The round trip must land
            // within 0.015 world units.
            blocks.Reposition();
            Assert.Equal((620, 300), (entry.x, entry.y));
            Assert.True((block.WorldPosition - (Vector2)screen.ToWorld(620, 300)).magnitude < 0.015f);

            // A JSON round trip of the settings checks that the saved entries alone are enough for
            // Rebuild to recreate the block.
            var loaded = JsonUtility.FromJson<AppSettings>(JsonUtility.ToJson(settings, true));
            var again = new BlockManager(Root("b2"), screen, null, loaded);
            again.Rebuild();
            Assert.Equal(1, again.Count);
            // The kind is stored as the string "brick" and must parse back to BlockKind.Brick.
            Assert.Equal(BlockKind.Brick, Assert.Single(loaded.blocks).Kind);

            // Removing the block must drop it from both the manager and the settings list.
            Assert.True(blocks.Remove(block));
            Assert.Empty(settings.blocks);
            Assert.Equal(0, blocks.Count);
        }

        [Fact]
        public void BrickHitFromBelowBreaksAndLeavesSettings()
        {
            var screen = Screen();
            var settings = new AppSettings();
            var blocks = new BlockManager(Root("b3"), screen, null, settings);
            var brick = blocks.Add(new Vector2(0f, 3f), BlockKind.Brick);
            var bumped = false;
            brick.Bumped += () => bumped = true;

            var body = JumpInto(brick);
            EngineLoop.RunFrames(30);

            Assert.True(bumped);
            // A broken brick is gone from the manager and from the saved settings.
            Assert.Equal(0, blocks.Count);
            Assert.Empty(settings.blocks);
            UnityEngine.Object.Destroy(body);
        }

        [Fact]
        public void QuestionBlockHitFromBelowHopsAndComesBack()
        {
            var blocks = new BlockManager(Root("b4"), Screen(), null, new AppSettings());
            var block = blocks.Add(new Vector2(0f, 3f), BlockKind.Question);
            var visual = FirstChild(block.transform);

            var body = JumpInto(block);
            float top = 0f;
            // Records the highest local y of the visual child over 30 frames, then runs 30 more
            // frames so the hop can finish.
            for (int i = 0; i < 30; i++)
            {
                EngineLoop.RunFrames(1);
                top = Mathf.Max(top, visual.localPosition.y);
            }
            EngineLoop.RunFrames(30);

            // 見た目だけが跳ねて元へ戻り、ブロックは残る
            Assert.True(top > block.Size * 0.1f, $"top={top}");
            Assert.Equal(Vector3.zero, visual.localPosition);
            Assert.Equal(new Vector2(0f, 3f), block.WorldPosition);
            Assert.Equal(1, blocks.Count);
            UnityEngine.Object.Destroy(body);
        }

        /// <summary>頭が block の下面の 0.3u 下から、上向きに跳んで当たるプレイヤー。</summary>
        static GameObject JumpInto(DesktopBlock block)
        {
            var body = new GameObject("Jumper");
            body.layer = LayerMask.NameToLayer("Player");
            var rb = body.AddComponent<Rigidbody2D>();
            body.AddComponent<CapsuleCollider2D>().size = new Vector2(0.5f, 1.6f);
            body.AddComponent<PlayerController>();
            // The capsule is 1.6 tall, so its centre sits 0.8 below its head. With a block of Size
            // 1 at y = 3 the bottom face is at 2.5, the centre at 1.4 and the head at 2.2, which
            // is 0.3 below the face.
            body.transform.position = new Vector3(0f, block.WorldPosition.y - block.Size * 0.5f - 0.3f - 0.8f, 0f);
            rb.linearVelocity = new Vector2(0f, 5f);
            return body;
        }

        [Fact]
        public void PostureSelectSkipsBusyHandsAndRecentPicks()
        {
            var d = new IdlePostureDirector(7);
            // With both hands busy, every pick must be an entry whose Uses is None. The two checks
            // below also forbid repeating either of the last two picks.
            d.SetOccupied(IdleLimbs.BothHands);
            int last = -1, before = -1;
            for (int i = 0; i < 100; i++)
            {
                int j = d.Select();
                Assert.Equal(IdleLimbs.None, IdlePostureDirector.Table[j].Uses);
                Assert.NotEqual(last, j);
                Assert.NotEqual(before, j);
                before = last;
                last = j;
            }
            // Once every entry from index 1 on is disabled, Select reports -1.
            for (int i = 1; i < IdlePostureDirector.Table.Length; i++) d.SetEntryEnabled(i, false);
            Assert.Equal(-1, d.Select());
        }

        [Fact]
        public void AnimatorRebindDropsTheSittingOfTheLastModel()
        {
            // Builds an Animator whose controller has one base layer and a float parameter for
            // each given name.
            static Animator With(params string[] names)
            {
                var ps = Array.ConvertAll(names, n => new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Float });
                var a = new GameObject("model").AddComponent<Animator>();
                a.runtimeAnimatorController = new RuntimeAnimatorController(ps, new[] { "Base Layer" });
                return a;
            }
            var anim = new AvatarAnimator(null);
            anim.Bind(With("Speed", "IsGrounded", "VerticalVelocity", "Sitting"));
            Assert.True(anim.SittingAvailable);
            // Binding a second model without a Sitting parameter must clear availability rather
            // than keep the earlier model's.
            anim.Bind(With("Speed", "IsGrounded", "VerticalVelocity"));
            Assert.False(anim.SittingAvailable);
        }

        [Fact]
        public void DisablingThePlayingFidgetLetsTheNextOneCome()
        {
            var d = new IdleFidgetDirector(3);
            d.SetDelay(0.5f);
            var ctx = new IdleFidgetDirector.Context { Grounded = true, CurrentYaw = 90f, FacingSettled = true };
            // Ticks 0.05 s at a time for up to 2 s until a fidget starts.
            for (int i = 0; i < 40 && !d.Active; i++) d.Tick(0.05f, in ctx, false);
            Assert.True(d.Active);
            // Disabling the entry that is playing must stop it at once, and the next loop must
            // then start another.
            d.SetEntryEnabled(d.Index, false);
            Assert.False(d.Active);
            for (int i = 0; i < 40 && !d.Active; i++) d.Tick(0.05f, in ctx, false);
            Assert.True(d.Active);
        }

        [Fact]
        public void PropJsonKindsAndStanceModeAreParsed()
        {
            // The kind names are given in mixed case, so parsing must ignore case. "swing" is
            // expected to map to Motion.
            const string json = @"{""model"":""a.glb"",""holster"":""s.glb"",
                ""stance"":{""layer"":""L"",""state"":""S"",""mode"":""aim""},
                ""actions"":[{""id"":""a"",""kind"":""toggledraw""},{""id"":""b"",""kind"":""TOGGLEHOLD""},
                {""id"":""c"",""kind"":""ToggleStance""},{""id"":""d"",""kind"":""stancestep"",""step"":1},
                {""id"":""e"",""kind"":""gesture""},{""id"":""f"",""kind"":""swing""}]}";
            // The loader callback supplies the text for any path, so no file is read.
            var def = PropCatalog.Load(Path.Combine("x", "bow", "prop.json"), _ => json);
            Assert.Equal(PropStanceMode.Aim, def.stance.Mode);
            Assert.Equal(new[] { PropActionKind.ToggleDraw, PropActionKind.ToggleHold, PropActionKind.ToggleStance,
                PropActionKind.StanceStep, PropActionKind.Gesture, PropActionKind.Motion },
                def.actions.ConvertAll(a => a.Kind).ToArray());
            // Keys の段送りは段が 2 つ要る。
            Assert.Null(PropCatalog.Load("p.json", _ => json.Replace("\"aim\"", "\"Keys\"")));
        }

        [Fact]
        public void SparkScalesTurnsAndEndsWithItsLife()
        {
            var root = Root("fx");
            // Per the assertions, the second argument scales the star and the third is its life in
            // seconds.
            var sparks = new HitSparkManager(root);
            sparks.Spawn(new Vector3(1f, 2f, 0f), 0.5f, 1f);
            sparks.Tick(0.2f, 3f);
            // The spark's root child holds the star as its first child.
            var star = FirstChild(FirstChild(root));
            Assert.Equal(0.5f * HitSparkArt.ScaleAt(0.2f, 1f), star.localScale.x, 4);
            Assert.Equal(HitSparkArt.SpinAt(0.2f, 1f), Mathf.DeltaAngle(0f, star.localEulerAngles.z), 2);
            // After 0.9 s in total the spark is still alive. At 1.05 s it is gone.
            sparks.Tick(0.7f, 3f);
            Assert.Equal(1, sparks.ActiveCount);
            sparks.Tick(0.15f, 3f);
            Assert.Equal(0, sparks.ActiveCount);
            sparks.Dispose();
        }

        [Fact]
        public async Task ArrowSticksFollowsItsWindowHidesAndExpires()
        {
            // A uniquely named temporary GLB is written here and deleted at the end of the test.
            var glb = Path.Combine(Path.GetTempPath(), $"arrow-{Guid.NewGuid():N}.glb");
            TestGlb.WriteProp(glb, "Arrow");
            var screen = Screen();
            var settings = new AppSettings { maxStuckArrows = 2 };
            var arrows = new StuckArrowManager(Root("arrows"), screen, settings);
            await arrows.PrepareAsync(glb);

            var hwnd = new IntPtr(0x1234);
            var rect = new RectI(300, 200, 700, 500);
            var windows = new List<WindowRect> { new WindowRect(hwnd, rect, 0) };
            // The hit point is on the window's left edge, 120 px below its top. The miss is 3
            // world units further left, outside the window.
            var hit = screen.ToWorld(rect.Left, rect.Top + 120);
            var strike = new PropRig.ProjectileStrike(new Vector3(hit.x, hit.y, 0f), Quaternion.Euler(90f, 0f, 0f), 1f, 1, glb);
            var miss = new PropRig.ProjectileStrike(new Vector3(hit.x - 3f, hit.y, 0f), Quaternion.identity, 1f, 1, glb);

            Assert.False(arrows.Add(in miss, windows));
            Assert.True(arrows.Add(in strike, windows));
            arrows.TryGetArrow(0, out var stuck, out var visible);
            // Only the position left of the hit point is checked here, not the exact offset.
            Assert.True(visible && stuck.x < hit.x);

            // The window moves by +260, −90 px, and its z index changes to 7.
            windows[0] = new WindowRect(hwnd, new RectI(560, 110, 960, 410), 7);
            arrows.Refresh(windows, 0.016f);
            arrows.TryGetArrow(0, out var followed, out visible);
            // The arrow should move by the world offset between the old anchor pixel (300,320) and
            // the new one (560,230). The tolerance is 1.5 hundredths of a unit.
            var expected = stuck + (Vector3)(screen.ToWorld(rect.Left + 260, rect.Top + 30) - screen.ToWorld(rect.Left, rect.Top + 120));
            Assert.True(visible && (followed - expected).magnitude * 100f < 1.5f);

            windows.Clear();
            // With the window gone the arrow is hidden but still counted. A later 5.1 s refresh
            // removes it.
            arrows.Refresh(windows, 0.016f);
            arrows.TryGetArrow(0, out _, out visible);
            Assert.Equal((1, false), (arrows.Count, visible));
            arrows.Refresh(windows, 5.1f);
            Assert.Equal(0, arrows.Count);

            // 上限を超えたら古い矢から消え、設定で切れば刺さらない。
            windows.Add(new WindowRect(hwnd, rect, 0));
            // With a cap of 2, three successful adds leave two arrows.
            for (int i = 0; i < 3; i++) Assert.True(arrows.Add(in strike, windows));
            Assert.Equal(2, arrows.Count);
            // Turning off sticking makes Add refuse even a hit.
            settings.arrowsStickToWindows = false;
            Assert.False(arrows.Add(in strike, windows));
            arrows.Dispose();
            File.Delete(glb);
        }
    }
}
