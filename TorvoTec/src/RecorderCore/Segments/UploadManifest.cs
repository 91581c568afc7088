/*
 * Records the upload progress of one segment in segment_N.upload.json in the session directory.
 * That covers the retry schedule, the last error and one entry per file, and each file entry can
 * list its multipart parts. The store loads this file and returns null when it is absent,
 * unreadable or unparseable, logging a parse failure once per path. LoadOrCreate builds a new
 * Ready manifest in memory when nothing loads. Save stamps UpdatedWallMs and then writes through a
 * temp file that is moved over the target. IsRetryDue compares NextRetryWallMs against the current
 * Unix time in milliseconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTec.RecorderCore.Segments;

public sealed class UploadFileManifest
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("uploaded")] public bool Uploaded { get; set; }
    [JsonPropertyName("uploaded_wall_ms")] public long? UploadedWallMs { get; set; }
    [JsonPropertyName("last_error_code")] public string? LastErrorCode { get; set; }
    /// <summary>
    /// Files default to single_put; a file uploaded in parts fills UploadId, PartSizeBytes and
    /// Parts.
    /// </summary>
    [JsonPropertyName("mode")] public string Mode { get; set; } = "single_put";
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("upload_id")] public string? UploadId { get; set; }
    [JsonPropertyName("part_size_bytes")] public long? PartSizeBytes { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("parts")] public List<UploadPartManifest> Parts { get; set; } = [];
}

public sealed class UploadPartManifest
{
    [JsonPropertyName("part_number")] public int PartNumber { get; set; }
    [JsonPropertyName("offset")] public long Offset { get; set; }
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("etag")] public string? ETag { get; set; }
    [JsonPropertyName("uploaded_wall_ms")] public long? UploadedWallMs { get; set; }
}

public sealed class UploadManifest
{
    [JsonPropertyName("schema")] public int Schema { get; set; } = 1;
    [JsonPropertyName("state")] public UploadManifestState State { get; set; } = UploadManifestState.Ready;
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("segment_index")] public int SegmentIndex { get; set; }
    [JsonPropertyName("attempts")] public int Attempts { get; set; }
    /// <summary>
    /// A null value is read as 0 by IsRetryDue, so the segment is due at once.
    /// </summary>
    [JsonPropertyName("next_retry_wall_ms")] public long? NextRetryWallMs { get; set; }
    [JsonPropertyName("last_attempt_wall_ms")] public long? LastAttemptWallMs { get; set; }
    [JsonPropertyName("urls_issued_wall_ms")] public long? UrlsIssuedWallMs { get; set; }
    [JsonPropertyName("last_error_code")] public string? LastErrorCode { get; set; }
    [JsonPropertyName("last_error_message")] public string? LastErrorMessage { get; set; }
    [JsonPropertyName("updated_wall_ms")] public long UpdatedWallMs { get; set; }
    [JsonPropertyName("files")] public List<UploadFileManifest> Files { get; set; } = [];
}

public sealed class UploadManifestStore
{
    /// <summary>
    /// The explicit JsonPropertyName attributes fix the member names; the enum converter still
    /// writes State as a snake_case string.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };
    private static readonly ConcurrentDictionary<string, byte> LoggedParseFailures =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string _sessionDir;
    private readonly int _segmentIndex;
    private readonly string _path;
    /// <summary>
    /// Per instance, so only saves made through this same store object are serialized.
    /// </summary>
    private readonly object _sync = new();

    public UploadManifestStore(string sessionDir, int segmentIndex)
    {
        _sessionDir = sessionDir;
        _segmentIndex = segmentIndex;
        _path = ManifestPath(sessionDir, segmentIndex);
    }

    public string Path => _path;

    public static string ManifestFileName(int segmentIndex) => $"segment_{segmentIndex}.upload.json";

    public static string ManifestPath(string sessionDir, int segmentIndex) =>
        System.IO.Path.Combine(sessionDir, ManifestFileName(segmentIndex));

    /// <summary>
    /// Nothing is written here. An unparseable file also yields a fresh manifest with zero attempts
    /// and no parts, and it replaces the old file the next time it is saved.
    /// </summary>
    public UploadManifest LoadOrCreate()
    {
        var m = TryLoad(_path);
        if (m is not null) return m;
        return new UploadManifest
        {
            State = UploadManifestState.Ready,
            SessionId = System.IO.Path.GetFileName(_sessionDir),
            SegmentIndex = _segmentIndex,
            UpdatedWallMs = NowMs(),
        };
    }

    public void Save(UploadManifest manifest)
    {
        lock (_sync)
        {
            var dir = System.IO.Path.GetDirectoryName(_path)!;
            System.IO.Directory.CreateDirectory(dir);
            // Every save overwrites the caller's value with the current time.
            manifest.UpdatedWallMs = NowMs();
            var tmp = $"{_path}.{Environment.ProcessId}.tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(manifest, JsonOptions));
            // Same-process overwrite atomicity matters for sweep/status scanners.
            File.Move(tmp, _path, overwrite: true);
        }
    }

    public static UploadManifest? TryLoad(string path)
    {
        try
        {
            // Any exception, whether IO or JSON, leads to null, and a JSON literal null also
            // deserializes to null.
            if (!File.Exists(path)) return null;
            var manifest = JsonSerializer.Deserialize<UploadManifest>(File.ReadAllText(path), JsonOptions);
            // Clearing the entry lets a later failure for this path be logged again.
            LoggedParseFailures.TryRemove(path, out _);
            return manifest;
        }
        catch (Exception ex)
        {
            if (LoggedParseFailures.TryAdd(path, 0))
            {
                IxvetoLog.Upload(
                    $"upload manifest parse failed file={System.IO.Path.GetFileName(path)}; durable upload state resets: {ex.GetType().Name}",
                    "TryLoad");
            }
            return null;
        }
    }

    public static bool IsRetryDue(string sessionDir, int segmentIndex)
    {
        var m = TryLoad(ManifestPath(sessionDir, segmentIndex));
        // A missing or unparseable manifest counts as due. Otherwise the retry is due once the
        // current time reaches NextRetryWallMs; for example, 1,000 against a current time of 999
        // is not yet due.
        return m is null || (m.NextRetryWallMs ?? 0) <= NowMs();
    }

    /// <summary>
    /// Milliseconds since the Unix epoch in UTC, the unit every *WallMs field uses.
    /// </summary>
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
