// Stand-in for the Unity engine: IMGUI. One event a frame from the Windows stand-in's cursor and buttons; controls answer it by their rects, nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, Repaint = 7, Used = 12 }
    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { ScaleToFit = 2 }

    public class Event
    {
        /// <summary>
        /// Only one event is built per frame here, and OnGUI runs once for it; Unity calls OnGUI at
        /// least for Layout and Repaint each frame, plus once for each input event.
        /// </summary>
        public static Event current { get; private set; } = new Event { type = EventType.Repaint };

        public EventType type;
        public int button;
        internal Vector2 raw;   // top-left of the client area, y down

        // In the coordinates of the innermost scroll view, as Unity gives them.
        public Vector2 mousePosition { get => raw - GUI.offset; set => raw = value + GUI.offset; }
        public void Use() { _used ??= type; type = EventType.Used; }
        // The type before any control used the event.
        public EventType rawType => _used ?? type;
        EventType? _used;

        static bool _left, _right;

        // Called by the frame loop at the start of each frame: builds this frame's event (mouse button 0 = left, 1 = right).
        internal static void EngineFrame()
        {
            // Only the left and right buttons are polled, and no key, scroll-wheel or Layout
            // events are made; Unity produces all of these as well.
            bool l = EngineUser32.KeyDown(0x01), r = EngineUser32.KeyDown(0x02);
            var last = current.raw;
            var e = new Event { type = EventType.Repaint, raw = last };
            if (EngineUser32.Cursor(out int x, out int y) && EngineUser32.Client(out _, out _, out int left, out int top))
                e.raw = new Vector2(x - left, y - top);
            // When both buttons change in the same frame, only the left one's event is kept here;
            // Unity delivers a separate event for each change.
            if (l && !_left || r && !_right) { e.type = EventType.MouseDown; e.button = l && !_left ? 0 : 1; }
            else if (!l && _left || !r && _right) { e.type = EventType.MouseUp; e.button = !l && _left ? 0 : 1; }
            else if ((l || r) && (e.raw - last).sqrMagnitude > 0f) { e.type = EventType.MouseDrag; e.button = l ? 0 : 1; }
            _left = l; _right = r;
            current = e;
            GUI.EngineReset(e.type == EventType.MouseDown);
        }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();

        internal static Vector2 offset;
        static readonly Rect All = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        static Rect _clip = All;
        static readonly Stack<(Rect clip, Vector2 offset)> _clips = new();
        // The control that took the press (Unity's hot control), known by its rect.
        static Rect _hot;
        static bool _hasHot;

        internal static void EngineReset(bool press)
        {
            color = Color.white; enabled = true; offset = default; _clip = All; _clips.Clear();
            if (press) _hasHot = false;
        }

        static Rect Raw(Rect r) => new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height);
        static bool Hit(Rect r) => enabled && r.Contains(Event.current.mousePosition) && _clip.Contains(Event.current.raw);
        static bool IsHot(Rect r) { var w = Raw(r); return _hasHot && w.x == _hot.x && w.y == _hot.y && w.width == _hot.width && w.height == _hot.height; }

        static bool Press(Rect r)
        {
            var e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 0 || !Hit(r)) return false;
            _hot = Raw(r); _hasHot = true;
            return true;
        }

        // The release of the control that took the press: it lets go and uses the event.
        static bool Release(Rect r)
        {
            var e = Event.current;
            if (e.type != EventType.MouseUp || !IsHot(r)) return false;
            _hasHot = false; e.Use();
            return true;
        }

        // Pressed and released inside the same control.
        static bool Click(Rect r)
        {
            if (Press(r)) Event.current.Use();
            else if (Release(r)) return Hit(r);
            return false;
        }

        /// <summary>
        /// Label and DrawTexture draw nothing here, whereas Unity draws them during the Repaint
        /// event.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        public static bool Button(Rect position, string text) => Click(position);
        public static bool Toggle(Rect position, bool value, string text) => Click(position) ? !value : value;

        // The press and the drag move the thumb under the mouse; the release ends the drag and is used.
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            var e = Event.current;
            if (Release(position)) return value;
            if (!Press(position) && !(e.type == EventType.MouseDrag && IsHot(position))) return value;
            float t = Mathf.Clamp01((e.mousePosition.x - position.x) / position.width);
            e.Use();
            return leftValue + (rightValue - leftValue) * t;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            var r = Raw(position);
            _clips.Push((_clip, offset));
            float x0 = Mathf.Max(_clip.x, r.x), y0 = Mathf.Max(_clip.y, r.y);
            _clip = new Rect(x0, y0, Mathf.Max(0f, Mathf.Min(_clip.xMax, r.xMax) - x0), Mathf.Max(0f, Mathf.Min(_clip.yMax, r.yMax) - y0));
            offset = r.position - scrollPosition;
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (_clips.Count > 0) (_clip, offset) = _clips.Pop();
        }
    }

    public class GUIStyleState { public Color textColor; }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap, richText = true;
        public RectOffset padding = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle;
            wordWrap = other.wordWrap; richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal.textColor = other.normal.textColor; hover.textColor = other.hover.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { normal = { textColor = Color.white } };
    }
}
