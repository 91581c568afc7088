using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using ClientTelemetry;
using TorvoTec.RecorderCore.Segments;
using TorvoTec.Storage;

namespace TorvoTec.Upload;

/// <summary>
/// Finds segments ready to upload and orders them. Every skip logs once per segment key and reason
/// and logs again only after that key is forgotten, so a segment that is retried each cycle does
/// not flood the log.
/// </summary>
internal sealed class UploadSegmentDiscovery
{
    private readonly StorageManager _storage;
    private readonly Func<(string? Directory, int? Index)> _getActiveSegment;
    private readonly Func<string, bool> _isInFlight;
    private readonly Action<string, string> _scheduleLocalReadinessRetry;
    private readonly Func<long> _opportunitySeconds;
    private readonly ConcurrentDictionary<string, byte> _onceKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _loggedPrioritySegments = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _loggedRetryNotDue = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _loggedDirFailures = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _loggedLockedFiles = new(StringComparer.OrdinalIgnoreCase);

    public UploadSegmentDiscovery(
        StorageManager storage,
        Func<(string? Directory, int? Index)> getActiveSegment,
        Func<string, bool> isInFlight,
        Action<string, string> scheduleLocalReadinessRetry,
        Func<long> opportunitySeconds)
    {
        _storage = storage;
        _getActiveSegment = getActiveSegment;
        _isInFlight = isInFlight;
        _scheduleLocalReadinessRetry = scheduleLocalReadinessRetry;
        _opportunitySeconds = opportunitySeconds;
    }

