/*
 * Immutable snapshot of recording status serialized to JSON; State holds a SessionState member
 * name as text, defaulting to Idle, while every flag defaults to false and the segment index to
 * zero.
 */
using System.Text.Json.Serialization;

namespace TorvoTec.CoreBridge;

public sealed record CoreBridgeRecordingState
{
    [JsonPropertyName("state")]
    public string State { get; init; } = SessionState.Idle.ToString();

    [JsonPropertyName("transition")]
    public string? Transition { get; init; }

    [JsonPropertyName("expected")]
    public bool Expected { get; init; }

    [JsonPropertyName("manual_controls_allowed")]
    public bool ManualControlsAllowed { get; init; }

    /// <summary>
    /// Zero both for the first segment and when nothing has set it, so read it together with
    /// HasActiveSession.
    /// </summary>
    [JsonPropertyName("current_segment_index")]
    public int CurrentSegmentIndex { get; init; }

    [JsonPropertyName("has_active_session")]
    public bool HasActiveSession { get; init; }

    /// <summary>
    /// Null unless a reason is set.
    /// </summary>
    [JsonPropertyName("unsupported_topology_reason")]
    public string? UnsupportedTopologyReason { get; init; }

    [JsonPropertyName("recordings_paused")]
    public bool RecordingsPaused { get; init; }
}
