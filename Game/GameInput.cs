using UnityEngine;

namespace App.Game
{
    /// <summary>1 フレームぶんの操作。パッドとキーボードの結果を同じ形で運ぶ。</summary>
    public struct GameInput
    {
        /// <summary>
        /// The default value means no movement, no buttons and no pad connected.
        /// </summary>
        public Vector2 Move;
        public bool JumpHeld;
        public bool JumpDown;
        public bool RespawnDown;
        public bool ToggleDebugDown;
        public bool LoadVrmDown;
        public bool ReloadPropsDown;
        public bool PadConnected;
    }
}
