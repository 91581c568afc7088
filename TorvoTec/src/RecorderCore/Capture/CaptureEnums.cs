/*
 * Public enums for capture backend choice, display role, frame kind and display topology, plus an
 * internal pad-commit kind.
 */
namespace TorvoTec.RecorderCore.Capture;

public enum CaptureBackendKind
{
    Auto, WindowsGraphicsCapture, DesktopDuplication,
}

public enum CaptureDisplayRole
{
    Primary, Secondary,
}

public enum CaptureFrameKind
{
    Source, CursorOnly, Duplicate,
}

public enum DisplayTopologyMode
{
    Single, ExtendedTwo, ExtendedTooMany, Duplicated, Unsupported,
}

internal enum PadCommitKind
{
    None, PendingFrame, BlendedPad, PixelTrueHeartbeat,
}
