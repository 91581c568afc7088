using DesktopUpdates;
using TorvoTec.Auth;
using TorvoTec.Diagnostics;

namespace TorvoTec.Update;

/// <summary>
/// The app's side of an install for <see cref="AppUpdates.Create"/>: the auth and run-state parts come
/// from their owners here; the recording, upload, window and helper actions are handed in by the App
/// that owns them.
/// </summary>
internal sealed class AppUpdateHost(
    Func<Task> enterBelowFloor,
    Action exitBelowFloor,
    Func<bool, CancellationToken, Task<bool>> endRecordingForInstall,
    Action resumeRecording,
    Func<TimeSpan, Task> drainUploads,
    Func<bool> windowInFront,
    Action<string> stopHelperProcesses,
    Action closeWindow) : IUpdateHost
{
    private volatile bool _shuttingDown;

    /// <summary>Set by the App once its close has begun: no install decision or hand-off after it.</summary>
    public bool IsShuttingDown
    {
        get => _shuttingDown;
        set => _shuttingDown = value;
    }

    public bool SignInInFlight => AuthManager.Instance.State is AuthState.SigningIn or AuthState.Restoring;
    public bool WindowInFront => windowInFront();

    public Task EnterBelowFloorAsync() => enterBelowFloor();
    public void ExitBelowFloor() => exitBelowFloor();
    public Task<bool> EndRecordingForInstallAsync(bool immediate, CancellationToken ct) => endRecordingForInstall(immediate, ct);
    public void ResumeRecordingAfterAbortedInstall() => resumeRecording();
    public Task DrainUploadsAsync(TimeSpan budget) => drainUploads(budget);
    public void MarkCleanExitForInstall(string exitReason) => IxvetoRunStateTracker.MarkCleanShutdown(exitReason);
    public void MarkExitAborted(string source, Exception cause) => IxvetoRunStateTracker.MarkExitAborted(source, cause);
    public void StopHelperProcessesForInstall(string reason) => stopHelperProcesses(reason);
    public void CloseWindowForInstall() => closeWindow();
}
