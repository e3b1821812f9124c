/*
 * Turns per-frame input into one of four body poses, using hysteresis on the vertical axis so that
 * only a fresh up or down press steps the pose. Tick must run each frame because it keeps the held
 * state between calls. Movement, jumping, being airborne, stance or grab forces Side before any
 * press is applied.
 */
using UnityEngine;

namespace App.Game
{
    /// <summary>
    /// 虚拟锚点位姿导演。
    /// 玩家侧视 = 横版跑酷 = 3D 视角 A：左右走，上/下把身体转向（背对/正面）。
    /// 上：侧视/背对/正面 → 背对，坐下 → 正面；下：侧视/背对 → 正面，正面/坐下 → 坐下。
    /// 横移、跳跃、离地、架势或被抓取时回到侧视。
    /// </summary>
    public sealed class AvatarPoseDirector
    {
        public enum Pose { Side, Back, Front, Sit }

        public struct Input
        {
            public float MoveX;
            public float MoveY;     // Y 正 = 上（转向背对）
            public bool JumpDown;
            public bool Grounded;
            public bool StanceOn;   // 为真时强制侧视
            public bool Grabbed;
        }

        public const float PressThreshold   = 0.6f;
        public const float ReleaseThreshold = 0.35f;
        public const float MoveEpsilon      = 0.01f;

        public Pose Current { get; private set; } = Pose.Side;
        public bool IsSitting => Current == Pose.Sit;
        /// <summary>
        /// True only after the Tick that altered Current; the next Tick clears it unless the pose
        /// changes again.
        /// </summary>
        public bool Changed { get; private set; }
        /// <summary>背/正轴转向角（y）；侧视(Side)返回 null → 调用方保留上一轴。
        /// 背对(Back) = 0°；正面(Front/Sit) = 180°。</summary>
        public float? DesiredYaw
        {
            get
            {
                switch (Current)
                {
                    case Pose.Back: return 0f;
                    case Pose.Front:
                    case Pose.Sit:  return 180f;
                    default:        return null;
                }
            }
        }

        // 上/下 边沿去抖（按下/松开 迟滞）
        private bool _up, _down;

        public void Reset()
        {
            Current = Pose.Side;
            Changed = false;
            _up = _down = false;
        }

        public void Tick(in Input input)
        {
            // Holding needs the axis above 0.6 to start and only above 0.35 to continue, so MoveY
            // 0.7 then 0.5 counts as one unbroken hold.
            bool upHeld = Held(input.MoveY, _up, +1f);
            bool downHeld = Held(input.MoveY, _down, -1f);
            // A press fires only on the frame its hold begins, so holding up steps the pose once.
            bool up   = upHeld && !_up;
            bool down = downHeld && !_down;
            // Held state updates before the override check, so a press held during movement does
            // not fire when movement stops.
            _up = upHeld;
            _down = downHeld;

            Pose prev = Current;
            if (!input.Grounded || input.StanceOn || input.Grabbed || Mathf.Abs(input.MoveX) > MoveEpsilon || input.JumpDown)
            {
                Current = Pose.Side;
                Changed = Current != prev;
                return;
            }
            if (up)        Current = Upward(Current);
            else if (down) Current = Downward(Current);
            Changed = Current != prev;
        }

        /// <summary>↑（向"后"看）：坐下 → 正面（站起）；侧视 / 背对 / 正面 → 背对。</summary>
        public static Pose Upward(Pose p) => p == Pose.Sit ? Pose.Front : Pose.Back;

        /// <summary>↓（向"前"看 / 坐下）：侧视 / 背对 → 正面；正面 / 坐下 → 坐下（无下层）。</summary>
        public static Pose Downward(Pose p) => (p == Pose.Front || p == Pose.Sit) ? Pose.Sit : Pose.Front;

        /// <summary>
        /// The sign flip lets down reuse the same thresholds: MoveY -0.7 times -1 gives 0.7.
        /// </summary>
        private static bool Held(float axis, bool wasHeld, float sign)
        {
            float v = axis * sign;
            return wasHeld ? v > ReleaseThreshold : v > PressThreshold;
        }
    }
}
