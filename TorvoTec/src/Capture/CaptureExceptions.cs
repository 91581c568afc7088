namespace TorvoTec.Capture;

/// <summary>
/// Thrown when the requested WGC border policy cannot be satisfied.
/// </summary>
internal sealed class WgcBorderUnavailableException : NotSupportedException
{
    /// <summary>
    /// Reason is kept apart from the message so callers can branch on a short tag instead of
    /// parsing text.
    /// </summary>
    public WgcBorderUnavailableException(string reason, string message)
        : base(message) => Reason = reason;

    public string Reason { get; }
}

/// <summary>
/// A stall attributable to the downstream pipeline rather than the capture source.
/// </summary>
internal sealed class CapturePipelineStallException : CaptureEncoderStallException
{
    /// <summary>
    /// Stage tags name where the downstream stopped. They end up in the exception's Stage string,
    /// so renaming one changes what callers and logs see.
    /// </summary>
    public const string StageCommitWedge = "commit_wedge";
    public const string StageFinalizeTimeout = "finalize_timeout";
    public const string StageSealLockTimeout = "seal_lock_timeout";
    public const string StageInitialFrame = "initial_frame";
    public const string StagePoolStarvation = "pool_starvation";

    /// <summary>
    /// displayIndex and reason go to the base stall exception. silentSeconds and stage are specific
    /// to pipeline stalls.
    /// </summary>
    public CapturePipelineStallException(int displayIndex, double silentSeconds, string stage, string reason)
        : base(displayIndex, reason)
    {
        SilentSeconds = silentSeconds;
        Stage = stage;
    }

    /// <summary>
    /// Silence observed at detection, in seconds.
    /// </summary>
    public double SilentSeconds { get; }

    /// <summary>
    /// Where the downstream stopped moving.
    /// </summary>
    public string Stage { get; }

    /// <summary>
    /// A pipeline stall never latches the wire profile.
    /// </summary>
    public override bool LatchesWireProfile => false;
}

/// <summary>
/// A bounded source-frame wait timed out: the device produced no frame within
/// the configured budget.
/// </summary>
internal sealed class CaptureSourceStarvationException : InvalidOperationException
{
    /// <summary>
    /// The display index is kept so the caller can tell which display's source starved.
    /// </summary>
    public CaptureSourceStarvationException(int displayIndex, string reason) : base(reason)
        => DisplayIndex = displayIndex;

    public int DisplayIndex { get; }
}
