using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClientTelemetry;
using NuGet.Versioning;

namespace DesktopUpdates;

/// <summary>
/// What this install has staged and handed to Velopack. Velopack consumes the staged package
/// before we exit, so by the next launch this file is the only record of the last attempt.
///
/// The next launch reconciles it: if the running version is the target, the update is reported
/// as applied and the record is deleted; if the target was handed off and never arrived, the
/// attempt is reported as not applied, and `reported_handoffs` catches up to `handoffs` so the
/// same handoff is not reported twice.
/// </summary>
internal sealed class UpdateRecord
{
    private const string FileName = "update-state.json";

    /// <summary>
    /// The failure reason reported when a handed-off version never arrived.
    /// </summary>
    private const string NotApplied = "not_applied";

    private readonly string _filePath;

    private readonly string _appVersion;

    private readonly UpdateLog _log;

    /// <summary>
    /// How long a quit-triggered handoff is given to complete before a launch treats it as failed.
    /// </summary>
    private static readonly TimeSpan QuitApplyWindow = TimeSpan.FromMinutes(2);

    private static readonly object Sync = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    internal UpdateRecord(string localDataFolder, string appVersion, UpdateLog log)
    {
        _filePath = Path.Combine(localDataFolder, FileName);
        _appVersion = appVersion;
        _log = log;
    }

    /// <summary>
    /// Notes that a package for <paramref name="version"/> has landed. A version found already
    /// staged only fills a missing stage time; a fresh download (<paramref name="replaceable"/>)
    /// replaces the recorded one, since it landed now.
    /// </summary>
    public void NoteStaged(string version, UpdateTrigger trigger, bool replaceable)
    {
        Change(entry =>
        {
            // Restaging the same version keeps the existing handoff counts.
            if (entry != null && entry.ToVersion == version)
            {
                if (entry.StagedAt.HasValue && !replaceable)
                {
                    return null;
                }

                return entry with { StagedAt = DateTimeOffset.UtcNow, StagedTrigger = WireEnums.ToWire(trigger) };
            }

            // A different target replaces the record outright, resetting handoff and report
            // counts.
            return new Entry
            {
                ToVersion = version,
                FromVersion = _appVersion,
                StagedAt = DateTimeOffset.UtcNow,
                StagedTrigger = WireEnums.ToWire(trigger),
            };
        });
    }

    /// <summary>
    /// Notes a handoff to Velopack. Never cleared here; the next launch reconciles it.
    /// </summary>
    public void NoteHandoff(string version, UpdateTrigger trigger)
    {
        Change(entry =>
        {
            // A handoff for a version other than the recorded one starts a fresh record, so its
            // count begins at one.
            var current = entry != null && entry.ToVersion == version
                ? entry
                : new Entry { ToVersion = version, FromVersion = _appVersion };
            return current with
            {
                HandedAt = DateTimeOffset.UtcNow,
                ApplyTrigger = WireEnums.ToWire(trigger),
                Handoffs = current.Handoffs + 1,
            };
        });
    }

