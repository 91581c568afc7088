using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTec.Capture;

namespace TorvoTec.Upload;

public record SegmentMetrics(
    long DurationMs,
    long IdleMs,
    DateTimeOffset? CapturedAt,
    IReadOnlyList<SegmentFile>? AllFiles);

public record SegmentFile(string Name, long SizeBytes);

/// <summary>
/// The positional order matters. Empty and any other positional construction must list arguments in
/// exactly this sequence, and several neighbours share the same type, so a swap still compiles.
/// </summary>
internal record EventScanResult(
    long IdleDurationMs,
    int Clicks,
    int Keystrokes,
    int Scrolls,
    IReadOnlyDictionary<string, double>? AppUsage,
    string? SegmentEndReason,
    string? SegmentMaskTrigger,
    string? SegmentMaskDetail,
    int SyntheticEventCount,
    int TotalInputEventCount,
    double? TimingCv,
    bool JigglerDetected,
    string? JigglerAppName)
{
    /// <summary>
    /// Expression-bodied, so every read builds a fresh result with its own empty AppUsage
    /// dictionary. A caller that fills one instance never changes what the next caller gets. All
    /// counts are zero, TimingCv is null rather than 0, and JigglerDetected is false.
    /// </summary>
    public static EventScanResult Empty => new(0, 0, 0, 0, new Dictionary<string, double>(), null, null, null, 0, 0, null, false, null);
}

/// <summary>
/// Root of the JSON written beside each upload. The JsonPropertyName strings are the wire format.
/// C# members can be renamed freely, but changing a string changes what the server receives.
/// </summary>
internal sealed class MetadataRoot
{
    /// <summary>
    /// The first six sections start as empty instances, so they are always present as objects.
    /// SegmentEnd, SessionFacts and Audio stay null until set.
    /// </summary>
    [JsonPropertyName("session")]
    public SessionMetadata Session { get; set; } = new();

    [JsonPropertyName("device")]
    public DeviceMetadata Device { get; set; } = new();

    [JsonPropertyName("segment")]
    public SegmentMetadata Segment { get; set; } = new();

    [JsonPropertyName("activity")]
    public ActivityMetadata Activity { get; set; } = new();

    [JsonPropertyName("files")]
    public FilesMetadata Files { get; set; } = new();

    [JsonPropertyName("integrity")]
    public IntegrityMetadata Integrity { get; set; } = new();

    /// <summary>
    /// Null unless a segment-end reason or mask trigger is attached. How a null appears in the
    /// output depends on the serializer options in use.
    /// </summary>
    [JsonPropertyName("segment_end")]
    public SegmentEndMetadata? SegmentEnd { get; set; }

    [JsonPropertyName("session_facts")]
    public SessionFactsMetadata? SessionFacts { get; set; }

    [JsonPropertyName("audio")]
    public AudioMetadata? Audio { get; set; }
}

internal sealed class SessionMetadata
{
    [JsonPropertyName("client_session_id")]
    public string ClientSessionId { get; set; } = "";
    [JsonPropertyName("captured_at")]
    public DateTimeOffset? CapturedAt { get; set; }
    /// <summary>
    /// Not nullable. If it is never assigned, it serializes as DateTimeOffset.MinValue instead of
    /// being omitted.
    /// </summary>
    [JsonPropertyName("uploaded_at")]
    public DateTimeOffset UploadedAt { get; set; }
}

internal sealed class DeviceMetadata
{
    /// <summary>
    /// Defaults to "windows". The other string fields default to "" so they never serialize as
    /// null.
    /// </summary>
    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "windows";
    [JsonPropertyName("os_version")]
    public string OsVersion { get; set; } = "";
    [JsonPropertyName("machine_model")]
    public string MachineModel { get; set; } = "";
    [JsonPropertyName("physical_memory_gb")]
    public long PhysicalMemoryGb { get; set; }
    [JsonPropertyName("cpu_count")]
    public int CpuCount { get; set; }
    [JsonPropertyName("timezone")]
    public string Timezone { get; set; } = "";
    [JsonPropertyName("locale")]
    public string Locale { get; set; } = "";
}

internal sealed class SegmentMetadata
{
    [JsonPropertyName("segment_index")]
    public int SegmentIndex { get; set; }
    [JsonPropertyName("display_index")]
    public int DisplayIndex { get; set; }
    /// <summary>
    /// Holds both a millisecond count and a seconds value. They are separate fields, and nothing
    /// here keeps them consistent, so set them together.
    /// </summary>
    [JsonPropertyName("claimed_duration_ms")]
    public long ClaimedDurationMs { get; set; }
    [JsonPropertyName("idle_duration_ms")]
    public long IdleDurationMs { get; set; }
    [JsonPropertyName("duration_seconds")]
    public double DurationSeconds { get; set; }
}

