using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTec.Auth;
using TorvoTec.Capture;
using TorvoTec.RecorderCore;

namespace TorvoTec.Sync;

/// <summary>The desktop configuration the sync serves and the cache keeps.</summary>
public sealed record DesktopConfig
{
    [JsonPropertyName("video")] public DesktopVideoPolicy? Video { get; init; }
    [JsonPropertyName("video_source")] public string? VideoSource { get; init; }
    [JsonPropertyName("feature_flags")] public DesktopFeatureFlags? FeatureFlags { get; init; }
    [JsonPropertyName("recorder_core")] public string? RecorderCore { get; init; }
    [JsonPropertyName("recorder_core_source")] public string RecorderCoreSource { get; init; } = "fallback";
    [JsonPropertyName("upload_policy")] public DesktopUploadPolicy Upload { get; init; } = new();
    [JsonPropertyName("masking")] public DesktopMaskingPolicy Masking { get; init; } = new();
    [JsonPropertyName("telemetry")] public ClientTelemetry.TelemetryConfigWire Telemetry { get; init; } = new();
    [JsonPropertyName("logging_enabled")] public bool LoggingEnabled { get; init; } = true;

    public bool TryValidate(out string error)
    {
        // Explicit JSON nulls override the defaults, so the required objects are checked here.
        if (Upload is null || Masking is null || Telemetry is null)
        {
            error = "config.upload_policy, config.masking and config.telemetry are required";
            return false;
        }
        return Masking.TryValidate(out error);
    }
}

public sealed record DesktopVideoPolicy
{
    [JsonPropertyName("bits_per_pixel_per_second")] public double? BitsPerPixelPerSecond { get; init; }
    [JsonPropertyName("min_mbps")] public double? MinMbps { get; init; }
    [JsonPropertyName("max_mbps")] public double? MaxMbps { get; init; }
}

public sealed record DesktopUploadPolicy
{
    [JsonPropertyName("completion_region")] public string? CompletionRegion { get; init; }
    [JsonPropertyName("backlogPurgeHours")] public double? BacklogPurgeHours { get; init; }
}

public sealed record DesktopFeatureFlags
{
    public static DesktopFeatureFlags Defaults { get; } = new();

    /// <summary>The flags in force for this process: the cached ones at launch, then each sync's.</summary>
    public static DesktopFeatureFlags Seeded { get; set; } = Defaults;

    [JsonPropertyName("system_audio")] public bool? SystemAudio { get; init; }
    [JsonPropertyName("h264_high_profile")] public bool? H264HighProfile { get; init; }
    [JsonPropertyName("capture_recovery")] public CaptureRecoveryFlags? CaptureRecovery { get; init; }

    /// <summary>A negative hold means none was served.</summary>
    public DesktopFeatureFlags Normalize() =>
        CaptureRecovery is { DeniedHoldSeconds: < 0 } ? this with { CaptureRecovery = CaptureRecovery with { DeniedHoldSeconds = null } } : this;
}

public sealed record CaptureRecoveryFlags
{
    [JsonPropertyName("denied_hold_seconds")] public int? DeniedHoldSeconds { get; init; }
}

/// <summary>The last synced configuration on disk, so the next launch starts from it before any sync.</summary>
public sealed class DesktopConfigCache
{
    private readonly string _path;

    public DesktopConfigCache(string? path) => _path = path ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppConfig.LocalDataFolderName, "desktop_config.json");

    /// <summary>The cached copy, or null when there is none or it does not validate.</summary>
    public CachedDesktopConfig? Load()
    {
        if (!File.Exists(_path)) return null;
        var cached = JsonSerializer.Deserialize<CachedDesktopConfig>(File.ReadAllText(_path));
        var error = "empty";
        if (cached?.TryValidate(out error) == true) return cached;
        IxvetoLog.LocalOnly("sync", $"desktop config cache ignored: {error}");
        return null;
    }

    /// <summary>Replaces the cache atomically: a crash mid-write leaves the previous copy.</summary>
    public void Save(CachedDesktopConfig cached)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = $"{_path}.{Environment.ProcessId}.tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(cached));
        File.Move(temp, _path, overwrite: true);
    }
}

/// <summary>
/// desktop-v2-sync: posts this device's state, applies the served configuration to the policies the
/// program seeds from the cache, caches it, and applies the recording-pause block. A device the sync
/// finds unknown or blocked is registered again (operation "sync"). The app runs <see cref="RunAsync"/>
/// while signed in.
/// </summary>
internal sealed class DesktopSyncClient
{
    private readonly Func<CancellationToken, Task<string>> _token;
    private readonly Func<string?> _userId;
    private readonly Func<string?> _deviceId;
    private readonly DesktopConfigCache _cache;
    private readonly Func<string, string, CancellationToken, Task<bool>> _reregister;

