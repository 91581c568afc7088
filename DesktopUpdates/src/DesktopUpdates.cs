/*
 * Declares the contract through which the update code queries host state (shutdown, sign-in,
 * window focus) and asks the host to pause, drain and close for an install, plus the three-way
 * check result and a log callback that receives a message with its caller member, file and line.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using ClientTelemetry;
using NuGet.Versioning;
using Velopack;
using Velopack.Sources;

namespace DesktopUpdates;

public interface IUpdateHost
{
    bool IsShuttingDown { get; }
    bool SignInInFlight { get; }
    bool WindowInFront { get; }

    Task EnterBelowFloorAsync();
    void ExitBelowFloor();
    Task<bool> EndRecordingForInstallAsync(bool immediate, CancellationToken ct);
    void ResumeRecordingAfterAbortedInstall();
    Task DrainUploadsAsync(TimeSpan budget);
    void MarkCleanExitForInstall(string exitReason);
    void MarkExitAborted(string source, Exception cause);
    void StopHelperProcessesForInstall(string reason);
    void CloseWindowForInstall();
}

public enum UpdateCheckStatus { UpToDate, UpdateRequired, Error }
public delegate void UpdateLogSink(string message, string memberName, string filePath, int lineNumber);