internal sealed class ActivityMetadata
{
    [JsonPropertyName("total_clicks")]
    public int TotalClicks { get; set; }
    [JsonPropertyName("total_keystrokes")]
    public int TotalKeystrokes { get; set; }
    [JsonPropertyName("total_scrolls")]
    public int TotalScrolls { get; set; }
    [JsonPropertyName("app_usage")]
    public IReadOnlyDictionary<string, double>? AppUsage { get; set; }
}

internal sealed class FilesMetadata
{
    /// <summary>
    /// The clip is always named, with "" if unset. The events and audio entries are nullable, so a
    /// segment without those files carries null rather than a zero size.
    /// </summary>
    [JsonPropertyName("clip_file")]
    public string ClipFile { get; set; } = "";
    [JsonPropertyName("clip_size_bytes")]
    public long ClipSizeBytes { get; set; }
    [JsonPropertyName("events_file")]
    public string? EventsFile { get; set; }
    [JsonPropertyName("events_size_bytes")]
    public long? EventsSizeBytes { get; set; }
    [JsonPropertyName("audio_file")]
    public string? AudioFile { get; set; }
    [JsonPropertyName("audio_size_bytes")]
    public long? AudioSizeBytes { get; set; }
}

internal sealed class IntegrityMetadata
{
    [JsonPropertyName("synthetic_event_count")]
    public int SyntheticEventCount { get; set; }
    [JsonPropertyName("total_input_event_count")]
    public int TotalInputEventCount { get; set; }
    /// <summary>
    /// Null means no value was computed. 0.0 is a real result, so do not default it to 0.
    /// </summary>
    [JsonPropertyName("timing_cv")]
    public double? TimingCv { get; set; }
    [JsonPropertyName("jiggler_detected")]
    public bool JigglerDetected { get; set; }
    [JsonPropertyName("jiggler_app_name")]
    public string? JigglerAppName { get; set; }
    [JsonPropertyName("timing_validation")]
    public TimingValidationMetadata? TimingValidation { get; set; }
    [JsonPropertyName("capture_freshness")]
    public CaptureFreshnessMetadata? CaptureFreshness { get; set; }
}

/// <summary>
/// TimingValidation and CaptureFreshness each carry their own capture_fps, bitrate_bps,
/// fallback_mode and encoded_frame_count. The copies are independent, and nothing here forces them
/// to agree.
/// </summary>
internal sealed class TimingValidationMetadata
{
    [JsonPropertyName("suspect")]
    public bool Suspect { get; set; }
    [JsonPropertyName("suspect_reason")]
    public string? SuspectReason { get; set; }
    [JsonPropertyName("sidecar_integrity_error")]
    public string? SidecarIntegrityError { get; set; }
    [JsonPropertyName("encoded_frame_count")]
    public long? EncodedFrameCount { get; set; }
    [JsonPropertyName("capture_fps")]
    public int? CaptureFps { get; set; }
    /// <summary>
    /// uint, so a negative bitrate cannot be represented. Null means no bitrate was recorded.
    /// </summary>
    [JsonPropertyName("bitrate_bps")]
    public uint? BitrateBps { get; set; }
    [JsonPropertyName("fallback_mode")]
    public string? FallbackMode { get; set; }
}

internal sealed class CaptureFreshnessMetadata
{
    [JsonPropertyName("suspect")]
    public bool Suspect { get; set; }
    [JsonPropertyName("suspect_reason")]
    public string? SuspectReason { get; set; }
    [JsonPropertyName("encoded_frame_count")]
    public long? EncodedFrameCount { get; set; }
    [JsonPropertyName("source_frame_count")]
    public long? SourceFrameCount { get; set; }
    [JsonPropertyName("cursor_only_frame_count")]
    public long? CursorOnlyFrameCount { get; set; }
    [JsonPropertyName("duplicate_frame_count")]
    public long? DuplicateFrameCount { get; set; }
    [JsonPropertyName("source_frame_duration_ms")]
    public long? SourceFrameDurationMs { get; set; }
    [JsonPropertyName("cursor_only_frame_duration_ms")]
    public long? CursorOnlyFrameDurationMs { get; set; }
    [JsonPropertyName("duplicate_frame_duration_ms")]
    public long? DuplicateFrameDurationMs { get; set; }
    [JsonPropertyName("active_input_event_count")]
    public long? ActiveInputEventCount { get; set; }
    [JsonPropertyName("unique_source_frame_hash_count")]
    public long? UniqueSourceFrameHashCount { get; set; }
    [JsonPropertyName("source_frame_visual_change_score")]
    public long? SourceFrameVisualChangeScore { get; set; }
    [JsonPropertyName("capture_fps")]
    public int? CaptureFps { get; set; }
    [JsonPropertyName("bitrate_bps")]
    public uint? BitrateBps { get; set; }
    [JsonPropertyName("fallback_mode")]
    public string? FallbackMode { get; set; }
}

