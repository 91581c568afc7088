using System.Drawing;
using System.Runtime.InteropServices;
using TorvoTec.RecorderCore.Capture;

namespace TorvoTec.Capture;

/// <summary>The system cursor as a straight-alpha BGRA sprite, with its hotspot.</summary>
internal sealed record CursorSprite(byte[] Bgra, int Width, int Height, Point Hotspot);

/// <summary>
/// Draws the system cursor when the duplicated pointer shape cannot be blended: the current cursor
/// is copied, drawn with DrawIconEx onto black and onto white (the difference gives its alpha), and
/// blended into the frame at the cursor position. The last sprite is kept while the cursor handle
/// stays the same. Skip reasons start with a category word the caller logs once each.
/// </summary>
internal sealed class CursorRenderer : IDisposable
{
    private readonly object _sync = new();
    private nint _spriteCursor;
    private CursorSprite? _sprite;
    private bool _disposed;

    public bool TryOverlayCursor(byte[] buffer, Rectangle bounds, int stride, Point position, in PadCursorObservation cursor,
        out CursorFrameSample sample, out string reason)
    {
        sample = CursorFrameSample.FromSystemCursor(position, false, in cursor);
        if (!TryRenderSprite(out var sprite, out reason)) return false;
        var left = position.X - sprite.Hotspot.X - bounds.Left;
        var top = position.Y - sprite.Hotspot.Y - bounds.Top;
        var height = buffer.Length / stride;
        var width = stride / 4;
        for (var y = Math.Max(0, -top); y < sprite.Height && top + y < height; y++)
        {
            for (var x = Math.Max(0, -left); x < sprite.Width && left + x < width; x++)
            {
                var s = (y * sprite.Width + x) * 4;
                var alpha = sprite.Bgra[s + 3];
                if (alpha == 0) continue;
                var d = (top + y) * stride + (left + x) * 4;
                for (var c = 0; c < 3; c++)
                    buffer[d + c] = (byte)((sprite.Bgra[s + c] * alpha + buffer[d + c] * (255 - alpha)) / 255);
                buffer[d + 3] = 255;
            }
        }
        sample = CursorFrameSample.FromSystemCursor(position, true, in cursor);
        reason = $"drawn pos={position.X},{position.Y} size={sprite.Width}x{sprite.Height}";
        return true;
    }

    /// <summary>The current system cursor as a sprite; false with the reason it could not be had.</summary>
    public bool TryRenderSprite(out CursorSprite sprite, out string reason)
    {
        lock (_sync)
        {
            sprite = null!;
            if (_disposed)
            {
                reason = "renderer-disposed";
                return false;
            }
            var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
            try
            {
                if (!GetCursorInfo(ref info) || info.Cursor == 0)
                {
                    reason = "no-cursor-info";
                    return false;
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                reason = "no-cursor-info user32 unavailable";
                return false;
            }
            if (_sprite is not null && _spriteCursor == info.Cursor)
            {
                (sprite, reason) = (_sprite, "cached");
                return true;
            }
            var icon = CopyIcon(info.Cursor);
            if (icon == 0)
            {
                reason = "copy-icon-failed";
                return false;
            }
            try
            {
                if (!GetIconInfo(icon, out var iconInfo))
                {
                    reason = "get-icon-info-failed";
                    return false;
                }
                try
                {
                    var hasColor = iconInfo.Color != 0;
                    GetObject(hasColor ? iconInfo.Color : iconInfo.Mask, Marshal.SizeOf<BitmapInfo>(), out var bitmap);
                    var (width, height) = (bitmap.Width, hasColor ? bitmap.Height : bitmap.Height / 2);
                    if (width is <= 0 or > 256 || height is <= 0 or > 256)
                    {
                        reason = $"invalid-icon-size {width}x{height}";
                        return false;
                    }
                    var onBlack = Draw(icon, width, height, 0x00);
                    var onWhite = Draw(icon, width, height, 0xFF);
                    if (onBlack is null || onWhite is null)
                    {
                        reason = "draw-icon-failed";
                        return false;
                    }
                    var bgra = new byte[width * height * 4];
                    for (var i = 0; i < bgra.Length; i += 4)
                    {
                        // White minus black is how much of the background shows through.
                        var alpha = 255 - (onWhite[i + 1] - onBlack[i + 1]);
                        bgra[i + 3] = (byte)Math.Clamp(alpha, 0, 255);
                        for (var c = 0; c < 3; c++)
                            bgra[i + c] = alpha <= 0 ? (byte)0 : (byte)Math.Min(255, onBlack[i + c] * 255 / alpha);
                    }
                    _sprite = sprite = new CursorSprite(bgra, width, height, new Point(iconInfo.HotspotX, iconInfo.HotspotY));
                    _spriteCursor = info.Cursor;
                    reason = "drawn";
                    return true;
                }
                finally
                {
                    if (iconInfo.Color != 0) DeleteObject(iconInfo.Color);
                    if (iconInfo.Mask != 0) DeleteObject(iconInfo.Mask);
                }
            }
            finally
            {
                DestroyIcon(icon);
            }
        }
    }

    /// <summary>The icon drawn over a background of one shade into a top-down 32-bit bitmap.</summary>
    private static byte[]? Draw(nint icon, int width, int height, byte background)
    {
        var dc = CreateCompatibleDC(0);
        if (dc == 0) return null;
        try
        {
            var header = new BitmapInfoHeader { Size = Marshal.SizeOf<BitmapInfoHeader>(), Width = width, Height = -height, Planes = 1, BitCount = 32 };
            var dib = CreateDIBSection(dc, ref header, 0, out var bits, 0, 0);
            if (dib == 0) return null;
            try
            {
                var old = SelectObject(dc, dib);
                var pixels = new byte[width * height * 4];
                Array.Fill(pixels, background);
                Marshal.Copy(pixels, 0, bits, pixels.Length);
                var drawn = DrawIconEx(dc, 0, 0, icon, width, height, 0, 0, DiNormal);
                SelectObject(dc, old);
                if (!drawn) return null;
                Marshal.Copy(bits, pixels, 0, pixels.Length);
                return pixels;
            }
            finally
            {
                DeleteObject(dib);
            }
        }
        finally
        {
            DeleteDC(dc);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            _sprite = null;
        }
    }

    private const int DiNormal = 0x0003;

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public nint Cursor;
        public Point Position;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public bool IsIcon;
        public int HotspotX;
        public int HotspotY;
        public nint Mask;
        public nint Color;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public ushort Planes;
        public ushort BitsPixel;
        public nint Bits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint CopyIcon(nint icon);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetIconInfo(nint icon, out IconInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int width, int height, int step, nint brush, int flags);

    [DllImport("gdi32.dll")]
    private static extern int GetObject(nint bitmap, int size, out BitmapInfo info);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader header, int usage, out nint bits, nint section, int offset);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);
}
