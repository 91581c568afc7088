/*
 * Keeps one JSON manifest per recorded segment, at segment_N.manifest.json in the session
 * directory, and saves it by writing a temp file and moving it over the target. Loading reports
 * four cases apart: absent, present but unreadable, present but unparseable, and loaded. Static
 * helpers sort session-directory file names by segment index and artifact kind, map manifest
 * states to the interrupted, upload and diagnostic groups, judge from a display's frame counts and
 * durations whether its capture surface went stale, and restamp a manifest as recovered or suspect
 * before saving it. Two pieces of state are shared process-wide: a lock that serializes every
 * save, and a set of paths whose parse failure has already been logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTec.RecorderCore.Segments;

/// <summary>
/// Durable per-segment boundary metadata, kept apart from the upload state.
/// This manifest declares whether a segment is safe to consume or must be
/// recovered/deferred.
///
/// NTFS durability guarantee: Save() writes to a same-process unique temp file
/// then File.Move(overwrite:true). NTFS MoveFileEx with
/// MOVEFILE_REPLACE_EXISTING is atomic: after a successful move either the
/// complete old or complete new manifest is visible.
/// </summary>
public sealed class SegmentManifestStore
{
    /// <summary>
    /// Writes snake_case property names and enum values as snake_case strings; readers must use the
    /// same options to round-trip State.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    private readonly string _path;
    /// <summary>
    /// Static, so saves from every store instance in the process, for any segment, take turns; two
    /// stores for the same segment never write the shared temp name at once.
    /// </summary>
    private static readonly object _sync = new();

    /// <summary>
    /// This and the next two constants gate CaptureSurfaceStaleReason: at least 500 active input
    /// events, at least 120,000 ms of encoded duration, and filler at 98 percent or more.
    /// </summary>
    internal const long CaptureStaleHighConfidenceActiveInputThreshold = 500;
    internal const long CaptureStaleMinimumEvidenceDurationMs = 120_000;
    internal const long CaptureStaleFillerFramePercent = 98;
    /// <summary>
    /// SaveRecovered writes this into EndSource, and IsRecovered matches it ignoring case, so a
    /// recovered manifest whose State is Complete still reads as recovered.
    /// </summary>
    internal const string InterruptedRecoveryEndSource = "interrupted_session_recovery";
    /// <summary>
    /// Each of these names carries two underscore-separated numbers before the extension, and the
    /// second is the segment index; for example clip_3_7.mp4 belongs to segment 7.
    /// </summary>
    private static readonly (string Prefix, string[] Suffixes)[] ArtifactNames =
    [
        ("clip_", ["mp4", "frames"]),
        ("events_", ["json"]),
        ("frame_timestamps_", ["jsonl"]),
        ("metadata_", ["json"]),
    ];
    /// <summary>
    /// Paths whose parse failure was logged, so each bad file logs once; a later successful load
    /// removes the path so that a new failure logs again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> LoggedParseFailures =
        new(StringComparer.OrdinalIgnoreCase);

    public SegmentManifestStore(string sessionDir, int segmentIndex)
    {
        _path = ManifestPath(sessionDir, segmentIndex);
    }

    public string Path => _path;

    public static string ManifestFileName(int segmentIndex) => $"segment_{segmentIndex}.manifest.json";

    public static string ManifestPath(string sessionDir, int segmentIndex) =>
        System.IO.Path.Combine(sessionDir, ManifestFileName(segmentIndex));

    /// <summary>
    /// Examples: audio_12.mp4 gives 12 with kind Unknown; segment_4.manifest.json gives Manifest;
    /// segment_4.manifest.json.1234.tmp gives ManifestTemp; segment_4.upload.json or its temp gives
    /// UploadState; clip_3_7.frames gives 7 with kind Unknown.
    /// </summary>
    internal static bool TryParseSegmentIndex(string fileName, out int segmentIndex, out SegmentArtifactKind kind)
    {
        segmentIndex = 0;
        kind = SegmentArtifactKind.Unknown;
        if (fileName.StartsWith("audio_", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = fileName.AsSpan("audio_".Length);
            var dot = suffix.IndexOf('.');
            if (dot <= 0 || !TryParseIndex(suffix[..dot], out segmentIndex) ||
                !suffix[(dot + 1)..].Equals("mp4", StringComparison.OrdinalIgnoreCase))
            {
                segmentIndex = 0;
                return false;
            }
            return true;
        }
        if (fileName.StartsWith("segment_", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = fileName.AsSpan("segment_".Length);
            var dot = suffix.IndexOf('.');
            if (dot <= 0 || !TryParseIndex(suffix[..dot], out segmentIndex))
            {
                return false;
            }
            // Unlike the other branches, the extension here keeps its leading dot, so
            // segment_4.manifest.json yields ".manifest.json".
            var extension = suffix[dot..];
            if (extension.Equals(".manifest.json", StringComparison.OrdinalIgnoreCase))
            {
                kind = SegmentArtifactKind.Manifest;
                return true;
            }
            if (IsTemp(extension, ".manifest.json."))
            {
                kind = SegmentArtifactKind.ManifestTemp;
                return true;
            }
            if (extension.Equals(".upload.json", StringComparison.OrdinalIgnoreCase) ||
                IsTemp(extension, ".upload.json."))
            {
                kind = SegmentArtifactKind.UploadState;
                return true;
            }
            return false;
        }
        // The first matching prefix decides. A malformed name under that prefix returns false at
        // once instead of trying the rest.
        foreach (var (prefix, suffixes) in ArtifactNames)
        {
            if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var suffix = fileName.AsSpan(prefix.Length);
            var dot = suffix.IndexOf('.');
            // A result of zero or less means either there is no dot or there is nothing before it.
            if (dot <= 0) return false;
            var head = suffix[..dot];
            var separator = head.IndexOf('_');
            // The first number only has to be digits, so leading zeros pass there; the segment
            // index must be canonical.
            if (separator <= 0 || !IsDigits(head[..separator]) ||
                !TryParseIndex(head[(separator + 1)..], out segmentIndex))
            {
                return false;
            }
            var extension = suffix[(dot + 1)..];
            foreach (var candidate in suffixes)
            {
                if (extension.Equals(candidate, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        return false;
    }

    internal static bool IsAudioFile(string fileName, out int segmentIndex)
    {
        // Audio files are the only audio_ names that parse. Other artifact names such as clip_
        // also come back as Unknown, which is why the prefix is checked again.
        if (TryParseSegmentIndex(fileName, out segmentIndex, out var kind) &&
            kind == SegmentArtifactKind.Unknown &&
            fileName.StartsWith("audio_", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        segmentIndex = 0;
        return false;
    }

    internal static bool TryParseManifestSegmentIndex(string fileName, out int segmentIndex)
    {
        if (TryParseSegmentIndex(fileName, out segmentIndex, out var kind) &&
            kind == SegmentArtifactKind.Manifest)
        {
            return true;
        }
        segmentIndex = 0;
        return false;
    }

    /// <summary>
    /// Example: clip_3_7.mp4 gives display 3 and segment 7, while clip_3_7.frames is rejected by
    /// the .mp4 check.
    /// </summary>
    internal static bool TryParseClipDisplayIndex(string fileName, out int displayIndex, out int segmentIndex)
    {
        displayIndex = 0;
        if (!TryParseSegmentIndex(fileName, out segmentIndex, out var kind) ||
            kind != SegmentArtifactKind.Unknown ||
            !fileName.StartsWith("clip_", StringComparison.OrdinalIgnoreCase) ||
            !fileName.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            segmentIndex = 0;
            return false;
        }
        var suffix = fileName.AsSpan("clip_".Length);
        // The underscore is known to be present because TryParseSegmentIndex already required it.
        // Parsing fails, resetting both outputs, only when the first number exceeds the int range;
        // a first number of 007 reads as 7.
        if (int.TryParse(suffix[..suffix.IndexOf('_')], out displayIndex)) return true;
        segmentIndex = 0;
        return false;
    }

    /// <summary>
    /// Requires at least one character between the head and ".tmp", as in the process-id part that
    /// Save puts in its temp names.
    /// </summary>
    private static bool IsTemp(ReadOnlySpan<char> suffix, string head) =>
        suffix.Length > head.Length + 4 &&
        suffix.StartsWith(head, StringComparison.OrdinalIgnoreCase) &&
        suffix.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);

    private static bool TryParseIndex(ReadOnlySpan<char> digits, out int index)
    {
        index = 0;
        // Leading zeros are refused, so "07" fails but "0" passes; each index therefore has one
        // spelling, the one ManifestFileName produces. Checking for ASCII digits first keeps signs
        // and whitespace away from int.TryParse.
        if (!IsDigits(digits) || (digits.Length > 1 && digits[0] == '0')) return false;
        return int.TryParse(digits, out index);
    }

    private static bool IsDigits(ReadOnlySpan<char> text)
    {
        if (text.IsEmpty) return false;
        foreach (var ch in text)
        {
            if (!char.IsAsciiDigit(ch)) return false;
        }
        return true;
    }

    internal static bool IsInterruptedState(SegmentManifestState state) =>
        state is SegmentManifestState.Recording or SegmentManifestState.Finalizing;

    internal static bool IsUploadCandidateState(SegmentManifestState state) =>
        state is SegmentManifestState.Complete or SegmentManifestState.FutureFastReady or SegmentManifestState.Recovered;

    internal static bool IsDiagnosticUploadState(SegmentManifestState state) =>
        state == SegmentManifestState.Suspect;

    /// <summary>
    /// A null manifest gives false on both checks.
    /// </summary>
    internal static bool IsRecovered(SegmentManifest? manifest) =>
        manifest?.State == SegmentManifestState.Recovered ||
        string.Equals(manifest?.EndSource, InterruptedRecoveryEndSource, StringComparison.OrdinalIgnoreCase);

    public void Save(SegmentManifest manifest)
    {
        lock (_sync)
        {
            var dir = System.IO.Path.GetDirectoryName(_path)!;
            System.IO.Directory.CreateDirectory(dir);
            // The temp name carries the process id; if the write throws, the exception propagates
            // and the existing manifest is left as it was.
            var tmp = $"{_path}.{Environment.ProcessId}.tmp";
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(manifest, JsonOptions));
            // Replacing the target in one move lets readers see either the old content or the new,
            // never a partly written file.
            System.IO.File.Move(tmp, _path, overwrite: true);
        }
    }

    /// <summary>
    /// Wraps Save for callers that must not throw and returns every exception through error.
    /// </summary>
    public bool TrySave(SegmentManifest manifest, out Exception? error)
    {
        try
        {
            Save(manifest);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex;
            return false;
        }
    }

    public static SegmentManifest? TryLoad(string path) => TryLoadDetailed(path).Manifest;

    /// <summary>
    /// The result fields are, in order: manifest, present, parseFailed, last write time and IO
    /// error. If building FileInfo itself throws, both catch paths report the manifest as absent.
    /// </summary>
    internal static SegmentManifestLoadResult TryLoadDetailed(string path)
    {
        FileInfo? info = null;
        try
        {
            info = new FileInfo(path);
            if (!info.Exists)
            {
                return new SegmentManifestLoadResult(null, false, false, default, null);
            }
            // A JSON literal null comes back as null and is thrown as JsonException, so it takes
            // the parse-failure path.
            var m = JsonSerializer.Deserialize<SegmentManifest>(System.IO.File.ReadAllText(path), JsonOptions);
            if (m is null)
            {
                throw new JsonException("manifest JSON was null");
            }
            var displays = m.Displays;
            if (displays is null)
            {
                // A missing displays array becomes an empty list, so callers such as SaveSuspect
                // can iterate it without a null check.
                m.Displays = [];
            }
            else
            {
                // Keep the rest of the manifest usable for recovery evidence
                // when one optional display entry is malformed. The caller can
                // count zero decodable displays as present but unusable.
                displays.RemoveAll(static display => display is null);
            }
            LoggedParseFailures.TryRemove(path, out _);
            return new SegmentManifestLoadResult(m, /*present*/ true, /*parseFailed*/ false,
                info.LastWriteTimeUtc, /*ioError*/ null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // MUST NOT render as "manifest absent" — that flips a
            // finished segment into the whole-session interrupted-recovery
            // path, which during a graceful stop finalizes an active clip
            // against rings/session roots we are concurrently tearing down.
            return info is null
                ? new SegmentManifestLoadResult(null, false, false, default, null)
                : new SegmentManifestLoadResult(null, true, false, info.LastWriteTimeUtc, ex);
        }
        catch (Exception ex)
        {
            // Any non-IO exception, including JSON errors, is reported as present and parseFailed
            // with no manifest, keeping the file's write time.
            if (info is null) return new SegmentManifestLoadResult(null, false, false, default, null);
            if (LoggedParseFailures.TryAdd(path, 0))
            {
                IxvetoLog.Upload(
                    $"segment manifest parse failed file={System.IO.Path.GetFileName(path)}: {ex.GetType().Name}",
                    "TryLoadDetailed");
            }
            return new SegmentManifestLoadResult(null, true, true, info.LastWriteTimeUtc, null);
        }
    }

    /// <summary>
    /// Returns a readable reason when input activity is high but the displayed frames barely
    /// changed, and returns null when evidence is too thin or the display looks fresh.
    /// </summary>
    public static string? CaptureSurfaceStaleReason(SegmentDisplayManifest display)
    {
        if (display.EncodedFrameCount <= 0 ||
            display.ActiveInputEventCount < CaptureStaleHighConfidenceActiveInputThreshold ||
            EncodedDurationMs(display) < CaptureStaleMinimumEvidenceDurationMs)
        {
            return null;
        }

        // Both frame counts must be known, because older or partial manifests can leave them
        // unset.
        if (display.NonFabricatedFrameCount is not { } newSourceCount ||
            display.FabricatedFrameCount is not { } fabricatedCount)
        {
            return null;
        }

        if (newSourceCount <= 0)
        {
            return $"capture surface stale for display {display.DisplayIndex}: {display.ActiveInputEventCount} active input events but no source desktop frames";
        }

        // Converts to nanoseconds so it can be compared with the filler duration. For example,
        // with 120,000 ms encoded and 118,000 ms filler, 118e9 times 100 is at least 120e9 times
        // 98, so the display is stale.
        var encodedDurationNs = EncodedDurationMs(display) * 1_000_000;
        var fillerDurationNs = display.FabricatedFrameDurationNs ?? 0;
        var hasDurationEvidence = encodedDurationNs > 0 &&
            (display.NonFabricatedFrameDurationNs > 0 || fillerDurationNs > 0);
        if (hasDurationEvidence && fillerDurationNs * 100 >= encodedDurationNs * CaptureStaleFillerFramePercent)
        {
            var fillerMs = fillerDurationNs / 1_000_000;
            var durationMs = encodedDurationNs / 1_000_000;
            return $"capture surface stale for display {display.DisplayIndex}: {display.ActiveInputEventCount} active input events while {fillerMs}/{durationMs}ms reused the last source frame";
        }

        // Falls back to frame counts only when no duration evidence exists; for example, 3,528
        // reused frames out of 3,600 meets the 98 percent mark.
        if (!hasDurationEvidence && fabricatedCount * 100 >= display.EncodedFrameCount * CaptureStaleFillerFramePercent)
        {
            return $"capture surface stale for display {display.DisplayIndex}: {display.ActiveInputEventCount} active input events while {fabricatedCount}/{display.EncodedFrameCount} frames reused the last source frame";
        }

        return null;
    }

    /// <summary>
    /// Measures from the first PTS to the last PTS plus one frame, rounded up to whole
    /// milliseconds. For example, a first PTS of 0 and a last PTS of 119,966,666,667 at 30 fps,
    /// with no last-frame duration, gives a cadence of 33,333,333 and a result of 120,000 ms.
    /// </summary>
    internal static long EncodedDurationMs(SegmentDisplayManifest display)
    {
        if (display.FirstPtsNs is { } firstPtsNs &&
            display.LastPtsNs is { } lastPtsNs &&
            lastPtsNs >= firstPtsNs)
        {
            var fps = display.CaptureFps > 0 ? display.CaptureFps : 30;
            var cadenceNs = display.LastFrameDurationNs is { } lastFrameNs && lastFrameNs > 0
                ? lastFrameNs
                : 1_000_000_000L / fps;
            var trailingEndNs = lastPtsNs + cadenceNs;
            var durationNs = trailingEndNs - firstPtsNs;
            return (durationNs + 999_999) / 1_000_000;
        }

        if (display.CaptureFps <= 0) return 0;
        // Without usable PTS values the result is the frame count over the rate, for example 3,600
        // frames at 30 fps gives 120,000 ms; a rate of zero or less gives 0.
        return display.EncodedFrameCount * 1000 / display.CaptureFps;
    }

    /// <summary>
    /// Changes the caller's manifest in place. State becomes Complete rather than Recovered, and
    /// EndSource carries the recovery marker; a blank SessionId falls back to the session
    /// directory's name.
    /// </summary>
    public static void SaveRecovered(string sessionDir, int segmentIndex, SegmentManifest manifest)
    {
        manifest.State = SegmentManifestState.Complete;
        manifest.EndSource = InterruptedRecoveryEndSource;
        manifest.SessionId = string.IsNullOrWhiteSpace(manifest.SessionId)
            ? System.IO.Path.GetFileName(sessionDir)
            : manifest.SessionId;
        manifest.SegmentIndex = segmentIndex;
        var store = new SegmentManifestStore(sessionDir, segmentIndex);
        store.Save(manifest);
    }

    /// <summary>
    /// Marks the whole segment and every display as timing-suspect and clears QuarantineReason. A
    /// display keeps any reason it already had, and Suspect manifests count as diagnostic uploads
    /// rather than upload candidates.
    /// </summary>
    public static void SaveSuspect(string sessionDir, int segmentIndex, SegmentManifest manifest, string reason)
    {
        manifest.State = SegmentManifestState.Suspect;
        manifest.SessionId = string.IsNullOrWhiteSpace(manifest.SessionId)
            ? System.IO.Path.GetFileName(sessionDir)
            : manifest.SessionId;
        manifest.SegmentIndex = segmentIndex;
        manifest.QuarantineReason = null;
        foreach (var display in manifest.Displays)
        {
            display.TimingSuspect = true;
            display.TimingSuspectReason ??= reason;
        }
        var store = new SegmentManifestStore(sessionDir, segmentIndex);
        store.Save(manifest);
    }

    /// <summary>
    /// Marks the segment Suspect like SaveSuspect does, but leaves the per-display timing flags and
    /// reasons unchanged.
    /// </summary>
    public static void SaveCaptureFreshnessSuspect(string sessionDir, int segmentIndex, SegmentManifest manifest)
    {
        manifest.State = SegmentManifestState.Suspect;
        manifest.SessionId = string.IsNullOrWhiteSpace(manifest.SessionId)
            ? System.IO.Path.GetFileName(sessionDir)
            : manifest.SessionId;
        manifest.SegmentIndex = segmentIndex;
        manifest.QuarantineReason = null;
        var store = new SegmentManifestStore(sessionDir, segmentIndex);
        store.Save(manifest);
    }

    /// <summary>
    /// A blank name, a zero-length file or any exception while checking all give false.
    /// </summary>
    internal static bool HasNonEmptyFile(string sessionDir, string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        try
        {
            var info = new FileInfo(System.IO.Path.Combine(sessionDir, fileName));
            return info.Exists && info.Length > 0;
        } catch { return false; }
    }
}
