/*
 * Feeds screen rectangles to SilhouetteBuilder and checks the PlatformGeometry it fills: the top
 * polylines, the wall edges, solidity tests and the nearest-edge finders. It also checks
 * MonitorLayout floor spans. Opts and Build set up a build over a fixed 1000×800 region, and Tops
 * and Walls flatten the result into strings. Each assertion can then compare whole outlines
 * against one expected text.
 */
using System.Collections.Generic;
using System.Linq;
using App.Domain;
using Xunit;

namespace App.Tests
{
    public class DomainTests
    {
        /// <summary>
        /// The build region is 1000×800. Opts passes a work area whose bottom is 760, and that
        /// bottom becomes the floor line when AddBounds is on.
        /// </summary>
        static readonly RectI Region = new RectI(0, 0, 1000, 800);

        /// <summary>
        /// By default the options allow a 1 px gap, no corner shrink, no bounds line and no walls.
        /// </summary>
        static BuildOptions Opts(int gap = 1, int shrink = 0, bool bounds = false, bool walls = false)
        {
            var o = BuildOptions.Default(Region, new RectI(0, 0, 1000, 760));
            o.GapTolerancePx = gap;
            o.ShrinkRoundedCornersPx = shrink;
            o.AddBounds = bounds;
            o.GenerateWalls = walls;
            return o;
        }

        static PlatformGeometry Build(BuildOptions o, params RectI[] rects)
        {
            var g = new PlatformGeometry();
            // Each rectangle gets handle i + 1 and z index i from its argument position, so
            // reversing the arguments reverses the z order.
            var list = rects.Select((r, i) => new WindowRect(new System.IntPtr(i + 1), r, i)).ToList();
            new SilhouetteBuilder().Build(list, ref o, g);
            return g;
        }

        /// <summary>
        /// Polylines are separated by " | " and points within one by spaces, as "x,y".
        /// </summary>
        static string Tops(PlatformGeometry g)
            => string.Join(" | ", g.TopPolylines.Select(l => string.Join(" ", l.Points.Select(p => $"{p.X},{p.Y}"))));

        static string Walls(PlatformGeometry g)
            => string.Join(" | ", g.WallEdges.Select(s => $"{s.A.X},{s.A.Y} {s.B.X},{s.B.Y}"));

        [Fact]
        public void TopsAreTheUncoveredUpperOutlineOfTheUnion_WhateverTheZOrder()
        {
            var a = new RectI(100, 100, 300, 300);
            var b = new RectI(200, 200, 400, 400);          // a が上辺の左半分を覆う
            var c = new RectI(500, 100, 700, 200);
            var d = new RectI(500, 200, 700, 300);          // c の真下に接して積まれる
            var e = new RectI(900, 300, 1100, 400);         // 領域の右端で切れる
            // In this layout a's top covers 100–300. Only 300–400 of b's top stays uncovered,
            // because a covers 200–300. d's top is hidden by c sitting on it, and e is cut off at
            // the region edge, x = 1000.
            const string expected = "100,100 300,100 | 500,100 700,100 | 300,200 400,200 | 900,300 1000,300";
            Assert.Equal(expected, Tops(Build(Opts(), a, b, c, d, e)));
            Assert.Equal(expected, Tops(Build(Opts(), e, d, c, b, a)));
            // A repeated a and an extra rectangle lying inside c and d together must leave the
            // outline unchanged.
            Assert.Equal(expected, Tops(Build(Opts(), a, b, a, c, d, e, new RectI(600, 150, 650, 250))));
        }

        [Fact]
        public void SmallStepsAndGapsChain_LargerOnesSplit()
        {
            var left = new RectI(0, 100, 100, 300);
            // With a 1 px tolerance, a gap of 1 px (100→101) chains into one line, while a 2 px
            // gap (102) splits. With tolerance 0, the 1 px gap also splits.
            Assert.Equal("0,100 200,100", Tops(Build(Opts(gap: 1), left, new RectI(101, 100, 200, 300))));
            Assert.Equal("0,100 100,100 | 102,100 200,100", Tops(Build(Opts(gap: 1), left, new RectI(102, 100, 200, 300))));
            Assert.Equal("0,100 100,100 | 101,100 200,100", Tops(Build(Opts(gap: 0), left, new RectI(101, 100, 200, 300))));
            // Under default options a 5 px step down is kept in one polyline with a vertical pair
            // of points at x = 100. A 20 px step starts a new polyline.
            Assert.Equal("0,100 100,100 100,105 200,105", Tops(Build(Opts(), left, new RectI(100, 105, 200, 300))));
            Assert.Equal("0,100 100,100 | 100,120 200,120", Tops(Build(Opts(), left, new RectI(100, 120, 200, 300))));
        }

