/*
 * Holds a taskbar switch and two lists of class and process names, both starting empty.
 */
using System.Collections.Generic;

namespace App.Domain
{
    /// <summary>ウィンドウ列挙の絞り込み条件。</summary>
    public sealed class WindowFilterSettings
    {
        public bool IncludeTaskbar;
        public List<string> ExcludeClassNames = new List<string>();
        public List<string> ExcludeProcessNames = new List<string>();
    }
}
