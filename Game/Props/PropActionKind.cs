namespace App.Game.Props
{
    /// <summary>動作の種類。prop.json の kind の名前（大文字小文字は問わない）。</summary>
    public enum PropActionKind
    {
        /// <summary>
        /// Has no case in Trigger; it plays through the default branch.
        /// </summary>
        Motion,
        ToggleDraw,
        ToggleHold,
        ToggleStance,
        StanceStep,
        Gesture,
    }
}
