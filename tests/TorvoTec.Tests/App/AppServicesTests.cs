using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClientTelemetry;
using DesktopUpdates;
using TorvoTec.Auth;
using TorvoTec.Dashboard;
using TorvoTec.Diagnostics;
using TorvoTec.Net;
using TorvoTec.Settings;
using TorvoTec.Sync;
using TorvoTec.Tests.Support;
using TorvoTec.Update;
using AuthState = TorvoTec.Auth.AuthState;

namespace TorvoTec.Tests.App;

/// <summary>
/// xUnit builds one instance per test, so each test gets its own backend and temp folder. The
/// environment variables are process-wide and are reset for every test.
/// </summary>
public sealed class AppServicesTests : IDisposable
{
    private readonly BackendServer _backend = new();
    private readonly string _dir = TempDir.New();

    public AppServicesTests()
    {
        // A root Uri prints with a trailing '/'. It is trimmed so the value is the bare origin.
        Environment.SetEnvironmentVariable("IXVETO_SUPABASE_URL", _backend.BaseUrl.ToString().TrimEnd('/'));
        // "/win" is an absolute path, so it replaces any path of the base and keeps its origin.
        Environment.SetEnvironmentVariable("IXVETO_UPDATE_FEED_URL", new Uri(_backend.BaseUrl, "/win").ToString());
        // The port is free when chosen. Nothing holds it after the listener stops.
        Environment.SetEnvironmentVariable("IXVETO_LOOPBACK_AUTH_REDIRECT_URL", $"http://127.0.0.1:{FreePort()}/auth/callback");
    }

    public void Dispose() => _backend.Dispose();

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private Task Post(string path, object body) => _backend.Post(path, body);

    /// <summary>The browser's part: follows the authorize URL and its redirect to the app's loopback callback.</summary>
    private static void Browser(string url) => _ = new HttpClient().GetAsync(url);

    private Task<(APIClient Api, SupabaseTokenResponse Session)> SignedInClient(string email) => _backend.SignIn(email);

    [Fact]
    public async Task Browser_sign_in_exchanges_the_code_passes_the_profile_check_and_stops_at_the_missing_hardware_id()
    {
        await Post("/test/browser-user", new { email = "alice@example.test" });
        var states = new List<AuthState>();
        AuthManager.Instance.StateChanged += (_, e) => states.Add(e.State);

        var error = await Assert.ThrowsAsync<DeviceCheckException>(() => AuthManager.Instance.BeginSignInAsync(Browser, CancellationToken.None));

        // No WMI hardware UUID and no MachineGuid here: registration refuses locally, after the code
        // exchange and the profile check succeeded, and nothing is committed.
        Assert.Equal(DeviceCheckErrorKind.NoHardwareUuid, error.Kind);
        Assert.Equal(AuthState.SignedOut, AuthManager.Instance.State);
        Assert.Null(AuthManager.Instance.Session);
        // The handler on the shared instance sees every change after subscribing. Only the final
        // pair is the claim.
        Assert.Equal(new[] { AuthState.SigningIn, AuthState.SignedOut }, states.TakeLast(2));
    }

    [Fact]
    public async Task Profile_ban_refuses_the_session_at_sign_in()
    {
        await Post("/test/browser-user", new { email = "banned@example.test" });
        await Post("/test/ban-profile", new { email = "banned@example.test" });

        var error = await Assert.ThrowsAsync<DeviceCheckException>(() => AuthManager.Instance.BeginSignInAsync(Browser, CancellationToken.None));

        Assert.Equal(DeviceCheckErrorKind.UserBanned, error.Kind);
        Assert.Equal(AuthState.UserBanned, AuthManager.Instance.State);
        Assert.Equal("profile_ban", AuthManager.NoticeKind(AuthManager.Instance.LastBanNotice));
        Assert.Null(AuthManager.Instance.Session);
    }

