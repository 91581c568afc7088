using System.Diagnostics;
using ClientTelemetry;
using TorvoTec.Input;
using TorvoTec.Hardware;
using TorvoTec.RecorderCore.Segments;
using TorvoTec.Settings;
using TorvoTec.Storage;
using TorvoTec.Sync;
using TorvoTec.Tests.Support;
using TorvoTec.Update;

namespace TorvoTec.Tests.App;

public sealed class RecordingControllerTests : IDisposable
{
    private readonly StorageManager _storage = new();
    private readonly List<TimeSpan> _delays = new();
    private readonly List<CancellationToken> _waits = new();
    private readonly SemaphoreSlim _retry = new(0);

    public RecordingControllerTests()
    {
        foreach (var dir in Directory.GetDirectories(_storage.RecordingsDirectory())) Directory.Delete(dir, recursive: true);
        // A fresh update routine: no version floor heard in this process.
        AppUpdates.Create(new AppUpdateHost(() => Task.CompletedTask, () => { }, (_, _) => Task.FromResult(true), () => { },
            _ => Task.CompletedTask, () => false, _ => { }, () => { }) { IsShuttingDown = true });
        RecordingPause.Initialize(() => "user-1", Path.Combine(TempDir.New(), "recording_pause.json"));
    }

    public void Dispose() => RecordingPause.OnAccountChanged();

    private RecordingController Controller(bool signedIn = true, Func<long>? freeBytes = null) =>
        new(_storage, () => signedIn, freeBytes ?? (() => long.MaxValue), async (delay, ct) =>
        {
            lock (_delays)
            {
                _delays.Add(delay);
                _waits.Add(ct);
            }
            await _retry.WaitAsync(ct);
        });

