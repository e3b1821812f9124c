/*
 * Builds candidate paths for prop model files and returns the first one that an injected existence
 * check accepts, or null. Resolve tries a configured path, then the Props folder, then the folder
 * beside the exe. ResolveInProps tries a per-id subfolder and then the shared Props folder.
 */
using System;
using System.IO;

namespace App.Game.Props
{
    /// 小道具の置き場と、ファイル名から本体パスを作る規則。
    public static class PropPaths
    {
        public const string Folder = "Props";
        public const string KatanaFile = "katana.glb";
        public const string SayaFile = "saya.glb";

        /// 設定に書かれたパスを優先し、無ければ exe のフォルダの Props、その次に exe の横を見る。
        /// File.Exists は注入する。
        public static string Resolve(string configured, string fileName, Func<string, bool> fileExists, string exeDirectory)
        {
            // Without a checker no path can be confirmed, so the result is null.
            if (fileExists == null) return null;
            // The configured path is used exactly as written, not combined with exeDirectory. If
            // that file is missing, the search falls through to the default locations.
            if (!string.IsNullOrWhiteSpace(configured) && fileExists(configured)) return configured;

            if (string.IsNullOrWhiteSpace(exeDirectory)) return null;
            var inProps = Path.Combine(exeDirectory, Folder, fileName);
            if (fileExists(inProps)) return inProps;
            var beside = Path.Combine(exeDirectory, fileName);
            if (fileExists(beside)) return beside;
            return null;
        }

        /// 小道具ごとの置き場: {exe}\Props\{id}\{fileName}。
        /// ID と既定ファイル名は呼び出し側から渡してもらう。
        ///
        /// 解決の優先順位:
        ///   1. {exe}\Props\{id}\{fileName}              小道具 ID ごと
        ///   2. {exe}\Props\{fileName}                   共通フォルダ
        /// どちらにも無ければ null を返す。空の名前ではロードを走らせない。
        public static string ResolveInProps(string id, string fileName, Func<string, bool> fileExists, string exeDirectory)
        {
            if (fileExists == null) return null;
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            if (string.IsNullOrWhiteSpace(exeDirectory)) return null;

            // A blank id skips the per-prop folder. With id "k1" and "k1.glb",
            // {exe}\Props\k1\k1.glb is tried first, then {exe}\Props\k1.glb.
            if (!string.IsNullOrWhiteSpace(id))
            {
                var perProp = Path.Combine(exeDirectory, Folder, id, fileName);
                if (fileExists(perProp)) return perProp;
            }
            var flat = Path.Combine(exeDirectory, Folder, fileName);
            if (!fileExists(flat)) return null;
            return flat;
        }
    }
}
