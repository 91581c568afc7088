/*
 * Holds one sync result as an immutable record whose properties map to snake_case JSON names; a
 * property missing from the JSON keeps its initializer value.
 */
using System;
using System.Text.Json.Serialization;

namespace TorvoTec.Sync;

public sealed record DesktopSyncSnapshot
{
    [JsonPropertyName("has_config")]
    public bool HasConfig { get; init; }

    [JsonPropertyName("config_version")]
    public long ConfigVersion { get; init; }

    [JsonPropertyName("config")]
    public DesktopConfig Config { get; init; } = new();

    [JsonPropertyName("last_seen_at")]
    public DateTimeOffset? LastSeenAt { get; init; }

    [JsonPropertyName("synced_at")]
    public DateTimeOffset? SyncedAt { get; init; }

    /// <summary>
    /// Stays 90 when next_sync_after_seconds is absent, because System.Text.Json sets only the
    /// properties it finds.
    /// </summary>
    [JsonPropertyName("next_sync_after_seconds")]
    public int NextSyncAfterSeconds { get; init; } = 90;

    [JsonPropertyName("status")]
    public string Status { get; init; } = "not_started";

    [JsonPropertyName("last_error")]
    public string? LastError { get; init; }
}