    [Fact]
    public async Task Consents_queued_at_the_onboarding_acceptance_reach_the_backend_once_signed_in()
    {
        var (api, session) = await SignedInClient("carol@example.test");
        var signedIn = false;
        var recorder = new ConsentRecorder(() => signedIn ? session.User!.Id : null,
            e => api.RecordConsentAsync(e.DocumentType, e.DocumentVersion, e.AgeConfirmed, null), UserSettings.Save);
        UserSettings.Current.OnboardingCompleted = false;

        var registration = recorder.CompleteOnboarding(session.User!.Id!);

        // Onboarding is complete, so the login start is wanted (the registry itself is Windows-only).
        Assert.True(UserSettings.Current.OnboardingCompleted);
        Assert.True(registration.DesiredEnabled);
        Assert.Equal(2, UserSettings.Current.PendingConsents.Count(c => c.UserId == session.User!.Id));
        signedIn = true;
        // The app flushes at sign-in; a flush that finds one running leaves the queue to it.
        for (var i = 0; i < 200 && UserSettings.Current.PendingConsents.Any(c => c.UserId == session.User!.Id); i++)
        {
            await recorder.FlushAsync();
            await Task.Delay(50);
        }

        var recorded = JsonDocument.Parse(await _backend.Http.GetStringAsync("/test/consents")).RootElement.EnumerateArray()
            .Where(c => c.GetProperty("email").GetString() == "carol@example.test")
            .Select(c => c.GetProperty("document_type").GetString()).Order().ToArray();
        // The rows are sorted so the order the backend stores them in does not matter.
        Assert.Equal(new[] { "privacy_policy", "tos" }, recorded);
        Assert.DoesNotContain(UserSettings.Current.PendingConsents, c => c.UserId == session.User!.Id);
    }

    [Fact]
    public async Task Guard_notice_is_reported_once_per_revision_and_not_shown_once_dismissed()
    {
        var (api, session) = await SignedInClient("heidi@example.test");
        var notice = new { email = "heidi@example.test", title = "Account check", reason = "Two accounts", correction = "Keep one", emailHint = "h***@example.test" };
        await Post("/test/guard-notice", notice);
        var now = DateTimeOffset.UtcNow;
        using var communications = new CommunicationsSession(() => session.User!.Id, (revision, ct) =>
            api.PostDashboardActionAsync("get_communications", new { known_revision = revision, include_current = true }, ct, null), () => now);
        var presenter = new GuardNoticePresenter((id, revision, ct) =>
            api.PostDashboardActionAsync("present_guard_notice", new { notice_id = id, content_revision = revision }, ct, null));
        var changed = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        communications.Changed += envelope => changed.TrySetResult(envelope);

        // The dashboard's hint brings the envelope.
        var dashboard = await api.PostDashboardActionAsync("get_dashboard", new { include_communications = true }, CancellationToken.None, null);
        communications.Observe(dashboard.GetProperty("communications"));
        var envelope = await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var shown = await presenter.PresentAsync(envelope);
        Assert.Equal("Account check", shown!.Value.GetProperty("title").GetString());
        Assert.NotNull(await presenter.PresentAsync(envelope));
        // The same notice revised is reported again; once dismissed it is neither shown nor reported.
        await Post("/test/guard-notice", notice with { reason = "Two accounts, one device" });
        // The session takes its time from this variable. Advancing it lets the refresh see two
        // seconds pass.
        now += TimeSpan.FromSeconds(2);
        var revised = await communications.RefreshAsync(force: true);
        Assert.NotNull(await presenter.PresentAsync(revised));
        GuardNoticePresenter.Dismiss(shown.Value.GetProperty("id").GetString()!);
        Assert.Null(await presenter.PresentAsync(revised));

        var presented = JsonDocument.Parse(await _backend.Http.GetStringAsync("/test/presented")).RootElement.EnumerateArray()
            .Select(p => p.GetProperty("revision").GetString()).ToArray();
        // There are three presentations: twice of the first revision and once of the revised one.
        // Only two reports are expected, one per revision, and both must differ.
        Assert.Equal(2, presented.Distinct().Count());
        Assert.Equal(2, presented.Length);
    }

