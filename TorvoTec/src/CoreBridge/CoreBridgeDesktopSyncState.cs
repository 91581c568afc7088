/*
 * Immutable snapshot of desktop sync progress serialized to JSON; a default instance has status
 * "not_started", no config, version zero, null timestamps and a zero sync delay.
 */
using System.Text.Json.Serialization;

namespace TorvoTec.CoreBridge;

public sealed record CoreBridgeDesktopSyncState
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = "not_started";

    [JsonPropertyName("has_config")]
    public bool HasConfig { get; init; }

    /// <summary>
    /// A long, so the version can go beyond int range.
    /// </summary>
    [JsonPropertyName("config_version")]
    public long ConfigVersion { get; init; }

    /// <summary>
    /// System.Text.Json writes DateTimeOffset as an ISO 8601 string with its offset.
    /// </summary>
    [JsonPropertyName("last_seen_at")]
    public DateTimeOffset? LastSeenAt { get; init; }

    [JsonPropertyName("synced_at")]
    public DateTimeOffset? SyncedAt { get; init; }

    [JsonPropertyName("next_sync_after_seconds")]
    public int NextSyncAfterSeconds { get; init; }

    [JsonPropertyName("last_error")]
    public string? LastError { get; init; }
}
