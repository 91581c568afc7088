using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Clock;
using TorvoTec.RecorderCore.Encode;

namespace TorvoTec.RecorderCore.Segments;

/// <summary>
/// Reads a segment's per-display evidence: the frame sidecar <c>frame_timestamps_{d}_{s}.jsonl</c>, one
/// committed frame (<see cref="EncodedFrameCommit"/>, snake_case) a line, and the events file
/// <c>events_{d}_{s}.json</c>, JSON lines with a numeric <c>timestamp</c>.
/// </summary>
internal static class SegmentSet
{
    internal static readonly JsonSerializerOptions SidecarJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    /// <summary>One sidecar line for a committed frame.</summary>
    public static string SidecarLine(in EncodedFrameCommit commit) => JsonSerializer.Serialize(commit, SidecarJson);

    /// <summary>
    /// Fills the display's timing, frame counts and durations from the sidecar. Frames that reuse the
    /// last source frame (cursor-only and duplicate) count as fabricated. A line that does not parse
    /// is an integrity error unless it is the last one (a write cut off by the process ending), and
    /// so is a presentation time that does not move forward.
    /// </summary>
    public static void ApplySidecarStats(SegmentDisplayManifest display, string sidecarPath)
    {
        long frames = 0, lastPts = 0, lastDuration = 0, lastWall = 0, firstPts = 0, firstWall = 0;
        var count = new long[3];
        var duration = new long[3];
        var degraded = false;
        string? error = null, pending = null;
        var line = 0;
        foreach (var text in File.ReadLines(sidecarPath))
        {
            line++;
            if (string.IsNullOrWhiteSpace(text)) continue;
            EncodedFrameCommit frame;
            try
            {
                frame = JsonSerializer.Deserialize<EncodedFrameCommit>(text, SidecarJson);
            }
            catch (JsonException)
            {
                pending ??= $"malformed_line:{line}";
                continue;
            }
            error ??= pending;
            if (frames > 0 && frame.PtsNs <= lastPts) error ??= $"pts_not_increasing:{line}";
            if (frames++ == 0) (firstPts, firstWall) = (frame.PtsNs, frame.WallMs);
            (lastPts, lastDuration, lastWall) = (frame.PtsNs, frame.DurationNs, frame.WallMs);
            var kind = (int)frame.FrameKind is >= 0 and < 3 ? (int)frame.FrameKind : (int)CaptureFrameKind.Source;
            count[kind]++;
            duration[kind] += frame.DurationNs;
            degraded |= frame.Quality == TimestampQuality.Degraded;
        }

        display.EncodedFrameCount = frames;
        display.SidecarIntegrityError = error;
        if (frames == 0) return;
        display.FirstPtsNs = firstPts;
        display.LastPtsNs = lastPts;
        display.LastFrameDurationNs = lastDuration;
        display.FirstFrameWallMs = firstWall;
        display.LastFrameWallMs = lastWall;
        display.TimestampQuality = degraded ? "degraded" : "authoritative";
        display.SourceFrameCount = count[(int)CaptureFrameKind.Source];
        display.CursorOnlyFrameCount = count[(int)CaptureFrameKind.CursorOnly];
        display.DuplicateFrameCount = count[(int)CaptureFrameKind.Duplicate];
        display.SourceFrameDurationNs = duration[(int)CaptureFrameKind.Source];
        display.CursorOnlyFrameDurationNs = duration[(int)CaptureFrameKind.CursorOnly];
        display.DuplicateFrameDurationNs = duration[(int)CaptureFrameKind.Duplicate];
        display.NonFabricatedFrameCount = display.SourceFrameCount;
        display.NonFabricatedFrameDurationNs = display.SourceFrameDurationNs;
        display.FabricatedFrameCount = display.CursorOnlyFrameCount + display.DuplicateFrameCount;
        display.FabricatedFrameDurationNs = display.CursorOnlyFrameDurationNs + display.DuplicateFrameDurationNs;
    }

    /// <summary>Last minus first row timestamp of the events file; null without two readable stamps' worth of file.</summary>
    public static long? ReadEventSpanMs(string eventsPath)
    {
        if (!File.Exists(eventsPath)) return null;
        long? first = null, last = null;
        foreach (var text in File.ReadLines(eventsPath))
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            try
            {
                using var row = JsonDocument.Parse(text);
                if (row.RootElement.ValueKind == JsonValueKind.Object &&
                    row.RootElement.TryGetProperty("timestamp", out var stamp) && stamp.TryGetInt64(out var ms))
                {
                    first ??= ms;
                    last = ms;
                }
            }
            catch (JsonException)
            {
                // A cut-off row carries no time.
            }
        }
        return first is null ? null : last - first;
    }

    /// <summary>The encoded video span of the display, or null when it has no encoded frames.</summary>
    public static long? GetEncodedDurationMs(SegmentDisplayManifest display) =>
        display.EncodedFrameCount > 0 && SegmentManifestStore.EncodedDurationMs(display) is > 0 and var ms ? ms : null;
}