    [Fact]
    public async Task Desktop_config_is_synced_cached_and_seeded_into_the_policies()
    {
        var (_, session) = await SignedInClient("erin@example.test");
        // The values are chosen to be cleaned up. The padded and duplicated app name must come out
        // as one trimmed entry, and the negative hold as no value.
        await Post("/test/config", new
        {
            video = new { bits_per_pixel_per_second = 0.12, min_mbps = 2.0, max_mbps = 6.0 },
            feature_flags = new { system_audio = true, capture_recovery = new { denied_hold_seconds = -5 } },
            upload_policy = new { },
            masking = new { mode = "strict", blocked_apps = new[] { " secret.exe ", "secret.exe" } },
            telemetry = new { level = "verbose" },
            logging_enabled = true,
        });
        await Post("/test/recording-pause", new { paused = true, pauseId = 7 });
        var cachePath = Path.Combine(_dir, "desktop_config.json");
        var sync = new DesktopSyncClient(_ => Task.FromResult(session.AccessToken), () => session.User!.Id, () => null, new DesktopConfigCache(cachePath),
            (_, _, _) => Task.FromResult(false));
        RecordingPause.Initialize(() => session.User!.Id, Path.Combine(_dir, "recording_pause.json"));

        var snapshot = await sync.SyncOnceAsync(CancellationToken.None);

        Assert.Equal(DesktopSyncStatuses.Synced, snapshot.Status);
        Assert.Equal(2, snapshot.ConfigVersion);
        Assert.Equal(2, new DesktopConfigCache(cachePath).Load()!.ConfigVersion);
        Assert.True(DesktopFeatureFlags.Seeded.SystemAudio);
        Assert.Null(DesktopFeatureFlags.Seeded.CaptureRecovery!.DeniedHoldSeconds);
        Assert.Equal(new[] { "secret.exe" }, DesktopMaskingPolicy.Seeded.BlockedApps);
        Assert.Equal((true, SystemAudio.SystemAudioPolicy.SourceServed), SystemAudio.SystemAudioPolicy.SnapshotForOpen());
        Assert.True(RecordingPause.IsPaused);
        Assert.Equal(7, RecordingPause.PauseId);
        SystemAudio.SystemAudioPolicy.Apply(null);

        // A config that fails validation is neither applied nor cached, and the applied version stays the one synced.
        await Post("/test/config", new { upload_policy = (object?)null, masking = new { mode = "default" }, telemetry = new { level = "standard" } });
        var refused = await sync.SyncOnceAsync(CancellationToken.None);
        Assert.Equal(DesktopSyncStatuses.Error, refused.Status);
        Assert.Equal(2, refused.ConfigVersion);
        Assert.Equal(2, new DesktopConfigCache(cachePath).Load()!.ConfigVersion);
    }

    [Fact]
    public async Task Sync_of_a_banned_device_is_access_denied_keeps_the_applied_config_and_registers_again()
    {
        var (api, session) = await SignedInClient("grace@example.test");
        DeviceIdentity.DeviceIdentityRuntime.Configure(AppConfig.DeviceIdentity, (_, _, _, _) => { });
        var device = await api.RegisterDeviceAsync("hw-grace", "windows", "model", "os", "host", null, session.User!.Id!, null, null, null, null);
        var reregistered = new List<(string Code, string Operation)>();
        // The callback records every reregistration request and reports success.
        var sync = new DesktopSyncClient(_ => Task.FromResult(session.AccessToken), () => session.User!.Id, () => device.DeviceId,
            new DesktopConfigCache(Path.Combine(_dir, "desktop_config.json")), (code, operation, _) =>
            {
                reregistered.Add((code, operation));
                return Task.FromResult(true);
            });
        var synced = await sync.SyncOnceAsync(CancellationToken.None);
        await Post("/test/ban-device", new { hardware = "hw-grace" });

        var denied = await sync.SyncOnceAsync(CancellationToken.None);

        Assert.Equal(DesktopSyncStatuses.AccessDenied, denied.Status);
        Assert.Equal("device_banned", denied.LastError);
        Assert.Equal(synced.ConfigVersion, denied.ConfigVersion);
        // Exactly one reregistration is expected, carrying the ban code and the operation that hit
        // it.
        Assert.Equal(new[] { ("device_banned", "sync") }, reregistered);
    }

