using ClientTelemetry;
using TorvoTec.Hardware;
using TorvoTec.RecorderCore.Segments;
using TorvoTec.Storage;
using TorvoTec.Sync;
using TorvoTec.Tests.Support;
using TorvoTec.Update;

namespace TorvoTec.Tests.App;

public sealed class RecordingControllerTests : IDisposable
{
    private readonly StorageManager _storage = new();
    private readonly List<TimeSpan> _delays = new();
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

    private RecordingController Controller(bool signedIn = true, long freeBytes = long.MaxValue) =>
        new(_storage, () => signedIn, () => freeBytes, async (delay, ct) =>
        {
            lock (_delays) _delays.Add(delay);
            await _retry.WaitAsync(ct);
        });

    private async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public async Task Refuses_to_start_while_signed_out_paused_or_low_on_disk()
    {
        using var signedOut = Controller(signedIn: false);
        await signedOut.EvaluateAsync("test");
        Assert.Equal((SessionState.Idle, SessionEndReason.Policy), (signedOut.State, TelemetryMap.SessionEndReasonFor(signedOut.Reason)));

        using var lowDisk = Controller(freeBytes: 1_000);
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
    public async Task Parks_while_a_privacy_context_holds_and_starts_again_after()
    {
        using var controller = Controller();
        controller.Privacy.ApplyPolicy(new DesktopMaskingPolicy { BlockedApps = ["secret"] });
        controller.Privacy.Prime(new ForegroundWindowInfo("notepad.exe", "Notepad", "notes", null, 0), isSecureFieldFocused: false);

        controller.Privacy.UpdateForeground(new ForegroundWindowInfo("secret.exe", "Secret", "main", null, 0));
        await Until(() => controller.State == SessionState.PrivacyPaused);
        await controller.EvaluateAsync("test");
        Assert.Equal((SessionState.PrivacyPaused, SessionEndReason.Privacy), (controller.State, TelemetryMap.SessionEndReasonFor(controller.Reason)));
        Assert.Empty(Directory.GetDirectories(_storage.RecordingsDirectory()));

        controller.Privacy.UpdateForeground(new ForegroundWindowInfo("notepad.exe", "Notepad", "notes", null, 0));
        // The start is tried again (and here ends at the capture).
        await Until(() => controller.Reason == "capture_failure");
        Assert.Single(Directory.GetDirectories(_storage.RecordingsDirectory()));
    }
}
