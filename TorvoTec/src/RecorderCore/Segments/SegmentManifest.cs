using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClientTelemetry;
using TorvoTec.RecorderCore.Capture;
using TorvoTec.Upload;

namespace TorvoTec.RecorderCore.Segments;

/// <summary>
/// Closed error identity copied from the press operation. Code and domain are kept as
/// separate operational facts; callers must not parse a combined string back into either
/// component when projecting telemetry.
/// </summary>
public sealed class SegmentManifestError
{
    [JsonPropertyName("domain")] public string? Domain { get; set; }
    [JsonPropertyName("code")] public int? Code { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
}

/// <summary>
/// The committed per-segment fact ledger written to <c>segment_{i}.manifest.json</c>.
/// </summary>
public sealed class SegmentManifest
{
    /// <summary>
    /// Schema defaults to 1 for newly created manifests.
    /// </summary>
    [JsonPropertyName("schema")] public int Schema { get; set; } = 1;
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("segment_index")] public int SegmentIndex { get; set; }
    /// <summary>
    /// The store writes the state by name (snake_case), so member names are the on-disk form.
    /// </summary>
    [JsonPropertyName("state")] public SegmentManifestState State { get; set; }
    [JsonPropertyName("started_wall_ms")] public long StartedWallMs { get; set; }
    [JsonPropertyName("ended_wall_ms")] public long? EndedWallMs { get; set; }
    [JsonPropertyName("claimed_duration_ms")] public long? ClaimedDurationMs { get; set; }
    [JsonPropertyName("end_reason")] public string? EndReason { get; set; }
    [JsonPropertyName("end_source")] public string? EndSource { get; set; }
    [JsonPropertyName("mask_trigger")] public string? MaskTrigger { get; set; }
    [JsonPropertyName("mask_detail")] public string? MaskDetail { get; set; }

    /// <summary>
    /// Topology evidence is recorded only as facts observed by the real capture attempt.
    /// An unsupported/inconclusive value is excluded from version identity and may not
    /// infer that a same-roster, mirrored, or multi-monitor session was used.
    /// </summary>
    [JsonPropertyName("topology_mode")] public string? TopologyMode { get; set; }
    [JsonPropertyName("topology_epoch")] public int? TopologyEpoch { get; set; }
    [JsonPropertyName("topology_signature")] public string? TopologySignature { get; set; }
    [JsonPropertyName("physical_display_count")] public int? PhysicalDisplayCount { get; set; }
    [JsonPropertyName("logical_recorded_display_count")] public int? LogicalRecordedDisplayCount { get; set; }
    [JsonPropertyName("topology_unsupported_reason")] public string? TopologyUnsupportedReason { get; set; }
    [JsonPropertyName("adaptive_profile")] public string? AdaptiveProfile { get; set; }
    [JsonPropertyName("adaptive_profile_index")] public int? AdaptiveProfileIndex { get; set; }
    [JsonPropertyName("adaptive_profile_reason")] public string? AdaptiveProfileReason { get; set; }
    [JsonPropertyName("adaptive_profile_failure_count")] public int? AdaptiveProfileFailureCount { get; set; }
    [JsonPropertyName("end_error")] public SegmentManifestError? EndError { get; set; }
    /// <summary>
    /// Holds the wire form of a QuarantineReason. SegmentFate reads it back through that wire form,
    /// so renaming a wire value makes older manifests fall back to the generic reason.
    /// </summary>
    [JsonPropertyName("quarantine_reason")] public string? QuarantineReason { get; set; }
    [JsonPropertyName("displays")] public List<SegmentDisplayManifest> Displays { get; set; } = new();
    /// <summary>
    /// The audio fields are left out of the JSON when null, so manifests without audio carry no
    /// audio keys.
    /// </summary>
    [JsonPropertyName("audio_file"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AudioFile { get; set; }
    [JsonPropertyName("audio_bytes"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? AudioBytes { get; set; }
    [JsonPropertyName("audio_sha256"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AudioSha256 { get; set; }
    [JsonPropertyName("audio"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SegmentAudioFacts? Audio { get; set; }
    [JsonPropertyName("session_facts")] public SegmentSessionFacts? SessionFacts { get; set; }
}

/// <summary>
/// Session facts carried by a segment manifest: input facts, the session environment,
/// and per-display facts.
/// </summary>
public sealed class SegmentSessionFacts
{
    [JsonPropertyName("v")] public int V { get; set; } = 1;
    [JsonPropertyName("input"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SegmentInputFacts? Input { get; set; }
    [JsonPropertyName("session"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SegmentSessionEnvironment? Session { get; set; }
    /// <summary>
    /// Unlike Input and Session, this list has no initializer and is written even when null.
    /// </summary>
    [JsonPropertyName("displays")] public List<SegmentDisplayFact> Displays { get; set; }
}

internal enum SegmentArtifactKind
{
    /// <summary>
    /// Unknown artifacts of a segment are deleted straight away rather than held for the ordered
    /// manifest phases.
    /// </summary>
    Unknown,
    Manifest,
    ManifestTemp,
    UploadState,
}

/// <summary>
/// The manifest's copy of the system-audio facts (SystemAudio's <c>SystemAudioFacts</c>, snake_case): the
/// state ("on", "failed", "interrupted", …) and its reason are read here; the other facts ride along
/// unchanged into the uploaded metadata.
/// </summary>
public sealed class SegmentAudioFacts
{
    [JsonPropertyName("state")] public string? State { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("interrupted_at_ms")] public long? InterruptedAtMs { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Other { get; set; }
}
