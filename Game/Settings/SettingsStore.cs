/*
 * Loads and saves AppSettings as JSON in settings.json under Application.persistentDataPath. Load
 * returns defaults when the file is missing or unreadable, moving a bad file to a .bak copy.
 * Otherwise it migrates older versions, fills gaps with FillMissing, and re-saves only when
 * Migrate reports a change. Save writes through a .tmp file and stamps the current schema version.
 */
using System;
using System.IO;
using UnityEngine;

namespace App.Game.Settings
{
    /// <summary>設定ファイルの読み書き。</summary>
    public static class SettingsStore
    {
        public const string FileName = "settings.json";

        /// <summary>
        /// The path is resolved on every access, and BackupPath and the .tmp name in Save are built
        /// from it.
        /// </summary>
        public static string Path => System.IO.Path.Combine(Application.persistentDataPath, FileName);
        private static string BackupPath => Path + ".bak";

        /// <summary>読み込む。無い／壊れている場合は既定値を返し、壊れたファイルは退避する。</summary>
        public static AppSettings Load()
        {
            string path = Path;
            if(!File.Exists(path))
            {
                Debug.Log("[Settings] not found, using defaults: " + path);
                // This branch writes nothing, so the file only appears once Save is called.
                return new AppSettings();
            }

            try
            {
                string json = File.ReadAllText(path);
                AppSettings settings = JsonUtility.FromJson<AppSettings>(json);
                if(settings == null)
                {
                    // Throwing sends a null parse result through the same backup-and-defaults path
                    // as a syntax error.
                    throw new InvalidDataException("JsonUtility returned null");
                }

                if(settings.schemaVersion != AppSettings.CurrentSchemaVersion)
                {
                    Debug.LogWarning($"[Settings] schemaVersion {settings.schemaVersion} != {AppSettings.CurrentSchemaVersion}。欠損項目は既定値で補完する");
                }

                // Migrate runs before FillMissing, and any change re-saves the repaired object so
                // the next load starts at the current version.
                bool migrated = Migrate(settings);
                settings.FillMissing();
                if(migrated && !Save(settings))
                {
                    Debug.LogWarning("[Settings] 移行結果の保存に失敗した。次回起動時に再度移行する");
                }
                Debug.Log("[Settings] loaded: " + path);
                return settings;
            }
            catch(Exception e)
            {
                // 読めなければ既定値で起動し、クラッシュさせない。
                Debug.LogError("[Settings] parse failed (" + e.GetType().Name + ": " + e.Message + ")。既定値で起動し、破損ファイルを退避する");
                // Any exception in the try, including one from Migrate or FillMissing, moves the
                // file aside, so its content survives in .bak while the app runs on defaults.
                TryBackupCorrupt(path);
                return new AppSettings();
            }
        }

        /// <summary>
        /// 旧版の設定を現在の版へ移行する。変更があれば true を返す。
        /// </summary>
        private static bool Migrate(AppSettings s)
        {
            bool migrated = false;

            // The steps are cumulative: a version 1 file passes through all three blocks, and a
            // version 4 file only the last. Each block counts as a migration even when no value
            // changes.
            if(s.schemaVersion < 2)
            {
                if(!s.multiMonitor)
                {
                    s.multiMonitor = true;
                    Debug.LogWarning("[Settings] schemaVersion 1 -> 2: multiMonitor を true に更新した。1 台のモニタに閉じ込めたい場合は settings.json で false に戻すこと");
                }

                migrated = true;
            }

            if(s.schemaVersion < 3)
            {
                if(!s.propsEnabled)
                {
                    s.propsEnabled = true;
                    Debug.Log("[Settings] schemaVersion 2 -> 3: propsEnabled を true に更新した。小道具を出したくない場合は settings.json で false に戻すこと");
                }

                migrated = true;
            }

            if(s.schemaVersion < 5)
            {
                if(string.IsNullOrEmpty(s.defaultPropId))
                {
                    s.defaultPropId = "katana";
                }

                Debug.LogWarning("[Settings] schemaVersion -> 5: 小道具の定義が Props/<id>/prop.json へ移った。取り付け位置を調整していた場合は そちらへ入れ直すこと");

                migrated = true;
            }

            // Any remaining mismatch, including a version above CurrentSchemaVersion, is rewritten
            // to the current number and counts as a change.
            if(s.schemaVersion != AppSettings.CurrentSchemaVersion)
            {
                s.schemaVersion = AppSettings.CurrentSchemaVersion;
                migrated = true;
            }

            return migrated;
        }

        /// <summary>壊れた設定ファイルを .bak へ退避する。</summary>
        private static void TryBackupCorrupt(string path)
        {
            try
            {
                // File.Move throws if the destination exists, so the older backup is deleted first
                // and only the latest unreadable file is kept.
                if(File.Exists(BackupPath))
                {
                    File.Delete(BackupPath);
                }

                File.Move(path, BackupPath);
                Debug.LogWarning("[Settings] moved to " + BackupPath);
            }
            catch(Exception e)
            {
                Debug.LogError("[Settings] backup failed: " + e.Message);
            }
        }

        /// <summary>設定を保存する。失敗したら false を返す。</summary>
        public static bool Save(AppSettings settings)
        {
            if(settings == null)
            {
                return false;
            }

            try
            {
                settings.schemaVersion = AppSettings.CurrentSchemaVersion;
                Directory.CreateDirectory(Application.persistentDataPath);

                string tmp = Path + ".tmp";
                // Writing the whole JSON to .tmp first means that a failure during writing leaves
                // the existing settings.json untouched.
                File.WriteAllText(tmp, JsonUtility.ToJson(settings, true));
                if(File.Exists(Path))
                {
                    // File.Move does not overwrite, so the old file is deleted before the move.
                    File.Delete(Path);
                }

                File.Move(tmp, Path);
                return true;
            }
            catch(Exception e)
            {
                Debug.LogError("[Settings] save failed: " + e.Message);
                return false;
            }
        }
    }
}
