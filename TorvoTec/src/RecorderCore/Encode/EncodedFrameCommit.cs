using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Clock;

namespace TorvoTec.RecorderCore.Encode;

/// <summary>Mirrors native characterization fields for sink-boundary frame state tracking.</summary>
public readonly record struct EncodedFrameCommit(
    long FrameIndex,
    long PtsNs,
    long DurationNs,
    long WallMs,
    CaptureFrameKind FrameKind,
    TimestampQuality Quality,
    TimestampKind TimestampKind,
    CaptureBackendKind Backend,
    long EncodeElapsedMs);
