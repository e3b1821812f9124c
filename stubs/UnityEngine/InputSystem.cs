// Stand-in for the Unity Input System: the keyboard, read once a frame through user32 GetAsyncKeyState of the Windows stand-in.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    // Only the key names the project reads or parses from its data (prop.json "key").
    public enum Key
    {
        /// <summary>
        /// Only the names match Unity's Key enum: the numeric values differ, so casting a key to or
        /// from an int gives other results than in Unity.
        /// </summary>
        None, Space, Enter, Tab, Escape, Backspace, LeftArrow, RightArrow, UpArrow, DownArrow,
        LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class KeyControl
    {
        internal bool now, before;
        public bool isPressed => now;
        public bool wasPressedThisFrame => now && !before;
    }

    public class InputDevice { }

    public class Keyboard : InputDevice
    {
        static readonly Key[] All = (Key[])System.Enum.GetValues(typeof(Key));
        /// <summary>
        /// Here a keyboard always exists, whereas in Unity Keyboard.current is null when no
        /// keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        readonly KeyControl[] _keys = new KeyControl[All.Length];
        public KeyControl anyKey { get; } = new KeyControl();

        Keyboard() { for (int i = 0; i < _keys.Length; i++) _keys[i] = new KeyControl(); }

        public KeyControl this[Key key] => _keys[(int)key];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl oKey => this[Key.O];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f5Key => this[Key.F5];

        // Windows virtual-key code of a key.
        static int Vk(Key k) => k switch
        {
            >= Key.A and <= Key.Z => 'A' + (k - Key.A),
            >= Key.Digit0 and <= Key.Digit9 => '0' + (k - Key.Digit0),
            >= Key.F1 and <= Key.F12 => 0x70 + (k - Key.F1),
            >= Key.LeftArrow and <= Key.DownArrow => new[] { 0x25, 0x27, 0x26, 0x28 }[k - Key.LeftArrow],
            >= Key.LeftShift and <= Key.RightAlt => 0xA0 + (k - Key.LeftShift),
            Key.Space => 0x20, Key.Enter => 0x0D, Key.Tab => 0x09, Key.Escape => 0x1B, Key.Backspace => 0x08,
            _ => 0,
        };

        // Called by the frame loop at the start of each frame.
        internal static void EngineFrame()
        {
            var kb = current;
            bool any = false;
            // Each key is sampled once per frame, so a press that is released before the next
            // sample is missed; Unity's Input System builds key state from queued input events
            // instead.
            for (int i = 1; i < All.Length; i++)
            {
                var c = kb._keys[i];
                c.before = c.now;
                c.now = EngineUser32.KeyDown(Vk(All[i]));
                any |= c.now;
            }
            kb.anyKey.before = kb.anyKey.now;
            kb.anyKey.now = any;
        }
    }

    public static class InputSystem
    {
        public static IReadOnlyList<InputDevice> devices { get; } = new InputDevice[] { Keyboard.current };
    }
}