    private async Task Until(Func<bool> condition, int seconds = 5)
    {
        for (var i = 0; i < seconds * 40 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public async Task Refuses_to_start_while_signed_out_paused_or_low_on_disk()
    {
        using var signedOut = Controller(signedIn: false);
        await signedOut.EvaluateAsync("test");
        Assert.Equal((SessionState.Idle, SessionEndReason.Policy), (signedOut.State, TelemetryMap.SessionEndReasonFor(signedOut.Reason)));

        using var lowDisk = Controller(freeBytes: () => 1_000);
        await lowDisk.EvaluateAsync("test");
        Assert.Equal((SessionState.LowDisk, SessionEndReason.LowDisk), (lowDisk.State, TelemetryMap.SessionEndReasonFor(lowDisk.Reason)));

        RecordingPause.ApplyUploadRefusal("user-1");
        using var paused = Controller();
        await paused.EvaluateAsync("test");
        Assert.Equal((SessionState.Paused, "recording_paused", SessionEndReason.Policy), (paused.State, paused.Reason, TelemetryMap.SessionEndReasonFor(paused.Reason)));
        // None of them opened a session.
        Assert.Empty(Directory.GetDirectories(_storage.RecordingsDirectory()));
    }

    [Fact]
    public async Task Failed_capture_start_follows_the_retry_ladder_and_its_segment_is_quarantined()
    {
        using var controller = Controller();
        await controller.EvaluateAsync("test");
        // Capture can't start here (no display stack): the segment opened for it ends without frames.
        var session = Directory.GetDirectories(_storage.RecordingsDirectory()).Single();
        await Until(() => _delays.Count == 1);
        for (var attempt = 2; attempt <= 4; attempt++)
        {
            _retry.Release();
            await Until(() => _delays.Count == attempt);
        }
        Assert.Equal(AppConfig.CaptureRetryDelaysSeconds.Take(4).Select(s => TimeSpan.FromSeconds(s)), _delays);
        Assert.Equal((SessionState.Idle, "capture_failure"), (controller.State, controller.Reason));

        var load = SegmentManifestStore.TryLoadDetailed(SegmentManifestStore.ManifestPath(session, 0));
        Assert.Equal(SegmentManifestState.Quarantined, load.Manifest!.State);
        Assert.Equal("zero_frames", load.Manifest.QuarantineReason);
        Assert.True(File.Exists(SegmentManifestStore.ManifestPath(session, 3)));
        Assert.Null(StorageManager.TryReadActiveSessionMarker(session));
        // The upload discovery finds it and leaves it alone.
        Assert.Equal(UploadEligibilityKind.Withheld, SegmentFate.UploadEligibilityFor(session, load, DateTime.UtcNow).Kind);
    }

    [Fact]
    public async Task A_start_blocked_by_low_disk_is_reported_once_per_block()
    {
        var free = 1_000L;
        var events = await TelemetryCapture.EventsOf(async () =>
        {
            using var controller = Controller(freeBytes: () => free);
            await controller.EvaluateAsync("test");
            await controller.EvaluateAsync("disk");
            // Space frees up and a start goes ahead (to end at the capture here); then it runs low again.
            free = long.MaxValue;
            await controller.EvaluateAsync("disk");
            free = 1_000;
            await controller.EvaluateAsync("disk");
            Assert.Equal(SessionState.LowDisk, controller.State);
        });
        Assert.Equal(2, events.Count(e => e.GetProperty("name").GetString() == "disk.low"));
    }

    [Fact]
    public async Task A_stop_or_a_new_start_ends_the_pending_capture_retry()
    {
        using var controller = Controller();
        await controller.EvaluateAsync("test");
        await Until(() => _waits.Count == 1);
        await controller.StopAsync("screen_lock");
        await controller.EvaluateAsync("test");
        await Until(() => _waits.Count == 2);
        await controller.EvaluateAsync("test");
        await Until(() => _waits.Count == 3);

        Assert.Equal(new[] { true, true, false }, _waits.Select(wait => wait.IsCancellationRequested));
    }

    [Fact]
    public async Task Parks_while_a_privacy_context_holds_and_starts_again_once_its_linger_passed()
    {
        using var controller = Controller();
        var changes = 0;
        controller.Changed += () => Interlocked.Increment(ref changes);
        var (notepad, secret) = (new ForegroundWindowInfo("notepad.exe", "Notepad", "notes", null, 0), new ForegroundWindowInfo("secret.exe", "Secret", "main", null, 0));
        controller.Privacy.ApplyPolicy(new DesktopMaskingPolicy { BlockedApps = ["secret"], PrivacyResumeLingerMs = 2500 });
        controller.Privacy.Prime(notepad, isSecureFieldFocused: false);

        controller.Privacy.UpdateForeground(secret);
        await Until(() => controller.State == SessionState.PrivacyPaused);
        await controller.EvaluateAsync("test");
        Assert.Equal((SessionState.PrivacyPaused, SessionEndReason.Privacy), (controller.State, TelemetryMap.SessionEndReasonFor(controller.Reason)));

        // The blocked window flickers: each privacy end waits out the linger, and a return within it keeps the session parked.
        for (var i = 0; i < 3; i++)
        {
            controller.Privacy.UpdateForeground(notepad);
            controller.Privacy.UpdateForeground(secret);
        }
        controller.Privacy.UpdateForeground(notepad);
        await Until(() => _delays.Count == 4);
        Assert.All(_delays, delay => Assert.Equal(TimeSpan.FromMilliseconds(2500), delay));
        Assert.Equal((SessionState.PrivacyPaused, 1), (controller.State, changes));
        Assert.Empty(Directory.GetDirectories(_storage.RecordingsDirectory()));

        // The last linger passes: the start is tried again (and here ends at the capture).
        _retry.Release();
        await Until(() => controller.Reason == "capture_failure");
        Assert.Single(Directory.GetDirectories(_storage.RecordingsDirectory()));
    }

    [Fact]
    public async Task A_listed_app_running_parks_the_start_and_keeps_the_session_parked_until_it_ends()
    {
        using var listed = Process.Start("sleep", "60");
        (UserSettings.Current.RecordingEnabled, UserSettings.Current.OnboardingCompleted) = (true, true);
        using var controller = Controller();
        var scans = 0;
        controller.Contention.Scanned += _ => Interlocked.Increment(ref scans);
        controller.Contention.ApplyPolicy(new DesktopMaskingPolicy { CaptureContention = [CaptureContentionMonitor.Digest("sleep.exe")!] });
        controller.Contention.Start();

        await controller.OnAuthChangedAsync(TorvoTec.Auth.AuthState.SignedIn);
        Assert.Equal((SessionState.PrivacyPaused, "privacy_mask"), (controller.State, controller.Reason));
        // A later scan still finds it: the session stays parked and no recording was started.
        await Until(() => scans >= 2, seconds: 15);
        Assert.Equal(SessionState.PrivacyPaused, controller.State);
        Assert.Empty(Directory.GetDirectories(_storage.RecordingsDirectory()));

        listed.Kill();
        await Until(() => _delays.Count == 1, seconds: 15);
        _retry.Release();
        await Until(() => controller.Reason == "capture_failure");
    }
}
