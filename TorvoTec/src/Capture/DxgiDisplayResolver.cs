/*
 * Pairs Windows Forms screens with DXGI outputs and reads facts about each screen from the
 * DisplayConfig API. Score and Matches compare a screen with an output by device name and desktop
 * rectangle, and add weight when the output's adapter LUID equals the one DisplayConfig gives for
 * that screen. TryGetDisplayConfigAdapterLuid and DisplayFactFor both rely on TryFindActivePath,
 * which queries the active paths and picks the one whose source mode rectangle equals the screen's
 * bounds. The private structs mirror the native DisplayConfig records so QueryDisplayConfig can
 * fill arrays of them. A failed query yields null or an empty fact instead of an exception.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TorvoTec.RecorderCore.Segments;
using Vortice.DXGI;

namespace TorvoTec.Capture;

internal static class DxgiDisplayResolver
{
    /// <summary>
    /// Value of infoType that marks a mode entry as a source mode; TryFindSourceMode skips every
    /// other kind of entry.
    /// </summary>
    private const uint DisplayConfigModeInfoTypeSource = 1;

    /// <summary>
    /// Each test that passes adds a fixed weight (device name 100, bounds 80, LUID 60) and adds its
    /// name to the strategy string. For example, a name and LUID match with different bounds gives
    /// 160 and "device_name+display_config_luid".
    /// </summary>
    public static DxgiDisplayMatch Score(Screen screen, OutputDescription output, long adapterLuid, long? displayConfigLuid)
    {
        var deviceNameMatch = string.Equals(output.DeviceName, screen.DeviceName, StringComparison.OrdinalIgnoreCase);
        var boundsMatch = BoundsMatch(screen.Bounds, DesktopBounds(output));
        // A null displayConfigLuid, as when no active path lined up with the screen, never counts
        // as a match.
        var displayConfigLuidMatch = displayConfigLuid.HasValue && adapterLuid == displayConfigLuid.Value;
        // A LUID match on its own only ties the output to the same adapter, so it is reported in
        // the result but scores 0 here.
        if (!deviceNameMatch && !boundsMatch)
        {
            return new DxgiDisplayMatch(0, "no_match", false, false, displayConfigLuidMatch);
        }

        var score = 0;
        var strategyParts = new List<string>(3);
        if (deviceNameMatch)
        {
            score += 100;
            strategyParts.Add("device_name");
        }
        if (boundsMatch)
        {
            score += 80;
            strategyParts.Add("bounds");
        }
        if (displayConfigLuidMatch)
        {
            score += 60;
            strategyParts.Add("display_config_luid");
        }

        return new DxgiDisplayMatch(score, string.Join("+", strategyParts), deviceNameMatch, boundsMatch, displayConfigLuidMatch);
    }

    /// <summary>
    /// True when the name or the bounds match; the LUID comparison changes only the score, never
    /// this result.
    /// </summary>
    public static bool Matches(Screen screen, OutputDescription output, long adapterLuid, long? displayConfigLuid)
        => Score(screen, output, adapterLuid, displayConfigLuid).Score > 0;

    /// <summary>
    /// Reports how many path and mode entries QueryDisplayConfig needs for the same flags; 0 means
    /// success.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(
        QueryDisplayConfigFlags flags,
        out uint numPathArrayElements,
        out uint numModeInfoArrayElements);

    /// <summary>
    /// Fills the caller's arrays and writes back, through the ref counts, how many entries it
    /// actually used.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(
        QueryDisplayConfigFlags flags,
        ref uint numPathArrayElements,
        [Out] DisplayConfigPathInfo[] pathInfoArray,
        ref uint numModeInfoArrayElements,
        [Out] DisplayConfigModeInfo[] modeInfoArray,
        IntPtr currentTopologyId);

    /// <summary>
    /// lowPart is unsigned, so it is not sign-extended into the high half. For example, high 1 and
    /// low 5 give 0x100000005.
    /// </summary>
    public static long AdapterLuidToInt64(uint lowPart, int highPart)
        => ((long)highPart << 32) | lowPart;

    /// <summary>
    /// DXGI desktop coordinates are edges, so they go through FromLTRB and not through the
    /// width/height constructor.
    /// </summary>
    public static Rectangle DesktopBounds(OutputDescription output)
    {
        var coords = output.DesktopCoordinates;
        return Rectangle.FromLTRB(coords.Left, coords.Top, coords.Right, coords.Bottom);
    }

    /// <summary>
    /// Uses the source side of the matched path; null when no path lines up with the screen or the
    /// query fails.
    /// </summary>
    public static long? TryGetDisplayConfigAdapterLuid(Screen screen) =>
        TryFindActivePath(screen, out var path) ? AdapterLuidToInt64(path.sourceInfo.adapterId.LowPart, path.sourceInfo.adapterId.HighPart) : null;

    /// <summary>
    /// The display facts DisplayConfig gives for the screen's active path: its output technology (and
    /// whether that is built in) and its adapter; the rest stays at its default.
    /// </summary>
    public static SegmentDisplayFact DisplayFactFor(Screen screen)
    {
        // With no matching path, every property of the fact stays at its default.
        if (!TryFindActivePath(screen, out var path)) return new SegmentDisplayFact();
        var tech = path.targetInfo.outputTechnology;
        // Adapter is the target's LUID in lowercase hex with no prefix, so 0x100000005 becomes
        // "100000005". A negative value prints as 16 hex digits.
        return new SegmentDisplayFact
        {
            Tech = tech switch
            {
                0 => "vga", 4 => "dvi", 5 => "hdmi", 6 => "lvds", 10 or 11 => "displayport", 12 or 13 => "udi",
                15 => "miracast", 16 or 17 => "indirect", unchecked((int)0x80000000) => "internal", _ => "other",
            },
            // LVDS, embedded DisplayPort, embedded UDI and internal outputs are panels built into the machine.
            Builtin = tech is 6 or 11 or 13 or unchecked((int)0x80000000),
            Adapter = AdapterLuidToInt64(path.targetInfo.adapterId.LowPart, path.targetInfo.adapterId.HighPart).ToString("x"),
        };
    }

    /// <summary>The active path whose source mode sits exactly at the screen's bounds.</summary>
    private static bool TryFindActivePath(Screen screen, out DisplayConfigPathInfo path)
    {
        // Set first so that every false return, including the one after the catch, leaves path at
        // its default.
        path = default;
        try
        {
            var rc = GetDisplayConfigBufferSizes(
                QueryDisplayConfigFlags.OnlyActivePaths | QueryDisplayConfigFlags.VirtualModeAware,
                out var pathCount,
                out var modeCount);
            // A failed size query or an empty configuration ends the search before any arrays are
            // allocated.
            if (rc != 0 || pathCount == 0 || modeCount == 0)
            {
                return false;
            }

            var paths = new DisplayConfigPathInfo[pathCount];
            var modes = new DisplayConfigModeInfo[modeCount];
            // Uses the same flags as the size query so that the arrays fit. pathCount and
            // modeCount come back as the counts written, and they bound the loops below.
            rc = QueryDisplayConfig(
                QueryDisplayConfigFlags.OnlyActivePaths | QueryDisplayConfigFlags.VirtualModeAware,
                ref pathCount,
                paths,
                ref modeCount,
                modes,
                IntPtr.Zero);
            if (rc != 0)
            {
                return false;
            }

            // Each source mode is compared edge by edge with these bounds, and the first exact
            // match wins, so a rectangle off by one pixel gives no path.
            var bounds = screen.Bounds;
            for (uint i = 0; i < pathCount; i++)
            {
                var source = paths[i].sourceInfo;
                // Paths with no source mode entry have no desktop rectangle to compare, so they
                // are skipped.
                if (!TryFindSourceMode(modes, modeCount, source, out var sourceMode))
                {
                    continue;
                }

                // The checked casts throw on widths above int.MaxValue; the catch below turns that
                // into no path.
                var sourceBounds = new Rectangle(
                    sourceMode.position.x,
                    sourceMode.position.y,
                    checked((int)sourceMode.width),
                    checked((int)sourceMode.height));
                if (sourceBounds.Left == bounds.Left &&
                    sourceBounds.Top == bounds.Top &&
                    sourceBounds.Right == bounds.Right &&
                    sourceBounds.Bottom == bounds.Bottom)
                {
                    path = paths[i];
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, overflow included, is logged with its type name only and ends in
            // false.
            IxvetoLog.Capture(
                $"QueryDisplayConfig LUID probe skipped for {screen.DeviceName}: {ex.GetType().Name}");
        }

        return false;
    }

    /// <summary>
    /// All four edges must be equal; there is no tolerance for scaling or partial overlap.
    /// </summary>
    private static bool BoundsMatch(Rectangle screenBounds, Rectangle desktopBounds)
        => screenBounds.Left == desktopBounds.Left
            && screenBounds.Top == desktopBounds.Top
            && screenBounds.Right == desktopBounds.Right
            && screenBounds.Bottom == desktopBounds.Bottom;

    /// <summary>
    /// Linear search for the source-mode entry with the same id and adapter LUID as the path's
    /// source. Only the first modeCount entries are examined, and the first match is returned.
    /// </summary>
    private static bool TryFindSourceMode(
        DisplayConfigModeInfo[] modes,
        uint modeCount,
        DisplayConfigPathSourceInfo source,
        out DisplayConfigSourceMode sourceMode)
    {
        for (uint i = 0; i < modeCount; i++)
        {
            var mode = modes[i];
            if (mode.infoType != DisplayConfigModeInfoTypeSource ||
                mode.id != source.id ||
                mode.adapterId.LowPart != source.adapterId.LowPart ||
                mode.adapterId.HighPart != source.adapterId.HighPart)
            {
                continue;
            }

            sourceMode = mode.modeInfo.sourceMode;
            return true;
        }

        sourceMode = default;
        return false;
    }

    /// <summary>
    /// Passed unchanged to both native calls; the enum is uint to match the native flags parameter.
    /// </summary>
    [Flags]
    private enum QueryDisplayConfigFlags : uint
    {
        OnlyActivePaths = 0x00000002,
        VirtualModeAware = 0x00000010,
    }

    /// <summary>
    /// The field order and sizes of these structs follow the native records. QueryDisplayConfig
    /// writes into arrays of them, so a reordered or resized field would shift every entry after
    /// the first.
    /// </summary>
    private struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    private struct PointL
    {
        public int x;
        public int y;
    }

    private struct RectangleL
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private struct DisplayConfigRational
    {
        public uint Numerator;
        public uint Denominator;
    }

    private struct DisplayConfigPathInfo
    {
        public DisplayConfigPathSourceInfo sourceInfo;
        public DisplayConfigPathTargetInfo targetInfo;
        public uint flags;
    }

    private struct DisplayConfigPathSourceInfo
    {
        public Luid adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint statusFlags;
    }

    private struct DisplayConfigPathTargetInfo
    {
        public Luid adapterId;
        public uint id;
        public uint modeInfoIdx;
        public int outputTechnology;
        public int rotation;
        public int scaling;
        public DisplayConfigRational refreshRate;
        public int scanLineOrdering;
        [MarshalAs(UnmanagedType.Bool)]
        public bool targetAvailable;
        public uint statusFlags;
    }

    private struct DisplayConfigModeInfo
    {
        public uint infoType;
        public uint id;
        public Luid adapterId;
        public DisplayConfigModeInfoUnion modeInfo;
    }

    /// <summary>
    /// All three views start at offset 0, and the union takes the size of its largest member, which
    /// keeps the array stride right. infoType decides which view is valid, and only sourceMode is
    /// read here.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DisplayConfigModeInfoUnion
    {
        [FieldOffset(0)]
        public DisplayConfigTargetMode targetMode;

        [FieldOffset(0)]
        public DisplayConfigSourceMode sourceMode;

        [FieldOffset(0)]
        public DisplayConfigDesktopImageInfo desktopImageInfo;
    }

    private struct DisplayConfigSourceMode
    {
        /// <summary>
        /// Unsigned in the native record; TryFindActivePath converts them with checked casts.
        /// </summary>
        public uint width;
        public uint height;
        public int pixelFormat;
        public PointL position;
    }

    private struct DisplayConfigTargetMode
    {
        public DisplayConfigVideoSignalInfo targetVideoSignalInfo;
    }

    private struct DisplayConfigVideoSignalInfo
    {
        public ulong pixelRate;
        public DisplayConfigRational hSyncFreq;
        public DisplayConfigRational vSyncFreq;
        public DisplayConfigTwoDRegion activeSize;
        public DisplayConfigTwoDRegion totalSize;
        public uint videoStandard;
        public int scanLineOrdering;
    }

    private struct DisplayConfigTwoDRegion
    {
        public uint cx;
        public uint cy;
    }

    private struct DisplayConfigDesktopImageInfo
    {
        public PointL PathSourceSize;
        public RectangleL DesktopImageRegion;
        public RectangleL DesktopImageClip;
    }
}
