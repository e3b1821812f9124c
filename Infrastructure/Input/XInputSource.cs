/*
 * Each instance reads one XInput user slot on every Poll and converts it into RawPadState.
 * Thumbsticks become -1..1, triggers 0..1, the D-pad bits a hat direction, and ten face, shoulder
 * and stick buttons bit indices 0..9 in the same order as Mapping. Poll is the only call that
 * updates the connection flag.
 */
using App.Infrastructure.Win32;

namespace App.Infrastructure.Input
{
    /// <summary>XInput（Xboxコントローラー互換）の入力源。ユーザー番号ごとに1台を読む。</summary>
    public sealed class XInputSource : IGamepadSource
    {
        #region Buttons bitmask
        const ushort DPAD_UP = 0x0001;
        const ushort DPAD_DOWN = 0x0002;
        const ushort DPAD_LEFT = 0x0004;
        const ushort DPAD_RIGHT = 0x0008;
        const ushort START = 0x0010;
        const ushort BACK = 0x0020;
        const ushort L3 = 0x0040;
        const ushort R3 = 0x0080;
        const ushort L1 = 0x0100;
        const ushort R1 = 0x0200;
        const ushort A = 0x1000;
        const ushort B = 0x2000;
        const ushort X = 0x4000;
        const ushort Y = 0x8000;
        #endregion

        readonly uint _userIndex;
        bool _connected;

        public XInputSource(uint userIndex) { _userIndex = userIndex; }

        public string Id => $"xinput:{_userIndex}";
        public string ProductName => $"XInput Controller {_userIndex}";
        public ushort VendorId => 0;
        public ushort ProductId => 0;
        public bool IsConnected => _connected;

        /// <summary>XInputの物理ボタン番号から論理ボタンへの対応。</summary>
        public static PadMapping Mapping { get; } = new PadMapping
        {
            Name = "xinput",
            Buttons = new LogicalButton?[]
            {
                LogicalButton.South,        // A
                LogicalButton.East,         // B
                LogicalButton.West,         // X
                LogicalButton.North,        // Y
                LogicalButton.L1,
                LogicalButton.R1,
                LogicalButton.Back,
                LogicalButton.Start,
                LogicalButton.L3,
                LogicalButton.R3,
            },
        };

        public RawPadState Poll()
        {
            // Any nonzero result from XInputGetState is treated as disconnected and returns the
            // neutral state.
            if (NativeMethods.XInputGetState(_userIndex, out var state) != 0)
            {
                _connected = false;
                return RawPadState.Disconnected;
            }
            _connected = true;

            var g = state.Gamepad;
            var s = new RawPadState
            {
                Connected = true,
                LeftX = Axis(g.sThumbLX),
                LeftY = Axis(g.sThumbLY),
                RightX = Axis(g.sThumbRX),
                RightY = Axis(g.sThumbRY),
                LeftTrigger = g.bLeftTrigger / 255f,
                RightTrigger = g.bRightTrigger / 255f,
                Hat = HatFrom(g.wButtons),
            };

            uint btn = 0;
            // A local helper that copies one XInput mask into a bit index; the indexes follow the
            // order of Mapping.Buttons, so bit 4 is L1.
            void Set(ushort mask, int index) { if ((g.wButtons & mask) != 0) btn |= 1u << index; }
            Set(A, 0); Set(B, 1); Set(X, 2); Set(Y, 3);
            Set(L1, 4); Set(R1, 5);
            Set(BACK, 6); Set(START, 7);
            Set(L3, 8); Set(R3, 9);
            s.Buttons = btn;
            return s;
        }

        /// <summary>
        /// The negative and positive halves are scaled separately, so -32768 gives -1 and 32767
        /// gives 1.
        /// </summary>
        static float Axis(short v) => v >= 0 ? v / 32767f : v / 32768f;

        /// <summary>
        /// Diagonals are tested before single directions, so up plus right returns 1, matching the
        /// hat numbering of 0 for up and increasing clockwise. Opposite presses with no sideways
        /// bit fall to the first single match, so up plus down gives 0.
        /// </summary>
        static int HatFrom(ushort b)
        {
            bool up = (b & DPAD_UP) != 0, dn = (b & DPAD_DOWN) != 0,
                 l = (b & DPAD_LEFT) != 0, r = (b & DPAD_RIGHT) != 0;
            if (up && r) return 1;
            if (dn && r) return 3;
            if (dn && l) return 5;
            if (up && l) return 7;
            if (up) return 0;
            if (r) return 2;
            if (dn) return 4;
            if (l) return 6;
            return -1;
        }

        /// <summary>
        /// No native resource is held, so disposing only clears the cached flag.
        /// </summary>
        public void Dispose() { _connected = false; }
    }
}
