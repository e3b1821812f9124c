namespace App.Infrastructure.Win32
{
    /// <summary>オーバーレイが受けたマウスボタンの出来事。X/Y は画面ピクセル（仮想デスクトップ）。</summary>
    public struct MouseEvent
    {
        public MouseEventKind Kind;
        public int X;
        public int Y;
    }
}
