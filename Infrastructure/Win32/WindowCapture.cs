/*
 * Draws a whole window with PrintWindow into a top-down 32-bit DIB the size of the window. It then
 * copies, row by row, only the requested rectangle clipped to the window into a new array, and
 * sets every alpha byte to 255. On success bounds becomes the clipped rectangle. On failure bgra
 * stays null and error says why.
 */
using System;
using System.Runtime.InteropServices;
using App.Domain;

namespace App.Infrastructure.Win32
{
    /// <summary>ウィンドウの中身を BGRA（上の行から、Width×Height×4）で撮る。</summary>
    public static class WindowCapture
    {
        const uint PW_RENDERFULLCONTENT = 2;

        /// <summary>bounds はウィンドウ矩形との重なりへ縮める。</summary>
        public static bool TryCapture(IntPtr hwnd, ref RectI bounds, out byte[] bgra, out string error)
        {
            bgra = null;
            if (!NativeMethods.GetWindowRect(hwnd, out var wr)) { error = "ウィンドウが無い"; return false; }
            var b = new RectI(Math.Max(bounds.Left, wr.Left), Math.Max(bounds.Top, wr.Top),
                              Math.Min(bounds.Right, wr.Right), Math.Min(bounds.Bottom, wr.Bottom));
            if (b.IsEmpty) { error = "撮る範囲が空"; return false; }

            int w = wr.Right - wr.Left, h = wr.Bottom - wr.Top;
            // A negative height makes the DIB top-down, so row 0 of bits is the top edge of the
            // window.
            var info = new NativeMethods.BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32,
            };
            IntPtr dc = NativeMethods.CreateCompatibleDC(IntPtr.Zero);
            IntPtr bmp = NativeMethods.CreateDIBSection(dc, ref info, 0, out IntPtr bits, IntPtr.Zero, 0);
            try
            {
                if (bmp == IntPtr.Zero || bits == IntPtr.Zero) { error = "ビットマップを作れない"; return false; }
                IntPtr old = NativeMethods.SelectObject(dc, bmp);
                bool ok = NativeMethods.PrintWindow(hwnd, dc, PW_RENDERFULLCONTENT);
                NativeMethods.SelectObject(dc, old);
                if (!ok) { error = "PrintWindow が失敗"; return false; }

                int bw = b.Width, bh = b.Height;
                bgra = new byte[bw * bh * 4];
                for (int y = 0; y < bh; y++)
                    Marshal.Copy(bits + ((b.Top - wr.Top + y) * w + (b.Left - wr.Left)) * 4, bgra, y * bw * 4, bw * 4);
                // PrintWindow はアルファを埋めないので不透明にする
                for (int i = 3; i < bgra.Length; i += 4) bgra[i] = 255;
                bounds = b;
                error = null;
                return true;
            }
            finally
            {
                if (bmp != IntPtr.Zero) NativeMethods.DeleteObject(bmp);
                // The DC is freed on every path, including the early return when the bitmap could
                // not be made.
                NativeMethods.DeleteDC(dc);
            }
        }
    }
}
