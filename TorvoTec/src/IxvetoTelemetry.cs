using System.Net.Http;
using ClientTelemetry;
using TorvoTec.Auth;
using TorvoTec.Net;
using TorvoTec.Sync;
using TelemetryRunner = ClientTelemetry.Telemetry;

namespace TorvoTec;

/// <summary>
/// Lifecycle, identity and token source for the shared <see cref="TelemetryRunner"/>.
///
/// The sink authorises with the signed-in user's own token. The one exception is
/// the device-ban notice. It drains its final events under a lease that holds the
/// session the notice read before wiping it (<see cref="DrainBanNoticeAsync"/>).
/// Nothing else uses that lease.
/// </summary>
internal static class IxvetoTelemetry
{
    private static readonly string StateDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppConfig.LocalDataFolderName, "telemetry");

    /// <summary>The single-device ban lease, while one drain may use it; null the rest of the time.</summary>
    private static volatile BanDrainLease? _banDrain;

    /// <summary>
    /// Starts the process's one emitting run. It is called once, early in startup,
    /// with the cached opt-out. The cloud value arrives later through
    /// <see cref="ApplyConfig"/>.
    /// </summary>
    public static void Start(bool sendEnabled)
    {
        var os = Environment.OSVersion.Version;
        // The ingest host is registered before the runner starts, so its first send already goes
        // through the resilient DNS handler.
        ResilientDns.RegisterEndpointHost(AppConfig.TelemetryIngestUrl.Host);
        TelemetryRunner.Start(new TelemetryHost(
            AppName: "ixveto",
            AppVersion: AppConfig.AppVersion,
            Platform: "windows",
            StateDirectory: StateDirectory,
            IngestUrl: AppConfig.TelemetryIngestUrl,
            AccessToken: ct => new ValueTask<string?>(TokenAsync(ct)))
        {
            // ToString(3) gives major.minor.build, for example "10.0.22631". The build is also
            // reported on its own.
            OsVersion = os.ToString(3),
            OsBuild = os.Build.ToString(),
            Arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            LocalLog = line => IxvetoLog.LocalOnly("telemetry", line),
            HttpHandler = ResilientDns.CreateHandler(),
            SendEnabled = sendEnabled,
        });
    }

    public static void ApplyConfig(DesktopConfig config) =>
        TelemetryRunner.ApplyConfig(config.Telemetry, config.LoggingEnabled);

    /// <summary>
    /// Re-reads identity from the auth manager and pushes it into the runner.
    /// Called from every place that can move either id.
    /// </summary>
    public static void SyncIdentity()
    {
        // While a ban drain runs, events keep reporting under the user the notice is about.
        var userId = _banDrain?.UserId ?? AuthManager.Instance.Session?.UserId;
        TelemetryRunner.SetIdentity(userId, AuthManager.Instance.DeviceId, organizationId: null);
    }

    /// <summary>
    /// Hands the runner's final buffered events to the wire on the ban notice's
    /// thread. <paramref name="accessToken"/> and <paramref name="userId"/> are
    /// the session the notice read before wiping it. When either is missing, this
    /// is a plain drain.
    /// </summary>
    public static Task DrainBanNoticeAsync(string? accessToken, string? userId, TimeSpan budget)
    {
        if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(userId))
        {
            // Without both values there is no lease. The drain uses whatever token the normal path
            // yields, or null.
            return Task.Run(() => TelemetryRunner.Drain(budget));
        }
        // The lease is published before SyncIdentity, so the identity pushed to the runner is the
        // banned user's before the drain starts sending.
        _banDrain = new BanDrainLease(accessToken, userId);
        SyncIdentity();
        return Task.Run(() =>
        {
            try
            {
                TelemetryRunner.Drain(budget);
            }
            finally
            {
                // Clearing happens in finally, so a throwing or timed-out drain still releases the
                // lease. Later sends then fall back to the signed-in session.
                _banDrain = null;
                SyncIdentity();
            }
        });
    }

    /// <summary>
    /// Re-syncs identity and records the new auth state. Call it when the state
    /// changes, never from a heartbeat.
    /// </summary>
    public static void OnAuthStateChanged(Auth.AuthState state)
    {
        // Identity is synced before the event is emitted, so the state-change event already
        // carries the new user id.
        SyncIdentity();
        TelemetryRunner.Emit(Ev.AuthStateChanged(TelemetryMap.AuthStateFor(state)));
    }

    // The session read by the ban notice, used only while its drain runs.
    private sealed record BanDrainLease(string AccessToken, string UserId);

    private static async Task<string?> TokenAsync(CancellationToken ct)
    {
        // The volatile field is read once into a local, so the null check and the token both come
        // from the same lease.
        var drain = _banDrain;
        if (drain is not null)
        {
            return drain.AccessToken;
        }
        var session = AuthManager.Instance;
        // Null means signed out or mid-restore. The runner retains on its own,
        // so this must never throw.
        if (!session.IsSignedIn)
        {
            return null;
        }
        try
        {
            // The runner treats null as "no token" and keeps its events, so any failure here is
            // turned into null rather than thrown.
            return await session.GetValidTokenAsync(ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
