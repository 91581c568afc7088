namespace TorvoTec.Capture;

/// <summary>
/// Raised when the recorder's encoder stalls for a display.
/// </summary>
internal class CaptureEncoderStallException(int displayIndex, string reason) : InvalidOperationException(reason)
{
    public int DisplayIndex { get; } = displayIndex;

    /// <summary>
    /// Whether this failure latches the wire profile; derived types may opt out.
    /// </summary>
    public virtual bool LatchesWireProfile => true;
}
