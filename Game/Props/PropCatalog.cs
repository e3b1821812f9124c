/*
 * Discovers prop definitions on disk. Each subfolder of Props beside the executable that holds a
 * prop.json is loaded in case-insensitive folder-name order and kept only if Load succeeds. Load
 * deserializes with JsonUtility, records the source folder, falls back to the folder name for a
 * blank id, fills defaults and validates, logging and returning null on any failure. Find and
 * ResolveModel work on the loaded list, matching ids case-insensitively and resolving model names
 * against the recorded folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace App.Game.Props
{
    /// <summary>
    /// Props/ 以下の定義を列挙して読む。
    /// </summary>
    public static class PropCatalog
    {
        public const string Folder = "Props";
        public const string DefinitionFile = "prop.json";

        public static List<PropDefinition> Scan(string exeDirectory)
        {
            var result = new List<PropDefinition>();
            if (string.IsNullOrWhiteSpace(exeDirectory)) { return result; }

            var folder = Path.Combine(exeDirectory, Folder);

            if (!Directory.Exists(folder)) { return result; }   // これ無しのビルドも正常

            string[] dirs;
            try { dirs = Directory.GetDirectories(folder); }
            catch (Exception e) { Debug.LogWarning($"[Prop] {folder} を列挙できない: {e.Message}"); return result; }

            // Sorting fixes the list order regardless of how the file system enumerates, which
            // also decides which of two equal ids Find returns first.
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);

            foreach (var dir in dirs)
            {
                var json = Path.Combine(dir, DefinitionFile);
                if (!File.Exists(json)) { continue; }
                // A bad definition is logged inside Load and skipped, and the remaining folders
                // still load.
                var def = Load(json, File.ReadAllText);
                if (def != null) { result.Add(def); }
            }
            return result;
        }

        /// <summary>
        /// The reader is passed in, so the text can come from any source; Scan passes
        /// File.ReadAllText.
        /// </summary>
        public static PropDefinition Load(string jsonPath, Func<string, string> readAllText)
        {
            try
            {
                var def = JsonUtility.FromJson<PropDefinition>(readAllText(jsonPath));
                if (def == null) { Debug.LogError($"[Prop] 定義を読めない（JSON が空か壊れている）: {jsonPath}"); return null; }

                def.Folder = Path.GetDirectoryName(jsonPath) ?? "";
                if (string.IsNullOrWhiteSpace(def.id))
                {
                    // For .../Props/bow/prop.json, the default id is bow.
                    def.id = new DirectoryInfo(def.Folder).Name;        // フォルダ名を既定の id にする
                }
                // After the id fallback, so a missing display name takes the folder name too.
                def.FillMissing();

                // Validate reports only the first problem it meets.
                var problem = def.Validate();
                if (problem != null)
                {
                    Debug.LogError($"[Prop] 定義が不正: {jsonPath} — {problem}");
                    return null;
                }
                return def;
            }
            catch (Exception e)
            {
                Debug.LogError($"[Prop] 定義の読込に失敗: {jsonPath}\n{e.GetType().Name}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// The first case-insensitive match wins; a null catalog or blank id gives null.
        /// </summary>
        public static PropDefinition Find(IReadOnlyList<PropDefinition> catalog, string id)
        {
            if (catalog == null || string.IsNullOrWhiteSpace(id)) { return null; }
            for (var i = 0; i < catalog.Count; i++)
            {
                if (string.Equals(catalog[i].id, id, StringComparison.OrdinalIgnoreCase)) { return catalog[i]; }
            }
            return null;
        }

        /// <summary>Folder 基準の経路を返す（Folder は読み込み時だけ付く・JSON に無い）。</summary>
        public static string ResolveModel(PropDefinition def, string fileName)
        {
            if (def == null || string.IsNullOrWhiteSpace(fileName)) { return null; }
            return Path.Combine(def.Folder ?? "", fileName);
        }
    }
}
