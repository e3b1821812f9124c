/*
 * A serializable record of one placed block. The Kind property parses the stored text ignoring
 * case; an unparsable name, or a number that is not a defined value, reads as Question.
 * FillMissing writes the Question id into a blank name.
 */
using System;

namespace App.Game.Blocks
{
    /// <summary>置いたブロック 1 個の記録。座標は画面の絶対座標（px、中心）。</summary>
    [Serializable]
    public sealed class BlockEntry
    {
        public string kind = "";
        public int x;
        public int y;

        /// <summary>知らない名前ははてなとして扱う。</summary>
        public BlockKind Kind => Enum.TryParse<BlockKind>(kind, true, out var k) && Enum.IsDefined(k) ? k : BlockKind.Question;

        public void FillMissing()
        {
            // The id comes from BlockKinds.ToId, so the written text parses back to Question.
            if (string.IsNullOrWhiteSpace(kind)) kind = BlockKinds.ToId(BlockKind.Question);
        }
    }
}
