using TorvoTec.RecorderCore.Clock;
using TorvoTec.RecorderCore.Encode;

namespace TorvoTec.Capture;

internal enum CapturePathKind
{
    DxgiDda,
    WgcBorderless,
    WgcBordered,
}

internal enum CaptureRecoveryEvent
{
    TopologyChange,
    Unlock,
    Logon,
    Resume,
    FirstUserInput,
}

/// <summary>
/// Sealed is kept separate from Blocked: the frame was not committed in either case, and the enum
/// does not merge them.
/// </summary>
internal enum CommitFrameResult
{
    Committed,
    Blocked,
    Sealed,
}

internal enum FailureClass
{
    HardInit,
    Runtime,
    NoFirstFrame,
    Starvation,
    TopologyBlip,
}

internal interface ISegmentVideoEncoder : IDisposable
{
    Exception? FinalizeError { get; }
    uint TargetBitrate { get; }
    string EncoderBackend { get; }
    string InputMemoryPath { get; }
    bool HardwareTransformsRequested { get; }
    string EncoderSelectionReason { get; }
    string WireProfile { get; }
    /// <summary>
    /// The in parameter passes the request by reference without copying it.
    /// </summary>
    EncodedFrameCommit WriteFrame(
        in FrameCommitRequest frame,
        long presentationTimeHns,
        long durationHns,
        long committedWallMs,
        TimestampQuality timestampQuality);
}

internal enum RecoveryOsEvent
{
    Unlock,
    Logon,
    Connect,
    Resume,
}

internal enum RecoveryStartDisposition
{
    Started,
    BlockedTopology,
    BlockedLowDisk,
    BlockedGate,
    Failed,
}

internal enum RecoveryStartInitiator
{
    LadderRetry,
    SyncTick,
    DisplayChange,
    DiskRecovery,
    PendingQueue,
    OsEvent,
    AuthSignin,
    Onboarding,
    CorebridgeManual,
}

internal delegate void RowWrittenHandler(ReadOnlySpan<byte> line, long seq);

/// <summary>
/// Builds the encoder for one segment file at the given size and capture rate.
/// </summary>
internal delegate ISegmentVideoEncoder SegmentEncoderFactory(string outputPath, int width, int height, int captureFps);

internal enum SegmentOpenReason
{
    Fresh,
    Rotation,
}

internal enum SessionConnectState
{
    Attached,
    Disconnected,
}

internal enum SessionEnvironmentKind
{
    Console,
    RemoteAttached,
    RemoteDisconnected,
}

/// <summary>
/// None means no pacing problem was classified. The other values name the kind of problem.
/// </summary>
internal enum SessionPacingClass
{
    None,
    StructuralDead,
    Chronic,
    RemoteExhausted,
}

public enum WgcBorderMode
{
    RequireSuppressedBorder,
    AllowVisibleBorder,
}
