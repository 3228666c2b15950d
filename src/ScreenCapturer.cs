using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Brivaza
{
    /// <summary>Takes pictures of a monitor, of all monitors or of one window, and gives what changed since the last one, encoded.</summary>
    internal sealed unsafe class ScreenCapturer : IDisposable
    {
        public const byte Jpeg = 1, Png = 2;
        const int Tile = 64;
        // Rectangles this small go as PNG: typed text and small changes stay sharp and cost little.
        const int PngPixels = 2 * Tile * Tile;

        public double GrabMs, DiffMs, EncodeMs;
        public string Method;
        public bool UseFastCapture = true;
        /// <summary>The viewer's picture level: 1 low, 2 medium, 3 high.</summary>
        public int Level = 2;

        Rectangle _area;
        IntPtr _window;
        Bitmap _shot;           // the picture just taken
        byte[] _last;           // the picture the viewer has, 4 bytes a pixel, row after row
        bool _full = true;
        DxgiDuplicator _dxgi;

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr param);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc proc, IntPtr param);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] static extern int GetWindowLongW(IntPtr hwnd, int index);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextW(IntPtr hwnd, StringBuilder text, int max);

        /// <summary>The size of the pictures Capture gives.</summary>
        public Size Size => _area.Size;
        /// <summary>Where the shared part is on the desk.</summary>
        public Rectangle Area => _area;

        /// <summary>Shares this part of the desk (a monitor, or all of them); the next picture is whole.</summary>
        public void SetArea(Rectangle area)
        {
            _window = IntPtr.Zero;
            Reset(area);
            if (_dxgi != null) { _dxgi.Dispose(); _dxgi = null; }
            if (UseFastCapture) _dxgi = DxgiDuplicator.TryCreate(area);
            Method = _dxgi != null ? "DXGI desktop duplication" : "GDI (CopyFromScreen)";
        }

        /// <summary>Shares one window, wherever it goes; Capture says gone once it has closed.</summary>
        public void SetWindow(IntPtr window)
        {
            RECT r;
            GetWindowRect(window, out r);
            if (_dxgi != null) { _dxgi.Dispose(); _dxgi = null; }
            Reset(Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom));
            _window = window;
            Method = "GDI (one window)";
        }

        public void ForceFull() { _full = true; }

        void Reset(Rectangle area)
        {
            _area = area;
            if (_shot != null) _shot.Dispose();
            _shot = area.Width > 0 && area.Height > 0 ? new Bitmap(area.Width, area.Height, PixelFormat.Format32bppRgb) : null;
            _last = _shot == null ? null : new byte[area.Width * area.Height * 4];
            _full = true;
        }

        /// <summary>What changed since the last picture, in the picture's own coordinates; empty when nothing did, null when no picture could be taken.</summary>
        public List<EncodedRect> Capture(out bool gone)
        {
            gone = false;
            if (_window != IntPtr.Zero)
            {
                if (!IsWindow(_window)) { gone = true; return null; }
                RECT r;
                if (IsIconic(_window) || !GetWindowRect(_window, out r)) return null;
                var now = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
                if (now.Size != _area.Size) Reset(now); else _area = now;
            }
            if (_shot == null) return null;
            var sw = Stopwatch.StartNew();
            var whole = new Rectangle(Point.Empty, _area.Size);
            if (_dxgi != null)
            {
                int got;
                var bits = _shot.LockBits(whole, ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
                try { got = _dxgi.Grab((byte*)bits.Scan0, bits.Stride); }
                finally { _shot.UnlockBits(bits); }
                if (got < 0) { _dxgi.Dispose(); _dxgi = null; Method = "GDI (CopyFromScreen)"; }
                else if (got == 0 && !_full) { GrabMs = sw.Elapsed.TotalMilliseconds; DiffMs = EncodeMs = 0; return new List<EncodedRect>(); }
            }
            if (_dxgi == null)
            {
                // Refused while a secure desktop (sign-in, UAC) shows; the caller tries again later.
                try { using (var g = Graphics.FromImage(_shot)) g.CopyFromScreen(_area.Location, Point.Empty, _area.Size); }
                catch { return null; }
            }
            GrabMs = sw.Elapsed.TotalMilliseconds;
            sw.Restart();
            List<Rectangle> changed;
            var data = _shot.LockBits(whole, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try { changed = Diff((byte*)data.Scan0, data.Stride); }
            finally { _shot.UnlockBits(data); }
            _full = false;
            DiffMs = sw.Elapsed.TotalMilliseconds;
            sw.Restart();
            var list = changed.Select(Encode).ToList();
            EncodeMs = sw.Elapsed.TotalMilliseconds;
            return list;
        }

        // Compares tile by tile with the viewer's picture and takes the changed tiles into it; a row's neighbouring
        // changed tiles make one rectangle, and one that spans the same columns as the one above joins it.
        List<Rectangle> Diff(byte* now, int stride)
        {
            int w = _area.Width, h = _area.Height, cols = (w + Tile - 1) / Tile;
            var done = new List<Rectangle>();
            var open = new List<Rectangle>();       // rectangles that reach down to the tile row above
            fixed (byte* last = _last)
            {
                for (int ty = 0; ty < h; ty += Tile)
                {
                    int th = Math.Min(Tile, h - ty);
                    var row = new List<Rectangle>();
                    int start = -1;
                    for (int c = 0; c <= cols; c++)
                    {
                        bool hit = c < cols && Take(now, stride, last, c * Tile, ty, Math.Min(Tile, w - c * Tile), th);
                        if (hit && start < 0) start = c * Tile;
                        else if (!hit && start >= 0) { row.Add(new Rectangle(start, ty, Math.Min(c * Tile, w) - start, th)); start = -1; }
                    }
                    var next = new List<Rectangle>();
                    foreach (var r in row)
                    {
                        int above = open.FindIndex(o => o.X == r.X && o.Width == r.Width);
                        if (above >= 0) { var o = open[above]; open.RemoveAt(above); next.Add(new Rectangle(o.X, o.Y, o.Width, o.Height + th)); }
                        else next.Add(r);
                    }
                    done.AddRange(open);
                    open = next;
                }
            }
            done.AddRange(open);
            return done;
        }

        // True when the tile differs from the viewer's picture (always on a whole picture); it is copied over then.
        bool Take(byte* now, int stride, byte* last, int x, int y, int tw, int th)
        {
            int w = _area.Width, bytes = tw * 4;
            bool differs = _full;
            for (int line = 0; line < th && !differs; line++)
            {
                byte* a = now + (long)(y + line) * stride + x * 4;
                byte* b = last + ((long)(y + line) * w + x) * 4;
                int i = 0;
                for (; i + 8 <= bytes; i += 8) if (*(ulong*)(a + i) != *(ulong*)(b + i)) { differs = true; break; }
                for (; !differs && i < bytes; i += 4) if (*(uint*)(a + i) != *(uint*)(b + i)) differs = true;
            }
            if (!differs) return false;
            for (int line = 0; line < th; line++)
                Buffer.MemoryCopy(now + (long)(y + line) * stride + x * 4, last + ((long)(y + line) * w + x) * 4, bytes, bytes);
            return true;
        }

        EncodedRect Encode(Rectangle r)
        {
            bool png = r.Width * r.Height <= PngPixels;
            // 24 bits: Mono's PNG writer would take the unused fourth byte for transparency.
            using (var part = _shot.Clone(r, PixelFormat.Format24bppRgb))
            using (var ms = new MemoryStream())
            {
                if (png) part.Save(ms, ImageFormat.Png);
                else
                {
                    var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (var p = new EncoderParameters(1))
                    {
                        p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)(Level <= 1 ? 35 : Level == 2 ? 60 : 85));
                        part.Save(ms, jpeg, p);
                    }
                }
                return new EncodedRect { X = r.X, Y = r.Y, W = r.Width, H = r.Height, Data = ms.ToArray(), Codec = png ? Png : Jpeg };
            }
        }

        /// <summary>The monitors, in the order the viewer numbers them.</summary>
        public static List<ScreenInfo> Screens()
        {
            var all = Screen.AllScreens;
            return all.Select((s, i) => new ScreenInfo { Id = i, X = s.Bounds.X, Y = s.Bounds.Y, W = s.Bounds.Width, H = s.Bounds.Height, Primary = s.Primary, Name = "Monitor " + (i + 1) }).ToList();
        }

        /// <summary>The part of the desk a viewer's choice shows: one monitor, or all of them for -1 (and for one that is gone).</summary>
        public static Rectangle AreaOf(List<ScreenInfo> screens, int id)
        {
            if (id >= 0 && id < screens.Count) return new Rectangle(screens[id].X, screens[id].Y, screens[id].W, screens[id].H);
            return screens.Select(s => new Rectangle(s.X, s.Y, s.W, s.H)).Aggregate(Rectangle.Union);
        }

        /// <summary>The visible top-level windows with a title, for sharing one of them.</summary>
        public static List<KeyValuePair<IntPtr, string>> ShareableWindows()
        {
            var list = new List<KeyValuePair<IntPtr, string>>();
            var title = new StringBuilder(256);
            EnumWindows((hwnd, param) =>
            {
                // WS_EX_TOOLWINDOW: floating palettes and the like, not windows a person means.
                if (IsWindowVisible(hwnd) && (GetWindowLongW(hwnd, -20) & 0x80) == 0 && GetWindowTextW(hwnd, title, title.Capacity) > 0)
                    list.Add(new KeyValuePair<IntPtr, string>(hwnd, title.ToString()));
                return true;
            }, IntPtr.Zero);
            return list;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct CURSORINFO { public int cbSize, flags; public IntPtr hCursor; public int x, y; }

        [StructLayout(LayoutKind.Sequential)]
        struct ICONINFO { public bool fIcon; public int xHotspot, yHotspot; public IntPtr hbmMask, hbmColor; }

        [DllImport("user32.dll")] static extern bool GetCursorInfo(ref CURSORINFO info);
        [DllImport("user32.dll")] static extern bool GetIconInfo(IntPtr icon, out ICONINFO info);

        /// <summary>The pointer's shape now; zero when it is hidden or cannot be read.</summary>
        public static IntPtr CursorNow()
        {
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf(typeof(CURSORINFO)) };
            return GetCursorInfo(ref ci) && (ci.flags & 1) != 0 ? ci.hCursor : IntPtr.Zero;
        }

        /// <summary>A pointer shape as PNG, with its hot spot; null when it cannot be read.</summary>
        public static byte[] CursorPng(IntPtr cursor, out int hx, out int hy)
        {
            hx = hy = 0;
            ICONINFO ii;
            if (!GetIconInfo(cursor, out ii)) return null;
            try
            {
                hx = ii.xHotspot; hy = ii.yHotspot;
                Bitmap shape;
                if (ii.hbmColor != IntPtr.Zero) using (var icon = Icon.FromHandle(cursor)) shape = icon.ToBitmap();
                else shape = FromMask(ii.hbmMask);
                using (shape)
                using (var ms = new MemoryStream()) { shape.Save(ms, ImageFormat.Png); return ms.ToArray(); }
            }
            finally
            {
                if (ii.hbmMask != IntPtr.Zero) Native.DeleteObject(ii.hbmMask);
                if (ii.hbmColor != IntPtr.Zero) Native.DeleteObject(ii.hbmColor);
            }
        }

        // A black-and-white pointer: the mask's upper half marks what is see-through, the lower half what is white;
        // see-through and white inverts the screen under it, drawn black here.
        static Bitmap FromMask(IntPtr mask)
        {
            using (var m = Image.FromHbitmap(mask))
            {
                int w = m.Width, h = m.Height / 2;
                var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        bool and = m.GetPixel(x, y).R != 0, xor = m.GetPixel(x, y + h).R != 0;
                        b.SetPixel(x, y, !and ? (xor ? Color.White : Color.Black) : xor ? Color.Black : Color.Transparent);
                    }
                return b;
            }
        }

        public void Dispose()
        {
            if (_dxgi != null) { _dxgi.Dispose(); _dxgi = null; }
            if (_shot != null) { _shot.Dispose(); _shot = null; }
        }
    }
}
