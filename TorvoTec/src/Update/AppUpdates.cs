using System;
using System.IO;
using System.Net.Http;
using DesktopUpdates;
using TorvoTec.Auth;
using TorvoTec.Net;

namespace TorvoTec.Update;

/// <summary>
/// The app's composition of the shared DesktopUpdates engine: its feed and
/// data folder, its version check, its resilient transport and its log sinks.
/// </summary>
internal static class AppUpdates
{
    // One process-wide service, so Heard() reaches its floor from every
    // caller.
    private static volatile UpdateService? _service;

    /// <summary>
    /// A new options object is built on each access, so configuration changes are picked up and no
    /// shared instance is mutated.
    /// </summary>
    private static UpdateOptions Options => new()
    {
        AppVersion = AppConfig.AppVersion,
        FeedUrl = AppConfig.UpdateFeedUrl,
        LocalDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppConfig.LocalDataFolderName),
        CheckVersionAsync = APIClient.CheckVersionResultAsync,
        CreateHttpHandler = ResilientDns.CreateHandler,
        RegisterFeedHost = ResilientDns.RegisterEndpointHost,
        Log = (message, member, file, line) => IxvetoLog.Update(message, member, file, line),
        LocalLog = (message, member, file, line) => IxvetoLog.LocalOnly("update", message, member, file, line),
        ExceptionSummary = IxvetoLog.ExceptionSummary,
    };

    /// <summary>
    /// The most recently created service replaces any earlier one, so Heard and IsBelowFloor follow
    /// the latest service.
    /// </summary>
    public static UpdateService Create(IUpdateHost host) => _service = new UpdateService(Options, host);

    /// <summary>
    /// This is static and does not need a service, so it can run before Create.
    /// </summary>
    public static void ReportPreviousRun(string? priorVersion, string? priorExitReason) =>
        UpdateService.ReportPreviousRun(Options, priorVersion, priorExitReason);

    /// <summary>Passes a backend response to the version floor of the current service,
    /// if one has been created.</summary>
    public static void Heard(string operation, string? responseBody) => _service?.Floor.Heard(operation, responseBody);

    /// <summary>
    /// Before any service exists, this reports not below the floor.
    /// </summary>
    public static bool IsBelowFloor => _service?.Floor.IsBelowFloor ?? false;

    /// <summary>The machine woke: the current service's pass contacts the feed again.</summary>
    public static void NotifyWake() => _service?.NotifyWake();
}
