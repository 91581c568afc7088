using TorvoTec.Auth;
using TorvoTec.CoreBridge;
using TorvoTec.Input.Uia;

namespace TorvoTec;

// The App's recording side: the controller it creates and drives, and the UIA probe helper.
public partial class App
{
    private RecordingController? _recording;
    private UiaProbeSupervisor? _uia;

    internal bool RecordingPausedByUser => _recording?.UserPaused ?? false;

    internal CoreBridgeRecordingState RecordingState() => _recording?.Snapshot ?? new CoreBridgeRecordingState();

    internal CoreBridgeMaskingState MaskingState() => _recording?.MaskingSnapshot ?? new CoreBridgeMaskingState();

    internal CoreBridgeDiskState DiskState() => _recording?.DiskSnapshot ?? new CoreBridgeDiskState();

    internal void ToggleRecording() => _ = _recording?.SetUserPausedAsync(!RecordingPausedByUser);

    private void StartServices()
    {
        _uia = new UiaProbeSupervisor();
        _recording = new RecordingController(_storage, () => AuthManager.Instance.IsSignedIn) { Uploads = _uploads };
        _recording.Changed += OnStateChanged;
        _recording.StartListening(() => AuthManager.Instance.Session?.UserId, _uia);
    }

    private (string? Directory, int? Index) ActiveSegment() => _recording?.ActiveSegment ?? (null, null);

    private void OnAuthChanged(AuthState state) => _ = _recording?.OnAuthChangedAsync(state);

    private Task EnterBelowFloorAsync() => _recording?.StopAsync("force_update") ?? Task.CompletedTask;

    private void ExitBelowFloor() => _ = _recording?.EvaluateAsync("floor_cleared");

    private Task<bool> EndRecordingForInstallAsync(bool immediate, CancellationToken ct) =>
        _recording?.EndForInstallAsync(immediate, ct) ?? Task.FromResult(true);

    private void ResumeRecordingAfterAbortedInstall() => _recording?.ResumeAfterAbortedInstall();

    private void StopHelperProcessesForInstall(string reason) => _uia?.Dispose();

    private void StopRecordingForExit() => _recording?.Dispose();
}
