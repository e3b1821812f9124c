/*
 * The kinds have implicit values 0, 1 and 2 in the order they are declared.
 */
namespace App.Game.Blocks
{
    /// <summary>ブロックの種類。値は 0 から並べる（BlockManager が配列の添字に使う）。</summary>
    public enum BlockKind
    {
        Question,
        Brick,
        Cloud,
    }
}
