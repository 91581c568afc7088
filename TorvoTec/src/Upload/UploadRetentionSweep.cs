using TorvoTec.RecorderCore.Segments;
using TorvoTec.Storage;

namespace TorvoTec.Upload;

/// <summary>
/// The retention sweep the upload pass runs first. A segment owed for upload is stamped with the
/// opportunity clock's reading the first time the sweep sees it; once it has been owed for
/// <see cref="UploadRetentionPolicy.BacklogPurgeAge"/> of upload opportunity it is purged from the
/// backlog. A quarantined segment is deleted once its manifest is older than
/// <see cref="SegmentFate.QuarantinedRetention"/>. A segment its upload ledger shows uploaded (whose local
/// delete did not finish) is deleted.
/// </summary>
internal static class UploadRetentionSweep
{
    public static void Run(StorageManager storage, long opportunitySeconds, Func<string, int, bool> skip)
    {
        var purgeAge = UploadRetentionPolicy.BacklogPurgeAge;
        foreach (var sessionDir in storage.EnumerateSessionDirectories().ToArray())
        {
            try
            {
                var deleted = false;
                foreach (var file in Directory.EnumerateFiles(sessionDir).ToArray())
                {
                    if (!SegmentManifestStore.TryParseManifestSegmentIndex(Path.GetFileName(file), out var index) || skip(sessionDir, index)) continue;
                    var load = SegmentManifestStore.TryLoadDetailed(file);
                    if (load.Manifest is not { } manifest || SegmentManifestStore.IsInterruptedState(manifest.State)) continue;
                    var ledger = UploadManifestStore.TryLoad(UploadManifestStore.ManifestPath(sessionDir, index));
                    if (ledger?.State == UploadManifestState.Complete)
                    {
                        deleted |= SegmentFate.Delete(sessionDir, index, ClientTelemetry.DeleteCause.AlreadyUploadedCollision, manifest, ledger) is not null;
                        continue;
                    }
                    if (manifest.State == SegmentManifestState.Quarantined)
                    {
                        var age = DateTime.UtcNow - load.LastWriteUtc;
                        if (age >= SegmentFate.QuarantinedRetention)
                            deleted |= SegmentFate.Delete(sessionDir, index, ClientTelemetry.DeleteCause.QuarantineExpired, manifest, ledger, age.TotalHours) is not null;
                        continue;
                    }
                    if (UploadMarkerFiles.ReadOpportunityStamp(sessionDir, index) is not { } stamp)
                    {
                        UploadMarkerFiles.WriteOpportunityStamp(sessionDir, index, opportunitySeconds);
                        continue;
                    }
                    var owed = TimeSpan.FromSeconds(Math.Max(0, opportunitySeconds - stamp));
                    if (owed >= purgeAge)
                        deleted |= SegmentFate.Delete(sessionDir, index, ClientTelemetry.DeleteCause.BacklogPurged, manifest, ledger, owed.TotalHours) is not null;
                }
                if (deleted) SegmentFate.RemoveSessionDirIfEmpty(sessionDir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                IxvetoLog.LocalOnly("upload", $"retention sweep skipped session={Path.GetFileName(sessionDir)}: {ex.Message}");
            }
        }
    }
}
