/*
 * Stages a version through the feed and reports its first complete staging once per version. A
 * start timestamp and received-bytes baseline are stored per version under _sync, so a download
 * retried over several passes is measured as one. A failed download is reported and returns false;
 * cancellation propagates.
 */
using System.Diagnostics;
using ClientTelemetry;

namespace DesktopUpdates;

// The pass's download unit: stage the latest version, reporting the first complete staging
// per version.
public sealed partial class UpdateService
{
    private async Task<bool> DownloadAsync(Velopack.UpdateInfo info, string version, ClientTelemetry.UpdateTrigger trigger, CancellationToken ct)
    {
        // The stopwatch and the byte baseline start once per version: a staging that spans
        // passes is one download
        (long Started, long Baseline) started;
        bool begin;
        lock (_sync)
        {
            // A miss means this version has never started downloading here; only then are the
            // clock and baseline set and the begin line logged.
            begin = !_downloads.TryGetValue(version, out started);
            if (begin)
            {
                started = (Stopwatch.GetTimestamp(), _feed!.BytesReceived);
                _downloads[version] = started;
            }
        }
        if (begin)
            _log.Update($"update download begin version={version} trigger={trigger.ToWire()} bytes={info.TargetFullRelease.Size}");

        try
        {
            // A failure outside cancellation returns false so the pass backs off and retries.
            await _feed!.DownloadAsync(info, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            ReportFailure(UpdateStage.Download, trigger, version, e);
            return false;
        }

        bool firstStaged;
        // HashSet.Add is true only once per version, so re-staging in a later pass skips the
        // report.
        lock (_sync) firstStaged = _stagedReported.Add(version);
        if (firstStaged)
        {
            // Bytes are counted since the first run; for example, a baseline of 1000 and a counter
            // now at 51000 gives 50000.
            var bytesReceived = _feed!.BytesReceived - started.Baseline;
            var durationMs = (long)Stopwatch.GetElapsedTime(started.Started).TotalMilliseconds;
            var delta = _feed!.LastDownloadWasDelta;
            Telemetry.Emit(Ev.UpdateStaged(version, bytesReceived, delta, durationMs, trigger));
            _log.Update($"update staged version={version} bytes={bytesReceived} delta={delta} duration_ms={durationMs} trigger={trigger.ToWire()}");
        }

        _record.NoteStaged(version, trigger, replaceable: true);
        return true;
    }
}
