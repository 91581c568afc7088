/*
 * Carries one captured frame as an immutable value: its BGRA pixels, timestamps and their quality,
 * kind and backend, visual hash and cursor sample, plus optional extras set through init.
 */
using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Clock;

namespace TorvoTec.Capture;

internal readonly record struct FrameCommitRequest(
    int DisplayIndex,
    byte[] BgraData,
    long SourceQpc,
    long WallMs,
    long SourceCaptureWallMs,
    TimestampKind TimestampKind,
    TimestampQuality TimestampQuality,
    CaptureFrameKind FrameKind,
    CaptureBackendKind Backend,
    ulong FrameVisualHash,
    int? FrameChangeScore,
    CursorFrameSample Cursor,
    int CursorScreen)
{
    /// <summary>
    /// Defaults to -1 unless an initializer sets it, because the positional constructor does not
    /// take it.
    /// </summary>
    public int GpuSampleSlot { get; init; } = -1;
    public int FramesDroppedSincePrev { get; init; }
    public bool? CursorBlendChanged { get; init; }
}
