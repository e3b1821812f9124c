// 生ボタン番号から論理ボタンへの変換表（「調査用の品質」の実装）。
//
// 補正表は Resources/PadMappings の JSON を読む（PadMappingDb、下記）。

using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace App.Infrastructure.Input
{
    /// <summary>
    /// 1 機種分の対応表。
    /// Buttons[生ボタン番号] = 論理ボタン、と読む（左から順に 0,1,2,…）。
    /// 値が null なら未登録で、押しても何にも割り当てない。
    /// </summary>
    public sealed class PadMapping
    {
        /// <summary>
        /// Shown in the hub's log; PadMappingDb sets it from the entry name or from a VID/PID
        /// string.
        /// </summary>
        public string Name = "generic";

        /// <summary>生ボタン番号→論理ボタン。null = 未登録。</summary>
        public LogicalButton?[] Buttons = Array.Empty<LogicalButton?>();

        /// <summary>
        /// 知らない機種に当てる既定の並び:
        ///   A→South(番号0) / B→East(番号1) / X→West(番号2) / Y→North(番号3)
        ///   LB→L1(番号4) / RB→R1(番号5)
        ///   LT→L2(番号6) / RT→R2(番号7)
        ///   SELECT→Back(番号8) / START→Start(番号9)
        ///   左スティック→L3(番号10) / 右スティック→R3(番号11) / LOGO→Guide(番号12)
        /// </summary>
        public static PadMapping Fallback
        {
            // Builds a new instance on every get, so changes to one returned mapping never reach
            // later Fallback values.
            get
            {
                return new PadMapping
                {
                    Name = "fallback",
                    Buttons = new LogicalButton?[]
                    {
                        LogicalButton.South, LogicalButton.East, LogicalButton.West, LogicalButton.North,
                        LogicalButton.L1, LogicalButton.R1, LogicalButton.L2, LogicalButton.R2,
                        LogicalButton.Back, LogicalButton.Start, LogicalButton.L3, LogicalButton.R3,
                        LogicalButton.Guide,
                    },
                };
            }
        }
    }

    /// <summary>vid/pid ごとの補正表。</summary>
    public sealed class PadMappingDb
    {
        /// <summary>
        /// 補正表 1 エントリの形（vid/pid 指定）。フィールド名は JSON
        /// キーと合わせてある。JsonUtility で読むためフィールドにする。
        /// </summary>
        [Serializable]
        private class Entry
        {
            public string vid;        // "054C" / "0x054C" / "54C"（16 進解釈）
            public string pid;
            public string name;
            public string note;       // 対応付けの根拠メモ
            public string[] buttons;  // index = 生ボタン番号、値 = "South" 等 / "-"（未登録）
        }

        /// <summary>補正表 1 枚（Resources/PadMappings）。</summary>
        [Serializable]
        private class Root
        {
            /// <summary>
            /// Read from the JSON but not checked by Parse.
            /// </summary>
            public int version;
            public Entry[] pads;
        }

        public const string ResourceName = "PadMappings";

        /// <summary>
        /// Keyed by Key(vid, pid); a later entry with the same pair replaces the earlier one.
        /// </summary>
        private readonly Dictionary<uint, PadMapping> _byVidPid = new Dictionary<uint, PadMapping>();

        /// <summary>
        /// Number of distinct VID/PID pairs, after any duplicates have replaced earlier entries.
        /// </summary>
        public int Count { get { return _byVidPid.Count; } }

        /// <summary>
        /// Puts the VID in the high 16 bits and the PID in the low 16, e.g. 0x1234 and 0x00AB give
        /// 0x123400AB, so each pair gets its own key.
        /// </summary>
        private static uint Key(ushort vid, ushort pid) { return ((uint)vid << 16) | pid; }

        /// <summary>補正表が読めない場合は空の表を返す（全機種 Fallback で動作する）。</summary>
        public static PadMappingDb LoadFromResources(string resourceName = ResourceName)
        {
            var db = new PadMappingDb();
            // Loads by name from Resources; a missing asset yields an empty db with a warning.
            TextAsset asset = Resources.Load<TextAsset>(resourceName);
            if (asset == null)
            {
                Debug.LogWarning($"[PadMappingDb] Resources/{resourceName} が見つからない。全機種 Fallback で動作する");
                return db;
            }
            db.Parse(asset.text, resourceName);
            return db;
        }

        /// <summary>
        /// Builds a db from a JSON string; errors are logged rather than thrown, leaving the db
        /// empty or partly filled.
        /// </summary>
        public static PadMappingDb Parse(string json)
        {
            var db = new PadMappingDb();
            db.Parse(json, "(inline)");
            return db;
        }

        private void Parse(string json, string source)
        {
            Root root;
            try
            {
                // An exception from JsonUtility is caught and leaves the db empty.
                root = JsonUtility.FromJson<Root>(json);
            }
            catch (Exception e)
            {
                Debug.LogError($"[PadMappingDb] {source} のパースに失敗: {e.Message}。全機種 Fallback で動作する");
                return;
            }
            if (root?.pads == null)
            {
                Debug.LogWarning($"[PadMappingDb] {source} に pads が無い");
                return;
            }
            foreach (Entry e in root.pads)
            {
                // Null entries are skipped; an entry with a bad vid or pid is skipped with a
                // warning while the others still load.
                if (e == null) { continue; }
                if (!TryParseHex(e.vid, out ushort vid) || !TryParseHex(e.pid, out ushort pid))
                {
                    Debug.LogWarning($"[PadMappingDb] vid/pid が不正: '{e.vid}'/'{e.pid}' ({e.name})");
                    continue;
                }
                var mapping = new PadMapping
                {
                    Name = string.IsNullOrEmpty(e.name) ? $"VID_{vid:X4}&PID_{pid:X4}" : e.name,
                    Buttons = ToButtons(e.buttons, e.name),
                };
                // Replaces any earlier entry with the same pair.
                _byVidPid[Key(vid, pid)] = mapping;
            }
            // Logs the number of distinct pairs stored, which is lower than the entry count when
            // entries were skipped or duplicated.
            Debug.Log($"[PadMappingDb] {source} から {_byVidPid.Count} 機種を読み込んだ");
        }

        /// <summary>
        /// 配列の並びそのものが番号に対応する（PadMapping 冒頭のコメント）。
        /// 認識できない名は弾かずに警告を出して未登録として残す。
        /// </summary>
        private static LogicalButton?[] ToButtons(string[] names, string padName)
        {
            if (names == null) { return Array.Empty<LogicalButton?>(); }
            // Same length as names, so raw button i is read from names[i]; slots left unset stay
            // null.
            var result = new LogicalButton?[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i];
                // A blank name or "-" leaves the raw button unassigned.
                if (string.IsNullOrWhiteSpace(n) || n == "-") { continue; }
                // Names match enum members ignoring case, e.g. "south" becomes South; unknown
                // names log a warning and stay null.
                if (Enum.TryParse<LogicalButton>(n, ignoreCase: true, out LogicalButton b))
                {
                    result[i] = b;
                }
                else
                {
                    Debug.LogWarning($"[PadMappingDb] 未知の論理ボタン名 '{n}' (index {i}, {padName})");
                }
            }
            return result;
        }

        private static bool TryParseHex(string s, out ushort value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s)) { return false; }
            s = s.Trim();
            // The optional "0x" prefix is removed before hex parsing, so "0x054C" and "54C" both
            // give 0x054C; values above FFFF or non-hex text fail, and the entry is skipped.
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) { s = s.Substring(2); }
            return ushort.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        }

        public PadMapping Lookup(ushort vid, ushort pid)
        {
            // Returns null for an unknown pair instead of Fallback, so the caller decides the
            // default.
            if (_byVidPid.TryGetValue(Key(vid, pid), out PadMapping m)) { return m; }
            return null;
        }
    }
}
