/*
 * Turns platform geometry into pooled EdgeCollider2D objects under one "Platforms" child,
 * rebuilding only what changed between calls to Apply. Each Apply first marks every active entry
 * as dead. It then walks floor segments, top polylines and wall edges, in that order, within a
 * MaxColliders budget. For each line it hashes the layer, a mode flag and the integer points; a
 * dead entry with the same hash is revived untouched, otherwise one is rented from the pool and
 * configured. Entries still dead at the end are deactivated and pushed back onto the pool, so an
 * entry sits either in _active plus its hash list, or in the pool alone.
 */
using System.Collections.Generic;
using System.Diagnostics;
using App.Domain;
using App.Infrastructure.Win32;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace App.Game
{
    /// <summary>
    /// 足場ジオメトリを EdgeCollider2D に反映する。
    /// 形状ハッシュが同じ線のコライダは作り直さずに使い回し、不要になったものはプールに戻す。
    /// </summary>
    public sealed class PlatformColliderManager
    {
        /// <summary>
        /// Every collider object, active or pooled, is parented here, so destroying this one object
        /// in Dispose removes them all.
        /// </summary>
        private readonly Transform _root;
        private readonly ScreenMapper _screen;
        private readonly int _layerPlatform;
        private readonly int _layerWall;
        private readonly int _layerFloor;

        /// <summary>
        /// Entries in use after the last Apply; their Alive flag only carries meaning while Apply
        /// is running.
        /// </summary>
        private readonly List<Entry> _active = new List<Entry>(128);
        private readonly Stack<Entry> _pool = new Stack<Entry>(128);
        /// <summary>
        /// Maps a shape hash to every entry with that hash; it is a list because the same shape can
        /// appear more than once, e.g. two identical floor segments: the first revives the one dead
        /// entry, the second finds none dead, so a new entry is created and appended beside it.
        /// </summary>
        private readonly Dictionary<long, List<Entry>> _byHash = new Dictionary<long, List<Entry>>();
        /// <summary>
        /// Scratch buffer of world points, refilled by each Obtain call to avoid allocating per
        /// line.
        /// </summary>
        private readonly List<Vector2> _points = new List<Vector2>(64);
        /// <summary>
        /// Two-point buffer that lets a floor segment go through the same hashing and Obtain path
        /// as a polyline.
        /// </summary>
        private readonly List<PointI> _floorPoints = new List<PointI>(2);

        // ============================== プロパティ ==============================

        public bool OneWayPlatforms { get; set; } = true;
        /// <summary>
        /// Also mixed into the wall hash as the solid flag, so toggling it rebuilds every wall with
        /// the new trigger setting.
        /// </summary>
        public bool WallCollision { get; set; }
        /// <summary>
        /// One budget shared by floors, top polylines and walls in that order.
        /// </summary>
        public int MaxColliders { get; set; } = 400;

        /// <summary>直近の Apply で MaxColliders を超えたため切り捨てられた線数。</summary>
        public int TruncatedCount { get; private set; }

        /// <summary>最後に Apply にかかった時間 (ms)。</summary>
        public double LastApplyMs { get; private set; }

        /// <summary>レイアウト反映後に実際に使われている足場コライダの本数。</summary>
        public int ActiveCount => _active.Count;

        /// <summary>直近の Apply でキャッシュから使い回せた本数。</summary>
        public int ReusedCount { get; private set; }
        /// <summary>
        /// Lines that needed a freshly configured entry in the last Apply; together with
        /// ReusedCount it counts every line processed.
        /// </summary>
        public int CreatedCount { get; private set; }

        /// <summary>
        /// Layer indexes are looked up by name once here and reused for every collider configured
        /// later.
        /// </summary>
        public PlatformColliderManager(Transform parent, ScreenMapper screen)
        {
            _screen = screen;
            var go = new GameObject("Platforms");
            go.transform.SetParent(parent, false);
            _root = go.transform;

            _layerPlatform = LayerMask.NameToLayer("Platform");
            _layerWall = LayerMask.NameToLayer("Wall");
            _layerFloor = LayerMask.NameToLayer("Floor");
        }

        // ============================== 反映 ==============================

        public void Apply(PlatformGeometry geo, int workAreaBottom,
                          IReadOnlyList<Segment> floors)
        {
            // The timing covers the whole Apply, including releasing unused entries.
            var sw = Stopwatch.StartNew();
            TruncatedCount = 0;
            ReusedCount = CreatedCount = 0;

            // いったん全部「使われていない」扱いにし、再度出た線だけ戻す
            foreach (Entry e in _active) e.Alive = false;

            // Floors take from the budget but are never cut off; the budget is only checked before
            // each top polyline and wall edge.
            var remaining = MaxColliders;
            // 床セグメント（幅のないものは飛ばす）
            if (floors != null)
            {
                for (var i = 0; i < floors.Count; i++)
                {
                    Segment f = floors[i];
                    // Segments with zero or reversed width, e.g. A.X = 100 and B.X = 100, get no
                    // collider.
                    if (f.B.X <= f.A.X) continue;
                    _floorPoints.Clear();
                    _floorPoints.Add(f.A);
                    _floorPoints.Add(f.B);
                    var fh = HashPolylinePoints(_floorPoints, _layerFloor, false);
                    Obtain(fh, _floorPoints, _layerFloor, false);
                    remaining--;
                }
            }

            for (var i = 0; i < geo.TopPolylines.Count; i++)
            {
                if (remaining <= 0)
                {
                    // Example: budget 400, 10 floors and 500 top lines leave 390, so the loop
                    // stops at i = 390 and 110 lines are cut; the wall loop then stops at once and
                    // adds every wall edge to the count.
                    TruncatedCount = geo.TopPolylines.Count - i;
                    break;
                }
                Polyline line = geo.TopPolylines[i];
                if (line.Points.Count < 2) continue;

                // ワークエリア下辺と同じ高さの線は Floor 層（プレイヤーは Platform 層と Floor 層の両方を床とみなす）
                var isWorkAreaTop = line.Points[0].Y == workAreaBottom;
                var layer = isWorkAreaTop ? _layerFloor : _layerPlatform;
                // A line on the work-area bottom is always solid, whatever OneWayPlatforms says.
                var oneWay = OneWayPlatforms && !isWorkAreaTop;

                var hash = HashPolyline(line, layer, oneWay);
                Obtain(hash, line.Points, layer, oneWay);
                remaining--;
            }

            for (var i = 0; i < geo.WallEdges.Count; i++)
            {
                if (remaining <= 0)
                {
                    TruncatedCount += geo.WallEdges.Count - i;
                    break;
                }
                Segment seg = geo.WallEdges[i];
                // Walls use their own hash so they never share an entry with a polyline, even with
                // the same points.
                var hash = HashSegment(in seg, WallCollision);
                ObtainSegment(hash, in seg);
                remaining--;
            }

            // 未使用分を回収
            for (var i = _active.Count - 1; i >= 0; i--)
            {
                Entry e = _active[i];
                if (e.Alive) continue;
                Release(e);
                _active.RemoveAt(i);
            }

            sw.Stop();
            LastApplyMs = sw.Elapsed.TotalMilliseconds;

            if (TruncatedCount > 0)
                Debug.LogWarning($"[Platforms] maxColliders={MaxColliders} を超過。{TruncatedCount} 本を切り捨てた");
        }

        /// <summary>
        /// A revived entry keeps the points, layer, name and effector settings it was built with;
        /// this relies on the hash covering all of them.
        /// </summary>
        private void Obtain(long hash, List<PointI> pts, int layer, bool oneWay)
        {
            if (TryReuse(hash, out Entry e))
            {
                ReusedCount++;
                return;
            }
            e = Rent();
            e.Hash = hash;
            e.Alive = true;
            e.Go.layer = layer;
            e.Go.name = oneWay ? "Platform" : (layer == _layerFloor ? "FloorEdge" : "PlatformSolid");

            _points.Clear();
            for (var i = 0; i < pts.Count; i++)
                _points.Add(_screen.ToWorld(pts[i].X, pts[i].Y));
            e.Collider.SetPoints(_points);
            e.Collider.edgeRadius = 0.01f;
            e.Collider.isTrigger = false;
            // The collider only defers to the effector when the line is one-way; pooled objects
            // always carry an effector, so it is switched on or off here.
            e.Collider.usedByEffector = oneWay;
            e.Effector.enabled = oneWay;

            Register(e);
            CreatedCount++;
        }

        /// <summary>
        /// Wall counterpart of Obtain: same reuse-or-rent flow, but always two points on the Wall
        /// layer and no effector.
        /// </summary>
        private void ObtainSegment(long hash, in Segment seg)
        {
            if (TryReuse(hash, out Entry e))
            {
                ReusedCount++;
                return;
            }
            e = Rent();
            e.Hash = hash;
            e.Alive = true;
            e.Go.layer = _layerWall;
            e.Go.name = WallCollision ? "Wall" : "WallPassable";

            _points.Clear();
            _points.Add(_screen.ToWorld(seg.A.X, seg.A.Y));
            _points.Add(_screen.ToWorld(seg.B.X, seg.B.Y));
            e.Collider.SetPoints(_points);
            e.Collider.edgeRadius = 0.01f;
            // すり抜けモードは衝突自体を無効化
            e.Collider.isTrigger = !WallCollision;
            // Walls never use the one-way effector, so a pooled object that was a one-way platform
            // is reset here.
            e.Collider.usedByEffector = false;
            e.Effector.enabled = false;

            Register(e);
            CreatedCount++;
        }

        /// <summary>
        /// Revives the first dead entry with a matching hash and marks it Alive straight away, so a
        /// second identical line in the same Apply cannot claim it too.
        /// </summary>
        private bool TryReuse(long hash, out Entry entry)
        {
            entry = null;
            if (!_byHash.TryGetValue(hash, out List<Entry> list)) return false;
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i].Alive) continue;
                list[i].Alive = true;
                entry = list[i];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called only for rented entries; revived entries are already in both _active and their
        /// hash list.
        /// </summary>
        private void Register(Entry e)
        {
            _active.Add(e);
            if (!_byHash.TryGetValue(e.Hash, out List<Entry> list))
            {
                list = new List<Entry>(1);
                _byHash[e.Hash] = list;
            }
            list.Add(e);
        }

        /// <summary>
        /// Pooled objects are reactivated as they are; new ones get a one-way effector with a
        /// 170-degree surface arc, left disabled until Obtain decides per line.
        /// </summary>
        private Entry Rent()
        {
            if (_pool.Count > 0)
            {
                Entry r = _pool.Pop();
                r.Go.SetActive(true);
                return r;
            }
            var go = new GameObject("Platform");
            go.transform.SetParent(_root, false);
            EdgeCollider2D ec = go.AddComponent<EdgeCollider2D>();
            PlatformEffector2D eff = go.AddComponent<PlatformEffector2D>();
            eff.useOneWay = true;
            eff.surfaceArc = 170f;
            eff.enabled = false;
            return new Entry { Go = go, Collider = ec, Effector = eff };
        }

        /// <summary>
        /// Drops the hash list once it is empty so the dictionary does not keep keys for gone
        /// shapes; removal from _active is left to the caller.
        /// </summary>
        private void Release(Entry e)
        {
            if (_byHash.TryGetValue(e.Hash, out List<Entry> list))
            {
                list.Remove(e);
                if (list.Count == 0) _byHash.Remove(e.Hash);
            }
            e.Go.SetActive(false);
            _pool.Push(e);
        }

        // ============================== FNV-1a ハッシュ ==============================

        private static long HashPolyline(Polyline line, int layer, bool oneWay)
            => HashPolylinePoints(line.Points, layer, oneWay);

        /// <summary>
        /// FNV-1a over 32-bit values: each int is XORed in as its unsigned bit pattern, then
        /// multiplied by the 64-bit prime with wrap-around; layer and one-way flag go first, so the
        /// same points on another layer give another hash.
        /// </summary>
        private static long HashPolylinePoints(List<PointI> pts, int layer, bool oneWay)
        {
            unchecked
            {
                ulong h = 14695981039346656037UL;
                void Mix(int v) { h = (h ^ (uint)v) * 1099511628211UL; }
                Mix(layer);
                Mix(oneWay ? 1 : 0);
                for (var i = 0; i < pts.Count; i++) { Mix(pts[i].X); Mix(pts[i].Y); }
                return (long)h;
            }
        }

        /// <summary>
        /// Segments start from their own seed and mix -1 as a leading tag before the solid flag and
        /// both endpoints.
        /// </summary>
        private static long HashSegment(in Segment s, bool solid)
        {
            unchecked
            {
                ulong h = 1469598103934665603UL;
                void Mix(int v) { h = (h ^ (uint)v) * 1099511628211UL; }
                Mix(-1);
                Mix(solid ? 1 : 0);
                Mix(s.A.X); Mix(s.A.Y);
                Mix(s.B.X); Mix(s.B.Y);
                return (long)h;
            }
        }

        // ============================== 破棄 ==============================

        public void Dispose()
        {
            // Destroying the root takes every child collider object with it; the collections are
            // then emptied so no references to destroyed objects remain.
            if (_root != null) Object.Destroy(_root.gameObject);
            _active.Clear();
            _pool.Clear();
            _byHash.Clear();
        }

        /// <summary>
        /// One pooled collider object: Hash is its key in _byHash, and Alive marks whether the
        /// current Apply has claimed it.
        /// </summary>
        private sealed class Entry
        {
            public GameObject Go;
            public EdgeCollider2D Collider;
            public PlatformEffector2D Effector;
            public long Hash;
            public bool Alive;
        }
    }
}
