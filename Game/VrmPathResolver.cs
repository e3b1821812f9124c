/*
 * Chooses which VRM file to show. The longer Resolve tries a command-line path and then hands over
 * to the shorter Resolve. That overload tries the configured path and falls back to the
 * alphabetically first .vrm in the executable's folder, reporting in source which step succeeded.
 * FindVrmArgument picks a command-line candidate and Choose orders the candidates. ExeDirectory
 * and ListExeDirVrm read the file system, while both resolvers take the file check and the listing
 * as delegates.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;

namespace App.Game
{
    /// <summary>
    /// 表示する VRM の選び方を 1 か所にまとめる。
    ///
    /// この順で選ぶ:
    ///   1. 起動オプションで渡されたパス
    ///   2. 設定値のパス
    ///   3. 実行ファイルのフォルダ直下の .vrm のうち、ファイル名の昇順で先頭のもの
    ///   4. どれも無ければ見つからない（null）
    ///
    /// Unity を触らない部分は EditMode テストで検査できる。
    /// </summary>
    public static class VrmPathResolver
    {
        /// <summary>
        /// The two ExeDir values tell an empty setting apart from a configured file that did not
        /// exist.
        /// </summary>
        public enum Source
        {
            CommandLine,
            Configured,
            ExeDirBecauseUnset,
            ExeDirBecauseMissing,
            NotFound,
        }

        /// <summary>表示する VRM のパス。見つからなければ null。source にどこから選んだかを返す。</summary>
        public static string Resolve(
            string commandLine,
            string configured,
            Func<string, bool> fileExists,
            Func<IReadOnlyList<string>> listExeDirVrm,
            out Source source)
        {
            // 1. 起動オプション
            if (!string.IsNullOrWhiteSpace(commandLine)
                && fileExists != null
                && fileExists.Invoke(commandLine))
            {
                source = Source.CommandLine;
                return commandLine;
            }

            // A blank or missing command-line path falls through silently, and source then
            // reflects only the later steps.
            return Resolve(configured, fileExists, listExeDirVrm, out source);
        }

        /// <summary>
        /// 起動引数から .vrm のパスを探す。
        ///
        /// argv[0] は実行ファイルなので飛ばす。"-" で始まるオプションの直後の値は読み飛ばす。
        /// </summary>
        public static string FindVrmArgument(IReadOnlyList<string> argv)
        {
            if (argv == null)
            {
                return null;
            }

            bool nextIsValue = false;

            // Starting at index 1 skips argv[0].
            for (int i = 1; i < argv.Count; i++)
            {
                string arg = argv[i];

                if (string.IsNullOrWhiteSpace(arg))
                {
                    // A blank entry also cancels a pending option value.
                    nextIsValue = false;
                    continue;
                }

                if (arg.StartsWith("-", StringComparison.Ordinal))
                {
                    // Every dash-prefixed argument is assumed to take a value. Example: {exe,
                    // -screen, a.vrm, b.vrm} skips a.vrm and returns b.vrm.
                    nextIsValue = true;
                    continue;
                }

                // 値つきのオプションはその値を食べる
                if (nextIsValue)
                {
                    nextIsValue = false;
                    continue;
                }

                // The match ignores case, so MODEL.VRM also matches. The path is returned without
                // checking that the file exists.
                if (arg.EndsWith(".vrm", StringComparison.OrdinalIgnoreCase))
                {
                    return arg;
                }
            }

            return null;
        }

        /// <summary>設定値、なければ実行ファイルのフォルダ直下から選ぶ。見つからなければ null。</summary>
        public static string Resolve(
            string configured,
            Func<string, bool> fileExists,
            Func<IReadOnlyList<string>> listExeDirVrm,
            out Source source)
        {
            bool haveConfigured = !string.IsNullOrWhiteSpace(configured);

            // 2. 設定値
            if (haveConfigured && fileExists != null && fileExists.Invoke(configured))
            {
                source = Source.Configured;
                return configured;
            }

            // The reason is set before listing so it survives when a file is found; NotFound
            // replaces it only when nothing is found.
            source = haveConfigured ? Source.ExeDirBecauseMissing : Source.ExeDirBecauseUnset;

            // A null lister is treated like an empty folder.
            string exeDirVrmPath = Choose(listExeDirVrm != null ? listExeDirVrm.Invoke() : null);
            if (exeDirVrmPath == null)
            {
                source = Source.NotFound;
            }

            return exeDirVrmPath;
        }

        /// <summary>
        /// 候補から選ぶ。ファイル名の序数順（大文字小文字を区別しない）の先頭（カルチャーは使わない）。
        /// </summary>
        public static string Choose(IReadOnlyList<string> candidates)
        {
            // A null or empty list gives null, and so does a list of only blank entries, through
            // the loop.
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }

            string best = null;

            for (int i = 0; i < candidates.Count; i++)
            {
                string path = candidates[i];
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                // Only file names are compared, ignoring case. Strict less-than keeps the earlier
                // candidate on a tie, so a/Model.vrm beats a later b/model.vrm.
                if (best == null
                    || string.Compare(
                           Path.GetFileName(path), Path.GetFileName(best),
                           StringComparison.OrdinalIgnoreCase) < 0)
                {
                    best = path;
                }
            }

            return best;
        }

        /// <summary>実行ファイルのあるフォルダ。Application.dataPath は &lt;名前&gt;_Data を指すのでその親。</summary>
        public static string ExeDirectory()
        {
            try
            {
                // Example: a data path of …/Game/App_Data gives …/Game.
                DirectoryInfo parent = Directory.GetParent(UnityEngine.Application.dataPath);
                return parent?.FullName;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[VRM] 実行ファイルの場所を取得できない: " + e.Message);
                return null;
            }
        }

        /// <summary>実行ファイルのフォルダ直下の .vrm を列挙する。取れなければ空。</summary>
        public static IReadOnlyList<string> ListExeDirVrm()
        {
            string dir = ExeDirectory();
            if (string.IsNullOrEmpty(dir))
            {
                // Failures give an empty list rather than null, so Choose returns null and the
                // resolver reports NotFound.
                return Array.Empty<string>();
            }

            try
            {
                // Only the top folder is searched; the order of the results does not matter,
                // because Choose picks by name.
                return Directory.GetFiles(dir, "*.vrm", SearchOption.TopDirectoryOnly);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[VRM] " + dir + " を列挙できない: " + e.Message);
                return Array.Empty<string>();
            }
        }
    }
}