    /// <param name="token">The signed-in session's access token for each sync (the app's AuthManager).</param>
    /// <param name="reregister">Registers the device again for a trigger code and operation (the app's AuthManager).</param>
    public DesktopSyncClient(Func<CancellationToken, Task<string>> token, Func<string?> userId, Func<string?> deviceId, DesktopConfigCache cache,
        Func<string, string, CancellationToken, Task<bool>> reregister)
    {
        _token = token;
        _userId = userId;
        _deviceId = deviceId;
        _cache = cache;
        _reregister = reregister;
    }

    public DesktopSyncSnapshot Last { get; private set; } = new();

    public event Action<DesktopSyncSnapshot>? Synced;

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var snapshot = await SyncOnceAsync(ct).ConfigureAwait(false);
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(snapshot.NextSyncAfterSeconds, 15)), ct).ConfigureAwait(false);
        }
    }

    public async Task<DesktopSyncSnapshot> SyncOnceAsync(CancellationToken ct)
    {
        DesktopSyncSnapshot snapshot;
        try
        {
            var api = new APIClient();
            api.SetAccessToken(await _token(ct).ConfigureAwait(false));
            var answer = await api.SyncAsync(_deviceId(), Last.ConfigVersion, ct).ConfigureAwait(false);
            snapshot = answer.Deserialize<DesktopSyncSnapshot>() ?? new DesktopSyncSnapshot();
            snapshot = snapshot with { Status = DesktopSyncStatuses.Synced, SyncedAt = DateTimeOffset.UtcNow, LastError = null };
            if (snapshot.HasConfig)
            {
                var cached = new CachedDesktopConfig { ConfigVersion = snapshot.ConfigVersion, Config = snapshot.Config };
                if (cached.TryValidate(out var error))
                {
                    Apply(snapshot.Config);
                    _cache.Save(cached);
                }
                else
                {
                    // The refused config is neither applied nor cached: the applied one stays, with its version.
                    snapshot = snapshot with { ConfigVersion = Last.ConfigVersion, Config = Last.Config, Status = DesktopSyncStatuses.Error, LastError = "invalid config: " + error };
                }
            }
            if (answer.TryGetProperty("recording", out var recording)) RecordingPause.ApplySync(_userId(), recording);
        }
        catch (APIClientException ex) when (ex.IsDeviceOrProfileBlocked || ex.StatusCode == 403)
        {
            snapshot = Last with { Status = DesktopSyncStatuses.AccessDenied, LastError = ex.Code ?? ex.Message };
            // Registering again gets the server's answer for this device (a ban is shown from there).
            await _reregister(ex.Code ?? DesktopSyncStatuses.AccessDenied, "sync", ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is APIClientException or HttpRequestException or JsonException or IOException
            or InvalidOperationException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            snapshot = Last with { Status = DesktopSyncStatuses.Error, LastError = ex.Message };
        }
        Last = snapshot;
        IxvetoLog.Sync($"desktop sync status={snapshot.Status} config_version={snapshot.ConfigVersion} error={snapshot.LastError ?? "-"}");
        Synced?.Invoke(snapshot);
        return snapshot;
    }

    /// <summary>
    /// The served configuration into the policies the program seeds from the cache at launch.
    /// </summary>
    internal static void Apply(DesktopConfig config)
    {
        IxvetoTelemetry.ApplyConfig(config);
        VideoBitratePolicy.Apply(config.Video, config.VideoSource);
        H264WireProfilePolicy.Apply(config.FeatureFlags);
        SystemAudio.SystemAudioPolicy.Apply(config.FeatureFlags?.SystemAudio);
        RecorderCorePolicy.ApplyPolicy(config.RecorderCore, config.RecorderCoreSource);
        Upload.UploadRetentionPolicy.Apply(config.Upload);
        Upload.UploadCompletionRegion.Apply(config.Upload);
        DesktopFeatureFlags.Seeded = config.FeatureFlags?.Normalize() ?? DesktopFeatureFlags.Defaults;
        DesktopMaskingPolicy.Seeded = config.Masking.Normalize();
        MaskingApplied?.Invoke(DesktopMaskingPolicy.Seeded);
    }

    /// <summary>A served masking policy, for the privacy manager and the capture contention monitor of a recording.</summary>
    internal static event Action<DesktopMaskingPolicy>? MaskingApplied;
}
