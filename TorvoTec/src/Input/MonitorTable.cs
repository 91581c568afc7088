/*
 * Takes a snapshot of the displays in Screen.AllScreens, pairs each screen with the HMONITOR found
 * from its bounds and that monitor's effective DPI, and uses the array position as a fixed index.
 * Current builds the table on first use and shares it across threads. Invalidate clears it so the
 * next read of Current rebuilds it, and Refresh rebuilds it at once. The lookups map a point or a
 * window to an index by asking Windows for the nearest monitor handle and matching it against the
 * stored handles.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace TorvoTec.Input;

/// <summary>
/// システム上のディスプレイのスナップショット。
///
/// WinForms Screen.AllScreens の各スクリーンについて、境界矩形から HMONITOR を
/// 引き当て、添字を固定する。
///
/// DPI は GetDpiForMonitor から取得する。
/// </summary>
internal sealed class MonitorTable
{
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const int MDT_EFFECTIVE_DPI = 0;

    private static MonitorTable? _current;

    private readonly Entry[] _screens;

    private MonitorTable(Entry[] screens) => _screens = screens;

    /// <summary>
    /// キャッシュ済みのスナップショット。無効化されるまで列挙を繰り返さない。
    /// </summary>
    public static MonitorTable Current
    {
        get
        {
            var t = Volatile.Read(ref _current);
            if (t is not null)
                return t;
            // Two threads may both call Build here, but CompareExchange stores only the first
            // table, and the other thread returns that stored table instead of its own.
            t = Build();
            // 並走で先に置かれた側があればそちらを使う
            return Interlocked.CompareExchange(ref _current, t, null) ?? t;
        }
    }

    /// <summary>
    /// Tables already handed out are not changed; only later reads of Current build a new one.
    /// </summary>
    public static void Invalidate() => Volatile.Write(ref _current, null);

    /// <summary>
    /// 作り直した表を原子的に差し替える。
    /// </summary>
    public static MonitorTable Refresh()
    {
        var t = Build();
        Volatile.Write(ref _current, t);
        return t;
    }

    public IReadOnlyList<Entry> Screens => _screens;

    public int IndexOf(string deviceName)
    {
        for (var i = 0; i < _screens.Length; i++)
        {
            if (string.Equals(_screens[i].DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// If the returned handle matches no stored entry, this falls back to a scan of the stored
    /// bounds and then to index 0.
    /// </summary>
    public int IndexOfNearest(int x, int y)
    {
        var hmon = MonitorFromPoint(new Point(x, y), MONITOR_DEFAULTTONEAREST);
        var i = IndexOfMonitor(hmon);
        if (i >= 0) return i;

        for (var n = 0; n < _screens.Length; n++)
        {
            if (_screens[n].Bounds.Contains(x, y))
                return n;
        }
        // This returns 0 even when the table is empty, so a caller must check Screens.Count before
        // indexing with the result.
        return 0;
    }

    /// <summary>
    /// 座標に最も近いモニタの添字を返し、座標は当該モニタの内側にクランプする。
    /// </summary>
    public int Locate(int x, int y, out int clampedX, out int clampedY)
    {
        var i = IndexOfNearest(x, y);
        // With no screens, index 0 would be out of range, so the coordinates pass through
        // unchanged.
        if (_screens.Length == 0)
        {
            clampedX = x;
            clampedY = y;
            return i;
        }

        var b = _screens[i].Bounds;
        // Rectangle.Right and Bottom are exclusive, hence the -1. For example, bounds
        // (0,0,1920,1080) clamp the point (2500,-5) to (1919,0).
        clampedX = Math.Clamp(x, b.Left, b.Right - 1);
        clampedY = Math.Clamp(y, b.Top, b.Bottom - 1);
        return i;
    }

    /// <summary>
    /// ウィンドウが乗っているモニタの添字。
    /// </summary>
    public int IndexOfWindow(nint hwnd)
    {
        var hmon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        var i = IndexOfMonitor(hmon);
        // A zero handle or an unmatched handle maps to index 0 rather than -1.
        return i < 0 ? 0 : i;
    }

    private int IndexOfMonitor(nint hmon)
    {
        // A zero handle means no monitor was found, so this returns -1 and the callers use their
        // fallbacks.
        if (hmon == 0)
            return -1;
        for (var i = 0; i < _screens.Length; i++)
        {
            if (_screens[i].Hmon == hmon)
                return i;
        }
        return -1;
    }

    private static MonitorTable Build()
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        var entries = new Entry[screens.Length];
        for (var i = 0; i < screens.Length; i++)
        {
            var s = screens[i];
            var b = s.Bounds;

            var r = new RECT { Left = b.Left, Top = b.Top, Right = b.Right, Bottom = b.Bottom };
            // The nearest flag returns a monitor handle even when the rectangle touches no
            // monitor.
            var hmon = MonitorFromRect(ref r, MONITOR_DEFAULTTONEAREST);
            // If the call returns a non-zero HRESULT, the DPI defaults to 96 and ScaleFactor
            // becomes 1.0; 144 DPI gives 1.5. Only the X DPI is kept.
            var dpi = GetDpiForMonitor(hmon, MDT_EFFECTIVE_DPI, out var dx, out _) == 0
                ? dx
                : 96u;

            // Index is the array position i, the same value that IndexOf and the other lookups
            // return.
            entries[i] = new Entry(i, s, s.DeviceName, b, s.WorkingArea, s.Primary, dpi / 96.0, dpi, hmon);
        }
        return new MonitorTable(entries);
    }

    public sealed record Entry(
        int Index,
        System.Windows.Forms.Screen Screen,
        string DeviceName,
        Rectangle Bounds,
        Rectangle WorkingArea,
        bool Primary,
        double ScaleFactor,
        uint Dpi,
        nint Hmon);

    // ---------------------------------------------------------------------
    // user32 / shcore
    // ---------------------------------------------------------------------

    [DllImport("user32.dll")]
    private static extern nint MonitorFromRect(ref RECT lprc, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(Point pt, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint hmon, int dpiType, out uint dpiX, out uint dpiY);

    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }
}
