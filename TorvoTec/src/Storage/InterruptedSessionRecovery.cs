/*
 * Finds capture segments left in an interrupted state and either finalizes each one from the files
 * on disk or quarantines it. The public Recover scans the session directories and gathers
 * candidates from active-session markers and from interrupted manifests, one per directory and
 * segment index. It then passes them to RecoverSession in sorted order. RecoverSession reloads the
 * manifest, skips unreadable, corrupt or no-longer-interrupted ones, and hands the rest to
 * RecoverSegment; it tries to clear the session marker on every path. RecoverSegment checks each
 * display's video, events and frame-timestamp files, appends a missing segment_end record, fills
 * in the end time and duration, and saves the manifest as recovered or suspect, or quarantines it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TorvoTec.Capture;
using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Segments;
using ClientTelemetry;

namespace TorvoTec.Storage
{
    /// <summary>
    /// Finalizes capture state left behind by an ungraceful Ixveto exit.
    ///
    /// Recovery operates per segment: every display whose container and
    /// timing evidence are complete is finalized; a segment with no
    /// recoverable display is quarantined.
    /// </summary>
    public static class InterruptedSessionRecovery
    {
        /// <summary>
        /// If listing the recordings root throws, recovery is abandoned with a log line instead of
        /// propagating the exception, so no segment is touched.
        /// </summary>
        public static void Recover(StorageManager storage)
        {
            string[] sessionDirs;
            try
            {
                sessionDirs = storage.EnumerateSessionDirectories().ToArray();
            }
            catch (Exception ex)
            {
                Log($"Recovery candidate scan failed for the recordings root: {ex.Message}");
                return;
            }
            Recover(storage, sessionDirs);
        }

        /// <summary>
        /// Takes the directory list directly, so no root scan happens here. All candidates are
        /// collected and sorted before the first segment is processed.
        /// </summary>
        internal static void Recover(StorageManager storage, IEnumerable<string> sessionDirs)
        {
            foreach (var session in EnumerateRecoveryCandidates(sessionDirs))
                RecoverSession(storage, session);
        }

        /// <summary>
        /// Builds one candidate per "sessionDir:segmentIndex" key, compared case-insensitively, so
        /// "…/S1:3" and "…/s1:3" collapse into one entry. The result is sorted by directory and
        /// then by segment index, and it is materialized with ToArray so the scan finishes before
        /// recovery starts.
        /// </summary>
        private static IEnumerable<StorageManager.InterruptedSessionInfo> EnumerateRecoveryCandidates(
            IEnumerable<string> sessionDirs)
        {
            var candidates = new Dictionary<string, StorageManager.InterruptedSessionInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var sessionDir in sessionDirs)
            {
                var sessionId = Path.GetFileName(sessionDir);
                try
                {
                    // Collect markers and manifests separately, then dedupe by
                    // (session, segment) so a segment has a single recovery owner.
                    var marker = StorageManager.TryReadActiveSessionMarker(sessionDir);
                    // The marker's entry is stored before the manifest loop, and that loop skips
                    // keys already present, so for its own segment the marker's info wins over the
                    // manifest's.
                    if (marker is { } activeMarker)
                        candidates[$"{sessionDir}:{activeMarker.SegmentIndex}"] = activeMarker;

                    foreach (var file in Directory.EnumerateFiles(sessionDir))
                    {
                        // Only file names that parse as a segment manifest name count; every other
                        // file in the directory is ignored.
                        if (!SegmentManifestStore.TryParseManifestSegmentIndex(Path.GetFileName(file), out var segmentIndex))
                            continue;
                        var key = $"{sessionDir}:{segmentIndex}";
                        if (candidates.ContainsKey(key))
                            continue;

                        var loadResult = SegmentManifestStore.TryLoadDetailed(file);
                        // An unreadable manifest is logged locally and never becomes a candidate,
                        // so nothing later overwrites it.
                        if (loadResult.ReadError is { } manifestReadError)
                        {
                            IxvetoLog.LocalOnly(
                                "recording",
                                $"recovery skipped session={sessionId} seg={segmentIndex} " +
                                $"manifest=unreadable error={IxvetoLog.ExceptionSummary(manifestReadError)}");
                            continue;
                        }

                        var manifest = loadResult.Manifest;
                        // A manifest that loaded as null or is in a non-interrupted state is left
                        // alone.
                        if (manifest is not null
                            && SegmentManifestStore.IsInterruptedState(manifest.State))
                        {
                            candidates.Add(key, new StorageManager.InterruptedSessionInfo(
                                sessionDir,
                                segmentIndex,
                                new DateTimeOffset(loadResult.LastWriteUtc, TimeSpan.Zero)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one directory is logged and scanning moves on to the next.
                    // Candidates already added from that directory stay in the dictionary.
                    Log($"Recovery candidate scan failed for {sessionId}: {ex.Message}");
                }
            }

            return candidates.Values
                .OrderBy(session => session.SessionDir, StringComparer.OrdinalIgnoreCase)
                .ThenBy(session => session.SegmentIndex)
                .ToArray();
        }

        /// <summary>
        /// Reloads the manifest at recovery time instead of reusing the scan result. When nothing
        /// loads, a Finalizing manifest is synthesized from the candidate: its session id is the
        /// directory name, and it starts at the candidate's timestamp.
        /// </summary>
        internal static void RecoverSession(StorageManager storage, StorageManager.InterruptedSessionInfo session)
        {
            var loadResult = SegmentManifestStore.TryLoadDetailed(
                SegmentManifestStore.ManifestPath(session.SessionDir, session.SegmentIndex));
            // Built before the try block so the catch below can hand this same object, fallback or
            // loaded, to Quarantine.
            var manifest = loadResult.Manifest ?? new SegmentManifest
            {
                State = SegmentManifestState.Finalizing,
                SessionId = Path.GetFileName(session.SessionDir),
                SegmentIndex = session.SegmentIndex,
                StartedWallMs = session.UpdatedAtUtc.ToUnixTimeMilliseconds(),
            };
            try
            {
                var sid = Path.GetFileName(session.SessionDir);
                // An unreadable or unparseable manifest is skipped rather than quarantined. This way
                // the fallback manifest never overwrites an existing file that could not be parsed.
                if (loadResult.ReadError is { } manifestReadError)
                {
                    IxvetoLog.LocalOnly(
                        "recording",
                        $"recovery skipped session={sid} seg={session.SegmentIndex} " +
                        $"manifest=unreadable error={IxvetoLog.ExceptionSummary(manifestReadError)}");
                    return;
                }
                // A corrupt manifest is skipped for the same reason as an unreadable one: the
                // fallback must not replace it.
                if (loadResult.Corrupt)
                {
                    IxvetoLog.LocalOnly("recording", $"recovery skipped session={sid} seg={session.SegmentIndex} manifest=corrupt");
                    return;
                }

                // The manifest may have left the interrupted state since the scan. Its state is
                // logged in snake_case, for example a name like SomeState becomes some_state.
                if (loadResult.Manifest is not null
                    && !SegmentManifestStore.IsInterruptedState(loadResult.Manifest.State))
                {
                    IxvetoLog.LocalOnly(
                        "recording",
                        $"recovery skipped session={sid} seg={session.SegmentIndex} " +
                        $"state={System.Text.Json.JsonNamingPolicy.SnakeCaseLower.ConvertName(loadResult.Manifest.State.ToString())}");
                    return;
                }

                // The flag reports whether a real manifest exists, which decides below whether
                // locked payload files postpone recovery or count as missing.
                RecoverSegment(session, manifest, loadResult.Manifest != null);
            }
            catch (Exception ex)
            {
                // Only exceptions thrown by RecoverSegment reach this point. The early returns
                // above quarantine nothing.
                SegmentFate.Quarantine(
                    session.SessionDir,
                    session.SegmentIndex,
                    manifest,
                    QuarantineReason.RecoveryFailed,
                    FateOrigin.LaunchRecovery,
                    IxvetoLog.ExceptionSummary(ex));
            }
            finally
            {
                // Runs on every path, including skips and quarantines. A failure to clear the
                // marker is only logged, so a segment may be seen again on a later launch.
                try { storage.ClearSessionActive(session.SessionDir); }
                catch (Exception ex)
                {
                    IxvetoLog.LocalOnly(
                        "recording",
                        $"session marker not cleared session={Path.GetFileName(session.SessionDir)} " +
                        $"seg={session.SegmentIndex} error={IxvetoLog.ExceptionSummary(ex)}");
                }
            }
        }

        /// <summary>
        /// Audio never survives recovery. The manifest's audio fields are cleared unconditionally,
        /// and every audio file whose parsed segment matches is deleted.
        /// </summary>
        private static void DropUnfinalizedAudio(
            string sessionDir,
            int segmentIndex,
            SegmentManifest manifest)
        {
            manifest.AudioFile = null;
            manifest.AudioBytes = null;
            manifest.AudioSha256 = null;
            var sessionId = Path.GetFileName(sessionDir);
            var removed = false;
            try
            {
                foreach (var path in Directory.EnumerateFiles(sessionDir))
                {
                    var file = Path.GetFileName(path);
                    if (!SegmentManifestStore.IsAudioFile(file, out var segment) || segment != segmentIndex)
                        continue;

                    // Set before the delete is tried, so a delete that fails still counts as
                    // removed and still marks the audio facts below.
                    removed = true;
                    try
                    {
                        File.Delete(path);
                        IxvetoLog.LocalOnly("recording", $"audio file dropped session={sessionId} seg={segmentIndex} file={file}");
                    }
                    catch (Exception ex)
                    {
                        IxvetoLog.LocalOnly(
                            "recording",
                            $"audio file drop failed session={sessionId} seg={segmentIndex} file={file} error={IxvetoLog.ExceptionSummary(ex)}");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed directory scan is logged; the audio fields are already cleared at this
                // point, and removed stays whatever it had reached.
                IxvetoLog.LocalOnly(
                    "recording",
                    $"audio file scan failed session={sessionId} seg={segmentIndex} error={IxvetoLog.ExceptionSummary(ex)}");
            }

            // The facts are only set when at least one matching audio file was found. With no
            // file, Audio keeps its earlier value.
            if (removed)
            {
                manifest.Audio = new SegmentAudioFacts
                {
                    State = "interrupted",
                    Reason = "recovered_unfinalized",
                };
            }
        }

        /// <summary>
        /// Finalizes each display that passes every check and, for each display that fails, keeps
        /// only the first failure reason via ??=. Afterwards it picks one outcome for the whole
        /// segment: quarantine when no display was finalized, otherwise recovered,
        /// capture-freshness suspect, critical-file suspect, or quarantine, based on eligibility.
        /// </summary>
        private static void RecoverSegment(
            StorageManager.InterruptedSessionInfo session,
            SegmentManifest manifest,
            bool manifestOnDisk)
        {
            var sessionId = Path.GetFileName(session.SessionDir);
            var finalizedDisplays = 0;
            (QuarantineReason reason, string detail)? quarantine = null;
            string? recoveredReason = null;
            var finalizedEndTimestamps = new List<long>();
            // The display set is the union of the manifest's displays and the clip files on disk
            // for this segment. SortedSet removes duplicates and makes display 0 come first.
            var knownEvents = new SortedSet<int>(manifest.Displays.Select(d => d.DisplayIndex));
            foreach (var file in Directory.EnumerateFiles(session.SessionDir))
            {
                if (SegmentManifestStore.TryParseClipDisplayIndex(
                        Path.GetFileName(file),
                        out var displayIndex,
                        out var fileSegmentIndex)
                    && fileSegmentIndex == session.SegmentIndex)
                    knownEvents.Add(displayIndex);
            }
            // The list holds file names, not paths, so the Contains checks in the loop compare
            // against VideoFileName and the events name directly.
            var manifestFiles = LockedPayloadFiles(session, manifest, knownEvents);
            // With a manifest on disk, any locked payload defers the whole segment: nothing is
            // written, and the marker is still cleared by RecoverSession. Without a manifest,
            // locked files fall through and are treated as missing for their display.
            if (manifestFiles.Count > 0 && manifestOnDisk)
            {
                IxvetoLog.LocalOnly(
                    "recording",
                    $"recovery skipped session={sessionId} seg={session.SegmentIndex} payload=locked file={manifestFiles[0]}");
                return;
            }

            // Checks run in this order: committed zero frames, events file missing, video locked
            // or without a finalized MP4 container, events locked or empty, end timestamp
            // unresolved. A display is finalized only if all of them pass.
            foreach (var display in knownEvents)
            {
                var videoFile = VideoFileName(manifest, display, session.SegmentIndex);
                var videoPath = Path.Combine(session.SessionDir, videoFile);
                // A segment whose committed timing says zero frames is empty, not damaged, so it
                // is classed as ZeroFrames before any file checks.
                if (CommittedNoFrame(session.SessionDir, session.SegmentIndex, display))
                {
                    // ??= keeps the earliest failure. For example, if display 0 fails on
                    // ZeroFrames and display 1 on FileMissing, the segment carries ZeroFrames.
                    quarantine ??= (QuarantineReason.ZeroFrames, $"display {display}");
                    continue;
                }

                // The events name always follows this fixed pattern, whatever the manifest's
                // EventsFile says, e.g. display 1 of segment 4 is events_1_4.json.
                var eventsFile = $"events_{display}_{session.SegmentIndex}.json";
                var eventsPath = Path.Combine(session.SessionDir, eventsFile);
                if (!File.Exists(eventsPath))
                {
                    quarantine ??= (QuarantineReason.FileMissing, eventsFile);
                    continue;
                }
                if (manifestFiles.Contains(videoFile)
                    || !IsRecoverable(videoPath))
                {
                    quarantine ??= (
                        QuarantineReason.FileMissing,
                        videoFile);
                    continue;
                }

                if (manifestFiles.Contains(eventsFile) ||
                    !SegmentManifestStore.HasNonEmptyFile(session.SessionDir, eventsFile))
                {
                    quarantine ??= (QuarantineReason.FileMissing, eventsFile);
                    continue;
                }
                // The end timestamp comes from the frame sidecar's last wall_ms, or else the
                // events file's last timestamp. If neither exists, the display cannot be
                // finalized.
                if (!CanResolveRecoveredSegmentEndTimestamp(
                    session.SessionDir,
                    session.SegmentIndex,
                    display,
                    eventsPath,
                    out var endTimestampMs))
                {
                    quarantine ??= (QuarantineReason.TimestampUnresolved, $"display {display}");
                    continue;
                }

                // A reason from a display other than 0, or a terminator without a reason, leaves
                // recoveredReason unchanged. A file whose last line is not a valid segment_end
                // gets a new one appended.
                if (TryReadEventsTerminatorReason(eventsPath, out var existingReason))
                {
                    // Already terminated: display 0 speaks for the group when
                    // displays disagree.
                    if (display == 0 && existingReason is not null)
                        recoveredReason = existingReason;
                }
                else
                {
                    // Interrupted capture: close the segment from committed
                    // local timing evidence.
                    AppendSegmentEnd(eventsPath, session.SegmentIndex, display, endTimestampMs);
                }
                // Writes the file names and sidecar statistics into the display entry, creating
                // the entry if the manifest did not list this display.
                UpdateDisplayManifest(
                    manifest,
                    session.SegmentIndex,
                    display,
                    videoPath,
                    eventsPath);
                // The resolved end timestamp is collected even when the events file was already
                // terminated.
                finalizedEndTimestamps.Add(endTimestampMs);
                finalizedDisplays++;
            }

            // Runs before the quarantine decision, so audio is dropped for quarantined segments as
            // well.
            DropUnfinalizedAudio(session.SessionDir, session.SegmentIndex, manifest);

            // No display finalized: the segment is quarantined with the first recorded failure, or
            // NoDisplays if the set of displays was empty.
            if (finalizedDisplays == 0)
            {
                var reason = quarantine
                    ?? (QuarantineReason.NoDisplays, null);
                SegmentFate.Quarantine(
                    session.SessionDir,
                    session.SegmentIndex,
                    manifest,
                    reason.reason,
                    FateOrigin.LaunchRecovery,
                    reason.detail);
                return;
            }

            // Display 0's existing terminator reason wins; otherwise the reason matches the
            // capture_failure record that AppendSegmentEnd writes.
            manifest.EndReason = recoveredReason ?? "capture_failure";
            manifest.EndSource = "interrupted_session_recovery";
            // The segment ends at the latest display end. For example, displays ending at 1000 and
            // 1250 give EndedWallMs 1250.
            manifest.EndedWallMs = finalizedEndTimestamps.Max();
            if (manifest.Audio is not null)
                manifest.Audio.InterruptedAtMs = manifest.EndedWallMs;

            // Duration precedence: the largest positive encoded duration among the manifest's
            // displays, then the largest events span, then EndedWallMs minus StartedWallMs clamped
            // to at least 1. For example, start 10000 and end 10000 gives 1. If none applies,
            // ClaimedDurationMs keeps its previous value.
            var encodedDurationMs = manifest.Displays
                .Select(GetEncodedDurationMs)
                .Where(v => v is > 0)
                .DefaultIfEmpty(null)
                .Max();
            var eventDurationMs = TryGetRecoveredEventDurationMs(session.SessionDir, manifest);
            if (encodedDurationMs is > 0)
                manifest.ClaimedDurationMs = encodedDurationMs.Value;
            else if (eventDurationMs is > 0)
                manifest.ClaimedDurationMs = eventDurationMs.Value;
            else if (manifest.StartedWallMs > 0 && manifest.EndedWallMs >= manifest.StartedWallMs)
                manifest.ClaimedDurationMs = Math.Max(1, manifest.EndedWallMs.Value - manifest.StartedWallMs);

            ApplyCaptureFreshnessDiagnostics(manifest);
            // The first non-blank stale reason in manifest display order decides whether the
            // segment is saved as capture-freshness suspect.
            var capture = manifest.Displays
                .Select(d => d.CaptureSurfaceStaleReason)
                .FirstOrDefault(reason => !string.IsNullOrWhiteSpace(reason));
            // Any display failure makes the segment non-recoverable, even if another display was
            // finalized. Such a segment can then only be saved as suspect or be quarantined.
            var recoverable = quarantine is null
                && SegmentFate.CandidateEligibility(
                        session.SessionDir,
                        manifest,
                        diagnostic: false,
                        fileReasonsPermanent: true)
                    .Kind == UploadEligibilityKind.Eligible;
            string? recoveredEndReason = null;
            string label;
            if (recoverable && capture is not null)
            {
                // Both this branch and the next save the manifest before telemetry is emitted
                // below.
                SegmentManifestStore.SaveCaptureFreshnessSuspect(
                    session.SessionDir,
                    session.SegmentIndex,
                    manifest);
                recoveredEndReason = "capture_freshness_stale:" + capture;
                label = "suspect reason=" + capture;
            }
            else if (recoverable)
            {
                SegmentManifestStore.SaveRecovered(
                    session.SessionDir,
                    session.SegmentIndex,
                    manifest);
                label = "complete";
            }
            else if (ManifestHasCriticalFiles(session.SessionDir, manifest))
            {
                // For example, a held FileMissing failure for events_1_4.json gives the wire name
                // of FileMissing followed by " events_1_4.json".
                recoveredEndReason = quarantine is { } heldCriticalState
                    ? ClientTelemetry.WireEnums.ToWire(heldCriticalState.reason) + " " + heldCriticalState.detail
                    : "recovered segment timing evidence is incomplete";
                SegmentManifestStore.SaveSuspect(
                    session.SessionDir,
                    session.SegmentIndex,
                    manifest,
                    recoveredEndReason);
                label = "suspect reason=" + recoveredEndReason;
            }
            else
            {
                // The detail falls back first to the missing critical file named by eligibility or
                // the container check, then to a fixed text.
                var heldCriticalState = quarantine ?? (
                    QuarantineReason.FileMissing,
                    MissingCriticalFile(session.SessionDir, manifest) ?? "recovered segment manifest is incomplete");
                SegmentFate.Quarantine(
                    session.SessionDir,
                    session.SegmentIndex,
                    manifest,
                    heldCriticalState.reason,
                    FateOrigin.LaunchRecovery,
                    heldCriticalState.detail);
                return;
            }

            // Reached only after one of the save branches above. The suspect event fires for both
            // the capture-freshness branch and the critical-file branch, because both set
            // recoveredEndReason.
            using (Telemetry.Scope(manifest.SessionId, manifest.SegmentIndex))
            {
                // Emitted after the manifest has been saved.
                SegmentFate.EmitSealed(manifest, FateOrigin.LaunchRecovery);
                if (recoveredEndReason is not null)
                    Telemetry.Emit(Ev.SegmentSuspect(
                        manifest.SessionId,
                        manifest.SegmentIndex,
                        recoveredEndReason));
            }
            Log($"Interrupted session recovery disposition={label} session={sessionId} seg={session.SegmentIndex}");
        }

        /// <summary>
        /// Marks displays stale from their recorded frame counts. Displays already marked stale, or
        /// with no source, cursor-only or duplicate frames at all, are skipped, and an existing
        /// flag is never cleared.
        /// </summary>
        private static void ApplyCaptureFreshnessDiagnostics(SegmentManifest manifest)
        {
            foreach (var display in manifest.Displays)
            {
                if (display.CaptureSurfaceStale)
                    continue;
                if (display.SourceFrameCount
                    + display.CursorOnlyFrameCount
                    + display.DuplicateFrameCount <= 0)
                    continue;

                var reason = SegmentManifestStore.CaptureSurfaceStaleReason(display);
                if (reason is not null)
                {
                    display.CaptureSurfaceStale = true;
                    display.CaptureSurfaceStaleReason = reason;
                }
            }
        }

        /// <summary>
        /// True only when diagnostic eligibility passes and every listed display has a finalized
        /// MP4 container. An empty Displays list satisfies All.
        /// </summary>
        internal static bool ManifestHasCriticalFiles(string sessionDir, SegmentManifest manifest)
        {
            return SegmentFate.CandidateEligibility(
                    sessionDir,
                    manifest,
                    diagnostic: true,
                    fileReasonsPermanent: true)
                .Kind == UploadEligibilityKind.Eligible
                && manifest.Displays.All(display =>
                    HasFinalizedVideoContainer(sessionDir, display.VideoFile));
        }

        /// <summary>
        /// Returns the eligibility detail only when the failure is FileMissing; any other
        /// ineligible reason gives null. When eligible, returns the first video without a finalized
        /// container, or null if all of them have one.
        /// </summary>
        internal static string? MissingCriticalFile(string sessionDir, SegmentManifest manifest)
        {
            var eligibility = SegmentFate.CandidateEligibility(
                sessionDir,
                manifest,
                diagnostic: true,
                fileReasonsPermanent: true);
            if (eligibility.Kind != UploadEligibilityKind.Eligible)
                return eligibility.Reason == QuarantineReason.FileMissing
                    ? eligibility.Detail
                    : null;

            return manifest.Displays
                .Select(display => display.VideoFile)
                .FirstOrDefault(video => !HasFinalizedVideoContainer(sessionDir, video));
        }

        /// <summary>
        /// A blank name or any exception from the inspector counts as not finalized.
        /// </summary>
        private static bool HasFinalizedVideoContainer(string sessionDir, string? fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return false;
            try
            {
                return Mp4ContainerInspector.HasFinalizedContainer(
                    Path.Combine(sessionDir, fileName));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Without a frame sidecar the display is never treated as empty. With one, a .frames count
        /// file is preferred: "0" gives true, "12" gives false, and unparseable text falls through
        /// to counting frames from the sidecar.
        /// </summary>
        private static bool CommittedNoFrame(string sessionDir, int segmentIndex, int displayIndex)
        {
            try
            {
                var sidecar = Path.Combine(sessionDir, $"frame_timestamps_{displayIndex}_{segmentIndex}.jsonl");
                if (!File.Exists(sidecar))
                    return false;

                // First-open flushes the live frame count. If the process died
                // before that flush, the sidecar remains the committed local
                // timing authority for a segment that was actually empty.
                var frames = Path.Combine(sessionDir, $"clip_{displayIndex}_{segmentIndex}.frames");
                if (File.Exists(frames)
                    && long.TryParse(File.ReadAllText(frames).Trim(), out var count))
                    return count <= 0;

                var display = new SegmentDisplayManifest { DisplayIndex = displayIndex };
                SegmentSet.ApplySidecarStats(display, sidecar);
                return display.EncodedFrameCount <= 0;
            }
            catch
            {
                // Any failure returns false, so the display continues through the normal file
                // checks instead of being classed as ZeroFrames.
                return false;
            }
        }

        /// <summary>
        /// Uses the manifest's non-empty video name for the display, otherwise the default pattern,
        /// e.g. display 1 of segment 4 gives clip_1_4.mp4.
        /// </summary>
        private static string VideoFileName(SegmentManifest manifest, int displayIndex, int segmentIndex)
        {
            return manifest.Displays
                       .FirstOrDefault(d => d.DisplayIndex == displayIndex)?.VideoFile
                   is { Length: > 0 } file
                ? file : $"clip_{displayIndex}_{segmentIndex}.mp4";
        }

        /// <summary>
        /// Checks the video and events file of each display and returns the names, not paths, of
        /// those another process currently holds.
        /// </summary>
        private static List<string> LockedPayloadFiles(
            StorageManager.InterruptedSessionInfo session,
            SegmentManifest manifest,
            IEnumerable<int> displayIndexes)
        {
            var locked = new List<string>();
            foreach (var display in displayIndexes)
            {
                foreach (var file in new[]
                {
                    VideoFileName(manifest, display, session.SegmentIndex),
                    $"events_{display}_{session.SegmentIndex}.json",
                })
                {
                    if (IsHeldByAnotherProcess(Path.Combine(session.SessionDir, file)))
                        locked.Add(file);
                }
            }
            return locked;
        }

        /// <summary>
        /// Probes by opening the file for read-write with no sharing. A missing or empty file
        /// counts as free, any IOException or UnauthorizedAccessException counts as held, and any
        /// other exception counts as free.
        /// </summary>
        private static bool IsHeldByAnotherProcess(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists || info.Length == 0)
                    return false;
                using var _ = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requires the file to exist, be non-empty and have a finalized MP4 container. Any
        /// exception means the video is not recoverable.
        /// </summary>
        private static bool IsRecoverable(string videoPath)
        {
            try
            {
                var info = new FileInfo(videoPath);
                return info.Exists
                       && info.Length > 0
                       && Mp4ContainerInspector.HasFinalizedContainer(videoPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when the last non-blank line parses as JSON with type "segment_end". A reason
        /// is returned only when it is a non-blank string. Invalid JSON or a read failure gives
        /// false, which makes the caller append a new terminator.
        /// </summary>
        internal static bool TryReadEventsTerminatorReason(string eventsPath, out string? reason)
        {
            reason = null;
            try
            {
                // The terminator, when present, is the last non-blank line.
                var lines = File.ReadLines(eventsPath);
                var last = lines.Reverse().FirstOrDefault(l => !string.IsNullOrWhiteSpace(l));
                if (last is null)
                    return false;

                using var doc = JsonDocument.Parse(last);
                if (!doc.RootElement.TryGetProperty("type", out var type)
                    || type.ValueKind != JsonValueKind.String
                    || !string.Equals(type.GetString(), "segment_end", StringComparison.Ordinal))
                    return false;

                if (doc.RootElement.TryGetProperty("reason", out var r)
                    && r.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(r.GetString()))
                    reason = r.GetString();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Appends a capture_failure segment_end record with the resolved timestamp and the segment
        /// and display indexes, serialized as one JSON line so TryReadEventsTerminatorReason can
        /// find it later.
        /// </summary>
        private static void AppendSegmentEnd(string eventsPath, int segmentIndex, int displayIndex, long timestampMs)
        {
            var json = JsonSerializer.Serialize(new
            {
                type = "segment_end",
                timestamp = timestampMs,
                reason = "capture_failure",
                source = "interrupted_session_recovery",
                cause = new
                {
                    subsystem = "TorvoTec.Storage.InterruptedSessionRecovery",
                    hresult = 0,
                    condition = "InterruptedSessionRecovered",
                    detail = "Segment was finalized on next launch from last committed local timing evidence.",
                },
                segmentIndex,
                displayIndex,
            });

            // If the file does not end in '\n', a newline is prepended so the record starts on its
            // own line. An empty file, or a failed peek, gets no leading newline.
            var needsLeadingLineFeed = false;
            try
            {
                using var stream = new FileStream(eventsPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (stream.Length > 0)
                {
                    stream.Seek(-1, SeekOrigin.End);
                    needsLeadingLineFeed = stream.ReadByte() != '\n';
                }
            }
            catch
            {
            }

            var record = needsLeadingLineFeed
                ? Environment.NewLine + json + Environment.NewLine
                : json + Environment.NewLine;
            // The append is not caught here; an exception propagates to RecoverSession, which
            // quarantines the segment as RecoveryFailed.
            File.AppendAllText(eventsPath, record);
        }

        /// <summary>
        /// The sidecar's last wall_ms takes priority over the events file's last timestamp. The
        /// double value is cast to long, which truncates any fraction, e.g. 1234.9 becomes 1234.
        /// </summary>
        private static bool CanResolveRecoveredSegmentEndTimestamp(
            string sessionDir,
            int segmentIndex,
            int displayIndex,
            string eventsPath,
            out long timestampMs)
        {
            var sidecarTimestamp = TryReadLastJsonNumber(
                Path.Combine(sessionDir, $"frame_timestamps_{displayIndex}_{segmentIndex}.jsonl"),
                "wall_ms");
            if (sidecarTimestamp is { } sidecarMs)
            {
                timestampMs = (long)sidecarMs;
                return true;
            }

            var eventTimestamp = TryReadLastJsonNumber(eventsPath, "timestamp");
            if (eventTimestamp is { } eventMs)
            {
                timestampMs = (long)eventMs;
                return true;
            }

            timestampMs = 0;
            return false;
        }

        /// <summary>
        /// Walks the file from the end and returns the property from the last line that parses and
        /// holds it as a number. Blank and malformed lines are skipped; a missing file or a read
        /// failure gives null.
        /// </summary>
        private static double? TryReadLastJsonNumber(string path, string propertyName)
        {
            if (!File.Exists(path))
                return null;

            try
            {
                foreach (var line in File.ReadLines(path).Reverse())
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    try
                    {
                        using var doc = JsonDocument.Parse(line);
                        if (doc.RootElement.TryGetProperty(propertyName, out var value)
                            && value.ValueKind == JsonValueKind.Number
                            && value.TryGetDouble(out var number))
                        {
                            return number;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Takes the largest positive events span over all displays in the manifest, including
        /// displays that were already listed before recovery, and returns null when none is
        /// positive.
        /// </summary>
        private static long? TryGetRecoveredEventDurationMs(string sessionDir, SegmentManifest manifest)
        {
            var endTimestamp = manifest.Displays
                .Select(display => TryReadEventSpanMs(Path.Combine(sessionDir, display.EventsFile)))
                .Where(v => v is > 0)
                .DefaultIfEmpty(null)
                .Max();
            if (!endTimestamp.HasValue || endTimestamp.Value <= 0)
                return null;
            return endTimestamp.Value;
        }

        /// <summary>
        /// A span that is present is clamped to at least 1, so 0 or a negative span becomes 1.
        /// </summary>
        private static long? TryReadEventSpanMs(string path)
        {
            var span = SegmentSet.ReadEventSpanMs(path);
            return span is null ? null : Math.Max(1, span.Value);
        }

        /// <summary>
        /// Ensures the manifest has an entry for the display and points it at the recovered files.
        /// An Auto backend is replaced by DesktopDuplication. The frame sidecar is looked for next
        /// to the video; if it is absent, the sidecar name and statistics are not set.
        /// </summary>
        private static void UpdateDisplayManifest(SegmentManifest manifest, int segmentIndex, int displayIndex, string videoPath, string eventsPath)
        {
            var display = manifest.Displays.FirstOrDefault(d => d.DisplayIndex == displayIndex);
            if (display is null)
            {
                display = new SegmentDisplayManifest { DisplayIndex = displayIndex };
                manifest.Displays.Add(display);
            }
            if (display.Backend == CaptureBackendKind.Auto)
                display.Backend = CaptureBackendKind.DesktopDuplication;
            display.VideoFile = Path.GetFileName(videoPath);
            display.EventsFile = Path.GetFileName(eventsPath);
            var frameSidecar = $"frame_timestamps_{displayIndex}_{segmentIndex}.jsonl";
            var sidecarPath = Path.Combine(
                Path.GetDirectoryName(videoPath)!,
                frameSidecar);
            if (!File.Exists(sidecarPath))
                return;
            display.FrameSidecarFile = frameSidecar;
            ApplySidecarStats(display, sidecarPath);
        }

        private static void ApplySidecarStats(SegmentDisplayManifest display, string sidecarPath)
        {
            SegmentSet.ApplySidecarStats(display, sidecarPath);
        }

        private static long? GetEncodedDurationMs(SegmentDisplayManifest display)
        {
            return SegmentSet.GetEncodedDurationMs(display);
        }

        /// <summary>
        /// The caller-info attributes let each message carry the calling member, file and line into
        /// the recording log.
        /// </summary>
        private static void Log(string message,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string filePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            IxvetoLog.Recording(message, memberName, filePath, lineNumber);
        }
    }
}
