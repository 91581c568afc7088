using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorvoTec.Auth;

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

    /// <summary>
    /// Credit arrives in millionths of a US dollar, so a value of 2500000 means 2.50 dollars.
    /// </summary>
    [JsonPropertyName("credited_amount_microusd")]
    public long CreditedAmountMicrousd { get; init; }
}

public record MultipartPartComplete
{
    [JsonPropertyName("part_number")]
    public int PartNumber { get; init; }

    [JsonPropertyName("etag")]
    public string ETag { get; init; } = "";

    /// <summary>
    /// No default is given, so a part built without a hash serializes sha256 as null.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; }
}

/// <summary>
/// Sent once every part is uploaded; Parts lists each part's number with the etag it returned, and
/// ExpectedSizeBytes lets the size be checked.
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
    /// Unlike the other strings here, this has no default and stays null when the response omits
    /// it.
    /// </summary>
    [JsonPropertyName("etag")]
    public string ETag { get; init; }
}
