/*
 * Maps each kind to its stored id, its size multiplier, its display label and its cutout flag.
 * ToId lower-cases the enum name, for example Brick gives "brick", and BlockEntry parses it back
 * ignoring case.
 */
namespace App.Game.Blocks
{
    /// <summary>種類ごとの名前・大きさ・絵の扱い。</summary>
    public static class BlockKinds
    {
        /// <summary>ツールバーに並べる順。</summary>
        public static readonly BlockKind[] All = { BlockKind.Question, BlockKind.Brick, BlockKind.Cloud };

        /// <summary>settings.json に書く名前。</summary>
        public static string ToId(BlockKind kind) => kind.ToString().ToLowerInvariant();

        /// <summary>blockSizePx に掛ける倍率。雲だけ大きい。</summary>
        public static float SizeScale(BlockKind kind) => kind == BlockKind.Cloud ? 1.5f : 1f;

        /// <summary>
        /// Any value other than Brick or Cloud, including undefined ones, gets the Question label.
        /// </summary>
        public static string DisplayName(BlockKind kind) => kind switch
        {
            BlockKind.Brick => "レンガ",
            BlockKind.Cloud => "くも",
            _ => "はてな",
        };

        /// <summary>絵に抜きがある（雲の縁）。</summary>
        public static bool HasCutout(BlockKind kind) => kind == BlockKind.Cloud;
    }
}