    [Fact]
    public async Task Signed_device_registration_sends_the_body_its_proof_signs()
    {
        var (api, session) = await SignedInClient("frank@example.test");
        DeviceIdentity.DeviceIdentityRuntime.Configure(AppConfig.DeviceIdentity, (_, _, _, _) => { });
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = new DeviceIdentity.DeviceKey.Snapshot(DeviceIdentity.DeviceKey.Rung.SoftwareEcdsaP256, null!, ecdsa, ecdsa.ExportSubjectPublicKeyInfo());
        // The key ladder finds no key here (no CNG): a software identity stands where it would publish one.
        var current = typeof(DeviceIdentity.DeviceKey).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static)!;
        current.SetValue(null, key);
        try
        {
            var result = await api.RegisterDeviceAsync("hw-frank", "windows", "model", "os", "host", null, session.User!.Id!,
                key.PublicKeyBase64, key.AttestationKind, null, null);

            // The backend enrols the key only when the body names it and the proof verifies over the bytes it got.
            Assert.True(result.Signed);
            Assert.Equal("enrolled", result.KeyStatus);
        }
        finally
        {
            current.SetValue(null, null);
        }
    }

    [Fact]
    public async Task Version_floor_from_the_check_makes_the_update_required()
    {
        await Post("/test/version-floor", new { minVersion = "99.0.0" });
        var enteredBelowFloor = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var host = new AppUpdateHost(() => { enteredBelowFloor.TrySetResult(); return Task.CompletedTask; }, () => { },
            (_, _) => Task.FromResult(false), () => { }, _ => Task.CompletedTask, () => false, _ => { }, () => { }) { IsShuttingDown = true };
        using var service = AppUpdates.Create(host);

        var (status, error) = await APIClient.CheckVersionResultAsync();

        Assert.Equal(UpdateCheckStatus.UpdateRequired, status);
        Assert.Null(error);
        Assert.True(AppUpdates.IsBelowFloor);
        Assert.Equal("99.0.0", service.Floor.MinVersion);
        await enteredBelowFloor.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Dns_fallback_uses_the_last_good_address_then_dns_over_https()
    {
        TestEnvironment.PointDohAt(_backend.BaseUrl);
        try
        {
            await Post("/test/dns", new { name = "feed.torvotec.test", address = "127.0.0.1" });
            var localDnsUp = true;
            var resolver = new DnsFallbackResolver(new DnsLastGoodCache(), host => host.EndsWith(".torvotec.test"),
                (host, ct) => localDnsUp ? ResilientDns.ResolveAsync("127.0.0.1", ct) : throw new SocketException((int)SocketError.HostNotFound),
                ResilientDns.ConnectAsync, (host, port, ct) => throw new InvalidOperationException("not a platform host"), ResilientDns.DohFetchAsync);
            var port = _backend.BaseUrl.Port;

            await Answers(await resolver.GetConnectionAsync("api.torvotec.test", port, CancellationToken.None));
            localDnsUp = false;
            // The host that connected before connects again on its last-good address.
            await Answers(await resolver.GetConnectionAsync("api.torvotec.test", port, CancellationToken.None));
            // A host never seen is found over DNS over HTTPS.
            await Answers(await resolver.GetConnectionAsync("feed.torvotec.test", port, CancellationToken.None));
            // Neither way knows this one: the local resolver's own error comes back.
            await Assert.ThrowsAsync<SocketException>(async () => await resolver.GetConnectionAsync("gone.torvotec.test", port, CancellationToken.None));
        }
        finally
        {
            // DoH is pointed back at loopback port 9, the discard port. This keeps later lookups
            // away from this test's backend once it is disposed.
            TestEnvironment.PointDohAt(new Uri("http://127.0.0.1:9"));
        }
    }

    private static async Task Answers(Stream connection)
    {
        await using var stream = connection;
        // "Connection: close" asks the server to end the exchange after one response.
        await stream.WriteAsync("GET /nothing HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n"u8.ToArray());
        // Twelve bytes are "HTTP/1.1 " (9) plus a three-digit status.
        var buffer = new byte[12];
        await stream.ReadExactlyAsync(buffer);
        Assert.StartsWith("HTTP/1.1 ", Encoding.ASCII.GetString(buffer));
    }

    [Fact]
    public async Task Crash_recorded_by_the_run_state_tracker_is_reported_on_the_next_start()
    {
        var events = await TelemetryCapture.EventsOf(() =>
        {
            IxvetoRunStateTracker.MarkStarted(["--background"]);
            IxvetoLog.App("prior run line");
            IxvetoRunStateTracker.MarkMilestone("recording");
            IxvetoRunStateTracker.MarkFatal("unhandled_exception", new InvalidOperationException("boom"));
            // A restart within a minute of the prior run's last beat: this run's own lines are no breadcrumbs of it.
            Thread.Sleep(20);
            var thisRunStartedAt = DateTimeOffset.Now;
            Thread.Sleep(20);
            IxvetoLog.App("this run line");

            PostCrashReporter.ReportPreviousCrashIfAny(thisRunStartedAt);
            return Task.CompletedTask;
        });
        var crash = events.Single(e => e.GetProperty("name").GetString() == "app.crashed");
        Assert.Equal("unhandled_exception", crash.GetProperty("attrs").GetProperty("crash_kind").GetString());
        Assert.Equal("System.InvalidOperationException", crash.GetProperty("attrs").GetProperty("exception_type").GetString());
        Assert.Equal("recording", crash.GetProperty("attrs").GetProperty("milestone").GetString());
        var breadcrumbs = crash.GetProperty("attrs").GetProperty("breadcrumbs").GetString();
        Assert.Contains("prior run line", breadcrumbs);
        Assert.DoesNotContain("this run line", breadcrumbs);
    }
}
