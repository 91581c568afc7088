/*
 * Defines the plain data classes behind the JSON blocks of a recording segment's manifest, with no
 * behavior beyond defaults. Every serialized member carries an explicit snake_case
 * JsonPropertyName, so renaming a C# property leaves the file format unchanged, while changing a
 * name string breaks reading of existing manifests. SegmentInputFacts nests its extra-info and
 * device lists and an optional touchpad block, which in turn always starts with a gesture block.
 * SegmentDisplayManifest describes one display's files, encoding and frame statistics.
 * SegmentManifestLoadResult reports a manifest read as a value tuple of manifest, existence,
 * corruption, write time and error.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTec.RecorderCore.Capture;

namespace TorvoTec.RecorderCore.Segments;

/// <summary>Input-telemetry aggregate facts (the "input" block).</summary>
public sealed class SegmentInputFacts
{
    [JsonPropertyName("events")]
    public long Events { get; set; }

    /// <summary>
    /// Injected is a separate counter from the mouse and key splits below; nothing in this class
    /// makes them add up.
    /// </summary>
    [JsonPropertyName("injected")]
    public long Injected { get; set; }

    [JsonPropertyName("injected_mouse")]
    public long InjectedMouse { get; set; }

    [JsonPropertyName("injected_key")]
    public long InjectedKey { get; set; }

    /// <summary>
    /// Nullable, so a manifest without an "extra_info" key deserializes to null, not an empty list;
    /// readers must handle both.
    /// </summary>
    [JsonPropertyName("extra_info")]
    public System.Collections.Generic.List<SegmentInputExtraInfo>? ExtraInfo { get; set; }

    /// <summary>
    /// Raw-packet counters are independent longs; missing keys deserialize as zero.
    /// </summary>
    [JsonPropertyName("raw_packets")]
    public long RawPackets { get; set; }

    [JsonPropertyName("raw_null_device")]
    public long RawNullDevice { get; set; }

    [JsonPropertyName("raw_absolute")]
    public long RawAbsolute { get; set; }

    /// <summary>
    /// Like ExtraInfo, a missing "devices" key leaves this null.
    /// </summary>
    [JsonPropertyName("devices")]
    public System.Collections.Generic.List<SegmentInputDevice>? Devices { get; set; }

    /// <summary>Raw keyboard packets.</summary>
    [JsonPropertyName("raw_keyboard")]
    public long RawKeyboard { get; set; }

    /// <summary>Raw input read failures.</summary>
    [JsonPropertyName("raw_failures")]
    public long RawFailures { get; set; }

    /// <summary>Gamepad snapshots.</summary>
    [JsonPropertyName("gamepad_packets")]
    public long GamepadPackets { get; set; }

    /// <summary>Automatic raw-input re-arms.</summary>
    [JsonPropertyName("rearms")]
    public long Rearms { get; set; }

    /// <summary>Largest gap between captured events.</summary>
    [JsonPropertyName("gap_ms")]
    public long GapMs { get; set; }

    /// <summary>Milliseconds with no active capture.</summary>
    [JsonPropertyName("blind_ms")]
    public long BlindMs { get; set; }

    /// <summary>Events dropped by bounded queues/rings.</summary>
    [JsonPropertyName("dropped")]
    public long Dropped { get; set; }

    /// <summary>Events arriving after their stream finalized.</summary>
    [JsonPropertyName("late")]
    public long Late { get; set; }

    /// <summary>Move telemetry deliberately thinned under event-rate pressure.</summary>
    [JsonPropertyName("thinned")]
    public long Thinned { get; set; }

    /// <summary>Highest backlog observed by the queue.</summary>
    [JsonPropertyName("queue_peak")]
    public int QueuePeak { get; set; }

    /// <summary>
    /// A plain bool, so an absent "witness" key reads back as false and can't be told apart from an
    /// explicit false.
    /// </summary>
    [JsonPropertyName("witness")]
    public bool Witness { get; set; }

    /// <summary>Raw precision-touchpad facts.</summary>
    [JsonPropertyName("touchpad")]
    public SegmentTouchpadFacts? Touchpad { get; set; }
}

/// <summary>
/// Touchpad counters, reachable only through the nullable SegmentInputFacts.Touchpad, so readers
/// must null-check the parent block before reaching these.
/// </summary>
public sealed class SegmentTouchpadFacts
{
    /// <summary>
    /// An int, unlike the long event counters in this block.
    /// </summary>
    [JsonPropertyName("devices")]
    public int Devices { get; set; }

    [JsonPropertyName("frames")]
    public long Frames { get; set; }

    [JsonPropertyName("reports")]
    public long Reports { get; set; }

    [JsonPropertyName("partial")]
    public long Partial { get; set; }

    [JsonPropertyName("timeouts")]
    public long Timeouts { get; set; }

    [JsonPropertyName("dup_ids")]
    public long DupIds { get; set; }

    [JsonPropertyName("unknown_report_id")]
    public long UnknownReportId { get; set; }

    [JsonPropertyName("unknown_device")]
    public long UnknownDevice { get; set; }

    [JsonPropertyName("len_mismatch")]
    public long LenMismatch { get; set; }

    [JsonPropertyName("raw_fail")]
    public long RawFail { get; set; }

    [JsonPropertyName("buffer_grow")]
    public long BufferGrow { get; set; }

    [JsonPropertyName("contacts_truncated")]
    public long ContactsTruncated { get; set; }

    [JsonPropertyName("scroll_rows")]
    public long ScrollRows { get; set; }

    [JsonPropertyName("os_rows")]
    public long OsRows { get; set; }

    [JsonPropertyName("orphan_wheels")]
    public long OrphanWheels { get; set; }

    [JsonPropertyName("palm_contacts")]
    public long PalmContacts { get; set; }

    /// <summary>
    /// Registered holds the current state, while RegisterFail and Reregisters below count attempts
    /// as ints.
    /// </summary>
    [JsonPropertyName("registered")]
    public bool Registered { get; set; }

    [JsonPropertyName("register_fail")]
    public int RegisterFail { get; set; }

    [JsonPropertyName("reregisters")]
    public int Reregisters { get; set; }

    /// <summary>
    /// Initialized so a new instance can have gesture counters set without allocating first; a
    /// manifest missing the "gestures" key keeps this empty instance with all zeros.
    /// </summary>
    [JsonPropertyName("gestures")]
    public SegmentTouchpadGestureFacts Gestures { get; set; } = new();
}

/// <summary>
/// Per-kind gesture counters nested under the touchpad block's "gestures" key; all default to zero.
/// </summary>
public sealed class SegmentTouchpadGestureFacts
{
    [JsonPropertyName("scroll")]
    public long Scroll { get; set; }

    [JsonPropertyName("pinch")]
    public long Pinch { get; set; }

    [JsonPropertyName("swipe")]
    public long Swipe { get; set; }

    [JsonPropertyName("pan")]
    public long Pan { get; set; }

    [JsonPropertyName("other")]
    public long Other { get; set; }
}

/// <summary>
/// Session facts; RemoteTools is nullable and stays null when the key is absent.
/// </summary>
public sealed class SegmentSessionEnvironment
{
    [JsonPropertyName("remote")]
    public bool Remote { get; set; }

    [JsonPropertyName("connect_state")]
    public string? ConnectState { get; set; }

    [JsonPropertyName("remote_tools")]
    public System.Collections.Generic.List<string>? RemoteTools { get; set; }
}

/// <summary>
/// Per-display descriptive facts; Serial is a bool, not text like the neighboring string fields.
/// </summary>
public sealed class SegmentDisplayFact
{
    [JsonPropertyName("tech")]
    public string? Tech { get; set; }

    [JsonPropertyName("mfr")]
    public string? Mfr { get; set; }

    [JsonPropertyName("pid")]
    public string? Pid { get; set; }

    [JsonPropertyName("serial")]
    public bool Serial { get; set; }

    [JsonPropertyName("adapter")]
    public string? Adapter { get; set; }

    [JsonPropertyName("builtin")]
    public bool Builtin { get; set; }
}

/// <summary>One physical display in a recording segment.</summary>
public sealed class SegmentDisplayManifest
{
    /// <summary>
    /// DisplayIndex is always written, while OriginalScreenIndex is nullable and stays null when
    /// the key is absent.
    /// </summary>
    [JsonPropertyName("display_index")]
    public int DisplayIndex { get; set; }

    [JsonPropertyName("original_screen_index")]
    public int? OriginalScreenIndex { get; set; }

    [JsonPropertyName("display_role")]
    public string? DisplayRole { get; set; }

    [JsonPropertyName("backend")]
    public CaptureBackendKind Backend { get; set; }

    /// <summary>
    /// Non-null default of empty string, so a manifest without "video_file" yields "" rather than
    /// null; EventsFile below follows the same rule.
    /// </summary>
    [JsonPropertyName("video_file")]
    public string VideoFile { get; set; } = "";

    [JsonPropertyName("events_file")]
    public string EventsFile { get; set; } = "";

    /// <summary>
    /// Unlike the video and events file names, the sidecar file name is nullable.
    /// </summary>
    [JsonPropertyName("frame_sidecar_file")]
    public string? FrameSidecarFile { get; set; }

    [JsonPropertyName("capture_fps")]
    public int CaptureFps { get; set; }

    /// <summary>
    /// Native and encoded dimensions are separate nullable pairs, so a missing width or height
    /// reads as null rather than zero.
    /// </summary>
    [JsonPropertyName("native_width")]
    public int? NativeWidth { get; set; }

    [JsonPropertyName("native_height")]
    public int? NativeHeight { get; set; }

    [JsonPropertyName("encoded_width")]
    public int? EncodedWidth { get; set; }

    [JsonPropertyName("encoded_height")]
    public int? EncodedHeight { get; set; }

    [JsonPropertyName("resolution_mode")]
    public string? ResolutionMode { get; set; }

    /// <summary>
    /// A nullable bool, so null (key absent) stays distinct from an explicit false;
    /// HardwareTransformsRequested below works the same way.
    /// </summary>
    [JsonPropertyName("resolution_throttled")]
    public bool? ResolutionThrottled { get; set; }

    /// <summary>
    /// Unsigned, so a negative "bitrate_bps" value in JSON fails deserialization instead of
    /// loading.
    /// </summary>
    [JsonPropertyName("bitrate_bps")]
    public uint BitrateBps { get; set; }

    [JsonPropertyName("encoder_backend")]
    public string? EncoderBackend { get; set; }

    [JsonPropertyName("input_memory_path")]
    public string? InputMemoryPath { get; set; }

    [JsonPropertyName("hardware_transforms_requested")]
    public bool? HardwareTransformsRequested { get; set; }

    [JsonPropertyName("encoder_selection_reason")]
    public string? EncoderSelectionReason { get; set; }

    [JsonPropertyName("fallback_mode")]
    public string? FallbackMode { get; set; }

    /// <summary>
    /// Wall-clock bounds are in milliseconds, while the PTS bounds and last frame duration below
    /// are in nanoseconds; mixing them needs a factor of 1,000,000.
    /// </summary>
    [JsonPropertyName("first_frame_wall_ms")]
    public long? FirstFrameWallMs { get; set; }

    [JsonPropertyName("last_frame_wall_ms")]
    public long? LastFrameWallMs { get; set; }

    [JsonPropertyName("first_pts_ns")]
    public long? FirstPtsNs { get; set; }

    [JsonPropertyName("last_pts_ns")]
    public long? LastPtsNs { get; set; }

    [JsonPropertyName("last_frame_duration_ns")]
    public long? LastFrameDurationNs { get; set; }

    /// <summary>
    /// Non-nullable, so an absent key reads as zero.
    /// </summary>
    [JsonPropertyName("encoded_frame_count")]
    public long EncodedFrameCount { get; set; }

    [JsonPropertyName("timestamp_quality")]
    public string? TimestampQuality { get; set; }

    /// <summary>
    /// Source, cursor-only and duplicate counts each pair with a duration field of the same prefix
    /// in nanoseconds further down.
    /// </summary>
    [JsonPropertyName("source_frame_count")]
    public long SourceFrameCount { get; set; }

    [JsonPropertyName("cursor_only_frame_count")]
    public long CursorOnlyFrameCount { get; set; }

    [JsonPropertyName("duplicate_frame_count")]
    public long DuplicateFrameCount { get; set; }

    /// <summary>
    /// Duration totals for the three frame kinds above; for example SourceFrameDurationNs pairs
    /// with SourceFrameCount.
    /// </summary>
    [JsonPropertyName("source_frame_duration_ns")]
    public long SourceFrameDurationNs { get; set; }

    [JsonPropertyName("cursor_only_frame_duration_ns")]
    public long CursorOnlyFrameDurationNs { get; set; }

    [JsonPropertyName("duplicate_frame_duration_ns")]
    public long DuplicateFrameDurationNs { get; set; }

    [JsonPropertyName("degraded_frame_count")]
    public long DegradedFrameCount { get; set; }

    [JsonPropertyName("active_input_event_count")]
    public long ActiveInputEventCount { get; set; }

    /// <summary>
    /// Both this count and the change score are longs that default to zero when absent.
    /// </summary>
    [JsonPropertyName("unique_source_frame_hash_count")]
    public long UniqueSourceFrameHashCount { get; set; }

    [JsonPropertyName("source_frame_visual_change_score")]
    public long SourceFrameVisualChangeScore { get; set; }

    /// <summary>Short sidecar integrity error code, or null.</summary>
    [JsonPropertyName("sidecar_integrity_error")]
    public string? SidecarIntegrityError { get; set; }

    /// <summary>
    /// A bool with a separate nullable reason string; the class does not tie the two together, so a
    /// reader can see true with a null reason.
    /// </summary>
    [JsonPropertyName("timing_suspect")]
    public bool TimingSuspect { get; set; }

    [JsonPropertyName("timing_suspect_reason")]
    public string? TimingSuspectReason { get; set; }

    /// <summary>
    /// Same flag-plus-reason pairing as the timing fields above.
    /// </summary>
    [JsonPropertyName("capture_surface_stale")]
    public bool CaptureSurfaceStale { get; set; }

    [JsonPropertyName("capture_surface_stale_reason")]
    public string? CaptureSurfaceStaleReason { get; set; }

    /// <summary>First encoded audio PTS minus this display's first encoded video PTS, in microseconds.</summary>
    [JsonPropertyName("audio_first_frame_offset_us")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? AudioFirstFrameOffsetUs { get; set; }

    // Fabrication facts are readable on the record but never serialized.
    [JsonIgnore]
    public long? FabricatedFrameCount { get; set; }

    /// <summary>
    /// JsonIgnore applies on read too, so all four fabrication fields stay null on any manifest
    /// loaded from JSON and are only set by code that fills the object directly.
    /// </summary>
    [JsonIgnore]
    public long? FabricatedFrameDurationNs { get; set; }

    [JsonIgnore]
    public long? NonFabricatedFrameCount { get; set; }

    [JsonIgnore]
    public long? NonFabricatedFrameDurationNs { get; set; }
}

/// <summary>Snapshot of a manifest load: absent, corrupt, or valid.</summary>
internal readonly record struct SegmentManifestLoadResult(
    SegmentManifest? Manifest,
    bool Exists,
    bool Corrupt,
    DateTime LastWriteUtc,
    Exception? ReadError = null);

/// <summary>One input extra-info tag and how often it was seen (InputExtraInfoFact).</summary>
public sealed class SegmentInputExtraInfo
{
    /// <summary>
    /// Tag defaults to empty string and Count to zero when either key is missing.
    /// </summary>
    [JsonPropertyName("tag")] public string Tag { get; set; } = "";
    [JsonPropertyName("count")] public long Count { get; set; }
}

/// <summary>One input device as text (InputDeviceFact).</summary>
public sealed class SegmentInputDevice
{
    /// <summary>
    /// All four fields default to empty strings, so missing keys never produce null here.
    /// </summary>
    [JsonPropertyName("vid")] public string Vid { get; set; } = "";
    [JsonPropertyName("pid")] public string Pid { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}
