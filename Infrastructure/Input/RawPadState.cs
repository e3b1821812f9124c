/*
 * Holds one pad's sampled sticks, triggers, hat and button bits. Both input sources fill it, and
 * Poll hands it back by value.
 */
namespace App.Infrastructure.Input
{
    /// <summary>
    /// パッド1台分の生状態。正規化のみで解釈は持たせない。
    /// スティックは-1..1、トリガーは0..1。
    /// </summary>
    public struct RawPadState
    {
        public float LeftX;
        public float LeftY;
        public float RightX;
        public float RightY;
        public float LeftTrigger;
        public float RightTrigger;
        /// <summary>ハットの向き。0が上で時計回りに増え、中立は-1。</summary>
        public int Hat;
        /// <summary>物理ボタンのビット集合。ビットnが物理ボタンnに対応する。</summary>
        public uint Buttons;
        public bool Connected;

        /// <summary>
        /// Tests bit physicalIndex of Buttons; for example, index 3 checks mask 0x8.
        /// </summary>
        public bool IsPressed(int physicalIndex)
        {
            return (Buttons & (1u << physicalIndex)) != 0;
        }

        /// <summary>
        /// Hat is -1 so a disconnected pad reads as neutral; every other field stays zero and
        /// Connected false.
        /// </summary>
        public static RawPadState Disconnected => new RawPadState { Hat = -1 };
    }
}
