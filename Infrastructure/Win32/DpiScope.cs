namespace App.Infrastructure.Win32
{
    /// <summary>DPI 認識の状態。</summary>
    public static class DpiScope
    {
        /// <summary>このスレッドの DPI 認識を文字で返す。</summary>
        public static string DescribeCurrentAwareness()
        {
            // 0, 1 and 2 follow the DPI_AWARENESS values; -1 and any unknown value fall through to
            // Invalid.
            switch (NativeMethods.GetAwarenessFromDpiAwarenessContext(NativeMethods.GetThreadDpiAwarenessContext()))
            {
                case 0: return "Unaware";
                case 1: return "SystemAware";
                case 2: return "PerMonitorAware";
                default: return "Invalid";
            }
        }
    }
}
