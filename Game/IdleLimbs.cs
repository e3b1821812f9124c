using System;

namespace App.Game
{
    /// <summary>しぐさ・姿勢・小道具が使う手。重なれば同時には使えない。</summary>
    [Flags]
    public enum IdleLimbs
    {
        None = 0,
        LeftHand = 1,
        RightHand = 2,
        /// <summary>
        /// BothHands shares bits with each single hand, so it conflicts with either one.
        /// </summary>
        BothHands = LeftHand | RightHand,
    }
}
