using UnityEngine;

namespace App.Infrastructure.Input
{
    /// <summary>論理ボタン。ゲーム内アクションはここを見る。</summary>
    public enum LogicalButton
    {
        /// <summary>
        /// Names follow face position, so they stay the same across controller layouts.
        /// </summary>
        South,      // Xbox A / PS5 ×
        East,       // Xbox B / PS5 ○
        West,       // Xbox X / PS5 □
        North,      // Xbox Y / PS5 △
        L1,
        R1,
        L2,
        R2,
        Back,
        Start,
        L3,
        R3,
        Guide,
        DPadUp,
        DPadDown,
        DPadLeft,
        DPadRight,
    }

}
