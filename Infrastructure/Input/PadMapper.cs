// 生ボタン番号から論理ボタンへの変換。

using UnityEngine;

namespace App.Infrastructure.Input
{
    /// <summary>
    /// Turns one raw reading into LogicalPadState through a button table, a stick dead zone and the
    /// hat conversion.
    /// </summary>
    public static class PadMapper
    {
        public const float DefaultDeadZone = 0.18f;

        public static LogicalPadState Map(in RawPadState raw, PadMapping mapping,
                                          float deadZone = DefaultDeadZone)
        {
            if (!raw.Connected) { return LogicalPadState.None; }

            var state = new LogicalPadState { Connected = true };

            // 移動はスティック優先で、触っていなければ十文字キー。
            // スティックが中立付近で正規化すると方向が跳ねるので、先にデッドゾーンを置く。
            Vector2 stick = ApplyDeadZone(ClampToUnitCircle(new Vector2(raw.LeftX, raw.LeftY)), deadZone);
            Vector2 dpad = HatToVector(raw.Hat);
            // The stick wins whenever it is outside the dead zone; otherwise the hat gives the
            // direction at length 1.
            state.Move = stick.sqrMagnitude > 0f ? stick : dpad;

            var table = mapping ?? PadMapping.Fallback;
            uint bits = 0;
            LogicalButton?[] buttonMap = table.Buttons;
            // Raw buttons beyond the table length are ignored, and null entries map to nothing.
            for (int i = 0; i < buttonMap.Length; i++)
            {
                if (!raw.IsPressed(i)) { continue; }
                LogicalButton? lb = buttonMap[i];
                if (lb.HasValue) { bits |= 1u << (int)lb.Value; }
            }
            // 十文字も合わせて拾う（機種によって HID でボタン扱いのことがある）。
            if (dpad.y > 0.5f) { bits |= 1u << (int)LogicalButton.DPadUp; }
            // Diagonals give about 0.707 on both axes, so hat 1 sets both DPadUp and DPadRight.
            if (dpad.y < -0.5f) { bits |= 1u << (int)LogicalButton.DPadDown; }
            if (dpad.x < -0.5f) { bits |= 1u << (int)LogicalButton.DPadLeft; }
            if (dpad.x > 0.5f) { bits |= 1u << (int)LogicalButton.DPadRight; }
            state.Buttons = bits;

            state.LeftTrigger = Mathf.Clamp01(raw.LeftTrigger);
            state.RightTrigger = Mathf.Clamp01(raw.RightTrigger);
            return state;
        }

        public static Vector2 ClampToUnitCircle(Vector2 v)
        {
            float m = v.magnitude;
            // E.g. (3,4) has length 5 and becomes (0.6,0.8); shorter vectors are returned
            // unchanged.
            return m > 1f ? v / m : v;
        }

        public static Vector2 ApplyDeadZone(Vector2 v, float deadZone)
        {
            if (deadZone <= 0f) { return v; }
            if (deadZone >= 1f) { return Vector2.zero; }
            // Example: dead zone 0.18 and length 0.59 give length (0.59−0.18)/0.82 = 0.5 in the
            // same direction, while length 1 stays 1.
            float m = v.magnitude;
            if (m <= deadZone) { return Vector2.zero; }
            // デッドゾーンの外側を 0〜1 に引き延ばす（ジャンプするように変化させない）
            return v * ((m - deadZone) / (1f - deadZone) / m);
        }

        /// <summary>
        /// HID の十文字（0=N,1=NE,...,7=NW、無入力は 8 以上／負値に正規化済み）を
        /// 単位ベクトルにする。y が上。
        /// </summary>
        public static Vector2 HatToVector(int hat)
        {
            if (hat < 0 || hat > 7) { return Vector2.zero; }
            // Hat 0 points up: angle 0 gives (0,1), hat 2 gives (1,0) once rounded, and hat 4
            // gives (0,−1).
            float angle = hat * 45f * Mathf.Deg2Rad;
            var v = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));
            // Zeroes tiny sine and cosine residue so the four cardinal directions come out exact.
            v.x = Mathf.Abs(v.x) < 1e-6f ? 0f : v.x;
            v.y = Mathf.Abs(v.y) < 1e-6f ? 0f : v.y;
            return v.normalized;
        }
    }
}
