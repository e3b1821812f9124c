/*
 * Four application-wide commands as plain enum values, with no handling here.
 */
namespace App.Infrastructure.Win32
{
    /// <summary>アプリ全体に対する操作。</summary>
    public enum GlobalCommand
    {
        Quit,
        TogglePause,
        Respawn,
        ToggleDebug,
    }
}