        [Fact]
        public void CornerShrinkPullsEndsInAndDropsLinesTooShort()
        {
            // Shrinking by 8 turns 100–300 into 108–292. The 16 px wide rectangle shrinks to zero
            // length, so it is dropped and counted as one degenerate edge.
            var g = Build(Opts(shrink: 8), new RectI(100, 100, 300, 300), new RectI(500, 100, 516, 300), new RectI(600, 100, 700, 300));
            Assert.Equal("108,100 292,100 | 608,100 692,100", Tops(g));
            Assert.Equal(1, g.DegenerateEdgeCount);
        }

        [Fact]
        public void WallsAreVerticalSidesExceptChainedSteps_FloorLineFirst()
        {
            var steps = new[] { new RectI(100, 500, 300, 700), new RectI(300, 505, 500, 700) };
            // The walls are the left side of the first step and the right side of the second. The
            // shared side at x = 300 joins a 5 px step that chains, so it produces no wall.
            Assert.Equal("100,500 100,700 | 500,505 500,700", Walls(Build(Opts(walls: true), steps)));
            Assert.Empty(Build(Opts(walls: false), steps).WallEdges);

            var g = Build(Opts(bounds: true), new RectI(100, 100, 300, 300));
            // With bounds on, the floor line at the work-area bottom (760) comes first, ahead of
            // the window tops.
            Assert.Equal("0,760 1000,760 | 100,100 300,100", Tops(g));
            Assert.Equal("100,100 300,100", Tops(Build(Opts(bounds: false), new RectI(100, 100, 300, 300))));
        }

        [Fact]
        public void SolidityAndFinders()
        {
            var g = Build(Opts(), new RectI(100, 100, 300, 300), new RectI(200, 200, 400, 400));
            // Solidity includes the top-left edges and excludes the right and bottom edges of a:
            // (300,150) and (150,300) are not solid.
            Assert.True(g.IsSolid(new PointI(100, 100)));
            Assert.True(g.IsSolid(new PointI(350, 250)));
            Assert.False(g.IsSolid(new PointI(300, 150)));
            Assert.False(g.IsSolid(new PointI(150, 300)));

            // At x = 350, b's top at 200 lies within 64 of y = 250. At x = 250, b's top is covered
            // by a, so the search needs range 200 to reach a's top at 100. With range 64 at x =
            // 150 the top is out of reach, and at x = 50 nothing lies above, so both give
            // int.MinValue.
            Assert.Equal(200, g.FindTopEdgeAbove(350, 250, 64));
            Assert.Equal(100, g.FindTopEdgeAbove(250, 250, 200));   // 覆われた b の上辺は数えない
            Assert.Equal(int.MinValue, g.FindTopEdgeAbove(150, 250, 64));
            Assert.Equal(int.MinValue, g.FindTopEdgeAbove(50, 250, 64));

            // At y = 250, b's left side (200) lies inside a and a's right side (300) lies inside
            // b. The nearest walls are therefore 100 and 400. Above or below all rectangles the
            // search gives int.MinValue or int.MaxValue.
            Assert.Equal(100, g.FindNearestWallX(250, 250, true));
            Assert.Equal(400, g.FindNearestWallX(250, 250, false));
            Assert.Equal(int.MinValue, g.FindNearestWallX(250, 50, true));
            Assert.Equal(int.MaxValue, g.FindNearestWallX(250, 450, false));
        }

        [Fact]
        public void MonitorLayoutGivesOneFloorPerMonitor()
        {
            var monitors = new[]
            {
                new MonitorInfo(new RectI(0, 0, 1920, 1080), new RectI(0, 0, 1920, 1040)),
                new MonitorInfo(new RectI(1920, -200, 3200, 824), new RectI(1920, -200, 3200, 784)),
            };
            // The list starts with a dummy segment. The expected text lacks it, so FloorSpans must
            // replace the contents rather than append.
            var floors = new List<Segment> { new Segment(new PointI(1, 1), new PointI(2, 1)) };
            MonitorLayout.FloorSpans(monitors, floors);
            // The lowest floor is the largest work-area bottom: 1040 against 784.
            Assert.Equal(1040, MonitorLayout.LowestFloorY(monitors));
            Assert.Equal("0,1040 1920,1040 | 1920,784 3200,784",
                string.Join(" | ", floors.Select(s => $"{s.A.X},{s.A.Y} {s.B.X},{s.B.Y}")));
        }
    }
}