    /// <summary>
    /// How long to wait before handing <paramref name="version"/> off again. Zero when there is no
    /// earlier handoff of that version.
    /// </summary>
    public TimeSpan ApplyBackoffRemaining(string version, bool urgent)
    {
        var entry = Read();
        if (entry == null || entry.ToVersion != version || entry.Handoffs <= 0 || entry.HandedAt is not { } handedAt)
        {
            return TimeSpan.Zero;
        }

        // Backoff is measured from the last handoff; the step comes from the handoff count, and a
        // passed deadline gives zero rather than a negative span.
        var remaining = handedAt + UpdateService.HandoffRetryStep(entry.Handoffs, urgent) - DateTimeOffset.UtcNow;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// Reconciles the record against the version this launch is running.
    /// </summary>
    public void ReportLaunch(string priorVersion, string priorExitReason)
    {
        try
        {
            var running = _appVersion;
            var entry = Read();

            // A changed version since the last run counts as applied even with no record or a
            // record for another target; ours only decides whether the trigger and wait time are
            // attached.
            if (!string.IsNullOrEmpty(priorVersion) && priorVersion != running)
            {
                var ours = entry != null && SameRelease(entry.ToVersion, running);
                // Wait is whole seconds from landing to the last handoff, e.g. staged 10:00:00 and
                // handed 10:03:30 gives 210; left null when either time is missing or the handoff
                // predates the stage.
                long? waitedSeconds = ours && entry!.StagedAt is { } stagedAt && entry.HandedAt is { } handedAt && handedAt >= stagedAt
                    ? (long)(handedAt - stagedAt).TotalSeconds
                    : null;

                Count.Upgrade(UpdateOutcome.Ok, 1);
                Telemetry.Emit(Ev.UpdateApplied(running, priorVersion, ours ? TriggerOf(entry!.ApplyTrigger) : null, waitedSeconds));
                _log.Update($"update applied from={priorVersion} to={running} trigger={(ours ? entry!.ApplyTrigger ?? "-" : "-")} waited_s={waitedSeconds?.ToString() ?? "-"}");
                Delete();
                return;
            }

            if (entry == null)
            {
                return;
            }

            // A target that is not newer than the running build, or shares its major.minor.patch,
            // can never arrive as an upgrade, so the record is dropped; an unparseable target also
            // fails IsNewer and is dropped.
            if (!IsNewer(entry.ToVersion, running) || SameRelease(entry.ToVersion, running))
            {
                Delete();
                return;
            }

            var quit = WireEnums.ToWire(UpdateTrigger.Quit);
            // A quit handoff may still be installing when the user relaunches, so within the
            // two-minute window the attempt is neither reported nor cleared; the next launch after
            // the window judges it.
            if (entry.ApplyTrigger == quit && entry.HandedAt is { } quitHandedAt && DateTimeOffset.UtcNow - quitHandedAt < QuitApplyWindow)
            {
                return;
            }

            // Reports only handoffs not yet reported, and only when the prior run exited for an
            // update restart or the last handoff came from quit; a plain crash or close after a
            // non-quit handoff says nothing.
            if (entry.Handoffs <= entry.ReportedHandoffs || (priorExitReason != "update_restart" && entry.ApplyTrigger != quit))
            {
                return;
            }

            Count.Upgrade(UpdateOutcome.Fail, 1);
            var message = $"update not applied version={entry.ToVersion} running={running} trigger={entry.ApplyTrigger ?? "-"} handoffs={entry.Handoffs}";
            // Every not-applied attempt is counted, but only attempts ReportsAttempt selects go to
            // telemetry; the rest are logged locally.
            if (UpdateService.ReportsAttempt(entry.Handoffs))
            {
                Telemetry.Emit(Ev.UpdateFailed(
                    UpdateStage.Apply,
                    NotApplied,
                    "Update.exe did not install v" + entry.ToVersion + "; this run is still v" + running,
                    TriggerOf(entry.ApplyTrigger),
                    entry.Handoffs,
                    null));
                _log.Update(message);
            }
            else
            {
                _log.LocalOnly(message);
            }

            // Catches reported_handoffs up to handoffs so this attempt is not reported again; the
            // version check leaves the file alone if another write retargeted it meanwhile.
            Change(e => e != null && e.ToVersion == entry.ToVersion ? e with { ReportedHandoffs = e.Handoffs } : null);
        }
        catch (Exception ex)
        {
            _log.LocalOnly("update record launch report failed: " + _log.ExceptionSummary(ex));
        }
    }

    internal Entry? Read()
    {
        lock (Sync)
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return null;
                }

                var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(_filePath), JsonOptions);
                // A file with no target is treated as absent, so callers never see an entry with
                // an empty ToVersion.
                return string.IsNullOrEmpty(entry?.ToVersion) ? null : entry;
            }
            catch (Exception ex)
            {
                _log.LocalOnly("update record read failed: " + _log.ExceptionSummary(ex));
                return null;
            }
        }
    }

    /// <summary>
    /// Applies <paramref name="change"/> to the current record and writes the result; a null
    /// result leaves the file as it is.
    /// </summary>
    private void Change(Func<Entry?, Entry?> change)
    {
        // Read takes the same lock again, which works because Monitor locks are reentrant on one
        // thread.
        lock (Sync)
        {
            try
            {
                var updated = change(Read());
                if (updated == null)
                {
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                // Writing to a side file and moving it over the real one means a crash mid-write
                // leaves the previous record intact rather than a truncated file.
                var tempPath = _filePath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(updated, JsonOptions));
                File.Move(tempPath, _filePath, true);
            }
            catch (Exception ex)
            {
                _log.LocalOnly("update record write failed: " + _log.ExceptionSummary(ex));
            }
        }
    }

    private void Delete()
    {
        lock (Sync)
        {
            try
            {
                File.Delete(_filePath);
            }
            catch (Exception ex)
            {
                _log.LocalOnly("update record delete failed: " + _log.ExceptionSummary(ex));
            }
        }
    }

    internal static bool IsNewer(string candidate, string current)
    {
        // Either version failing to parse yields false.
        return SemanticVersion.TryParse(candidate, out var candidateVersion)
            && SemanticVersion.TryParse(current, out var currentVersion)
            && candidateVersion > currentVersion;
    }

    internal static bool SameRelease(string feedVersion, string appVersion)
    {
        // Prerelease and metadata are ignored, so 2.1.0-beta and 2.1.0 count as the same release.
        return SemanticVersion.TryParse(feedVersion, out var feed)
            && SemanticVersion.TryParse(appVersion, out var app)
            && feed.Major == app.Major
            && feed.Minor == app.Minor
            && feed.Patch == app.Patch;
    }

    /// <summary>
    /// Unknown or missing wire values give null rather than failing.
    /// </summary>
    private static UpdateTrigger? TriggerOf(string? wire)
    {
        return wire switch
        {
            "heartbeat" => UpdateTrigger.Heartbeat,
            "required" => UpdateTrigger.Required,
            "user" => UpdateTrigger.User,
            "launch" => UpdateTrigger.Launch,
            "quit" => UpdateTrigger.Quit,
            "staged" => UpdateTrigger.Staged,
            _ => null,
        };
    }

    /// <summary>
    /// The shape of the file: the record of one attempted upgrade. All fields but the target are
    /// optional so an older or partial file still deserializes.
    /// </summary>
    internal sealed record Entry
    {
        /// <summary>
        /// The version handed to Velopack.
        /// </summary>
        [JsonPropertyName("to_version")]
        public string ToVersion { get; init; } = "";

        /// <summary>
        /// The version running when the record was first written.
        /// </summary>
        [JsonPropertyName("from_version")]
        public string? FromVersion { get; init; }

        /// <summary>
        /// When the package landed. Null until it has.
        /// </summary>
        [JsonPropertyName("staged_at")]
        public DateTimeOffset? StagedAt { get; init; }

        /// <summary>
        /// Which pass staged this package. Wire value of UpdateTrigger.
        /// </summary>
        [JsonPropertyName("staged_trigger")]
        public string? StagedTrigger { get; init; }

        /// <summary>
        /// When the last hand-off was made. Null until one is.
        /// </summary>
        [JsonPropertyName("handed_at")]
        public DateTimeOffset? HandedAt { get; init; }

        /// <summary>
        /// Which trigger made the last hand-off. Wire value of UpdateTrigger.
        /// </summary>
        [JsonPropertyName("apply_trigger")]
        public string? ApplyTrigger { get; init; }

        /// <summary>
        /// The hand-offs made for this target.
        /// </summary>
        [JsonPropertyName("handoffs")]
        public int Handoffs { get; init; }

        /// <summary>
        /// How many of the hand-offs ReportLaunch has already reported as not applied.
        /// </summary>
        [JsonPropertyName("reported_handoffs")]
        public int ReportedHandoffs { get; init; }
    }
}