    public IReadOnlyList<SegmentInfo> DiscoverPendingSegments()
    {
        var result = new List<SegmentInfo>();
        var activeSegment = _getActiveSegment();

        // Sessions are visited in name order. A failure in one session directory skips only that
        // session for this cycle, and the others are still discovered.
        foreach (var sessionDir in _storage.EnumerateSessionDirectories().OrderBy(Path.GetFileName)!)
        {
            var sessionId = Path.GetFileName(sessionDir)!;
            try
            {
                DiscoverSessionDirectory(sessionDir, sessionId, activeSegment.Directory, activeSegment.Index, result);
                // A success clears the failure flag, so a later failure in the same directory is
                // logged again.
                _loggedDirFailures.TryRemove(sessionId, out _);
            }
            catch (Exception ex)
            {
                if (_loggedDirFailures.TryAdd(sessionId, 0))
                    Log($"  Discovery failed for session dir {sessionId}; skipping it this cycle: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // The sort runs after every session has been collected, so priority applies across
        // sessions as well as within each one.
        result.Sort(CompareUploadPriority);
        return result;
    }

    internal void DiscoverSessionDirectory(
        string sessionDir,
        string sessionId,
        string? activeDir,
        int? activeSeg,
        List<SegmentInfo> result)
    {
        var indexes = CollectSegmentIndexes(sessionDir);
        // Read once per session directory, so every segment in it is judged against the
        // same clock and the same opportunity age.
        var now = DateTime.UtcNow;
        var backlogPurgeAge = UploadRetentionPolicy.BacklogPurgeAge;
        var opportunityAge = _opportunitySeconds();
        foreach (var index in indexes.OrderBy(index => index))
        {
            var key = SegmentKey(sessionId, index);
            // A segment that is already being uploaded is skipped quietly, without logging and
            // without scheduling a retry.
            if (_isInFlight(key))
                continue;
            // Both the directory and the index must match the active segment. A segment with the
            // same index in another session is still eligible.
            if (activeDir != null && activeSeg != null &&
                string.Equals(sessionDir, activeDir, StringComparison.OrdinalIgnoreCase) &&
                index == activeSeg.Value)
            {
                Log($"  Skipping {sessionId} seg={index} (currently recording)");
                continue;
            }

            // An uploaded segment whose local delete did not finish is the retention sweep's to delete.
            if (UploadManifestStore.TryLoad(UploadManifestStore.ManifestPath(sessionDir, index))?.State == UploadManifestState.Complete)
                continue;

            var load = SegmentManifestStore.TryLoadDetailed(SegmentManifestStore.ManifestPath(sessionDir, index));
            var segmentManifest = load.Manifest;
            var verdict = SegmentFate.UploadEligibilityFor(sessionDir, load, now);
            // A backlog quarantine that the sweep owns is withheld here rather than
            // quarantined by this consumer.
            var sweepOwned = verdict.Kind == UploadEligibilityKind.Quarantine
                             && verdict.Reason == QuarantineReason.BacklogOpportunityExpired
                             && SweepOwnsCandidate(sessionDir, index, backlogPurgeAge, opportunityAge);
            // The quarantine runs only the first time this verdict is seen for the key, so a
            // segment that is discovered again is not quarantined twice.
            if (verdict.Kind == UploadEligibilityKind.Quarantine && !sweepOwned)
            {
                if (Once(key, UploadEligibilityKind.Quarantine))
                {
                    SegmentFate.Quarantine(sessionDir, index, segmentManifest, verdict.Reason!.Value,
                        FateOrigin.Discovery, verdict.Detail);
                }
                continue;
            }
            if (verdict.Kind != UploadEligibilityKind.Eligible)
            {
                // A segment owned by the sweep is logged as withheld rather than quarantined, so
                // its log key differs from a normal quarantine.
                var label = sweepOwned ? UploadEligibilityKind.Withheld : verdict.Kind;
                if (Once(key, label))
                {
                    IxvetoLog.LocalOnly("upload", $"  Skipping {sessionId} seg={index}: segment manifest " +
                                      $"{(sweepOwned ? "withheld; owner=sweep " : VerdictLabel(label) + "; ")}" +
                                      DescribeUploadEligibility(sessionDir, load));
                }
                // Only interrupted manifest states ask for a local readiness retry. Other
                // non-proceed verdicts just wait for the next cycle.
                if (segmentManifest != null && SegmentManifestStore.IsInterruptedState(segmentManifest.State))
                    _scheduleLocalReadinessRetry(key, $"manifest {segmentManifest.State}");
                continue;
            }
            // A Proceed verdict clears the earlier wait and withheld log keys, so a later backoff
            // is logged again.
            Forget(key, UploadEligibilityKind.Wait);
            Forget(key, UploadEligibilityKind.Withheld);
            // The durable retry time is checked only after eligibility passes, so quarantine and
            // withholding take precedence over the retry timer.
            if (!UploadManifestStore.IsRetryDue(sessionDir, index))
            {
                if (_loggedRetryNotDue.TryAdd(key, 0))
                    Log($"  Skipping {sessionId} seg={index}: durable retry time has not elapsed");
                continue;
            }
            _loggedRetryNotDue.TryRemove(key, out _);

            var displays = BuildDisplayFiles(sessionDir, index, segmentManifest, key, sessionId);
            // An empty list means there is no manifest or displays, or a file is locked. Each case
            // is either logged and retried elsewhere or left for a later cycle.
            if (displays.Count == 0)
                continue;

            var segment = new SegmentInfo(
                sessionDir,
                sessionId,
                index,
                displays,
                segmentManifest?.State ?? SegmentManifestState.Complete,
                HasCaptureSurfaceStale(segmentManifest),
                SegmentManifestStore.IsRecovered(segmentManifest),
                segmentManifest?.StartedWallMs ?? 0);
            // Ranks 0 and 1 are diagnostic, stale or recovered segments. Each is logged once as a
            // priority candidate.
            if (UploadPriorityRank(segment) < 2 && _loggedPrioritySegments.TryAdd(key, 0))
            {
                Log($"  Priority upload candidate {sessionId} seg={index}: " +
                    $"state={segment.ManifestState} stale={segment.CaptureSurfaceStale} " +
                    $"recovered={segment.WasRecovered} " +
                    $"reason={FirstCaptureSurfaceStaleReason(segmentManifest) ?? "n/a"}");
            }
            result.Add(segment);
        }
    }

    /// <summary>
    /// Collects indexes from both manifest files and clip files, so a segment with clips but no
    /// manifest still gets a verdict.
    /// </summary>
    private static HashSet<int> CollectSegmentIndexes(string sessionDir)
    {
        var indexes = new HashSet<int>();
        foreach (var path in Directory.EnumerateFiles(sessionDir))
        {
            var name = Path.GetFileName(path)!;
            if (SegmentManifestStore.TryParseManifestSegmentIndex(name, out var segmentIndex) ||
                SegmentManifestStore.TryParseClipDisplayIndex(name, out _, out segmentIndex))
            {
                indexes.Add(segmentIndex);
            }
        }

        return indexes;
    }

    private List<DisplayFiles> BuildDisplayFiles(
        string sessionDir,
        int segmentIndex,
        SegmentManifest? segmentManifest,
        string key,
        string sessionId)
    {
        var displays = new List<DisplayFiles>();

        // Only displays listed in the manifest are uploaded. Clip files that no display lists are
        // ignored here.
        if (segmentManifest?.Displays is not { Count: > 0 })
            return new List<DisplayFiles>();

        foreach (var (display, videoPath, eventsPath, fps) in segmentManifest.Displays
            .OrderBy(d => d.DisplayIndex)
            .Select(d => (d.DisplayIndex,
                Video: Path.Combine(sessionDir, d.VideoFile),
                Events: Path.Combine(sessionDir, d.EventsFile),
                Fps: Math.Max(d.CaptureFps, 1))))
        {
            // A single locked file fails the whole segment. The displays already collected are
            // dropped, so a segment is never uploaded partly.
            if (!IsFileReady(videoPath))
            {
                if (_loggedLockedFiles.TryAdd(key + ":" + Path.GetFileName(videoPath), 0))
                    Log($"  Skipping {sessionId} seg={segmentIndex}: {Path.GetFileName(videoPath)} is locked");
                _scheduleLocalReadinessRetry(key, $"{Path.GetFileName(videoPath)} locked");
                return new List<DisplayFiles>();
            }
            // Removing the key logs "readable again" only when the file was earlier logged as
            // locked.
            if (_loggedLockedFiles.TryRemove(key + ":" + Path.GetFileName(videoPath), out _))
                Log($"  {Path.GetFileName(videoPath)} readable again for {sessionId} seg={segmentIndex}");
            if (!IsFileReady(eventsPath))
            {
                if (_loggedLockedFiles.TryAdd(key + ":" + Path.GetFileName(eventsPath), 0))
                    Log($"  Skipping {sessionId} seg={segmentIndex}: {Path.GetFileName(eventsPath)} is locked");
                _scheduleLocalReadinessRetry(key, $"{Path.GetFileName(eventsPath)} locked");
                return new List<DisplayFiles>();
            }
            if (_loggedLockedFiles.TryRemove(key + ":" + Path.GetFileName(eventsPath), out _))
                Log($"  {Path.GetFileName(eventsPath)} readable again for {sessionId} seg={segmentIndex}");
            displays.Add(new DisplayFiles(display, videoPath, eventsPath, fps));
        }

        return displays;
    }

    /// <summary>
    /// An exclusive read open fails while any other handle is open, such as the recorder still
    /// writing. Any exception counts as not ready, including a file that does not exist.
    /// </summary>
    private static bool IsFileReady(string path)
    {
        try
        {
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void ForgetLockedFiles(string key)
    {
        // The trailing colon keeps "s:1" from matching the keys of "s:10".
        var prefix = key + ":";
        foreach (var logged in _loggedLockedFiles.Keys)
        {
            if (logged.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                _loggedLockedFiles.TryRemove(logged, out _);
        }
    }

    public void ForgetSegment(string key)
    {
        Forget(key, UploadEligibilityKind.Wait);
        Forget(key, UploadEligibilityKind.Withheld);
        Forget(key, UploadEligibilityKind.Quarantine);
        _loggedPrioritySegments.TryRemove(key, out _);
        _loggedRetryNotDue.TryRemove(key, out _);
        ForgetLockedFiles(key);
    }

    internal static string SegmentKey(string clientSessionId, int segmentIndex) =>
        $"{clientSessionId}:{segmentIndex}";

    /// <summary>One log line per backed-off segment per verdict: true the first time.</summary>
    private bool Once(string key, UploadEligibilityKind verdict) =>
        _onceKeys.TryAdd(OnceKey(key, verdict), 0);

    /// <summary>A changed verdict logs fresh: forgetting removes only that verdict's key.</summary>
    private void Forget(string key, UploadEligibilityKind verdict) =>
        _onceKeys.TryRemove(OnceKey(key, verdict), out _);

    private static string OnceKey(string key, UploadEligibilityKind verdict) =>
        key + ":" + VerdictLabel(verdict);

    private static string VerdictLabel(UploadEligibilityKind verdict) =>
        verdict.ToString().ToLowerInvariant();

    /// <summary>True when the segment's durable opportunity stamp shows it has been owed
    /// for at least the backlog purge age; the sweep then owns its quarantine and this
    /// consumer withholds it.</summary>
    private static bool SweepOwnsCandidate(string sessionDir, int segmentIndex, TimeSpan backlogPurgeAge, long opportunityAge)
    {
        var stampedAge = UploadMarkerFiles.ReadOpportunityStamp(sessionDir, segmentIndex);
        return stampedAge.HasValue
               && stampedAge.Value <= opportunityAge
               && TimeSpan.FromSeconds(opportunityAge - stampedAge.Value) >= backlogPurgeAge;
    }

    /// <summary>
    /// Lower rank sorts first. Within rank 2, the earliest start time goes first. Within ranks 0
    /// and 1, sessions sort by name descending, which puts the newest session first when names sort
    /// by time. Ties are broken by ascending segment index.
    /// </summary>
    internal static int CompareUploadPriority(SegmentInfo left, SegmentInfo right)
    {
        var leftRank = UploadPriorityRank(left);
        var rightRank = UploadPriorityRank(right);
        if (leftRank != rightRank)
            return leftRank.CompareTo(rightRank);

        if (leftRank == 2)
        {
            var byStart = StartOrder(left.StartedWallMs).CompareTo(StartOrder(right.StartedWallMs));
            if (byStart != 0)
                return byStart;
        }

        var bySession = leftRank < 2
            ? string.Compare(right.ClientSessionId, left.ClientSessionId, StringComparison.OrdinalIgnoreCase)
            : string.Compare(left.ClientSessionId, right.ClientSessionId, StringComparison.OrdinalIgnoreCase);
        return bySession != 0 ? bySession : left.SegmentIndex.CompareTo(right.SegmentIndex);
    }

    /// <summary>
    /// A missing or zero start time sorts last instead of first.
    /// </summary>
    private static long StartOrder(long startedWallMs) =>
        startedWallMs > 0 ? startedWallMs : long.MaxValue;

    private static int UploadPriorityRank(SegmentInfo segment)
    {
        // Rank 0 covers a stale capture surface or a diagnostic manifest state, 1 covers recovered
        // segments and 2 covers everything else.
        if (segment.CaptureSurfaceStale || SegmentManifestStore.IsDiagnosticUploadState(segment.ManifestState))
            return 0;
        return segment.WasRecovered ? 1 : 2;
    }

    private static bool HasCaptureSurfaceStale(SegmentManifest? manifest) =>
        manifest?.Displays is { Count: > 0 } displays &&
        displays.Any(display => display.CaptureSurfaceStale);

    private static string? FirstCaptureSurfaceStaleReason(SegmentManifest? manifest) =>
        manifest?.Displays?.Select(display => display.CaptureSurfaceStaleReason)
            .FirstOrDefault(reason => !string.IsNullOrWhiteSpace(reason));

    // Detail for the local-only skip log line.
    private static string DescribeUploadEligibility(string sessionDir, SegmentManifestLoadResult load)
    {
        var manifest = load.Manifest;
        if (manifest == null)
            return load.ReadError != null
                ? "manifest=unreadable error=" + IxvetoLog.ExceptionSummary(load.ReadError)
                : load.Corrupt ? "manifest=corrupt" : "manifest=missing";
        var displays = manifest.Displays.Count == 0
            ? "displays=0"
            : string.Join(";", manifest.Displays.Select(display =>
                $"display={display.DisplayIndex} " +
                $"video={DescribeFile(sessionDir, display.VideoFile)} " +
                $"events={DescribeFile(sessionDir, display.EventsFile)} " +
                $"sidecar={DescribeFile(sessionDir, display.FrameSidecarFile)} " +
                $"encoded_frames={display.EncodedFrameCount} " +
                $"sidecar_error={(string.IsNullOrWhiteSpace(display.SidecarIntegrityError) ? "none" : display.SidecarIntegrityError)}"));
        return $"state={manifest.State} " +
               $"duration_ms={manifest.ClaimedDurationMs?.ToString() ?? "null"} " +
               $"stale={HasCaptureSurfaceStale(manifest)} " +
               displays;
    }

    private static string DescribeFile(string sessionDir, string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return "missing_name";
        try
        {
            var path = Path.Combine(sessionDir, fileName);
            var info = new FileInfo(path);
            return info.Exists
                ? $"{Path.GetFileName(fileName)}:{info.Length}b"
                : $"{Path.GetFileName(fileName)}:missing";
        }
        catch (Exception ex)
        {
            return $"{Path.GetFileName(fileName)}:error:{ex.Message}";
        }
    }

    /// <summary>
    /// The caller attributes are forwarded, so the log shows the calling member rather than this
    /// wrapper.
    /// </summary>
    private static void Log(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0) => IxvetoLog.Upload(msg, memberName, filePath, lineNumber);
}
