using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace DesktopUpdates;

/// <summary>
/// Everything the update flow needs from its host.
/// </summary>
/// <remarks>
/// The feed is skipped with a reason (<see cref="FeedDisabledReason"/>) when <see cref="FeedEnabled"/> is false.
/// </remarks>
public sealed class UpdateOptions
{
    /// <summary>The running version.</summary>
    public required string AppVersion { get; init; }

    /// <summary>
    /// Velopack feed root. Null opts out of the feed.
    /// </summary>
    public string? FeedUrl { get; init; }

    /// <summary>Whether the feed is used at all.</summary>
    public bool FeedEnabled { get; init; } = true;

    /// <summary>Why the feed was skipped when <see cref="FeedEnabled"/> is false.</summary>
    public string FeedDisabledReason { get; init; } = "disabled";

    /// <summary>App-owned data directory.</summary>
    public required string LocalDataFolder { get; init; }

    /// <summary>App-API version probe.</summary>
    public required Func<Task<(UpdateCheckStatus Status, string? Error)>> CheckVersionAsync { get; init; }

    /// <summary>
    /// Makes a fresh handler per use.
    /// </summary>
    public required Func<HttpMessageHandler> CreateHttpHandler { get; init; }

    /// <summary>Tells the host about the feed's host. Null when there is nothing to register with.</summary>
    public Action<string>? RegisterFeedHost { get; init; }

    /// <summary>Update-flow log.</summary>
    public required UpdateLogSink Log { get; init; }

    /// <summary>Local-only log, with the same source parameters as <see cref="Log"/>.</summary>
    public required UpdateLogSink LocalLog { get; init; }

    /// <summary>
    /// Host-safe summary for exceptions.
    /// </summary>
    /// <remarks>The update flow routes exceptions through this before they are logged.</remarks>
    public required Func<Exception, string> ExceptionSummary { get; init; }
}
