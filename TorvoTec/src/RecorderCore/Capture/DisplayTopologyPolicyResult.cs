/*
 * Immutable record bundling a display topology decision with its chosen capture profile and
 * per-display settings.
 */
namespace TorvoTec.RecorderCore.Capture;

public sealed record DisplayTopologyPolicyResult(
    DisplayTopologyMode Mode,
    int TopologyEpoch,
    int PhysicalDisplayCount,
    int LogicalDisplayCount,
    string TopologySignature,
    string? UnsupportedReason,
    AdaptiveCaptureProfile Profile,
    IReadOnlyList<CaptureDisplaySettings> Displays)
{
    /// <summary>
    /// Support has no separate flag; it follows only from whether an unsupported reason was set.
    /// </summary>
    public bool IsSupported => UnsupportedReason is null;
    public string AdaptiveProfileReason { get; init; } = "default";
    public int AdaptiveProfileFailureCount { get; init; }
}
