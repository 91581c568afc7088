/*
 * Records that map the upload exchange to snake_case JSON through JsonPropertyName.
 * UploadRequestBody lists a segment's files and gets back one UploadTarget per file, which holds
 * either a single presigned URL or URLs for each part. UploadCompleteRequest then reports the
 * stored files and is answered by UploadCompleteResponse. MultipartCompleteRequest and
 * MultipartCompleteResponse close a multipart upload by sending each part's number and etag. The
 * request records default Platform to "windows", so callers set it only to send something else.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorvoTec.Auth;

/// <summary>
/// RecordingSessionId and RecordingSegmentId have no initializer, so they stay null when the JSON
/// omits them, while Status falls back to "". CreditedAmountMicrousd is a whole number in the unit
/// its name gives.
/// </summary>
public record UploadCompleteResponse
{
    [JsonPropertyName("recording_session_id")]
    public string RecordingSessionId { get; init; }

    [JsonPropertyName("recording_segment_id")]
    public string RecordingSegmentId { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [JsonPropertyName("uploaded_duration_ms")]
    public long UploadedDurationMs { get; init; }

    [JsonPropertyName("credited_amount_microusd")]
    public long CreditedAmountMicrousd { get; init; }
}

/// <summary>
/// Each part reported by number with its etag. Sha256 is nullable, so with default serializer
/// options an unset digest is written as JSON null rather than omitted.
/// </summary>
public record MultipartPartComplete
{
    [JsonPropertyName("part_number")]
    public int PartNumber { get; init; }

    [JsonPropertyName("etag")]
    public string ETag { get; init; } = "";

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; init; }
}

/// <summary>
/// ExpectedSizeBytes is the total size of the file whose parts are listed in Parts under UploadId.
/// DeviceId here defaults to "" and is never null, unlike the nullable DeviceId in the v2 request
/// records.
/// </summary>
public record MultipartCompleteRequest
{
    [JsonPropertyName("client_session_id")]
    public string ClientSessionId { get; init; } = "";

    [JsonPropertyName("platform")]
    public string Platform { get; init; } = "windows";

    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = "";

    [JsonPropertyName("segment_index")]
    public int SegmentIndex { get; init; }

    [JsonPropertyName("file_name")]
    public string FileName { get; init; } = "";

    [JsonPropertyName("upload_id")]
    public string UploadId { get; init; } = "";

    [JsonPropertyName("expected_size_bytes")]
    public long ExpectedSizeBytes { get; init; }

    [JsonPropertyName("parts")]
    public List<MultipartPartComplete> Parts { get; init; } = new();
}

public record MultipartCompleteResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [JsonPropertyName("key")]
    public string Key { get; init; } = "";

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; init; }

    /// <summary>
    /// ETag has no initializer and is null when the response has no etag.
    /// </summary>
    [JsonPropertyName("etag")]
    public string ETag { get; init; }
}

/// <summary>desktop-v2-upload-request: a segment's files that still need a place in the object store.</summary>
public record UploadRequestBody
{
    [JsonPropertyName("client_session_id")] public string ClientSessionId { get; init; } = "";
    [JsonPropertyName("platform")] public string Platform { get; init; } = "windows";
    [JsonPropertyName("device_id")] public string? DeviceId { get; init; }
    [JsonPropertyName("segment_index")] public int SegmentIndex { get; init; }
    /// <summary>
    /// The default is read from AppConfig.AppVersion when each record is created, so callers need
    /// not set it.
    /// </summary>
    [JsonPropertyName("app_version")] public string AppVersion { get; init; } = AppConfig.AppVersion;
    [JsonPropertyName("files")] public List<UploadRequestFile> Files { get; init; } = new();
}

/// <summary>One file: its digest, the part digests of a multipart file, and the upload it resumes.</summary>
public record UploadRequestFile
{
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; init; }
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    [JsonPropertyName("content_type")] public string ContentType { get; init; } = "";
    /// <summary>
    /// Both fields are nullable. A file that is not multipart, or not resumed, sends them as JSON
    /// null under default options.
    /// </summary>
    [JsonPropertyName("part_sha256")] public IReadOnlyList<string>? PartSha256 { get; init; }
    [JsonPropertyName("upload_id")] public string? UploadId { get; init; }
}

public record UploadRequestResponse
{
    [JsonPropertyName("files")] public List<UploadTarget> Files { get; init; } = new();
}

/// <summary>Where one file goes: a presigned URL for a single PUT, or one per part of a multipart upload.</summary>
public record UploadTarget
{
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("key")] public string Key { get; init; } = "";
    /// <summary>
    /// An absent mode deserializes as "single_put", the case that uses Url and Headers. UploadId,
    /// PartSizeBytes and Parts are nullable because a single PUT has none of them.
    /// </summary>
    [JsonPropertyName("mode")] public string Mode { get; init; } = "single_put";
    [JsonPropertyName("url")] public string? Url { get; init; }
    [JsonPropertyName("headers")] public Dictionary<string, string>? Headers { get; init; }
    [JsonPropertyName("upload_id")] public string? UploadId { get; init; }
    [JsonPropertyName("part_size_bytes")] public long? PartSizeBytes { get; init; }
    [JsonPropertyName("parts")] public List<UploadPartTarget>? Parts { get; init; }
}

public record UploadPartTarget
{
    [JsonPropertyName("part_number")] public int PartNumber { get; init; }
    [JsonPropertyName("url")] public string Url { get; init; } = "";
    [JsonPropertyName("headers")] public Dictionary<string, string>? Headers { get; init; }
}

/// <summary>desktop-v2-upload-complete: every file of the segment, as stored.</summary>
public record UploadCompleteRequest
{
    [JsonPropertyName("client_session_id")] public string ClientSessionId { get; init; } = "";
    [JsonPropertyName("platform")] public string Platform { get; init; } = "windows";
    [JsonPropertyName("device_id")] public string? DeviceId { get; init; }
    [JsonPropertyName("segment_index")] public int SegmentIndex { get; init; }
    /// <summary>
    /// ClaimedDurationMs may be sent as null. StartedWallMs is a non-nullable long and goes out as
    /// 0 when unset.
    /// </summary>
    [JsonPropertyName("claimed_duration_ms")] public long? ClaimedDurationMs { get; init; }
    [JsonPropertyName("started_wall_ms")] public long StartedWallMs { get; init; }
    [JsonPropertyName("files")] public List<UploadedFile> Files { get; init; } = new();
}

public record UploadedFile
{
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("key")] public string Key { get; init; } = "";
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; init; }
    /// <summary>
    /// Sha256 is optional here, though UploadRequestFile requires a digest.
    /// </summary>
    [JsonPropertyName("sha256")] public string? Sha256 { get; init; }
}
