using System.Security.Cryptography;
using System.Text.Json;
using TorvoTec.Auth;
using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Clock;
using TorvoTec.RecorderCore.Encode;
using TorvoTec.RecorderCore.Segments;
using TorvoTec.Storage;
using TorvoTec.Sync;
using TorvoTec.Tests.Support;
using TorvoTec.Upload;

namespace TorvoTec.Tests.Upload;

public sealed class UploadTests : IDisposable
{
    private readonly BackendServer _backend = new();
    private readonly StorageManager _storage = new();
    private SupabaseTokenResponse _session = null!;

    public UploadTests()
    {
        Environment.SetEnvironmentVariable("IXVETO_SUPABASE_URL", _backend.BaseUrl.ToString().TrimEnd('/'));
        foreach (var dir in Directory.GetDirectories(_storage.RecordingsDirectory())) Directory.Delete(dir, recursive: true);
    }

    public void Dispose()
    {
        UploadRetentionPolicy.ResetForTest();
        _backend.Dispose();
    }

    private async Task<UploadService> Service(Func<CancellationToken, Task<string>>? token = null, Func<string, CancellationToken, Task<string?>>? again = null)
    {
        (_, _session) = await _backend.SignIn("uploader@example.test");
        return new UploadService(_storage, token ?? (_ => Task.FromResult(_session.AccessToken)), again ?? ((_, _) => Task.FromResult<string?>(null)),
            () => _session.User!.Id, () => "device-1", () => (null, null), () => true);
    }

