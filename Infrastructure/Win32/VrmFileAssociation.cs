/*
 * Makes the running executable the per-user opener of .vrm files. It writes three default values
 * under HKCU Software\Classes: the extension points to a ProgID, the ProgID gets a display name,
 * and the ProgID's open command runs the exe with the file path. After a full success the shell is
 * told that associations changed.
 */
using System;
using UnityEngine;

namespace App.Infrastructure.Win32
{
    /// <summary>.vrm をこの実行ファイルで開く登録（HKCU\Software\Classes、管理者権限は不要）。</summary>
    public static class VrmFileAssociation
    {
        const string ProgId = "App.Mascot.vrm";
        const uint KEY_WRITE = 0x20006, REG_SZ = 1;
        const int SHCNE_ASSOCCHANGED = 0x08000000;

        public static void Register(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return;
            // The && chain stops at the first failed write, and keys already written stay in
            // place.
            bool ok = SetDefault(@"Software\Classes\.vrm", ProgId)
                      && SetDefault(@"Software\Classes\" + ProgId, "VRM アバター")
                      && SetDefault(@"Software\Classes\" + ProgId + @"\shell\open\command", $"\"{exePath}\" \"%1\"");
            if (!ok) { Debug.LogWarning("[Assoc] .vrm の関連付けを書けなかった"); return; }
            NativeMethods.SHChangeNotify(SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);
        }

        public static string CurrentExePath()
        {
            var buf = new char[1024];
            uint n = NativeMethods.GetModuleFileNameW(IntPtr.Zero, buf, (uint)buf.Length);
            return new string(buf, 0, (int)n);
        }

        static bool SetDefault(string subKey, string value)
        {
            if (NativeMethods.RegCreateKeyExW(NativeMethods.HKEY_CURRENT_USER, subKey, 0, null, 0, KEY_WRITE, IntPtr.Zero, out var key, out _) != 0)
                return false;
            // The byte count includes the terminating null at 2 bytes per UTF-16 char, so "ab"
            // gives (2 + 1) * 2 = 6.
            try { return NativeMethods.RegSetValueExW(key, null, 0, REG_SZ, value, (uint)(value.Length + 1) * 2) == 0; }
            finally { NativeMethods.RegCloseKey(key); }
        }
    }
}
