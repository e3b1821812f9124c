using System;

namespace App.Game
{
    /// <summary>
    /// pad の値。省略は本体向けと子画面のデフォルト、明示は個体指定。
    /// </summary>
    public static class PadAssignment
    {
        public const string Auto = "auto";
        public const string None = "none";

        public enum Kind { Auto, None, Pad }

        public readonly struct Resolved
        {
            public readonly Kind Kind;
            /// <summary>Kind.Pad のとき。書かれた値をそのまま返す。</summary>
            public readonly string Key;

            public Resolved(Kind kind, string key = "")
            {
                Kind = kind;
                Key = key ?? "";
            }
        }

        /// <summary>
        /// isMain は pad 省略時の既定を決める（本体は Auto、子画面は None）。
        /// 明示されていれば isMain に関係なく書かれた値を解釈する。
        /// </summary>
        public static Resolved Resolve(string padValue, bool isMain)
        {
            // Empty or whitespace counts as omitted: the main screen gets Auto, a sub-screen gets
            // None.
            if (string.IsNullOrWhiteSpace(padValue))
                return new Resolved(isMain ? Kind.Auto : Kind.None);
            // Keywords match trimmed and without regard to case, so " auto" is still Auto.
            string value = padValue.Trim();
            if (string.Equals(value, Auto, StringComparison.OrdinalIgnoreCase))
                return new Resolved(Kind.Auto);
            if (string.Equals(value, None, StringComparison.OrdinalIgnoreCase))
                return new Resolved(Kind.None);
            // Any other value names a specific pad and is stored trimmed.
            return new Resolved(Kind.Pad, value);
        }
    }
}
