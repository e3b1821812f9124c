using System;
using System.Collections.Generic;
using App.Infrastructure.Win32;
using UnityEngine;

namespace App.Infrastructure.Overlay
{
    /// <summary>
    /// 登録した対象（アバター・ブロック）の見た目にカーソルが乗っている間だけ、オーバーレイにクリックを受けさせる。
    /// Bounds は対象全体の外接箱、Opacity はレンダラーごとの箱で当てる（余白 MarginPx）。
    /// </summary>
    public sealed class AvatarHitTester
    {
        readonly ScreenMapper _screen;
        readonly OverlayWindowService _overlay;
        readonly List<KeyValuePair<object, GameObject>> _targets = new List<KeyValuePair<object, GameObject>>();

        public int MarginPx { get; set; }
        /// <summary>対象以外でクリックを受けたいワールド領域（ツールバー等）。</summary>
        public Func<Vector2, bool> ExtraInteractive { get; set; }

        public AvatarHitTester(ScreenMapper screen, OverlayWindowService overlay)
        {
            _screen = screen;
            _overlay = overlay;
        }

        public void SetTarget(object owner, GameObject visual)
        {
            // At most one target per owner, compared by reference. Setting it again moves the
            // owner to the end of the search order.
            RemoveTarget(owner);
            _targets.Add(new KeyValuePair<object, GameObject>(owner, visual));
        }

        public void RemoveTarget(object owner)
        {
            _targets.RemoveAll(t => ReferenceEquals(t.Key, owner));
        }

        /// <summary>world に当たった対象の持ち主。無ければ null。</summary>
        public object HitTest(Vector2 world) => HitTest<object>(world);

        public T HitTest<T>(Vector2 world) where T : class
        {
            // Targets are tested in registration order, and the first owner of type T that is hit
            // wins.
            foreach (var t in _targets)
                if (t.Key is T k && Hit(t.Value, world)) return k;
            return null;
        }

        public bool HasTargetOf<T>()
        {
            foreach (var t in _targets)
                if (t.Key is T) return true;
            return false;
        }

        public bool ContainsWorld(Vector2 world) => HitTest(world) != null;

        /// <summary>カーソルの位置で、クリックスルーを切るかどうかをオーバーレイへ伝える。</summary>
        public void Tick()
        {
            // Without a cursor position the overlay is told not to take clicks.
            bool hit = _screen.TryGetCursorWorld(out var w)
                       && (HitTest(w) != null || (ExtraInteractive != null && ExtraInteractive(w)));
            _overlay?.SetHitInteractive(hit);
        }

        bool Hit(GameObject go, Vector2 p)
        {
            if (go == null) return false;
            // The pixel margin is converted to world units along x only, and the same value is
            // used vertically.
            float m = _screen.ToWorld(MarginPx, 0).x - _screen.ToWorld(0, 0).x;
            // With no overlay, the union box is always used.
            bool perRenderer = _overlay != null && _overlay.Mode == HitTestMode.Opacity;
            bool any = false;
            Bounds u = default;
            // Inactive objects are skipped here, and disabled renderers are skipped below.
            foreach (var r in go.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled) continue;
                var b = r.bounds;
                if (perRenderer) { if (Inside(b, p, m)) return true; continue; }
                if (any) u.Encapsulate(b); else { u = b; any = true; }
            }
            // An object with no enabled renderer is never hit.
            return any && Inside(u, p, m);
        }

        static bool Inside(Bounds b, Vector2 p, float m) =>
            p.x >= b.min.x - m && p.x <= b.max.x + m && p.y >= b.min.y - m && p.y <= b.max.y + m;
    }
}
