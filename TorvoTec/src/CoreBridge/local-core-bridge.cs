/*
 * Defines immutable records that describe the local core's state as JSON, covering screen masking,
 * upload progress, disk space, updates and user settings. Each property has an explicit snake_case
 * name through JsonPropertyName, so renaming a C# property leaves the JSON unchanged. Builders use
 * init-only setters and can leave any field at its default. The upload record is the only one with
 * a factory, which copies fields from an UploadProgressInfo.
 */
using System.Text.Json.Serialization;
using TorvoTec.Upload;

namespace TorvoTec.CoreBridge;

/// <summary>
/// Unset fields fall back to "normal" status, "default" mode, empty context strings, zero keyword
/// counts and no capture contention, so a bare instance already serializes as a complete object.
/// </summary>
public sealed record CoreBridgeMaskingState
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = "normal";

    [JsonPropertyName("context_type")]
    public string ContextType { get; init; } = string.Empty;

    [JsonPropertyName("context_detail")]
    public string ContextDetail { get; init; } = string.Empty;

    [JsonPropertyName("context_app_name")]
    public string ContextAppName { get; init; } = string.Empty;

    [JsonPropertyName("mode")]
    public string Mode { get; init; } = "default";

    [JsonPropertyName("blocked_app_count")]
    public int BlockedAppCount { get; init; }

    [JsonPropertyName("sensitive_browser_title_keyword_count")]
    public int SensitiveBrowserTitleKeywordCount { get; init; }

    [JsonPropertyName("excluded_browser_title_keyword_count")]
    public int ExcludedBrowserTitleKeywordCount { get; init; }

    [JsonPropertyName("capture_contention")]
    public bool CaptureContention { get; init; }
}

public sealed record CoreBridgeUploadState
{
    [JsonPropertyName("is_uploading")]
    public bool IsUploading { get; init; }

    [JsonPropertyName("total_segments")]
    public int TotalSegments { get; init; }

    [JsonPropertyName("completed_segments")]
    public int CompletedSegments { get; init; }

    /// <summary>
    /// This has no initializer, so it serializes as null rather than an empty string when left
    /// unset, for example after FromProgress(null).
    /// </summary>
    [JsonPropertyName("current_session_id")]
    public string CurrentSessionId { get; init; }

    /// <summary>
    /// Being nullable lets the JSON tell "no current segment" (null) apart from the first segment
    /// (0).
    /// </summary>
    [JsonPropertyName("current_segment_index")]
    public int? CurrentSegmentIndex { get; init; }

    [JsonPropertyName("current_file")]
    public string CurrentFile { get; init; }

    [JsonPropertyName("total_bytes")]
    public long TotalBytes { get; init; }

    [JsonPropertyName("uploaded_bytes")]
    public long UploadedBytes { get; init; }

    /// <summary>
    /// Copies each field one for one; with a null progress it returns an idle state with zero
    /// counts and bytes and null session and file strings.
    /// </summary>
    public static CoreBridgeUploadState FromProgress(UploadProgressInfo? progress)
    {
        if (progress is null)
        {
            return new CoreBridgeUploadState();
        }

        return new CoreBridgeUploadState
        {
            IsUploading = progress.IsUploading,
            TotalSegments = progress.TotalSegments,
            CompletedSegments = progress.CompletedSegments,
            CurrentSessionId = progress.CurrentSessionId,
            CurrentSegmentIndex = progress.CurrentSegmentIndex,
            CurrentFile = progress.CurrentFile,
            TotalBytes = progress.TotalBytes,
            UploadedBytes = progress.UploadedBytes
        };
    }
}

public sealed record CoreBridgeDiskState
{
    [JsonPropertyName("available_bytes")]
    public long AvailableBytes { get; init; }

    /// <summary>
    /// Defaults to the configured minimum, so a snapshot that only sets the available bytes still
    /// reports the threshold.
    /// </summary>
    [JsonPropertyName("minimum_required_bytes")]
    public long MinimumRequiredBytes { get; init; } = AppConfig.MinimumDiskSpaceBytes;

    /// <summary>
    /// Nothing here derives this from the two byte fields, so whoever builds the record must set
    /// it.
    /// </summary>
    [JsonPropertyName("low_disk")]
    public bool LowDisk { get; init; }
}

public sealed record CoreBridgeUpdateState
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = "idle";

    [JsonPropertyName("required")]
    public bool Required { get; init; }

    [JsonPropertyName("available_version")]
    public string AvailableVersion { get; init; } = string.Empty;

    [JsonPropertyName("last_error")]
    public string LastError { get; init; } = string.Empty;
}

public sealed record CoreBridgeSettingsState
{
    [JsonPropertyName("launch_at_startup")]
    public bool LaunchAtStartup { get; init; }

    [JsonPropertyName("launch_at_startup_registered")]
    public bool LaunchAtStartupRegistered { get; init; }

    [JsonPropertyName("launch_at_startup_error")]
    public string LaunchAtStartupError { get; init; } = string.Empty;

    [JsonPropertyName("onboarding_completed")]
    public bool OnboardingCompleted { get; init; }

    [JsonPropertyName("theme")]
    public string Theme { get; init; } = "light";
}
