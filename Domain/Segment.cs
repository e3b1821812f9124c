namespace App.Domain
{
    /// <summary>2 点を結ぶ線分（画面ピクセル）。床は A.X &lt; B.X、壁は A が上。</summary>
    public readonly struct Segment
    {
        public readonly PointI A, B;

        public Segment(PointI a, PointI b)
        {
            A = a; B = b;
        }
    }
}