    /// <summary>A finished session folder: per segment a finalized clip, its events, frame sidecar and a Complete manifest.</summary>
    private string Session(string name, params int[] segments)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_storage.RecordingsDirectory(), name)).FullName;
        foreach (var index in segments) Segment(dir, index);
        return dir;
    }

    private static SegmentManifest Segment(string dir, int index, SegmentManifestState state = SegmentManifestState.Complete, long mediaBytes = 4096)
    {
        Mp4(Path.Combine(dir, $"clip_0_{index}.mp4"), mediaBytes, (byte)index);
        File.WriteAllLines(Path.Combine(dir, $"events_0_{index}.json"),
        [
            """{"type":"click","timestamp":1000,"down":true,"button":"left"}""",
            """{"type":"key","timestamp":1500,"down":true}""",
            """{"type":"key","timestamp":1600,"down":true,"repeat":true,"injected":true}""",
        ]);
        var sidecar = Path.Combine(dir, $"frame_timestamps_0_{index}.jsonl");
        File.WriteAllLines(sidecar, Enumerable.Range(0, 30).Select(i => SegmentSet.SidecarLine(new EncodedFrameCommit(i, i * 33_333_333L, 33_333_333,
            1000 + i * 33, CaptureFrameKind.Source, TimestampQuality.Authoritative, TimestampKind.DxgiLastPresentTime, CaptureBackendKind.DesktopDuplication, 1))));
        var display = new SegmentDisplayManifest
        {
            VideoFile = $"clip_0_{index}.mp4", EventsFile = $"events_0_{index}.json", FrameSidecarFile = Path.GetFileName(sidecar),
            CaptureFps = 30, Backend = CaptureBackendKind.DesktopDuplication,
        };
        SegmentSet.ApplySidecarStats(display, sidecar);
        var manifest = new SegmentManifest
        {
            SessionId = Path.GetFileName(dir), SegmentIndex = index, State = state, StartedWallMs = 1000, EndedWallMs = 2000, ClaimedDurationMs = 1000,
            Displays = [display],
        };
        new SegmentManifestStore(dir, index).Save(manifest);
        return manifest;
    }

    /// <summary>An MP4 with its file type, media and movie boxes, the media filled with a pattern.</summary>
    private static void Mp4(string path, long mediaBytes, byte seed)
    {
        using var file = File.Create(path);
        void Box(string type, long payload, Action? body = null)
        {
            file.Write(BitConverter.GetBytes((uint)(8 + payload)).Reverse().ToArray());
            file.Write(System.Text.Encoding.ASCII.GetBytes(type));
            body?.Invoke();
        }
        Box("ftyp", 4, () => file.Write("isom"u8));
        var chunk = Enumerable.Range(0, 1 << 20).Select(i => (byte)(i * 31 + seed)).ToArray();
        Box("mdat", mediaBytes, () =>
        {
            for (long left = mediaBytes; left > 0; left -= chunk.Length) file.Write(chunk, 0, (int)Math.Min(left, chunk.Length));
        });
        Box("moov", 0);
    }

    private async Task<JsonElement[]> Uploaded(string sessionId) =>
        JsonDocument.Parse(await _backend.Http.GetStringAsync("/test/segments")).RootElement.EnumerateArray()
            .Where(s => s.GetProperty("clientSessionId").GetString() == sessionId).OrderBy(s => s.GetProperty("segmentIndex").GetInt32()).ToArray();

    private async Task<byte[]> Stored(JsonElement segment, string fileName) =>
        await _backend.Http.GetByteArrayAsync("/test/object?key=" + Uri.EscapeDataString(
            segment.GetProperty("keys").EnumerateArray().Select(k => k.GetString()!).Single(k => k.EndsWith("/" + fileName))));

    [Fact]
    public async Task Finished_session_is_uploaded_with_its_metadata_and_deleted_locally()
    {
        var dir = Session("2026-12-01_10-00-00", 0, 1);
        var clip = await File.ReadAllBytesAsync(Path.Combine(dir, "clip_0_1.mp4"));
        // The recorder wrote segment 1's metadata when it sealed it, a while before this upload.
        var sealedMetadata = Path.Combine(dir, "metadata_0_1.json");
        UploadSessionMetadataWriter.Write(dir, SegmentManifestStore.TryLoad(SegmentManifestStore.ManifestPath(dir, 1))!);
        File.WriteAllText(sealedMetadata, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(sealedMetadata),
            "\"uploaded_at\":\"[^\"]+\"", "\"uploaded_at\":\"2026-12-01T10:05:00Z\""));
        var sending = DateTimeOffset.UtcNow.AddSeconds(-1);
        var service = await Service();

        Assert.Equal(2, await service.RunPassAsync(CancellationToken.None));

        Assert.False(Directory.Exists(dir));
        var segments = await Uploaded("2026-12-01_10-00-00");
        Assert.Equal(new[] { 0, 1 }, segments.Select(s => s.GetProperty("segmentIndex").GetInt32()));
        Assert.All(segments, s => Assert.Equal("us-east-1", s.GetProperty("region").GetString()));
        Assert.Equal(clip, await Stored(segments[1], "clip_0_1.mp4"));
        Assert.Equal("complete", JsonDocument.Parse(await Stored(segments[1], "segment_1.manifest.json")).RootElement.GetProperty("state").GetString());
        var metadata = JsonDocument.Parse(await Stored(segments[1], "metadata_0_1.json")).RootElement;
        Assert.Equal("2026-12-01_10-00-00", metadata.GetProperty("session").GetProperty("client_session_id").GetString());
        Assert.Equal(1, metadata.GetProperty("activity").GetProperty("total_clicks").GetInt32());
        Assert.Equal(1, metadata.GetProperty("activity").GetProperty("total_keystrokes").GetInt32());
        Assert.Equal(1, metadata.GetProperty("integrity").GetProperty("synthetic_event_count").GetInt32());
        Assert.Equal(30, metadata.GetProperty("integrity").GetProperty("timing_validation").GetProperty("encoded_frame_count").GetInt64());
        Assert.True(metadata.GetProperty("session").GetProperty("uploaded_at").GetDateTimeOffset() >= sending);
    }

    [Fact]
    public async Task Uploaded_segment_left_on_disk_is_deleted_rather_than_reported_lost()
    {
        var dir = Session("2026-12-06_10-00-00", 0);
        // Its upload completed, but the local delete stopped after the clip; the manifest is past the missing-file grace.
        new UploadManifestStore(dir, 0).Save(new UploadManifest { State = UploadManifestState.Complete, SessionId = "2026-12-06_10-00-00", Attempts = 1 });
        File.Delete(Path.Combine(dir, "clip_0_0.mp4"));
        File.SetLastWriteTimeUtc(SegmentManifestStore.ManifestPath(dir, 0), DateTime.UtcNow - TimeSpan.FromHours(1));

        Assert.Equal(0, await (await Service()).RunPassAsync(CancellationToken.None));

        Assert.False(Directory.Exists(dir));
        Assert.Empty(await Uploaded("2026-12-06_10-00-00"));
    }

    [Fact]
    public async Task A_lifted_recording_pause_wakes_the_uploads()
    {
        var dir = Session("2026-12-07_10-00-00", 0);
        RecordingPause.Initialize(() => _session.User!.Id, Path.Combine(TempDir.New(), "recording_pause.json"));
        await _backend.Post("/test/recording-pause", new { paused = true, pauseId = 5 });
        using var service = await Service();
        service.Start();
        for (var i = 0; i < 100 && !RecordingPause.IsPaused; i++) await Task.Delay(100);
        Assert.True(RecordingPause.IsPaused);

        // The pause is lifted, and the next desktop sync says so.
        await _backend.Post("/test/recording-pause", new { paused = false, pauseId = 5 });
        await new DesktopSyncClient(_ => Task.FromResult(_session.AccessToken), () => _session.User!.Id, () => null,
            new DesktopConfigCache(Path.Combine(TempDir.New(), "desktop_config.json")), (_, _, _) => Task.FromResult(false)).SyncOnceAsync(CancellationToken.None);
        for (var i = 0; i < 100 && Directory.Exists(dir); i++) await Task.Delay(100);

        Assert.False(Directory.Exists(dir));
        Assert.Single(await Uploaded("2026-12-07_10-00-00"));
    }

    [Fact]
    public async Task A_segment_recorded_while_the_account_was_paused_is_deleted_when_the_backend_refuses_it()
    {
        await _backend.Post("/test/recording-pause", new { paused = true, pauseId = 6 });
        var dir = Session("2026-12-08_10-00-00");
        var manifest = Segment(dir, 0);
        manifest.StartedWallMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        new SegmentManifestStore(dir, 0).Save(manifest);
        await _backend.Post("/test/recording-pause", new { paused = false, pauseId = 6 });

        Assert.Equal(0, await (await Service()).RunPassAsync(CancellationToken.None));

        Assert.False(Directory.Exists(dir));
        Assert.Empty(await Uploaded("2026-12-08_10-00-00"));
    }

    [Fact]
    public async Task Multipart_upload_resumes_after_a_failed_part()
    {
        var dir = Session("2026-12-02_10-00-00");
        Segment(dir, 0, mediaBytes: 129L << 20);
        var path = Path.Combine(dir, "clip_0_0.mp4");
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        // The second part's presigned URL is refused once: the upload asks again and carries on from part 2.
        await _backend.Post("/test/fail", new { step = "part", status = 403, code = "SignatureDoesNotMatch", count = 1, part = 2 });
        var service = await Service();

        Assert.Equal(1, await service.RunPassAsync(CancellationToken.None));

        var segment = (await Uploaded("2026-12-02_10-00-00")).Single();
        Assert.Equal(sha, Convert.ToHexString(SHA256.HashData(await Stored(segment, "clip_0_0.mp4"))));
        var puts = JsonDocument.Parse(await _backend.Http.GetStringAsync("/test/puts")).RootElement;
        var key = segment.GetProperty("keys").EnumerateArray().Select(k => k.GetString()!).Single(k => k.EndsWith("/clip_0_0.mp4"));
        Assert.Equal(new[] { 1, 1, 1 }, new[] { 1, 2, 3 }.Select(n => puts.GetProperty($"{key}#{n}").GetInt32()));
    }

    [Fact]
    public async Task Failures_get_the_reaction_the_policy_names()
    {
        // A refused presigned URL: fresh targets, the same pass.
        Session("2026-12-03_10-00-00", 0);
        await _backend.Post("/test/fail", new { step = "put", status = 403, code = "AccessDenied", count = 1 });
        Assert.Equal(1, await (await Service()).RunPassAsync(CancellationToken.None));

        // The bytes changed after they were hashed (same size and time): the object store refuses the
        // digest, the file is hashed again and the new bytes go up.
        var dir = Session("2026-12-03_11-00-00", 0);
        var clip = Path.Combine(dir, "clip_0_0.mp4");
        UploadFileDigests.For(clip);
        var written = File.GetLastWriteTimeUtc(clip);
        var changed = File.ReadAllBytes(clip);
        changed[^20] ^= 0xFF;
        File.WriteAllBytes(clip, changed);
        File.SetLastWriteTimeUtc(clip, written);
        Assert.Equal(1, await (await Service()).RunPassAsync(CancellationToken.None));
        Assert.Equal(changed, await Stored((await Uploaded("2026-12-03_11-00-00")).Single(), "clip_0_0.mp4"));

        // The same digest refused again for unchanged bytes: not retried, recorded as a rejection.
        dir = Session("2026-12-03_11-30-00", 0);
        await _backend.Post("/test/fail", new { step = "put", status = 400, code = "BadDigest", count = 1 });
        Assert.Equal(0, await (await Service()).RunPassAsync(CancellationToken.None));
        Assert.Equal("digest_rejected_unchanged", UploadManifestStore.TryLoad(UploadManifestStore.ManifestPath(dir, 0))!.LastErrorCode);
        Directory.Delete(dir, recursive: true);

        // A refused session token: the token after the rejection is used.
        Session("2026-12-03_12-00-00", 0);
        var fresh = new List<string>();
        var service = await Service(_ => Task.FromResult("stale-token"), (rejected, _) => { fresh.Add(rejected); return Task.FromResult<string?>(_session.AccessToken); });
        Assert.Equal(1, await service.RunPassAsync(CancellationToken.None));
        Assert.Equal(new[] { "stale-token" }, fresh);

        // 5xx: retried in the loop; past its attempts, a durable retry later.
        Session("2026-12-03_13-00-00", 0);
        await _backend.Post("/test/fail", new { step = "upload-complete", status = 503, code = "unavailable", count = 1 });
        Assert.Equal(1, await (await Service()).RunPassAsync(CancellationToken.None));
        dir = Session("2026-12-03_14-00-00", 0);
        await _backend.Post("/test/fail", new { step = "upload-complete", status = 503, code = "unavailable", count = 3 });
        Assert.Equal(0, await (await Service()).RunPassAsync(CancellationToken.None));
        var ledger = UploadManifestStore.TryLoad(UploadManifestStore.ManifestPath(dir, 0))!;
        Assert.Equal("api_503_unavailable", ledger.LastErrorCode);
        Assert.True(ledger.NextRetryWallMs > UploadManifestStore.NowMs() + 50_000);
        Assert.False(UploadManifestStore.IsRetryDue(dir, 0));
        Directory.Delete(dir, recursive: true);

        // Recording paused: the refusal pauses recording here and the pass stops.
        dir = Session("2026-12-03_15-00-00", 0);
        RecordingPause.Initialize(() => _session.User!.Id, Path.Combine(TempDir.New(), "recording_pause.json"));
        await _backend.Post("/test/recording-pause", new { paused = true, pauseId = 3 });
        Assert.Equal(0, await (await Service()).RunPassAsync(CancellationToken.None));
        Assert.True(RecordingPause.IsPaused);
        Assert.True(File.Exists(Path.Combine(dir, "clip_0_0.mp4")));
    }

    [Fact]
    public void Interrupted_session_is_recovered_as_its_manifests_say()
    {
        var dir = Session("2026-12-04_10-00-00");
        Segment(dir, 0, SegmentManifestState.Recording);
        // The recorder died before the segment closed: its events have no segment_end yet, and audio was being written.
        File.WriteAllText(Path.Combine(dir, "audio_0.mp4"), "partial");
        // The next segment had only started: the marker names it, nothing was written.
        _storage.MarkSessionActive(dir, 1);

        InterruptedSessionRecovery.Recover(_storage);

        var sealedOne = SegmentManifestStore.TryLoad(SegmentManifestStore.ManifestPath(dir, 0))!;
        Assert.Equal(SegmentManifestState.Complete, sealedOne.State);
        Assert.True(SegmentManifestStore.IsRecovered(sealedOne));
        Assert.Equal("interrupted", sealedOne.Audio!.State);
        Assert.False(File.Exists(Path.Combine(dir, "audio_0.mp4")));
        Assert.Contains("\"segment_end\"", File.ReadLines(Path.Combine(dir, "events_0_0.json")).Last());
        var quarantined = SegmentManifestStore.TryLoad(SegmentManifestStore.ManifestPath(dir, 1))!;
        Assert.Equal(SegmentManifestState.Quarantined, quarantined.State);
        Assert.Equal("no_displays", quarantined.QuarantineReason);
        Assert.Null(StorageManager.TryReadActiveSessionMarker(dir));

        // An unparseable manifest under the marker is never overwritten.
        File.WriteAllText(SegmentManifestStore.ManifestPath(dir, 2), "{ not json");
        _storage.MarkSessionActive(dir, 2);
        InterruptedSessionRecovery.Recover(_storage);
        Assert.Equal("{ not json", File.ReadAllText(SegmentManifestStore.ManifestPath(dir, 2)));

        // The recorder's store and a static save helper writing the same manifest at once both land.
        var store = new SegmentManifestStore(dir, 0);
        var copy = SegmentManifestStore.TryLoad(store.Path)!;
        Parallel.Invoke(
            () => { for (var i = 0; i < 200; i++) store.Save(sealedOne); },
            () => { for (var i = 0; i < 200; i++) SegmentManifestStore.SaveSuspect(dir, 0, copy, "test"); });
        Assert.NotNull(SegmentManifestStore.TryLoad(store.Path));
    }

    [Fact]
    public async Task Retention_deletes_a_backlog_older_than_the_purge_age_and_expired_quarantines()
    {
        UploadRetentionPolicy.Apply(new DesktopUploadPolicy { BacklogPurgeHours = 1 });
        var dir = Session("2026-12-05_10-00-00");
        Segment(dir, 0);
        Segment(dir, 1);
        Segment(dir, 2, SegmentManifestState.Quarantined);
        File.SetLastWriteTimeUtc(SegmentManifestStore.ManifestPath(dir, 2), DateTime.UtcNow - TimeSpan.FromDays(15));
        // Segment 0 has been owed for two hours of upload opportunity, segment 1 for half an hour.
        File.WriteAllText(Path.Combine(_storage.RecordingsDirectory(), ".upload-opportunity-seconds.txt"), "7200");
        UploadMarkerFiles.WriteOpportunityStamp(dir, 0, 0);
        UploadMarkerFiles.WriteOpportunityStamp(dir, 1, 5400);
        // Uploads are paused, so only the sweep acts on the segments.
        await _backend.Post("/test/recording-pause", new { paused = true, pauseId = 4 });
        using var service = await Service();

        service.Start();
        for (var i = 0; i < 100 && File.Exists(SegmentManifestStore.ManifestPath(dir, 0)); i++) await Task.Delay(100);

        Assert.False(File.Exists(SegmentManifestStore.ManifestPath(dir, 0)));
        Assert.False(File.Exists(Path.Combine(dir, "clip_0_0.mp4")));
        Assert.False(File.Exists(SegmentManifestStore.ManifestPath(dir, 2)));
        Assert.True(File.Exists(SegmentManifestStore.ManifestPath(dir, 1)));
    }
}
