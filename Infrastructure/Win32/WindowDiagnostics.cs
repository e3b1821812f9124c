/*
 * Appends one diagnostic line for a window: handle in hex, z index, bounds, class, process file
 * name and title, with "?" when the process path cannot be read.
 */
using System.IO;
using System.Text;
using App.Domain;

namespace App.Infrastructure.Win32
{
    /// <summary>列挙したウィンドウの診断用 1 行。</summary>
    public static class WindowDiagnostics
    {
        public static void Describe(ref WindowRect w, StringBuilder sb)
        {
            NativeMethods.GetWindowThreadProcessId(w.Hwnd, out uint pid);
            sb.Append("0x").Append(w.Hwnd.ToString("X")).Append(" z=").Append(w.ZIndex).Append(' ').Append(w.Bounds)
              .Append(" class=").Append(WindowEnumerator.ClassName(w.Hwnd))
              .Append(" process=").Append(Path.GetFileName(WindowEnumerator.ProcessImagePath(pid) ?? "?"))
              .Append(" title=\"").Append(WindowEnumerator.Title(w.Hwnd)).Append('"');
        }
    }
}