internal sealed class SegmentEndMetadata
{
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
    [JsonPropertyName("mask_trigger")]
    public MaskTriggerMetadata? MaskTrigger { get; set; }
}

internal sealed class MaskTriggerMetadata
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }
    [JsonPropertyName("detail")]
    public string? Detail { get; set; }
}

internal sealed class SessionFactsMetadata
{
    /// <summary>
    /// Defaults to 1 on every new instance, so session_facts always carries "v": 1 unless changed
    /// explicitly.
    /// </summary>
    [JsonPropertyName("v")]
    public int V { get; set; } = 1;
    [JsonPropertyName("input")]
    public SessionFactsInputMetadata? Input { get; set; }
    [JsonPropertyName("session")]
    public SessionFactsSessionMetadata? Session { get; set; }
    [JsonPropertyName("displays")]
    public List<SessionFactsDisplayMetadata>? Displays { get; set; }
}

/// <summary>
/// Builds the <c>metadata_{display}_{segment}.json</c> uploaded beside each display's clip, from the
/// segment manifest and the display's events file.
/// </summary>
internal static class UploadSessionMetadataWriter
{
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new Iso8601UtcConverter(), new NullableIso8601UtcConverter() },
    };
    private static readonly JsonSerializerOptions Facts = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly HashSet<string> InputRows = new(StringComparer.Ordinal)
    {
        "mouse_move", "drag", "click", "scroll", "scroll_os", "key", "mouse_delta", "touch", "raw_delta", "injected_move",
    };

    public static string FileName(int displayIndex, int segmentIndex) => $"metadata_{displayIndex}_{segmentIndex}.json";

    /// <summary>
    /// Writes each display's metadata file, its uploaded_at the time of writing. A file an upload has
    /// already declared (<paramref name="declared"/>) stays as it is, so the digest a retried upload
    /// declares is the one it declared before; one not yet declared is written again, so it carries
    /// the time the upload sends it. Returns the file names.
    /// </summary>
    public static IReadOnlyList<string> Write(string sessionDir, RecorderCore.Segments.SegmentManifest manifest, Func<string, bool>? declared = null)
    {
        var names = new List<string>();
        foreach (var display in manifest.Displays)
        {
            var name = FileName(display.DisplayIndex, manifest.SegmentIndex);
            var path = Path.Combine(sessionDir, name);
            if (!File.Exists(path) || declared?.Invoke(name) == false)
            {
                var tmp = $"{path}.{Environment.ProcessId}.tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(Build(sessionDir, manifest, display), Json));
                File.Move(tmp, path, overwrite: true);
            }
            names.Add(name);
        }
        return names;
    }

    internal static MetadataRoot Build(string sessionDir, RecorderCore.Segments.SegmentManifest manifest,
        RecorderCore.Segments.SegmentDisplayManifest display)
    {
        var scan = ScanEvents(Path.Combine(sessionDir, display.EventsFile));
        var claimed = manifest.ClaimedDurationMs ?? 0;
        long? SizeOf(string? name) => name is { Length: > 0 } && new FileInfo(Path.Combine(sessionDir, name)) is { Exists: true } info ? info.Length : null;
        var endReason = manifest.EndReason ?? scan.SegmentEndReason;
        var maskTrigger = manifest.MaskTrigger ?? scan.SegmentMaskTrigger;
        return new MetadataRoot
        {
            Session = new SessionMetadata
            {
                ClientSessionId = manifest.SessionId,
                CapturedAt = manifest.StartedWallMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(manifest.StartedWallMs) : null,
                UploadedAt = DateTimeOffset.UtcNow,
            },
            Device = new DeviceMetadata
            {
                OsVersion = Auth.AuthManager.GetOsVersion(),
                MachineModel = Auth.AuthManager.GetMachineModel(),
                PhysicalMemoryGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1L << 30),
                CpuCount = Environment.ProcessorCount,
                Timezone = TimeZoneInfo.Local.Id,
                Locale = System.Globalization.CultureInfo.CurrentCulture.Name,
            },
            Segment = new SegmentMetadata
            {
                SegmentIndex = manifest.SegmentIndex,
                DisplayIndex = display.DisplayIndex,
                ClaimedDurationMs = claimed,
                IdleDurationMs = scan.IdleDurationMs,
                DurationSeconds = claimed / 1000.0,
            },
            Activity = new ActivityMetadata
            {
                TotalClicks = scan.Clicks,
                TotalKeystrokes = scan.Keystrokes,
                TotalScrolls = scan.Scrolls,
                AppUsage = scan.AppUsage,
            },
            Files = new FilesMetadata
            {
                ClipFile = display.VideoFile,
                ClipSizeBytes = SizeOf(display.VideoFile) ?? 0,
                EventsFile = display.EventsFile,
                EventsSizeBytes = SizeOf(display.EventsFile),
                AudioFile = manifest.AudioFile,
                AudioSizeBytes = SizeOf(manifest.AudioFile),
            },
            Integrity = new IntegrityMetadata
            {
                SyntheticEventCount = scan.SyntheticEventCount,
                TotalInputEventCount = scan.TotalInputEventCount,
                TimingCv = scan.TimingCv,
                JigglerDetected = scan.JigglerDetected,
                JigglerAppName = scan.JigglerAppName,
                TimingValidation = new TimingValidationMetadata
                {
                    Suspect = display.TimingSuspect,
                    SuspectReason = display.TimingSuspectReason,
                    SidecarIntegrityError = display.SidecarIntegrityError,
                    EncodedFrameCount = display.EncodedFrameCount,
                    CaptureFps = display.CaptureFps,
                    BitrateBps = display.BitrateBps,
                    FallbackMode = display.FallbackMode,
                },
                CaptureFreshness = new CaptureFreshnessMetadata
                {
                    Suspect = display.CaptureSurfaceStale,
                    SuspectReason = display.CaptureSurfaceStaleReason,
                    EncodedFrameCount = display.EncodedFrameCount,
                    SourceFrameCount = display.SourceFrameCount,
                    CursorOnlyFrameCount = display.CursorOnlyFrameCount,
                    DuplicateFrameCount = display.DuplicateFrameCount,
                    SourceFrameDurationMs = display.SourceFrameDurationNs / 1_000_000,
                    CursorOnlyFrameDurationMs = display.CursorOnlyFrameDurationNs / 1_000_000,
                    DuplicateFrameDurationMs = display.DuplicateFrameDurationNs / 1_000_000,
                    ActiveInputEventCount = display.ActiveInputEventCount,
                    UniqueSourceFrameHashCount = display.UniqueSourceFrameHashCount,
                    SourceFrameVisualChangeScore = display.SourceFrameVisualChangeScore,
                    CaptureFps = display.CaptureFps,
                    BitrateBps = display.BitrateBps,
                    FallbackMode = display.FallbackMode,
                },
            },
            SegmentEnd = endReason is null && maskTrigger is null ? null : new SegmentEndMetadata
            {
                Reason = endReason,
                MaskTrigger = maskTrigger is null ? null : new MaskTriggerMetadata { Type = maskTrigger, Detail = manifest.MaskDetail ?? scan.SegmentMaskDetail },
            },
            // The manifest's facts and the uploaded ones share their keys.
            SessionFacts = manifest.SessionFacts is null ? null : JsonSerializer.SerializeToElement(manifest.SessionFacts).Deserialize<SessionFactsMetadata>(),
            Audio = manifest.Audio is null ? null : JsonSerializer.SerializeToElement(manifest.Audio, Facts).Deserialize<AudioMetadata>() is { } audio
                ? audio with { FirstFrameOffsetUs = display.AudioFirstFrameOffsetUs }
                : null,
        };
    }

    /// <summary>
    /// Counts the input rows of an events file: clicks and keys going down (not repeats), scrolls,
    /// injected rows, and the reason its segment_end row gives.
    /// </summary>
    internal static EventScanResult ScanEvents(string eventsPath)
    {
        var result = EventScanResult.Empty;
        if (!File.Exists(eventsPath)) return result;
        int clicks = 0, keys = 0, scrolls = 0, injected = 0, total = 0;
        string? endReason = null;
        foreach (var line in File.ReadLines(eventsPath))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            JsonElement row;
            try { row = JsonDocument.Parse(line).RootElement; }
            catch (JsonException) { continue; }
            if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String) continue;
            bool Flag(string name) => row.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
            switch (type.GetString())
            {
                case "segment_end":
                    endReason = row.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String ? reason.GetString() : endReason;
                    continue;
                case "click" when Flag("down"): clicks++; break;
                case "key" when Flag("down") && !Flag("repeat"): keys++; break;
                case "scroll" or "scroll_os": scrolls++; break;
            }
            if (!InputRows.Contains(type.GetString()!)) continue;
            total++;
            if (Flag("injected")) injected++;
        }
        return result with
        {
            Clicks = clicks, Keystrokes = keys, Scrolls = scrolls, SyntheticEventCount = injected,
            TotalInputEventCount = total, SegmentEndReason = endReason,
        };
    }
}
