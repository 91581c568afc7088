using System.Collections.Concurrent;
using System.Diagnostics;
using ClientTelemetry;
using TorvoTec.Auth;
using TorvoTec.RecorderCore.Segments;
using TorvoTec.Storage;
using TorvoTec.Sync;

namespace TorvoTec.Upload;

/// <summary>
/// Uploads sealed segments. Each pass runs the retention sweep, discovers the pending segments in
/// priority order and uploads them one at a time: the upload ledger (segment_{i}.upload.json) with each
/// file's digest, the device-signed upload request for presigned targets, one PUT per file or one per
/// part, multipart-complete, upload-complete with the completion region, and then the segment's local
/// files are deleted. A failure is classified by <see cref="UploadFailurePolicy"/> and answered: a fresh
/// presign, a rehash, a heal, a new token, a paused account, or a durable retry later.
/// </summary>
internal sealed class UploadService : IDisposable
{
    private static readonly TimeSpan PassInterval = TimeSpan.FromMinutes(1);
    private const int InLoopAttempts = 3;
    private const int HealLimit = 2;

    private readonly StorageManager _storage;
    private readonly Func<CancellationToken, Task<string>> _token;
    private readonly Func<string, CancellationToken, Task<string?>> _tokenAfterRejection;
    private readonly Func<string?> _userId;
    private readonly Func<string?> _deviceId;
    private readonly Func<(string? Directory, int? Index)> _activeSegment;
    private readonly UploadSegmentDiscovery _discovery;
    private readonly UploadOpportunityClock _clock;
    private readonly UploadRetryScheduler _retries;
    private readonly UploadAwakeRequest _awake = new();
    private readonly ConcurrentDictionary<string, byte> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _passLock = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0);
    private CancellationTokenSource? _cts;
    private string? _accessToken;

    private enum Reaction { Retry, Defer, Quarantined, Deleted, Stop }

    /// <param name="token">The signed-in session's access token, taken once per pass.</param>
    /// <param name="tokenAfterRejection">A token to retry with after the backend refused the given one; null signs the pass off.</param>
    /// <param name="usable">Whether upload is usable now (signed in, online); the opportunity clock counts only that time.</param>
    public UploadService(StorageManager storage, Func<CancellationToken, Task<string>> token,
        Func<string, CancellationToken, Task<string?>> tokenAfterRejection, Func<string?> userId, Func<string?> deviceId,
        Func<(string? Directory, int? Index)> activeSegment, Func<bool> usable)
    {
        _storage = storage;
        _token = token;
        _tokenAfterRejection = tokenAfterRejection;
        _userId = userId;
        _deviceId = deviceId;
        _activeSegment = activeSegment;
        _clock = new UploadOpportunityClock(storage.RecordingsDirectory(), usable);
        _retries = new UploadRetryScheduler(usable, Trigger);
        _discovery = new UploadSegmentDiscovery(storage, activeSegment, key => _inFlight.ContainsKey(key),
            (key, reason) => _retries.Schedule(key, TimeSpan.FromSeconds(AppConfig.BackgroundUploadRetryDelaysSeconds[0]), $"Local readiness retry {key} ({reason})"),
            () => _clock.Seconds);
    }

    public UploadProgressInfo Progress { get; private set; } = new(false, 0, 0, null, null, null, 0, 0);

    /// <summary>Each progress step, for the CoreBridge upload state.</summary>
    public event Action<UploadProgressInfo>? ProgressChanged;

    /// <summary>Starts the opportunity clock, the retry scheduler and the pass loop; idempotent.</summary>
    public void Start()
    {
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        _clock.Start();
        _retries.Start();
        RecordingPause.Changed += OnRecordingPauseChanged;
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await RunPassAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex) { IxvetoLog.Upload("upload pass failed: " + IxvetoLog.ExceptionSummary(ex)); }
                try { await _wake.WaitAsync(PassInterval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        });
    }

    /// <summary>Runs the next pass now (a sealed segment, a due retry, a sign-in).</summary>
    public void Trigger() => _wake.Release();

    /// <summary>A lifted recording pause lets uploads go again: the next pass runs now.</summary>
    private void OnRecordingPauseChanged()
    {
        if (!RecordingPause.IsPaused) Trigger();
    }

    public void Stop()
    {
        RecordingPause.Changed -= OnRecordingPauseChanged;
        _cts?.Cancel();
        _cts = null;
        _retries.Stop();
        _clock.Stop();
    }

    public void Dispose() => Stop();

    /// <summary>One pass within <paramref name="budget"/>, for an install that waits for the queue.</summary>
    public async Task DrainAsync(TimeSpan budget)
    {
        using var cts = new CancellationTokenSource(budget);
        try { await RunPassAsync(cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    /// <summary>One pass; returns how many segments went up.</summary>
    public async Task<int> RunPassAsync(CancellationToken ct)
    {
        await _passLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            UploadRetentionSweep.Run(_storage, _clock.Seconds,
                (dir, index) => IsActive(dir, index) || _inFlight.ContainsKey(UploadSegmentDiscovery.SegmentKey(Path.GetFileName(dir), index)));
            var segments = _discovery.DiscoverPendingSegments();
            if (segments.Count == 0) return 0;
            try
            {
                _accessToken = await _token(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                IxvetoLog.LocalOnly("upload", "upload pass skipped, no session token: " + ex.Message);
                return 0;
            }

            var uploaded = 0;
            Awake(true);
            try
            {
                foreach (var segment in segments)
                {
                    ct.ThrowIfCancellationRequested();
                    var key = UploadSegmentDiscovery.SegmentKey(segment.ClientSessionId, segment.SegmentIndex);
                    if (!_inFlight.TryAdd(key, 0)) continue;
                    try
                    {
                        Report(new(true, segments.Count, uploaded, segment.ClientSessionId, segment.SegmentIndex, null, 0, 0));
                        var reaction = await UploadWithRetriesAsync(segment, ct).ConfigureAwait(false);
                        if (reaction is null) uploaded++;
                        else if (reaction == Reaction.Stop) break;
                    }
                    finally
                    {
                        _inFlight.TryRemove(key, out _);
                    }
                }
            }
            finally
            {
                Awake(false);
                Report(new(false, segments.Count, uploaded, null, null, null, 0, 0));
            }
            return uploaded;
        }
        finally
        {
            _passLock.Release();
        }
    }

    /// <summary>Null when the segment went up; otherwise how its last failure was answered.</summary>
    private async Task<Reaction?> UploadWithRetriesAsync(SegmentInfo segment, CancellationToken ct)
    {
        var store = new UploadManifestStore(segment.SessionDir, segment.SegmentIndex);
        var key = UploadSegmentDiscovery.SegmentKey(segment.ClientSessionId, segment.SegmentIndex);
        for (var attempt = 1; ; attempt++)
        {
            var ledger = store.LoadOrCreate();
            try
            {
                await UploadSegmentAsync(segment, store, ledger, ct).ConfigureAwait(false);
                _discovery.ForgetSegment(key);
                _retries.Forget(key);
                return null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                var (reaction, failure) = await ReactAsync(segment, ledger, ex, ct).ConfigureAwait(false);
                ledger.LastErrorCode = failure.DurableErrorCode;
                ledger.LastErrorMessage = ex.Message;
                if (reaction == Reaction.Retry && attempt < InLoopAttempts)
                {
                    Failed(segment, ledger, failure, ex, null);
                    store.Save(ledger);
                    if (failure.RetryInLoop) await Task.Delay(TimeSpan.FromSeconds(attempt), ct).ConfigureAwait(false);
                    continue;
                }
                long? retryIn = null;
                if (reaction is Reaction.Retry or Reaction.Defer)
                {
                    var delays = AppConfig.BackgroundUploadRetryDelaysSeconds;
                    var count = UploadMarkerFiles.IncrementAttemptCount(segment.SessionDir, segment.SegmentIndex);
                    retryIn = delays[Math.Min(count, delays.Length) - 1];
                    ledger.NextRetryWallMs = UploadManifestStore.NowMs() + retryIn * 1000;
                    _retries.Schedule(key, TimeSpan.FromSeconds(retryIn.Value), $"Upload retry {key}");
                }
                Failed(segment, ledger, failure, ex, retryIn);
                if (reaction is not (Reaction.Quarantined or Reaction.Deleted)) store.Save(ledger);
                return reaction;
            }
        }
    }

    /// <summary>What the failure asks for, and the failure as it is recorded.</summary>
    private async Task<(Reaction, UploadFailure)> ReactAsync(SegmentInfo segment, UploadManifest ledger, Exception ex, CancellationToken ct)
    {
        var failure = UploadFailurePolicy.Classify(ex);
        if (ex is APIClientException api)
        {
            if (api.IsRecordingPaused)
            {
                RecordingPause.ApplyUploadRefusal(_userId());
                return (Blocked(BlockReason.ServerBlocked, segment, api), failure);
            }
            if (api.IsRecordedBeforeResume)
            {
                // Recorded while the account's pause was on: the backend will never take it.
                SegmentFate.Delete(segment.SessionDir, segment.SegmentIndex, DeleteCause.RecordingPaused,
                    SegmentManifestStore.TryLoad(SegmentManifestStore.ManifestPath(segment.SessionDir, segment.SegmentIndex)), ledger, detail: api.Code);
                SegmentFate.RemoveSessionDirIfEmpty(segment.SessionDir);
                return (Reaction.Deleted, failure);
            }
            if (api.IsUpdateRequired) return (Blocked(BlockReason.UpdateRequired, segment, api), failure);
            if (api.IsDeviceOrProfileBlocked) return (Blocked(BlockReason.DeviceBanned, segment, api), failure);
            if (api.StatusCode == 401)
            {
                var fresh = _accessToken is null ? null : await _tokenAfterRejection(_accessToken, ct).ConfigureAwait(false);
                if (fresh is null) return (Blocked(BlockReason.Auth, segment, api), failure);
                _accessToken = fresh;
                return (Reaction.Retry, failure);
            }
        }
        if (failure.HealCode is { } heal)
        {
            if (UploadFailurePolicy.HealReaction(heal) is { } healReaction) Count.UploadReaction(healReaction);
            if (UploadMarkerFiles.IncrementHealCount(segment.SessionDir, segment.SegmentIndex) > HealLimit)
            {
                Count.UploadReaction(UploadReaction.HealEscalated);
                SegmentFate.Quarantine(segment.SessionDir, segment.SegmentIndex, null, QuarantineReason.HealEscalated,
                    FateOrigin.Upload, heal, ledger.Attempts);
                return (Reaction.Quarantined, failure);
            }
            // A segment heal sends every file again; a file heal the one being completed.
            foreach (var file in ledger.Files.Where(f => failure.HealScope == HealScope.Segment || !f.Uploaded || f.Name == failure.HealFile))
                (file.Uploaded, file.UploadId, file.Parts) = (false, null, []);
            return (Reaction.Retry, failure);
        }
        if (UploadFailurePolicy.RecoveryResetsMultipartState(ex))
        {
            if (failure.UploadGone) Count.UploadReaction(UploadReaction.UploadGone);
            foreach (var file in ledger.Files.Where(f => !f.Uploaded)) (file.UploadId, file.Parts) = (null, []);
        }
        if (ex is S3UploadException { Failure: S3UploadFailure.DigestMismatch } s3)
        {
            // The bytes on disk no longer match the digest declared for them: hash again. The same
            // digest rejected again will not pass on a retry.
            Count.UploadReaction(UploadReaction.DigestRehash);
            var path = Path.Combine(segment.SessionDir, s3.FileName);
            UploadFileDigests.Invalidate(path);
            if (ledger.Files.FirstOrDefault(f => f.Name == s3.FileName)?.Sha256 == UploadFileDigests.For(path).Sha256)
                return (Reaction.Defer, UploadFailurePolicy.Classify(new UploadDigestRejectedException(s3.FileName, s3)));
            return (Reaction.Retry, failure);
        }
        if (failure.S3 == S3UploadFailure.PresignRejected)
        {
            Count.UploadReaction(UploadReaction.PresignRefresh);
            return (Reaction.Retry, failure);
        }
        return (failure.RetryInLoop || failure.EscapesLoop ? Reaction.Retry : Reaction.Defer, failure);
    }

    private async Task UploadSegmentAsync(SegmentInfo segment, UploadManifestStore store, UploadManifest ledger, CancellationToken ct)
    {
        var dir = segment.SessionDir;
        var index = segment.SegmentIndex;
        var started = Stopwatch.GetTimestamp();
        var manifest = SegmentManifestStore.TryLoad(SegmentManifestStore.ManifestPath(dir, index))
            ?? throw new InvalidOperationException($"segment manifest of seg={index} is gone");
        var names = new List<string> { SegmentManifestStore.ManifestFileName(index), manifest.AudioFile ?? "" };
        foreach (var display in manifest.Displays) names.AddRange([display.VideoFile, display.EventsFile, display.FrameSidecarFile ?? ""]);
        names.AddRange(UploadSessionMetadataWriter.Write(dir, manifest, name => ledger.Files.Any(f => f.Name == name)));

        // The ledger keeps what already went up, as long as the file is the one that went up.
        var files = new List<UploadFileManifest>();
        var digests = new Dictionary<string, UploadFileDigest>();
        foreach (var name in names.Where(n => n.Length > 0 && File.Exists(Path.Combine(dir, n))).Distinct()
                     .OrderBy(UploadFileKinds.EvidenceRank).ThenBy(n => n, StringComparer.Ordinal))
        {
            var digest = digests[name] = UploadFileDigests.For(Path.Combine(dir, name));
            var size = new FileInfo(Path.Combine(dir, name)).Length;
            var entry = ledger.Files.FirstOrDefault(f => f.Name == name);
            files.Add(entry is not null && entry.SizeBytes == size && entry.Sha256 == digest.Sha256
                ? entry
                : new UploadFileManifest { Name = name, SizeBytes = size, Sha256 = digest.Sha256 });
        }
        ledger.Files = files;
        ledger.SessionId = segment.ClientSessionId;
        ledger.SegmentIndex = index;
        ledger.Attempts++;
        ledger.LastAttemptWallMs = UploadManifestStore.NowMs();
        ledger.NextRetryWallMs = null;

        var api = new APIClient();
        api.SetAccessToken(_accessToken ?? "");
        var pending = files.Where(f => !f.Uploaded).ToList();
        var multipart = false;
        if (pending.Count > 0)
        {
            ledger.State = UploadManifestState.RequestingUrls;
            store.Save(ledger);
            var request = new UploadRequestBody
            {
                ClientSessionId = segment.ClientSessionId,
                DeviceId = _deviceId(),
                SegmentIndex = index,
                Files = pending.Select(f => new UploadRequestFile
                {
                    Name = f.Name, SizeBytes = f.SizeBytes, Sha256 = f.Sha256!, ContentType = UploadFileKinds.ContentTypeFor(f.Name),
                    PartSha256 = digests[f.Name].PartSha256, UploadId = f.UploadId,
                }).ToList(),
            };
            var targets = await api.RequestUploadAsync(request, _userId(), ct).ConfigureAwait(false);
            ledger.UrlsIssuedWallMs = UploadManifestStore.NowMs();
            ledger.State = UploadManifestState.Uploading;
            store.Save(ledger);

            long total = pending.Sum(f => f.SizeBytes), sent = 0;
            foreach (var target in targets.Files)
            {
                var entry = pending.FirstOrDefault(f => f.Name == target.Name)
                    ?? throw new InvalidOperationException($"upload target for an unknown file {target.Name}");
                var path = Path.Combine(dir, entry.Name);
                Action<long, long> progress = (done, _) => Report(new(true, Progress.TotalSegments, Progress.CompletedSegments,
                    segment.ClientSessionId, index, entry.Name, total, sent + done));
                entry.Key = target.Key;
                entry.Mode = target.Mode;
                if (target.Mode == "multipart")
                {
                    multipart = true;
                    await UploadPartsAsync(api, segment, store, ledger, entry, target, digests[entry.Name], progress, ct).ConfigureAwait(false);
                }
                else
                {
                    await S3Uploader.UploadFileAsync(path, target.Url!, UploadFileKinds.ContentTypeFor(entry.Name), target.Headers, progress, ct)
                        .ConfigureAwait(false);
                }
                (entry.Uploaded, entry.UploadedWallMs, entry.LastErrorCode) = (true, UploadManifestStore.NowMs(), null);
                store.Save(ledger);
                sent += entry.SizeBytes;
            }
        }

        ledger.State = UploadManifestState.Completing;
        store.Save(ledger);
        var completed = await api.CompleteUploadAsync(new UploadCompleteRequest
        {
            ClientSessionId = segment.ClientSessionId,
            DeviceId = _deviceId(),
            SegmentIndex = index,
            ClaimedDurationMs = manifest.ClaimedDurationMs,
            StartedWallMs = manifest.StartedWallMs,
            Files = files.Select(f => new UploadedFile { Name = f.Name, Key = f.Key ?? "", SizeBytes = f.SizeBytes, Sha256 = f.Sha256 }).ToList(),
        }, UploadCompletionRegion.HeaderValue, ct).ConfigureAwait(false);
        ledger.State = UploadManifestState.Complete;
        store.Save(ledger);

        using (Telemetry.Scope(segment.ClientSessionId, index))
        {
            Telemetry.Emit(Ev.UploadFinished(segment.ClientSessionId, index, ledger.Attempts, files.Count, files.Sum(f => f.SizeBytes),
                (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds, multipart: multipart, serverStatus: completed.Status));
        }
        Count.SegmentUploadOk();
        if (manifest.EndedWallMs is { } ended) Observe.UploadLatencyS((UploadManifestStore.NowMs() - ended) / 1000.0);
        IxvetoLog.Upload($"segment uploaded session={segment.ClientSessionId} seg={index} files={files.Count} attempts={ledger.Attempts} status={completed.Status}");

        var (failures, _) = SegmentFate.DeleteFiles(dir, index, manifest);
        if (failures.Count > 0)
            IxvetoLog.LocalOnly("upload", $"uploaded segment not fully deleted session={segment.ClientSessionId} seg={index} first={failures[0].File}: {failures[0].Reason}");
        SegmentFate.RemoveSessionDirIfEmpty(dir);
    }

    /// <summary>
    /// The parts of one multipart file: a part with an ETag in the ledger went up on an earlier
    /// attempt of the same upload and is not sent again.
    /// </summary>
    private async Task UploadPartsAsync(APIClient api, SegmentInfo segment, UploadManifestStore store, UploadManifest ledger,
        UploadFileManifest entry, UploadTarget target, UploadFileDigest digest, Action<long, long> progress, CancellationToken ct)
    {
        if (entry.UploadId != target.UploadId) (entry.UploadId, entry.Parts) = (target.UploadId, []);
        else if (entry.Parts.Any(p => p.ETag is not null)) Count.UploadReaction(UploadReaction.PartsResumed);
        var partSize = entry.PartSizeBytes = target.PartSizeBytes ?? UploadFileDigests.MultipartPartSizeBytes;
        var path = Path.Combine(segment.SessionDir, entry.Name);
        foreach (var part in target.Parts ?? [])
        {
            var offset = (part.PartNumber - 1) * partSize.Value;
            var record = entry.Parts.FirstOrDefault(p => p.PartNumber == part.PartNumber);
            if (record is null)
                entry.Parts.Add(record = new UploadPartManifest { PartNumber = part.PartNumber, Offset = offset, SizeBytes = Math.Min(partSize.Value, entry.SizeBytes - offset) });
            if (record.ETag is not null) continue;
            record.ETag = await S3Uploader.UploadFilePartAsync(path, record.Offset, record.SizeBytes, part.Url, part.Headers,
                (done, _) => progress(record.Offset + done, entry.SizeBytes), ct, part.PartNumber).ConfigureAwait(false);
            record.UploadedWallMs = UploadManifestStore.NowMs();
            store.Save(ledger);
        }
        var completed = await api.CompleteMultipartAsync(new MultipartCompleteRequest
        {
            ClientSessionId = segment.ClientSessionId,
            DeviceId = _deviceId() ?? "",
            SegmentIndex = segment.SegmentIndex,
            FileName = entry.Name,
            UploadId = entry.UploadId ?? "",
            ExpectedSizeBytes = entry.SizeBytes,
            Parts = entry.Parts.OrderBy(p => p.PartNumber).Select(p => new MultipartPartComplete
            {
                PartNumber = p.PartNumber, ETag = p.ETag ?? "", Sha256 = digest.PartSha256?.ElementAtOrDefault(p.PartNumber - 1),
            }).ToList(),
        }, ct).ConfigureAwait(false);
        if (completed.Status != "completed") throw new MultipartCompleteRejectedException(entry.Name, completed.Status);
        if (completed.Key.Length > 0) entry.Key = completed.Key;
    }

    private Reaction Blocked(BlockReason reason, SegmentInfo segment, APIClientException api)
    {
        Telemetry.Emit(Ev.UploadBlocked(reason, segment.ClientSessionId, segment.SegmentIndex, api.StatusCode));
        IxvetoLog.Upload($"upload stopped session={segment.ClientSessionId} seg={segment.SegmentIndex} reason={reason.ToWire()} code={api.Code ?? "-"}");
        return Reaction.Stop;
    }

    private static void Failed(SegmentInfo segment, UploadManifest ledger, UploadFailure failure, Exception ex, long? retryInS)
    {
        using (Telemetry.Scope(segment.ClientSessionId, segment.SegmentIndex))
        {
            Telemetry.Emit(Ev.UploadFailed(segment.ClientSessionId, segment.SegmentIndex, ledger.Attempts, failure.Phase, failure.ErrorKind,
                failure.HttpStatus, failure.ErrorCode, ex.Message, retryInS));
        }
        IxvetoLog.Upload($"upload failed session={segment.ClientSessionId} seg={segment.SegmentIndex} attempt={ledger.Attempts} " +
            $"code={failure.DurableErrorCode} retry_in_s={retryInS?.ToString() ?? "-"}: {IxvetoLog.ExceptionSummary(ex)}");
    }

    private bool IsActive(string dir, int index) =>
        _activeSegment() is { Directory: { } active, Index: { } activeIndex } &&
        activeIndex == index && string.Equals(active, dir, StringComparison.OrdinalIgnoreCase);

    private void Report(UploadProgressInfo info)
    {
        Progress = info;
        ProgressChanged?.Invoke(info);
    }

    private void Awake(bool on)
    {
        try
        {
            if (on) _awake.Acquire("upload pass");
            else _awake.Release("upload pass ended");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No power requests on this system: the pass runs without one.
        }
    }
}
