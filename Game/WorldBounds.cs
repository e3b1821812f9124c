/*
 * Derives the player's world-space limits from the screen layout. Rebuild picks the covered pixel
 * rectangle and the floor segments, then converts the edges to world units. Normally that is one
 * floor along the bottom of the work area; with MultiMonitor and more than one monitor,
 * MonitorLayout supplies the spans. ApplyTo copies the limits onto a PlayerController,
 * IsOnFloorLine tests feet against the floors, and SpawnPoint gives a start point above the top.
 * Until Rebuild succeeds, values stay at their defaults, with infinite side limits.
 */
using App.Domain;
using App.Infrastructure.Win32;
using UnityEngine;

namespace App.Game
{
    public sealed class WorldBounds
    {
        /// <summary>
        /// Spawn height above the top of the bounds, in screen pixels.
        /// </summary>
        const int SpawnAboveTopPx = 120; 

        public float FloorTopY { get; private set; }
        public float HalfWidth { get; private set; }
        public float LeftX { get; private set; } = float.NegativeInfinity;
        public float RightX { get; private set; } = float.PositiveInfinity;
        public int WorkAreaBottom { get; private set; }
        public bool IsReady { get; private set; }
        public RectI BoundsRect { get; private set; }
        readonly System.Collections.Generic.List<Segment> _floors
            = new System.Collections.Generic.List<Segment>(4);
        public System.Collections.Generic.IReadOnlyList<Segment> Floors => _floors;

        public bool MultiMonitor { get; set; }
        public void Rebuild(ScreenMapper screen)
        {
            if (screen == null || !screen.IsReady) return;
            // An empty work area falls back to the monitor, and an empty monitor falls back to the
            // client rectangle.
            var work = screen.WorkAreaRect.IsEmpty ? screen.MonitorRect : screen.WorkAreaRect;
            var fallback = screen.MonitorRect.IsEmpty ? screen.ClientRect : screen.MonitorRect;
            var monitors = screen.Monitors;
            bool multi = MultiMonitor && monitors != null && monitors.Count > 1;

            if (multi)
            {
                BoundsRect = screen.VirtualRect;
                WorkAreaBottom = MonitorLayout.LowestFloorY(monitors);
                MonitorLayout.FloorSpans(monitors, _floors);
            }
            else
            {
                BoundsRect = fallback;
                WorkAreaBottom = work.Bottom;
                _floors.Clear();
                _floors.Add(new Segment(
                    new PointI(fallback.Left, work.Bottom),
                    new PointI(fallback.Right, work.Bottom)));
            }
            // The floor height is the world y of WorkAreaBottom. The side limits are converted at
            // screen y 0, using only their x.
            FloorTopY = screen.ToWorld(BoundsRect.Left, WorkAreaBottom).y;
            LeftX = screen.ToWorld(BoundsRect.Left, 0).x;   
            RightX = screen.ToWorld(BoundsRect.Right, 0).x; 
            // The larger distance of either side from world x 0; LeftX −8 and RightX 6 give 8.
            HalfWidth = Mathf.Max(Mathf.Abs(LeftX), Mathf.Abs(RightX));
            IsReady = true;
            Debug.Log(
                $"[Bounds] floorTopY={FloorTopY:F2} halfWidth={HalfWidth:F2} " +
                $"work={work} monitor={fallback} multi={multi} " +
                $"bounds={BoundsRect} floors={_floors.Count} " +
                $"monitors={monitors?.Count ?? 0}");
        }
        /// <summary>
        /// Returns true for the first floor segment whose span contains the feet's x and whose
        /// height is within tolerance of their y. A segment's height is taken from its A end only,
        /// so segments are treated as horizontal.
        /// </summary>
        public bool IsOnFloorLine(ScreenMapper screen, Vector2 feetWorld, float tolerance = 0.1f)
        {
            if (screen == null || !screen.IsReady) return false;
            for (int i = 0; i < _floors.Count; i++)
            {
                var f = _floors[i];
                var a = screen.ToWorld(f.A.X, f.A.Y);
                var b = screen.ToWorld(f.B.X, f.B.Y);
                if (feetWorld.x < Mathf.Min(a.x, b.x) || feetWorld.x > Mathf.Max(a.x, b.x)) continue;
                if (Mathf.Abs(feetWorld.y - a.y) <= tolerance) return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing before the first successful Rebuild.
        /// </summary>
        public void ApplyTo(PlayerController player)
        {
            if (player == null || !IsReady) return;
            player.FloorTopY = FloorTopY;
            player.HalfWidth = HalfWidth;
            player.MinX = LeftX;
            player.MaxX = RightX;
        }

        /// <summary>
        /// Centred horizontally on the work area, SpawnAboveTopPx above the top of the bounds.
        /// Example: a work area spanning 0 to 1920 with a top of 0 gives pixel (960, −120), above
        /// the visible area.
        /// </summary>
        public Vector2 SpawnPoint(ScreenMapper screen)
        {
            if (screen == null || !screen.IsReady) return Vector2.zero;
            var work = screen.WorkAreaRect.IsEmpty ? screen.MonitorRect : screen.WorkAreaRect;
            var b = BoundsRect.IsEmpty ? work : BoundsRect;        
            int cx = (work.Left + work.Right) / 2;                  
            int spawnYPx = b.Top - SpawnAboveTopPx;                 
            return screen.ToWorld(cx, spawnYPx);
        }
    }
}
