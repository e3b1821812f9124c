/*
 * Builds edge colliders and a player with a default PlayerTuning, each test under its own root
 * that is destroyed in finally. The tests then step the engine with EngineLoop and check the
 * player's position. They cover resting height, jump apex against the tuning's prediction, one-way
 * platforms, solid and trigger walls, avatar-root scaling and IdleProbe ledge detection.
 */
using System.Collections.Generic;
using App.Game;
using UnityEngine;
using Xunit;

namespace App.Tests
{
    // 他のテストの物体から離れた場所 (x ≒ 1000, y ≒ 40) に足場を置く
    public class PhysicsTests
    {
        const float X = 1000f, Line = 40f;

        static PhysicsTests()
        {
            // Layer names must exist before Edge assigns layers by name.
            Layers.Ensure();
        }

        // PlatformColliderManager と同じ設定の辺
        static EdgeCollider2D Edge(Transform root, string layer, bool oneWay, params Vector2[] pts)
        {
            var go = new GameObject(layer);
            go.transform.SetParent(root, false);
            go.layer = LayerMask.NameToLayer(layer);
            var e = go.AddComponent<EdgeCollider2D>();
            e.SetPoints(new List<Vector2>(pts));
            // Every edge gets the effector component with a 170° arc. Only one-way edges enable it
            // and let the collider use it.
            e.edgeRadius = 0.01f;
            var eff = go.AddComponent<PlatformEffector2D>();
            eff.surfaceArc = 170f;
            e.usedByEffector = eff.enabled = oneWay;
            return e;
        }

        static PlayerController Player(Transform root, Vector2 at)
        {
            var go = new GameObject("Player");
            go.transform.SetParent(root, false);
            go.transform.position = at;
            go.AddComponent<Rigidbody2D>();
            var p = go.AddComponent<PlayerController>();
            // A freshly created PlayerTuning instance supplies the default tuning values.
            p.SetTuning(ScriptableObject.CreateInstance<PlayerTuning>());
            return p;
        }

        static float Y(PlayerController p) => p.transform.position.y;

        [Fact]
        public void AvatarRootSetAfterAwakeScalesFromItsOwnPosition()
        {
            var p = Player(new GameObject("late-root").transform, new Vector2(X, Line + 30f));
            var avatarRoot = new GameObject("AvatarRoot").transform;
            avatarRoot.SetParent(p.transform, false);
            avatarRoot.localPosition = new Vector3(0f, -0.8f, 0f);
            p.SetAvatarRoot(avatarRoot);
            p.BodyScale = 2f;
            // The avatar root's −0.8 offset doubles to −1.6 with BodyScale 2, even though the root
            // was set after Awake.
            Assert.Equal(-1.6f, avatarRoot.localPosition.y, 3);
        }

        [Fact]
        public void JumpReachesPredictedHeightAndComesToRestOnTheEdge()
        {
            var root = new GameObject("PhysicsJump").transform;
            try
            {
                Edge(root, "Floor", false, new Vector2(X - 10f, Line), new Vector2(X + 10f, Line));
                var p = Player(root, new Vector2(X, Line + 2f));
                EngineLoop.RunFrames(60);
                Assert.True(p.IsGrounded);
                // At rest the player's position must be 0.8–0.83 above the edge line.
                Assert.InRange(Y(p) - Line, 0.8f, 0.83f);

                float start = Y(p), apex = start;
                // The second flag is true only on the first frame, and the third stays true for
                // all 90 frames.
                p.FeedInput(0f, true, true);
                for (int i = 0; i < 90; i++)
                {
                    EngineLoop.RunFrames(1);
                    p.FeedInput(0f, false, true);
                    apex = Mathf.Max(apex, Y(p));
                }
                float predicted = p.Tuning.PredictedJumpHeight;
                // The apex must fall within ±3% of PredictedJumpHeight, and the player must land
                // back at its start height to three decimals.
                Assert.InRange(apex - start, predicted * 0.97f, predicted * 1.03f);
                Assert.True(p.IsGrounded);
                Assert.Equal(start, Y(p), 3);
            }
            finally { Object.DestroyImmediate(root.gameObject); }
        }

        [Fact]
        public void OneWayTopIsPassedFromBelowAndWallsStopOnlyWhenSolid()
        {
            var root = new GameObject("PhysicsRules").transform;
            try
            {
                Edge(root, "Floor", false, new Vector2(X - 10f, Line), new Vector2(X + 10f, Line));
                // The one-way platform is 2 units wide and 1.2 above the floor. The wall rises 3
                // units at X − 4.
                Edge(root, "Platform", true, new Vector2(X - 1f, Line + 1.2f), new Vector2(X + 1f, Line + 1.2f));
                var wall = Edge(root, "Wall", false, new Vector2(X - 4f, Line), new Vector2(X - 4f, Line + 3f));
                var p = Player(root, new Vector2(X, Line + 0.9f));
                EngineLoop.RunFrames(30);
                Assert.InRange(Y(p) - Line, 0.8f, 0.83f);

                // 下から跳べば抜けて、上に立つ
                p.FeedInput(0f, true, true);
                EngineLoop.RunFrames(90);
                Assert.True(p.IsGrounded);
                // After passing up through the platform, the player must rest on its top.
                Assert.InRange(Y(p) - Line - 1.2f, 0.8f, 0.83f);

                // 端から歩いて降り、壁で止まる。トリガーの壁は抜ける
                for (int i = 0; i < 120; i++) { p.FeedInput(-1f, false, false); EngineLoop.RunFrames(1); }
                // Walking left off the platform's end at X − 1, the player drops to the floor and
                // stops 0.25–0.27 right of the wall line.
                Assert.InRange(p.transform.position.x, X - 4f + 0.25f, X - 4f + 0.27f);
                Assert.InRange(Y(p) - Line, 0.8f, 0.83f);
                // As a trigger the wall no longer blocks, so 30 more frames carry the player past
                // X − 4.5.
                wall.isTrigger = true;
                for (int i = 0; i < 30; i++) { p.FeedInput(-1f, false, false); EngineLoop.RunFrames(1); }
                Assert.True(p.transform.position.x < X - 4.5f);
            }
            finally { Object.DestroyImmediate(root.gameObject); }
        }

        [Fact]
        public void IdleProbeSeesTheLedgeAtTheSegmentEnd()
        {
            var root = new GameObject("PhysicsProbe").transform;
            try
            {
                IdleProbe.InvalidateMask();
                // The platform ends 0.3 to the right of the player at X, so a ledge is expected
                // ahead and none behind. From X − 1.5 both ends are 1.5 away, so neither is
                // flagged.
                Edge(root, "Platform", true, new Vector2(X - 3f, Line), new Vector2(X + 0.3f, Line));
                var p = Player(root, new Vector2(X, Line + 0.9f));
                EngineLoop.RunFrames(30);
                var end = IdleProbe.Sample(p);
                Assert.True(end.Grounded && end.LedgeAhead && !end.LedgeBehind && !end.CeilingAbove);

                p.Teleport(new Vector2(X - 1.5f, Line + 0.9f));
                EngineLoop.RunFrames(30);
                var middle = IdleProbe.Sample(p);
                Assert.True(middle.Grounded && !middle.LedgeAhead && !middle.LedgeBehind);
            }
            finally { Object.DestroyImmediate(root.gameObject); }
        }
    }
}
