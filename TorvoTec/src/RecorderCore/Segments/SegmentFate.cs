/*
 * Records what becomes of a recorded segment on disk. It can quarantine the segment by saving its
 * manifest in the Quarantined state, delete its files, remove a whole session directory, judge
 * whether the segment may be uploaded, or emit its sealed event. Quarantine and Delete log and
 * emit telemetry only after their disk work succeeds, and they catch every exception and return
 * null instead of throwing. Delete relies on DeleteFiles, which removes product files first and
 * holds ledgers, manifest temps and manifests for later phases, so a failed product deletion
 * leaves the manifest behind. UploadEligibilityFor filters on manifest state and then passes
 * candidates to CandidateEligibility, which checks manifest facts before it checks whether files
 * are present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClientTelemetry;
using TorvoTec.Diagnostics;
using TorvoTec.Upload;

namespace TorvoTec.RecorderCore.Segments;

internal static class SegmentFate
{
    internal static readonly TimeSpan QuarantinedRetention = TimeSpan.FromDays(14);
    /// <summary>
    /// Age that the manifest's last write must reach before missing files count as permanent. For
    /// example, a manifest written 10 minutes ago with a missing video yields Wait, while at 15
    /// minutes or more it yields a FileMissing quarantine.
    /// </summary>
    internal static readonly TimeSpan FileCheckGrace = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Reverse lookup from wire string to QuarantineReason, built once over every enum value with
    /// case-sensitive ordinal keys. ToDictionary throws during type initialization if two values
    /// share a wire string, so each wire form must stay distinct.
    /// </summary>
    private static readonly Dictionary<string, QuarantineReason> ReasonsByWire = Enum
        .GetValues<QuarantineReason>()
        .ToDictionary(reason => reason.ToWire(), StringComparer.Ordinal);

    /// <summary>
    /// Returns the saved manifest, or null when the save or any other step fails. The telemetry
    /// event and the upload log line come only after a successful save.
    /// </summary>
    public static SegmentManifest? Quarantine(string sessionDir, int segmentIndex,
        SegmentManifest? manifest, QuarantineReason reason, FateOrigin origin,
        string? detail = null, long? attempts = null)
    {
        try
        {
            // With no manifest passed in, the method loads the one on disk. If none exists, it
            // starts a fresh manifest whose start time is the write time of the newest surviving
            // artifact.
            manifest ??= SegmentManifestStore.TryLoad(SegmentManifestStore.ManifestPath(
                sessionDir, segmentIndex)) ?? new SegmentManifest
            {
                StartedWallMs = NewestArtifactWallMs(sessionDir, segmentIndex),
            };
            // A blank session id falls back to the directory name, the same fallback that
            // SessionIdOf uses.
            if (string.IsNullOrWhiteSpace(manifest.SessionId))
                manifest.SessionId = Path.GetFileName(sessionDir);
            // Index and state are overwritten even on a loaded manifest, so the saved record
            // always matches segmentIndex and reads as Quarantined.
            manifest.SegmentIndex = segmentIndex;
            manifest.State = SegmentManifestState.Quarantined;
            manifest.QuarantineReason = reason.ToWire();

            // A failed save is logged only locally and returns before any telemetry, so no event
            // reports a quarantine that is not on disk.
            if (!new SegmentManifestStore(sessionDir, segmentIndex).TrySave(manifest, out Exception? saveFailure))
            {
                IxvetoLog.LocalOnly("upload",
                    "segment manifest save failed file=" + SegmentManifestStore.ManifestFileName(segmentIndex) +
                    " error=" + IxvetoLog.ExceptionSummary(saveFailure));
                return null;
            }

            using (Telemetry.Scope(manifest.SessionId, segmentIndex))
            {
                Telemetry.Emit(Ev.SegmentQuarantined(
                    manifest.SessionId,
                    segmentIndex,
                    reason.ToWire(),
                    origin,
                    detail,
                    attempts));
            }
            IxvetoLog.Upload($"segment quarantined session={manifest.SessionId} seg={segmentIndex} reason={reason.ToWire()} " +
                $"origin={origin.ToWire()} detail=\"{Quoted(detail)}\"");
            return manifest;
        }
        catch (Exception e)
        {
            // Failures from loading, saving or telemetry end up here, so callers see null and
            // never an exception.
            IxvetoLog.LocalOnly("upload",
                $"segment quarantine failed session={Path.GetFileName(sessionDir)} seg={segmentIndex} " +
                $"reason={reason.ToWire()} origin={origin.ToWire()} error={IxvetoLog.ExceptionSummary(e)}");
            return null;
        }
    }

    /// <summary>
    /// Deletes every entry that parses as belonging to segmentIndex, plus any file the manifest
    /// names, and returns the per-file failures and the bytes freed. Entries of a known artifact
    /// kind are held back and removed in three ordered phases after the products.
    /// </summary>
    public static (List<(string File, string Reason)> Failures, long Bytes) DeleteFiles(string sessionDir,
        int segmentIndex, SegmentManifest? manifest = null, bool keepManifestOnFailure = true)
    {
        var failures = new List<(string File, string Reason)>();
        long bytes = 0;
        var ledgers = new List<FileSystemInfo>();
        var temps = new List<FileSystemInfo>();
        var manifests = new List<FileSystemInfo>(capacity: 1);
        // Stays null without a manifest, so only parsed names qualify. With a manifest, named
        // files match case-insensitively.
        HashSet<string>? namedProducts = null;
        if (manifest is not null)
        {
            namedProducts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SegmentDisplayManifest display in manifest.Displays)
            {
                AddName(namedProducts, display.VideoFile);
                AddName(namedProducts, display.EventsFile);
                AddName(namedProducts, display.FrameSidecarFile);
            }

            AddName(namedProducts, manifest.AudioFile);
        }

        try
        {
            // ToArray takes a snapshot of the listing, so deleting entries does not disturb the
            // enumeration.
            foreach (FileSystemInfo entry in new DirectoryInfo(sessionDir).EnumerateFileSystemInfos().ToArray())
            {
                bool committed = SegmentManifestStore.TryParseSegmentIndex(
                    entry.Name,
                    out int parsedSegmentIndex,
                    out SegmentArtifactKind kind) && parsedSegmentIndex == segmentIndex;
                // A file the manifest names still counts as this segment's product when its name
                // does not parse or parses to another index.
                bool mismatchedNamedProduct = !committed && namedProducts?.Contains(entry.Name) == true;
                if (!committed && !mismatchedNamedProduct)
                    continue;
                // Entries of a known kind (upload-state ledger, manifest temp, manifest) are
                // sorted into lists for later phases, and the switch default sends Manifest to
                // manifests. Entries of Unknown kind and manifest-named products are deleted right
                // away.
                if (committed && kind != SegmentArtifactKind.Unknown)
                {
                    (kind switch
                    {
                        SegmentArtifactKind.UploadState => ledgers,
                        SegmentArtifactKind.ManifestTemp => temps,
                        _ => manifests,
                    }).Add(entry);
                    continue;
                }
                Remove(entry, failures, ref bytes);
            }
        }
        catch (DirectoryNotFoundException) { return (failures, bytes); }
        catch (Exception e)
        {
            // The enumeration itself failed: nothing was removed and there is no distinct
            // file to name, so record it against the session rather than inventing one.
            failures.Add((Path.GetFileName(sessionDir), e.Message));
        }

        // Phases run in order: ledgers, then temps, then manifests. With keepManifestOnFailure,
        // any failure so far stops the loop before the next phase. For example, one locked video
        // file adds a failure, the first check returns, and none of the three lists is touched, so
        // the manifest survives. With the flag false, every phase runs.
        foreach (List<FileSystemInfo> phase in new[] { ledgers, temps, manifests })
        {
            if (keepManifestOnFailure && failures.Count > 0)
                return (failures, bytes);
            foreach (FileSystemInfo entry in phase)
                Remove(entry, failures, ref bytes);
        }

        // Upload markers are cleared only when the manifest was allowed to go, meaning there were
        // no failures or the caller chose not to keep it.
        if (!keepManifestOnFailure || failures.Count == 0)
            UploadMarkerFiles.ClearSegmentMarkers(sessionDir, segmentIndex);
        return (failures, bytes);
    }

    /// <summary>
    /// Removes one segment and leaves a completed fate record.
    /// </summary>
    /// <returns>Bytes removed, or <see langword="null"/> when deletion did not complete cleanly.</returns>
    public static long? Delete(string sessionDir, int segmentIndex, DeleteCause cause,
        SegmentManifest? manifest = null, UploadManifest? uploadState = null,
        double? waitedHours = null, string? detail = null)
    {
        // Resolved before the try so that both the success log and the failure log use the same
        // id.
        string sessionId = SessionIdOf(sessionDir, manifest);
        try
        {
            var (failures, bytes) = DeleteFiles(sessionDir, segmentIndex, manifest,
                keepManifestOnFailure: true);
            // A failure means the manifest was kept on purpose. No event or count is recorded, and
            // null reports the delete as incomplete, although files already removed stay removed.
            if (failures.Count > 0)
            {
                IxvetoLog.LocalOnly("upload",
                    $"segment delete incomplete session={sessionId} seg={segmentIndex} cause={cause.ToWire()} " +
                    $"failed={failures.Count} first={failures[0].File}: {failures[0].Reason}");
                return null;
            }

            QuarantineReason? reason = null;
            // A QuarantineExpired cause reports the stored quarantine reason; a missing or unknown wire
            // value falls back to Unknown, and the unknown wire string goes into detail unless a
            // detail was already given.
            if (cause == DeleteCause.QuarantineExpired)
            {
                if (manifest?.QuarantineReason is { } wire && ReasonsByWire.TryGetValue(wire, out QuarantineReason known))
                    reason = known;
                else
                {
                    // No quarantine facts survived. The sentinel keeps the required reason
                    // non-null instead of dropping the row; callers prefer the real outcome.
                    reason = QuarantineReason.Unknown;
                    detail ??= manifest?.QuarantineReason;
                }
            }
            // Disposition is sent only for OutputCap deletions that have a manifest. Suspect state
            // maps to Suspect and every other state maps to Complete, while other causes send
            // null.
            SegmentDisposition? disposition = cause == DeleteCause.OutputCap && manifest is not null
                ? manifest.State == SegmentManifestState.Suspect ? SegmentDisposition.Suspect : SegmentDisposition.Complete
                : null;
            using (Telemetry.Scope(sessionId, segmentIndex))
            {
                Telemetry.Emit(Ev.SegmentDeleted(
                    sessionId,
                    cause,
                    segmentIndex,
                    reason,
                    disposition,
                    uploadState?.Attempts,
                    uploadState?.LastErrorCode,
                    waitedHours,
                    bytes,
                    detail));
            }
            // Counted only on the success path, after the event.
            Count.SegmentDeleted(cause);
            IxvetoLog.LocalOnly("upload",
                $"segment deleted session={sessionId} seg={segmentIndex} cause={cause.ToWire()} bytes={bytes}" +
                $"{(reason is QuarantineReason deletedReason ? " quarantine_reason=" + deletedReason.ToWire() : "")}" +
                $"{(disposition is SegmentDisposition deletedDisposition ? " disposition=" + deletedDisposition.ToWire() : "")}" +
                $"{(uploadState is null ? "" : $" attempts={uploadState.Attempts} last_error_code={uploadState.LastErrorCode ?? "-"}")}" +
                $"{(waitedHours is double waited ? $" waited_hours={waited:F1}" : "")}" +
                $"{(detail is null ? "" : " detail=\"" + Quoted(detail) + "\"")}");
            return bytes;
        }
        catch (Exception e)
        {
            // Any exception thrown after DeleteFiles, such as one from telemetry, also returns
            // null even though the files are gone.
            IxvetoLog.LocalOnly("upload",
                $"segment delete failed session={sessionId} seg={segmentIndex} cause={cause.ToWire()} " +
                $"error={IxvetoLog.ExceptionSummary(e)}");
            return null;
        }
    }

    /// <summary>
    /// Removes a session envelope with everything in it and records the deletion under the given cause.
    /// </summary>
    public static bool DeleteDirectory(string sessionDir, long bytes,
        DeleteCause cause = DeleteCause.DebrisExpired)
    {
        // The id is the directory name, since no manifest is read here. The event carries no
        // segment index and uses the caller's byte count as given.
        string sessionId = Path.GetFileName(sessionDir);
        // A recursive delete removes the directory and everything in it. On failure, nothing is
        // emitted or counted and the method returns false.
        try { Directory.Delete(sessionDir, recursive: true); }
        catch (Exception e)
        {
            IxvetoLog.LocalOnly("upload",
                $"session debris delete failed session={sessionId} error={IxvetoLog.ExceptionSummary(e)}");
            return false;
        }
        using (Telemetry.Scope(sessionId, null))
        {
            Telemetry.Emit(Ev.SegmentDeleted(sessionId, cause, bytes: bytes));
        }
        Count.SegmentDeleted(cause);
        IxvetoLog.LocalOnly("upload",
            $"segment deleted session={sessionId} cause={cause.ToWire()} bytes={bytes}");
        return true;
    }

    /// <summary>Removes a session envelope once no terminal product remains.</summary>
    public static bool RemoveSessionDirIfEmpty(string sessionDir)
    {
        // Marker deletions wait until the whole scan has passed, so the first entry that is not a
        // marker returns false with nothing deleted. Directory.Delete is not recursive, so an
        // entry added in the meantime makes it throw, which is handled as failure. A directory
        // that is already gone counts as removed.
        try
        {
            List<string>? oldMarkers = null;
            foreach (string entry in Directory.EnumerateFileSystemEntries(sessionDir))
            {
                string name = Path.GetFileName(entry);
                // Upload markers are lifecycle bookkeeping, not recording products or
                // fate facts. The allowlist is deliberately narrow: the upload-decision
                // names plus the legacy completed-upload ledger.
                if (!UploadMarkerFiles.IsUploadMarkerFile(name) &&
                    !name.StartsWith("metadata_", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                (oldMarkers ??= []).Add(entry);
            }
            if (oldMarkers is not null)
            {
                foreach (string entry in oldMarkers)
                    File.Delete(entry);
            }
            Directory.Delete(sessionDir);
            return true;
        }
        catch (DirectoryNotFoundException) { return true; }
        catch (Exception e)
        {
            IxvetoLog.LocalOnly("upload",
                "session dir not removed session=" + Path.GetFileName(sessionDir) + " error=" + e.Message);
            return false;
        }
    }

    /// <summary>Produces one context-free upload decision from files and the load result.</summary>
    internal static UploadEligibility UploadEligibilityFor(string sessionDir,
        SegmentManifestLoadResult load, DateTime nowUtc)
    {
        // No loaded manifest means Withheld. An interrupted state waits, and any other state that
        // is not a candidate is withheld before files are checked.
        SegmentManifest? manifest = load.Manifest;
        if (manifest is null)
            return UploadEligibility.Withheld;
        if (SegmentManifestStore.IsInterruptedState(manifest.State))
            return UploadEligibility.Wait;
        if (!SegmentManifestStore.IsUploadCandidateState(manifest.State))
            return UploadEligibility.Withheld;

        bool diagnostic = SegmentManifestStore.IsDiagnosticUploadState(manifest.State);
        // The grace period is measured from the manifest file's last write, not from the segment's
        // own timestamps.
        bool fileReasonsPermanent = nowUtc - load.LastWriteUtc >= FileCheckGrace;
        return CandidateEligibility(sessionDir, manifest, diagnostic, fileReasonsPermanent);
    }

    /// <summary>
    /// Checks run in order and the first failure wins: display count, duration, then per display
    /// frame count and sidecar integrity (skipped for diagnostic states), then file presence.
    /// Manifest faults quarantine at once, and only missing files may wait.
    /// </summary>
    internal static UploadEligibility CandidateEligibility(string sessionDir, SegmentManifest manifest,
        bool diagnostic, bool fileReasonsPermanent)
    {
        if (manifest.Displays.Count == 0)
            return UploadEligibility.Quarantine(QuarantineReason.NoDisplays);
        // The "is not > 0" test catches both a null duration and a non-positive one.
        if (manifest.ClaimedDurationMs is not > 0)
            return UploadEligibility.Quarantine(QuarantineReason.DurationZero);

        foreach (SegmentDisplayManifest display in manifest.Displays)
        {
            if (!diagnostic)
            {
                if (display.EncodedFrameCount <= 0)
                    return UploadEligibility.Quarantine(QuarantineReason.ZeroFrames, $"display {display.DisplayIndex}");
                if (!string.IsNullOrWhiteSpace(display.SidecarIntegrityError))
                    return UploadEligibility.Quarantine(
                        QuarantineReason.SidecarInvalid,
                        display.FrameSidecarFile + ": " + display.SidecarIntegrityError);
            }

            // Checks video, then events, then the frame sidecar (not checked for diagnostic
            // states), and reports only the first missing one. A blank file name becomes prose
            // such as "events for display 2".
            string? missing = !SegmentManifestStore.HasNonEmptyFile(sessionDir, display.VideoFile)
                ? NameOrProse(display.VideoFile, "video", display.DisplayIndex)
                : !SegmentManifestStore.HasNonEmptyFile(sessionDir, display.EventsFile)
                    ? NameOrProse(display.EventsFile, "events", display.DisplayIndex)
                    : !diagnostic && !SegmentManifestStore.HasNonEmptyFile(sessionDir, display.FrameSidecarFile)
                        ? NameOrProse(display.FrameSidecarFile, "frame sidecar", display.DisplayIndex)
                        : null;
            if (missing is not null)
            {
                // Absence may be transient until the short grace expires.
                return fileReasonsPermanent
                    ? UploadEligibility.Quarantine(QuarantineReason.FileMissing, missing)
                    : UploadEligibility.Wait;
            }
        }
        return UploadEligibility.Eligible;
    }

    internal static void EmitSealed(SegmentManifest manifest, FateOrigin origin)
    {
        // A null duration counts as zero. The first display, if any, supplies the frame counts.
        long durationMs = manifest.ClaimedDurationMs ?? 0;
        SegmentDisplayManifest? primary = manifest.Displays.Count > 0 ? manifest.Displays[0] : null;
        Count.SegmentSealed();
        // Rounds to the nearest minute: 89,999 ms gives (89,999 + 30,000) / 60,000 = 1, and 90,000
        // ms gives 2.
        Count.RecordingMinutes((durationMs + 30_000) / 60_000);

        SegmentDisposition disposition = manifest.State == SegmentManifestState.Suspect
            ? SegmentDisposition.Suspect
            : SegmentDisposition.Complete;
        RecordingCore? recordingCore = TelemetryMap.RecordingCoreFor(manifest.Displays);
        CaptureSource? captureSource = TelemetryMap.CaptureSourceFor(manifest.Displays);
        EncoderKind? encoderKind = TelemetryMap.EncoderKindFor(manifest.Displays);
        // A non-positive encoded count is sent as null, but a source count of zero is kept and
        // only a negative one is dropped.
        long? encodedFrames = primary is null || primary.EncodedFrameCount <= 0
            ? null
            : primary.EncodedFrameCount;
        long? sourceFrames = primary is null || primary.SourceFrameCount < 0
            ? null
            : primary.SourceFrameCount;

        // Arguments are positional, so each value and null must stay in its slot in
        // Ev.SegmentSealed. MaskTrigger becomes 1 when present and 0 when absent.
        Telemetry.Emit(Ev.SegmentSealed(
            manifest.SessionId,
            manifest.SegmentIndex,
            disposition,
            durationMs,
            manifest.MaskTrigger is not null ? 1 : 0,
            manifest.Displays.Count,
            origin,
            null, null, null, null, null, null, null, null, null,
            encodedFrames,
            null, null, null, null, null, null, null,
            TelemetryMap.AudioStateFor(manifest.Audio?.State),
            manifest.Audio?.Reason,
            recordingCore,
            captureSource,
            encoderKind,
            sourceFrames,
            null, null, null, null, null, null, null, null, null, null));
    }

    /// <summary>
    /// The length is read before deleting and added only after the delete succeeds, so bytes counts
    /// only what was actually removed. Non-file entries add zero, and a failure records the entry
    /// name with the exception message.
    /// </summary>
    private static void Remove(FileSystemInfo entry, List<(string File, string Reason)> failures, ref long bytes)
    {
        try
        {
            long length = entry is FileInfo file ? file.Length : 0;
            File.Delete(entry.FullName);
            bytes += length;
        }
        catch (Exception e) { failures.Add((entry.Name, e.Message)); }
    }

    private static string NameOrProse(string fileName, string kind, int displayIndex) =>
        string.IsNullOrWhiteSpace(fileName) ? $"{kind} for display {displayIndex}" : fileName;

    /// <summary>
    /// Blank names are skipped, so an empty manifest field cannot match any directory entry.
    /// </summary>
    private static void AddName(HashSet<string> names, string fileName)
    {
        if (!string.IsNullOrWhiteSpace(fileName))
            names.Add(fileName);
    }

    /// <summary>
    /// The quarantine instant when the recorder stopped before writing its first manifest:
    /// the newest surviving artifact of the segment, or now when none survive.
    /// </summary>
    private static long NewestArtifactWallMs(string sessionDir, int segmentIndex)
    {
        // DateTime.MinValue marks that no artifact was seen. If enumeration fails part way, the
        // newest time found so far is kept, and the current UTC time is used when none was found.
        DateTime newest = DateTime.MinValue;
        try
        {
            foreach (FileInfo file in new DirectoryInfo(sessionDir).EnumerateFiles())
            {
                if (SegmentManifestStore.TryParseSegmentIndex(file.Name, out int index, out _) &&
                    index == segmentIndex && file.LastWriteTimeUtc > newest)
                    newest = file.LastWriteTimeUtc;
            }
        }
        catch { /* No artifacts read: the current time below stands in. */ }
        return new DateTimeOffset(newest == DateTime.MinValue ? DateTime.UtcNow : newest).ToUnixTimeMilliseconds();
    }

    /// <summary>The committed session id, or the session envelope name when none was ever committed.</summary>
    private static string SessionIdOf(string sessionDir, SegmentManifest? manifest) =>
        manifest?.SessionId is { Length: > 0 } sessionId ? sessionId : Path.GetFileName(sessionDir);

    /// <summary>
    /// Replaces double quotes with single quotes so a detail cannot end its quoted log field early.
    /// A null detail becomes empty.
    /// </summary>
    private static string Quoted(string? detail) => detail?.Replace('"', '\'') ?? "";

}
