namespace App.Infrastructure.Win32
{
    /// <summary>アプリ全体に対する操作。</summary>
    public enum GlobalCommand
    {
        /// <summary>
        /// Commands that apply to the whole application.
        /// </summary>
        Quit,
        TogglePause,
        Respawn,
        ToggleDebug,
    }
}
