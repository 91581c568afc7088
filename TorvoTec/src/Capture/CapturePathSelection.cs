/*
 * Describes which capture path was chosen and why, and derives the WGC path kind from a border
 * mode. The factory methods build the selection, PathName maps the kind through CapturePathNames,
 * and Deconstruct unpacks all four values at once.
 */
namespace TorvoTec.Capture;

internal readonly record struct CapturePathSelection
{
    public CapturePathKind Path { get; init; }
    public bool CaptureBorderVisible { get; init; }
    public string CaptureBorderBlockerReason { get; init; }
    public string SelectionReason { get; init; }

    public CapturePathSelection(
        CapturePathKind Path,
        bool CaptureBorderVisible,
        string? CaptureBorderBlockerReason,
        string? SelectionReason)
    {
        this.Path = Path;
        this.CaptureBorderVisible = CaptureBorderVisible;
        this.CaptureBorderBlockerReason = CaptureBorderBlockerReason;
        this.SelectionReason = SelectionReason;
    }

    public string PathName => CapturePathNames.Name(Path);

    /// <summary>
    /// The DXGI path is always recorded with no visible border and no blocker reason. Only the
    /// selection reason varies, and it defaults to "primary".
    /// </summary>
    public static CapturePathSelection Dxgi(string reason = "primary")
        => new(CapturePathKind.DxgiDda, CaptureBorderVisible: false, CaptureBorderBlockerReason: null, reason);

    /// <summary>
    /// The border mode decides the kind, the visibility and the blocker. AllowVisibleBorder gives
    /// WgcBordered, CaptureBorderVisible true and the given blockerReason. Any other mode gives
    /// WgcBorderless and false, and drops blockerReason to null even when one was passed.
    /// </summary>
    public static CapturePathSelection Wgc(WgcBorderMode borderMode, string? blockerReason, string reason)
        => new(
            borderMode == WgcBorderMode.AllowVisibleBorder
                ? CapturePathKind.WgcBordered
                : CapturePathKind.WgcBorderless,
            borderMode == WgcBorderMode.AllowVisibleBorder,
            borderMode == WgcBorderMode.AllowVisibleBorder ? blockerReason : null,
            reason);

    public void Deconstruct(
        out CapturePathKind Path,
        out bool CaptureBorderVisible,
        out string CaptureBorderBlockerReason,
        out string SelectionReason)
    {
        Path = this.Path;
        CaptureBorderVisible = this.CaptureBorderVisible;
        CaptureBorderBlockerReason = this.CaptureBorderBlockerReason;
        SelectionReason = this.SelectionReason;
    }
}

internal static class CapturePathNames
{
    /// <summary>
    /// A kind not listed here, such as an integer cast to the enum, maps to "unknown" instead of
    /// throwing.
    /// </summary>
    public static string Name(CapturePathKind path) => path switch
    {
        CapturePathKind.DxgiDda => "dxgi_dda",
        CapturePathKind.WgcBorderless => "wgc_borderless",
        CapturePathKind.WgcBordered => "wgc_bordered",
        _ => "unknown",
    };
}
