/*
 * Defines the JSON-bound desktop masking policy and a cached, versioned desktop config. Normalize
 * returns a cleaned copy of the policy: it trims and de-duplicates lists, raises the resume linger
 * to a floor, falls back to the legacy title keywords, and keeps only well-formed SHA-256 digests
 * for capture contention. CachedDesktopConfig.TryValidate checks the schema version, the config
 * version and the video bitrate bounds, then hands off to the inner config's own validation.
 */
using System.Text.Json.Serialization;

namespace TorvoTec.Sync;

public sealed record DesktopMaskingPolicy
{
    /// <summary>
    /// Shared default instance; volatile makes a swapped reference visible to other threads without
    /// locking.
    /// </summary>
    public static volatile DesktopMaskingPolicy Seeded = new();
    public const int CaptureContentionMaxHashes = 64;
    public const int PrivacyResumeLingerFloorMs = 1000;
    [JsonPropertyName("mode")] public string Mode { get; init; } = "default";
    [JsonPropertyName("mask_self_app")] public bool MaskSelfApp { get; init; } = true;
    [JsonPropertyName("mask_camera")] public bool MaskCamera { get; init; } = true;
    [JsonPropertyName("mask_password_fields")] public bool MaskPasswordFields { get; init; } = true;
    [JsonPropertyName("privacy_resume_linger_ms")] public int PrivacyResumeLingerMs { get; init; } = 2000;
    [JsonPropertyName("blocked_apps")] public string[] BlockedApps { get; init; } = [];
    [JsonPropertyName("allowed_apps")] public string[] AllowedApps { get; init; } = [];
    [JsonPropertyName("sensitive_browser_title_keywords")] public string[] SensitiveBrowserTitleKeywords { get; init; } = [];
    [JsonPropertyName("excluded_browser_title_keywords")] public string[] ExcludedBrowserTitleKeywords { get; init; } = [];
    [JsonPropertyName("blocked_title_keywords")] public string[] LegacyBlockedTitleKeywords { get; init; } = [];
    [JsonPropertyName("capture_contention")] public string[] CaptureContention { get; init; } = [];

    public DesktopMaskingPolicy Normalize()
    {
        // When the cleaned sensitive list is empty, the legacy list takes its place, e.g.
        // sensitive [" "] with legacy ["Bank"] yields ["Bank"].
        var legacy = CleanArray(LegacyBlockedTitleKeywords);
        var sensitive = CleanArray(SensitiveBrowserTitleKeywords);
        // The with-expression builds a new record and leaves this one unchanged; a linger of 500
        // becomes 1000, while 3000 stays 3000.
        return this with
        {
            Mode = string.IsNullOrWhiteSpace(Mode) ? "default" : Mode.Trim(),
            PrivacyResumeLingerMs = Math.Max(PrivacyResumeLingerMs, PrivacyResumeLingerFloorMs),
            BlockedApps = CleanArray(BlockedApps),
            AllowedApps = CleanArray(AllowedApps),
            SensitiveBrowserTitleKeywords = sensitive.Length > 0 ? sensitive : legacy,
            ExcludedBrowserTitleKeywords = CleanArray(ExcludedBrowserTitleKeywords),
            LegacyBlockedTitleKeywords = legacy,
            CaptureContention = CleanDigests(CaptureContention),
        };
    }

    public bool TryValidate(out string error)
    {
        if (string.IsNullOrWhiteSpace(Mode))
        {
            error = "masking.mode is required";
            return false;
        }
        if (BlockedApps is null || AllowedApps is null || SensitiveBrowserTitleKeywords is null ||
            ExcludedBrowserTitleKeywords is null || LegacyBlockedTitleKeywords is null || CaptureContention is null)
        {
            error = "masking app, browser title and capture contention lists must be arrays";
            return false;
        }
        // Both bounds are inclusive, so 0 and 10000 pass and 10001 fails.
        if (PrivacyResumeLingerMs is < 0 or > 10_000)
        {
            error = "masking.privacy_resume_linger_ms must be between 0 and 10000";
            return false;
        }
        error = "";
        return true;
    }

    /// <summary>
    /// Trims, drops blanks and removes case-insensitive duplicates, keeping the first spelling; a
    /// null array becomes empty.
    /// </summary>
    private static string[] CleanArray(string[]? values)
        => values?
            .Select(v => v.Trim())
            .Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()
           ?? [];

    /// <summary>
    /// Null entries become "" and fail the hex check. Lowercasing happens first, so uppercase
    /// digests are accepted, and the 64-entry cap counts only distinct digests.
    /// </summary>
    private static string[] CleanDigests(string[]? values)
        => values?
            .Select(v => v?.Trim().ToLowerInvariant() ?? "")
            .Where(IsSha256Hex)
            .Distinct(StringComparer.Ordinal)
            .Take(CaptureContentionMaxHashes)
            .ToArray()
           ?? [];

    /// <summary>
    /// A SHA-256 digest is 32 bytes, which is exactly 64 lowercase hex characters.
    /// </summary>
    private static bool IsSha256Hex(string value)
        => value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}

public sealed record CachedDesktopConfig
{
    public const int CurrentSchemaVersion = 7;

    [JsonPropertyName("schema_version")] public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    [JsonPropertyName("config_version")] public long ConfigVersion { get; init; }
    /// <summary>
    /// When the JSON has no cached_at, this defaults to the UTC time the record was created.
    /// </summary>
    [JsonPropertyName("cached_at")] public DateTimeOffset CachedAt { get; init; } = DateTimeOffset.UtcNow;
    [JsonPropertyName("config")] public DesktopConfig Config { get; init; } = new();

    public bool TryValidate(out string error)
    {
        // Requires an exact match, so caches written with any other schema version are rejected,
        // whether older or newer.
        if (SchemaVersion != CurrentSchemaVersion)
        {
            error = $"schema_version must be {CurrentSchemaVersion}";
            return false;
        }
        if (ConfigVersion < 0)
        {
            error = "config_version cannot be negative";
            return false;
        }
        if (!HasCurrentVideoPolicy(Config.Video))
        {
            error = "config.video with bits_per_pixel_per_second, min_mbps, and max_mbps is required";
            return false;
        }
        return Config.TryValidate(out error);
    }

    /// <summary>
    /// A null policy fails the first pattern. Any non-positive bound fails, and so does min above
    /// max, e.g. min 8 with max 4.
    /// </summary>
    private static bool HasCurrentVideoPolicy(DesktopVideoPolicy? policy)
        => policy?.BitsPerPixelPerSecond is > 0
            && policy.MinMbps is > 0
            && policy.MaxMbps is > 0
            && policy.MinMbps <= policy.MaxMbps;
}
