/*
 * Decides which displays a capture session records, and at what size and frame rate. Evaluate
 * lists screens from MonitorTable with the primary first. It probes the active Win32 display paths
 * through QueryDisplayConfig to count physical outputs and detect mirroring, then maps the counts
 * to a DisplayTopologyMode. No screens, or three or more, yield a result with no displays;
 * otherwise one or two screens become CaptureDisplaySettings under the chosen
 * AdaptiveCaptureProfile. A topology signature feeds a process-wide epoch counter, guarded by a
 * lock, that rises whenever the signature differs from the previous call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using TorvoTec.Capture;
using TorvoTec.Input;

namespace TorvoTec.RecorderCore.Capture;

internal static class DisplayTopologyPolicy
{
    /// <summary>
    /// Reason string reported when three or more logical screens are present; the result then
    /// carries zero displays.
    /// </summary>
    public const string UnsupportedTooManyDisplays = "unsupported_topology_too_many_displays";
    /// <summary>
    /// Target length in pixels for the shorter side of a secondary display when its profile asks
    /// for downscaling.
    /// </summary>
    public const int SecondaryResolutionFloor = 1080;

    /// <summary>
    /// Guards only _topologyEpoch and _lastTopologySignature; the two log-once flags below are read
    /// and written without it.
    /// </summary>
    private static readonly object TopologyEpochSync = new();
    /// <summary>
    /// Starts at 0; the first Evaluate call sees a null last signature and raises it to 1.
    /// </summary>
    private static int _topologyEpoch;
    private static string? _lastTopologySignature;
    /// <summary>
    /// Set after the first native-bounds failure so later failures fall back without logging;
    /// nothing resets it.
    /// </summary>
    private static bool _nativeBoundsFallbackLogged;
    /// <summary>
    /// Log-once flag for display-config probe failures; a successful probe clears it, so the next
    /// failure after a recovery is logged again.
    /// </summary>
    private static bool _displayConfigProbeFailureLogged;

    /// <summary>
    /// Reports how many path and mode elements QueryDisplayConfig needs for the same flags; 0 is
    /// success, anything else is a Win32 error code.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = false)]
    private static extern int GetDisplayConfigBufferSizes(
        QueryDisplayConfigFlags flags,
        out uint numPathArrayElements,
        out uint numModeInfoArrayElements);

    /// <summary>
    /// Fills the caller's arrays and rewrites both counts with the number of elements actually
    /// written; the topology id pointer is zero because these flags do not request the current
    /// topology id.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = false)]
    private static extern int QueryDisplayConfig(
        QueryDisplayConfigFlags flags,
        ref uint numPathArrayElements,
        [Out] DisplayConfigPathInfo[] pathInfoArray,
        ref uint numModeInfoArrayElements,
        [Out] DisplayConfigModeInfo[] modeInfoArray,
        IntPtr currentTopologyId);

    /// <summary>
    /// Runs one full topology check: reads screens, probes the display paths twice (once for the
    /// count, once for mirroring), builds the signature and epoch, then returns either an
    /// unsupported result or per-display capture settings.
    /// </summary>
    public static DisplayTopologyPolicyResult Evaluate(AdaptiveCaptureProfile profile)
    {
        // OrderByDescending on the Primary flag puts true first, so a primary screen lands at
        // index 0 and the rest follow by left then top edge; SelectScreens and the role assignment
        // rely on this order.
        var screens = MonitorTable.Refresh().Screens
            .Select(entry => new ScreenEntry(entry.Index, entry.Screen))
            .OrderByDescending(s => s.Screen.Primary)
            .ThenBy(s => s.Screen.Bounds.Left)
            .ThenBy(s => s.Screen.Bounds.Top)
            .ToArray();
        var logicalCount = screens.Length;
        // Mirrored monitors can appear as one Screen but several active paths, so the larger count
        // wins; when the probe fails the screen count is used. Example: two mirrored panels give
        // logicalCount 1, paths 2, physicalCount 2.
        var physicalCount = Math.Max(logicalCount, TryGetActivePathCount() ?? screens.Length);
        var duplicated = IsDuplicatedTopology(screens);
        var mode = ModeFor(screens.Length, physicalCount, duplicated);
        var signature = BuildTopologySignature(screens, physicalCount, duplicated);
        // The epoch is computed before the early returns, so switching into or out of an
        // unsupported topology still advances it.
        var epoch = EpochForSignature(signature);

        // The captured count is 0, the settings array is empty and the reason is the
        // too-many-displays constant.
        if (mode == DisplayTopologyMode.ExtendedTooMany)
        {
            return new DisplayTopologyPolicyResult(
                mode,
                epoch,
                physicalCount,
                0,
                signature,
                UnsupportedTooManyDisplays,
                profile,
                Array.Empty<CaptureDisplaySettings>());
        }

        // Reached when ModeFor reports Unsupported, which happens for zero screens.
        if (mode == DisplayTopologyMode.Unsupported || screens.Length == 0)
        {
            return new DisplayTopologyPolicyResult(
                DisplayTopologyMode.Unsupported,
                epoch,
                physicalCount,
                0,
                signature,
                "unsupported_display_topology",
                profile,
                Array.Empty<CaptureDisplaySettings>());
        }

        // The position of each chosen screen becomes its logical index, so index 0 gets the
        // primary role and index 1 the secondary role.
        var selectedScreens = SelectScreens(screens, duplicated, profile);
        var displays = selectedScreens
            .Select((entry, logicalIndex) => BuildDisplaySettings(entry, logicalIndex, profile))
            .ToArray();

        // A null reason marks a usable topology; the captured count equals the number of settings
        // built.
        return new DisplayTopologyPolicyResult(
            mode,
            epoch,
            physicalCount,
            displays.Length,
            signature,
            null,
            profile,
            displays);
    }

    /// <summary>
    /// Any index at or below 0 gives profile 0 and any index above 4 gives profile 5. Moving down
    /// the list the two rate values never rise, and profiles 3 to 5 each set one of the two boolean
    /// flags.
    /// </summary>
    public static AdaptiveCaptureProfile ProfileForIndex(int index) => index switch
    {
        <= 0 => new AdaptiveCaptureProfile(0, "profile_0", 30, 30, false, false),
        1 => new AdaptiveCaptureProfile(1, "profile_1", 30, 15, false, false),
        2 => new AdaptiveCaptureProfile(2, "profile_2", 15, 15, false, false),
        3 => new AdaptiveCaptureProfile(3, "profile_3", 15, 15, true, false),
        4 => new AdaptiveCaptureProfile(4, "profile_4", 15, 15, false, true),
        _ => new AdaptiveCaptureProfile(5, "profile_5", 10, 10, false, true),
    };

    /// <summary>
    /// Mirroring decides the mode only with one or two logical screens; three or more give
    /// ExtendedTooMany even when mirrored. One logical screen with several physical paths is
    /// ExtendedTwo unless mirrored: (1, 2, false) gives ExtendedTwo, (1, 2, true) gives Duplicated.
    /// </summary>
    internal static DisplayTopologyMode ModeFor(int logicalCount, int physicalCount, bool duplicated)
    {
        if (duplicated && logicalCount >= 1 && logicalCount <= 2)
        {
            return DisplayTopologyMode.Duplicated;
        }

        return logicalCount switch
        {
            <= 0 => DisplayTopologyMode.Unsupported,
            1 => physicalCount > 1 ? DisplayTopologyMode.ExtendedTwo : DisplayTopologyMode.Single,
            2 => DisplayTopologyMode.ExtendedTwo,
            _ => DisplayTopologyMode.ExtendedTooMany,
        };
    }

    /// <summary>
    /// Captures a single screen when the topology is mirrored, the profile is primary-only or only
    /// one screen exists, preferring the screen flagged primary and else the first entry. Evaluate
    /// only calls this with at least one screen, which screens[0] requires.
    /// </summary>
    private static IReadOnlyList<ScreenEntry> SelectScreens(
        IReadOnlyList<ScreenEntry> screens,
        bool duplicated,
        AdaptiveCaptureProfile profile)
    {
        if (duplicated || profile.PrimaryOnly || screens.Count == 1)
        {
            var primaryIndex = screens.ToList().FindIndex(s => s.Screen.Primary);
            return [primaryIndex >= 0 ? screens[primaryIndex] : screens[0]];
        }

        // Evaluate has already returned for three or more screens, so this yields the primary plus
        // the next screen in sort order.
        return screens.Take(2).ToArray();
    }

    /// <summary>
    /// Picks the rate by role from the profile and sizes the capture from the native bounds made
    /// even, downscaling toward the 1080 floor only for a secondary whose profile requests it.
    /// </summary>
    private static CaptureDisplaySettings BuildDisplaySettings(ScreenEntry entry, int logicalIndex, AdaptiveCaptureProfile profile)
    {
        var bounds = NativeBoundsForScreen(entry.Screen);
        var role = logicalIndex == 0 ? CaptureDisplayRole.Primary : CaptureDisplayRole.Secondary;
        var fps = role == CaptureDisplayRole.Primary ? profile.PrimaryFps : profile.SecondaryFps;
        var size = role == CaptureDisplayRole.Secondary && profile.SecondaryDownscaleTo1080Floor
            ? DownscaleToward1080Floor(bounds.Size)
            : EvenSize(bounds.Size);
        // Compares against the evened native size, so trimming one odd pixel is not reported as
        // downscaling; primaries and secondaries without the flag always report false. Example: a
        // 3840x2160 secondary with the flag becomes 1920x1080, labelled secondary_1080_floor.
        var downscaled = size.Width != EvenDimension(bounds.Width) || size.Height != EvenDimension(bounds.Height);

        return new CaptureDisplaySettings(
            logicalIndex,
            entry.OriginalIndex,
            role,
            entry.Screen,
            bounds,
            size.Width,
            size.Height,
            fps,
            downscaled,
            downscaled ? "secondary_1080_floor" : "native");
    }

    /// <summary>
    /// Scales both sides by one factor so the shorter side lands on 1080, keeping the aspect ratio;
    /// a shorter side already at or below 1080 is only evened. Examples: 2560x1440 uses 0.75 and
    /// gives 1920x1080; 3440x1440 gives 2580x1080; 2160x3840 gives 1080x1920.
    /// </summary>
    internal static Size DownscaleToward1080Floor(Size native)
    {
        var width = EvenDimension(native.Width);
        var height = EvenDimension(native.Height);
        var shortSide = Math.Min(width, height);
        if (shortSide <= SecondaryResolutionFloor)
        {
            return new Size(width, height);
        }

        var scale = SecondaryResolutionFloor / (double)shortSide;
        // Each side is kept at least 2 and evened again, because rounding the scaled value can
        // produce an odd number.
        return EvenSize(new Size(
            Math.Max(2, (int)Math.Round(width * scale)),
            Math.Max(2, (int)Math.Round(height * scale))));
    }

    private static Size EvenSize(Size size) => new(EvenDimension(size.Width), EvenDimension(size.Height));

    /// <summary>
    /// Clears the lowest bit to round down to even and never returns less than 2: 1081 gives 1080,
    /// while 0 or 1 gives 2.
    /// </summary>
    private static int EvenDimension(int value) => Math.Max(2, value & ~1);

    private static Rectangle NativeBoundsForScreen(Screen screen)
    {
        try
        {
            return DisplayCapture.ResolveNativeBoundsForScreen(screen);
        }
        catch (Exception ex)
        {
            // Logged only on the first failure in the process; every failure still returns
            // Screen.Bounds.
            if (!_nativeBoundsFallbackLogged)
            {
                _nativeBoundsFallbackLogged = true;
                IxvetoLog.Capture($"Native bounds resolve failed; fallback=virtualized_screen_bounds: {ex.Message}");
            }

            return screen.Bounds;
        }
    }

    /// <summary>
    /// Treats the topology as mirrored when two or more active paths share a source, keyed by
    /// source adapter LUID plus source id. If the probe fails or reports a single path, it falls
    /// back to the screen list, where two or more screens with identical bounds count as mirrored.
    /// </summary>
    private static bool IsDuplicatedTopology(IReadOnlyList<ScreenEntry> screens)
    {
        if (TryGetActiveDisplayConfig(out var paths) && paths.Length > 1)
        {
            return paths
                .GroupBy(p => $"{p.sourceInfo.adapterId.HighPart}:{p.sourceInfo.adapterId.LowPart}:{p.sourceInfo.id}")
                .Any(g => g.Count() > 1);
        }

        if (screens.Count <= 1)
        {
            return false;
        }

        // Rectangle has value equality, so Distinct collapses screens with the same position and
        // size.
        return screens.Select(s => s.Screen.Bounds).Distinct().Count() == 1;
    }

    /// <summary>
    /// Returns null rather than 0 on failure so Evaluate falls back to the screen count.
    /// </summary>
    private static int? TryGetActivePathCount()
    {
        if (!TryGetActiveDisplayConfig(out var paths))
        {
            return null;
        }

        return paths.Length;
    }

    /// <summary>
    /// Serialises the topology in sorted screen order, e.g.
    /// physical=2;duplicated=0;screen=0:&lt;device&gt;:primary:0,0,1920x1080;screen=1:..., so a
    /// change in count, mirroring, primary, device name or bounds gives a different string.
    /// </summary>
    private static string BuildTopologySignature(IReadOnlyList<ScreenEntry> screens, int physicalCount, bool duplicated)
    {
        var builder = new StringBuilder();
        builder.Append("physical=").Append(physicalCount)
            .Append(";duplicated=").Append(duplicated ? "1" : "0");
        foreach (var screen in screens)
        {
            var bounds = screen.Screen.Bounds;
            builder.Append(";screen=").Append(screen.OriginalIndex)
                .Append(':').Append(screen.Screen.DeviceName)
                .Append(':').Append(screen.Screen.Primary ? "primary" : "secondary")
                .Append(':').Append(bounds.Left).Append(',').Append(bounds.Top).Append(',')
                .Append(bounds.Width).Append('x').Append(bounds.Height);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Advances the epoch by one only when the signature differs ordinally from the last one seen,
    /// so repeated calls with an unchanged topology return the same value; the result is at least
    /// 1.
    /// </summary>
    private static int EpochForSignature(string signature)
    {
        lock (TopologyEpochSync)
        {
            if (!string.Equals(_lastTopologySignature, signature, StringComparison.Ordinal))
            {
                _lastTopologySignature = signature;
                _topologyEpoch++;
            }

            return Math.Max(_topologyEpoch, 1);
        }
    }

    /// <summary>
    /// Two-step query: size the buffers, then fill them. Any non-zero code, zero paths or exception
    /// returns false with an empty array, logging only the first failure until a success clears the
    /// flag.
    /// </summary>
    private static bool TryGetActiveDisplayConfig(out DisplayConfigPathInfo[] paths)
    {
        paths = Array.Empty<DisplayConfigPathInfo>();
        try
        {
            var sizeResult = GetDisplayConfigBufferSizes(
                QueryDisplayConfigFlags.OnlyActivePaths | QueryDisplayConfigFlags.VirtualModeAware,
                out var pathCount,
                out var modeCount);
            // A zero path count is handled as a failure too, which sends callers to the
            // screen-based fallbacks.
            if (sizeResult != 0 || pathCount == 0)
            {
                if (!_displayConfigProbeFailureLogged)
                {
                    _displayConfigProbeFailureLogged = true;
                    IxvetoLog.Capture(
                        $"QueryDisplayConfig probe returned win32={sizeResult} path_count={pathCount}; topology evaluation fallback=screen_bounds_heuristic");
                }
                return false;
            }

            // If the configuration grows between the two calls, QueryDisplayConfig returns an
            // error code and this method returns false rather than retrying.
            var pathInfo = new DisplayConfigPathInfo[pathCount];
            var modeInfo = new DisplayConfigModeInfo[modeCount];
            var result = QueryDisplayConfig(
                QueryDisplayConfigFlags.OnlyActivePaths | QueryDisplayConfigFlags.VirtualModeAware,
                ref pathCount,
                pathInfo,
                ref modeCount,
                modeInfo,
                IntPtr.Zero);
            if (result != 0)
            {
                if (!_displayConfigProbeFailureLogged)
                {
                    _displayConfigProbeFailureLogged = true;
                    IxvetoLog.Capture(
                        $"QueryDisplayConfig probe returned win32={result}; topology evaluation fallback=screen_bounds_heuristic");
                }
                return false;
            }

            // The rewritten count may be smaller than the allocated length, so only the filled
            // elements are returned.
            paths = pathInfo.Take((int)pathCount).ToArray();
            _displayConfigProbeFailureLogged = false;
            return true;
        }
        catch (Exception ex)
        {
            // Covers failures in loading or marshalling the native calls; the outcome matches an
            // error code.
            if (!_displayConfigProbeFailureLogged)
            {
                _displayConfigProbeFailureLogged = true;
                IxvetoLog.Capture($"QueryDisplayConfig probe threw reason={ex.GetType().Name}; topology evaluation fallback=screen_bounds_heuristic");
            }
            paths = Array.Empty<DisplayConfigPathInfo>();
            return false;
        }
    }

    /// <summary>
    /// Adapter identifier; together with the source id it keys the mirroring check.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PointL
    {
        public int x;
        public int y;
    }

    private struct DisplayConfigDesktopImageInfo
    {
        public PointL PathSourceSize;
        public RectangleL DesktopImageRegion;
        public RectangleL DesktopImageClip;
    }

    private struct DisplayConfigModeInfo
    {
        public uint infoType;
        public uint id;
        public Luid adapterId;
        public DisplayConfigModeInfoUnion modeInfo;
    }

    /// <summary>
    /// All members overlap at offset 0, so the union takes its largest member's size and
    /// DisplayConfigModeInfo keeps the native element size the mode array needs.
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

    /// <summary>
    /// Only sourceInfo is read here, but every field must be present so each marshalled array
    /// element has the native size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigPathInfo
    {
        public DisplayConfigPathSourceInfo sourceInfo;
        public DisplayConfigPathTargetInfo targetInfo;
        public uint flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigPathSourceInfo
    {
        public Luid adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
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
        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL to keep the native field offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool targetAvailable;
        public uint statusFlags;
    }

    private struct DisplayConfigRational
    {
        public uint Numerator;
        public uint Denominator;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigSourceMode
    {
        public uint width;
        public uint height;
        public int pixelFormat;
        public PointL position;
    }

    private struct DisplayConfigTargetMode
    {
        public DisplayConfigVideoSignalInfo targetVideoSignalInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigTwoDRegion
    {
        public uint cx;
        public uint cy;
    }

    [StructLayout(LayoutKind.Sequential)]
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

    /// <summary>
    /// The sizing and fill calls pass the same combination, which keeps their counts consistent.
    /// </summary>
    [Flags]
    private enum QueryDisplayConfigFlags : uint
    {
        OnlyActivePaths = 2,
        VirtualModeAware = 16,
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RectangleL
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// OriginalIndex is the entry's position in MonitorTable before sorting; it goes into the
    /// settings and the signature.
    /// </summary>
    private readonly record struct ScreenEntry(int OriginalIndex, Screen Screen);
}
