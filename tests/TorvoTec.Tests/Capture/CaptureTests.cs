using System.Diagnostics;
using System.Runtime.InteropServices;
using TorvoTec.Capture;
using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Clock;
using TorvoTec.RecorderCore.Segments;
using TorvoTec.Sync;
using TorvoTec.Tests.Support;

namespace TorvoTec.Tests.Capture;

public sealed class CaptureTests
{
    [Fact]
    public void Cadence_commits_pending_frames_and_pads_as_the_policy_decides()
    {
        var legacy = false;
        var cadence = new CaptureCadenceController(10, new PadCommitPolicy(10, () => legacy));
        var tick = Stopwatch.Frequency / 10;
        var t = 1000 * Stopwatch.Frequency;
        var still = PadCursorObservation.WithSystemSprite(5, 5);

        Assert.Equal(PadCommitKind.None, cadence.OnWake(t, hasFirstFrame: false, hasPendingFrame: false, hasRecentActivity: false, still).Kind);
        Assert.Equal(PadCommitKind.PendingFrame, cadence.OnWake(t += tick, true, true, false, still).Kind);
        cadence.MarkCommitted(t);
        // Before the next tick is due nothing happens, however the inputs look.
        Assert.Equal(CaptureCadenceDecision.NotDue, cadence.OnWake(t + tick / 2, true, true, false, still));
        // Idle and still: no pad until a second has passed since the last commit, then a heartbeat.
        Assert.Equal(PadCommitKind.None, cadence.OnWake(t += tick, true, false, false, still).Kind);
        for (var i = 0; i < 9; i++) cadence.OnWake(t += tick, true, false, false, still);
        Assert.Equal(PadCommitKind.PixelTrueHeartbeat, cadence.OnWake(t += tick, true, false, false, still).Kind);
        cadence.MarkCommitted(t);
        // The cursor moved: a blended pad that says the blend changed.
        var moved = cadence.OnWake(t += tick, true, false, false, PadCursorObservation.WithSystemSprite(6, 5));
        Assert.Equal((PadCommitKind.BlendedPad, true), (moved.Kind, moved.CursorBlendChanged));
        cadence.MarkCommitted(t);
        // Input on the display, or the legacy constant cadence: a pad on every tick.
        Assert.Equal(PadCommitKind.BlendedPad, cadence.OnWake(t += tick, true, false, hasRecentActivity: true, PadCursorObservation.WithSystemSprite(6, 5)).Kind);
        legacy = true;
        Assert.Equal(PadCommitKind.BlendedPad, cadence.OnWake(t += tick, true, false, false, PadCursorObservation.WithSystemSprite(6, 5)).Kind);
        // Woken far past due: the schedule re-anchors on now.
        Assert.True(cadence.OnWake(t += 10 * tick, true, true, false, still).Reanchored);

        var stamp = PadCommitPolicy.CreatePadStamp(t);
        Assert.Equal((CaptureFrameKind.Duplicate, TimestampKind.DuplicateQpc), (stamp.FrameKind, stamp.TimestampKind));
    }

    [Fact]
    public async Task Denied_hold_marks_the_source_then_recovers_or_escalates_at_its_cap()
    {
        var events = new List<string>();
        long now = 0;
        var recreate = new Queue<Exception?>([new COMException("denied", CaptureAccessDeniedClassifier.DxgiAccessDenied), null]);
        CaptureDeniedHold Hold(int? cap) => new(0, cap, () => events.Add("unavailable"), hr => events.Add($"denied 0x{hr:X8}"),
            () => { if (recreate.Dequeue() is { } ex) throw ex; }, () => now, (delay, _) => { now += (long)(delay.TotalSeconds * Stopwatch.Frequency); return Task.CompletedTask; });

        var recovered = await Hold(45).RunAsync(CaptureAccessDeniedClassifier.DxgiAccessDenied, CancellationToken.None);
        Assert.Equal(CaptureDeniedHoldOutcome.Recovered, recovered.Outcome);
        Assert.Equal(new[] { "unavailable", "denied 0x887A002B" }, events);

        // Still denied when the cap has passed: escalated with the denial.
        recreate = new Queue<Exception?>(Enumerable.Repeat<Exception?>(new UnauthorizedAccessException("denied") { HResult = CaptureAccessDeniedClassifier.ComAccessDenied }, 5));
        var escalated = await Hold(3).RunAsync(CaptureAccessDeniedClassifier.ComAccessDenied, CancellationToken.None);
        Assert.Equal(CaptureDeniedHoldOutcome.Escalated, escalated.Outcome);
        Assert.Equal(CaptureDeniedHold.EscalationMessage, escalated.EscalationException!.Message);
        Assert.Equal(CaptureDeniedHold.MaxCapSeconds, CaptureDeniedHold.EffectiveCapSeconds(100_000));
        Assert.Equal(CaptureDeniedHold.DefaultCapSeconds, CaptureDeniedHold.EffectiveCapSeconds(null));

        // Any other device error leaves the hold as it is.
        recreate = new Queue<Exception?>([new InvalidOperationException("device removed")]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Hold(45).RunAsync(0, CancellationToken.None));
    }

    [Fact]
    public void Access_denial_and_slot_contention_are_found_anywhere_in_an_exception_tree()
    {
        var denied = new AggregateException(new InvalidOperationException("outer", new COMException("x", CaptureAccessDeniedClassifier.DxgiAccessDenied)));
        Assert.True(CaptureAccessDeniedClassifier.IsAccessDenied(denied));
        Assert.Equal(CaptureAccessDeniedClassifier.DxgiAccessDenied, CaptureAccessDeniedClassifier.LoggableHResult(denied));
        Assert.False(CaptureAccessDeniedClassifier.IsAccessDenied(new InvalidOperationException("other")));
        var busy = new InvalidOperationException("outer", new COMException("busy", DuplicationSlotContentionClassifier.DxgiNotCurrentlyAvailable));
        Assert.True(DuplicationSlotContentionClassifier.IsSlotContention(busy));
        Assert.False(DuplicationSlotContentionClassifier.IsSlotContention(denied));
    }

    [Fact]
    public void H264_profile_follows_the_served_flag_and_stops_trying_high_after_failed_opens()
    {
        H264WireProfilePolicy.ResetForTest();
        try
        {
            Assert.Equal(("high", "default"), H264WireProfilePolicy.SnapshotForOpen());
            H264WireProfilePolicy.Apply(new DesktopFeatureFlags { H264HighProfile = false });
            Assert.Equal(("legacy", "served"), H264WireProfilePolicy.SnapshotForOpen());
            H264WireProfilePolicy.Apply(null);

            // The stand-in sink writer has no encoder that confirms zero B-frames: High is refused and
            // the writer opens Legacy, and the refusal is remembered.
            var dir = TempDir.New();
            for (var i = 0; i < H264WireProfilePolicy.HighFailureLimit; i++)
            {
                Assert.True(H264WireProfilePolicy.HighAttemptWorthwhile);
                using var encoder = new VideoEncoder(Path.Combine(dir, $"clip_{i}.mp4"), 64, 32, 10);
                Assert.Equal("legacy", encoder.WireProfile);
            }
            Assert.False(H264WireProfilePolicy.HighAttemptWorthwhile);
            H264WireProfilePolicy.RecordHighOpenOutcome(true);
            Assert.True(H264WireProfilePolicy.HighAttemptWorthwhile);
        }
        finally
        {
            H264WireProfilePolicy.ResetForTest();
        }
    }

    [Fact]
    public void Topology_modes_downscale_and_the_adaptive_profile_steps_down_after_repeated_failures()
    {
        Assert.Equal(DisplayTopologyMode.Single, DisplayTopologyPolicy.ModeFor(1, 1, duplicated: false));
        Assert.Equal(DisplayTopologyMode.ExtendedTwo, DisplayTopologyPolicy.ModeFor(1, 2, duplicated: false));
        Assert.Equal(DisplayTopologyMode.Duplicated, DisplayTopologyPolicy.ModeFor(2, 2, duplicated: true));
        Assert.Equal(DisplayTopologyMode.ExtendedTooMany, DisplayTopologyPolicy.ModeFor(3, 3, duplicated: false));
        Assert.Equal(new System.Drawing.Size(1920, 1080), DisplayTopologyPolicy.DownscaleToward1080Floor(new System.Drawing.Size(3840, 2160)));

        var store = new AdaptiveCaptureProfileStore();
        var policy = new DisplayTopologyPolicyResult(DisplayTopologyMode.Single, 1, 1, 1, "sig-a", null, DisplayTopologyPolicy.ProfileForIndex(0), []);
        store.RecordFailure(policy, "stall");
        store.MarkStable(policy);
        store.RecordFailure(policy, "stall");
        store.RecordFailure(policy, "stall");
        Assert.Equal(0, store.GetSelection("sig-a").Profile.Index);
        var downgraded = store.RecordFailure(policy, "stall");
        Assert.Equal(1, downgraded.Index);
        Assert.Equal((1, "stall"), (store.GetSelection("sig-a").Profile.Index, store.GetSelection("sig-a").Reason));
        Assert.Equal(0, store.GetSelection("sig-b").Profile.Index);
        store.ResetForNewRecordingSession();
        Assert.Equal(0, store.GetSelection("sig-a").Profile.Index);
    }

    [Fact]
    public void Visual_fingerprint_change_score_grows_with_the_changed_area()
    {
        const int width = 64, height = 64, stride = width * 4;
        // A dark desktop with a bright window in its top-left quarter; the window then grows.
        byte[] Frame(int window, bool inverted = false)
        {
            var frame = new byte[stride * height];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    frame[y * stride + x * 4 + 1] = (byte)((x < window && y < 32 ? 200 : 20 + (x + y) % 16) ^ (inverted ? 0xFF : 0));
            return frame;
        }
        ulong Hash(byte[] frame) => FrameVisualFingerprint.ComputeSampledHash(frame, width, height, stride);
        var before = Hash(Frame(32));
        Assert.Equal(0, FrameVisualFingerprint.HammingDistance(before, Hash(Frame(32))));
        var grown = FrameVisualFingerprint.HammingDistance(before, Hash(Frame(48)));
        var inverted = FrameVisualFingerprint.HammingDistance(before, Hash(Frame(32, inverted: true)));
        Assert.InRange(grown, 1, inverted - 1);
    }

    [Fact]
    public void Router_writes_frames_and_sidecar_rows_only_inside_an_open_episode()
    {
        var dir = TempDir.New();
        var frames = new FrameStateSource();
        var router = new RecorderWriteRouter(0, 0, 64, 32, 10, (path, w, h, fps) => new VideoEncoder(path, w, h, fps), frames);
        var closed = 0;
        router.GateClosed += () => closed++;
        FrameCommitRequest Frame(long wallMs, long capturedWallMs, CaptureFrameKind kind = CaptureFrameKind.Source) =>
            new(0, new byte[64 * 32 * 4], 0, wallMs, capturedWallMs, TimestampKind.DxgiLastPresentTime, TimestampQuality.Authoritative,
                kind, CaptureBackendKind.DesktopDuplication, (ulong)wallMs, 3, CursorFrameSample.None, 0);

        // Gate closed: nothing is accepted.
        Assert.Equal(-1, router.GateOpenElapsedMsOrNegative());
        Assert.False(router.CommitFrame(Frame(1, 1)));

        router.OpenSegment(dir, 4);
        var floor = router.EpisodeCaptureFloorWallMs;
        Assert.True(floor > 0);
        // A desktop image captured before the episode opened never reaches it.
        Assert.False(router.CanAcceptFrame(floor + 5, floor - 1));
        Assert.False(router.CommitFrame(Frame(floor + 5, floor - 1)));
        frames.NoteInput(0, floor + 50, new MousePoint(3, 4));
        Assert.True(router.CommitFrame(Frame(floor + 100, floor + 90)));
        Assert.True(router.CommitFrame(Frame(floor + 200, floor + 190, CaptureFrameKind.Duplicate)));
        Assert.True(router.CommitFrame(Frame(floor + 300, floor + 290)));

        var display = router.SealSegment()!;
        Assert.Equal(1, closed);
        Assert.False(router.CommitFrame(Frame(floor + 400, floor + 390)));
        Assert.Equal((3L, 2L, 1L), (display.EncodedFrameCount, display.SourceFrameCount, display.DuplicateFrameCount));
        Assert.Equal((floor + 100, floor + 300), (display.FirstFrameWallMs, display.LastFrameWallMs));
        Assert.Equal((100_000_000L, 300_000_000L), (display.FirstPtsNs, display.LastPtsNs));
        Assert.Equal(1, display.ActiveInputEventCount);
        Assert.Equal(2, display.UniqueSourceFrameHashCount);
        Assert.Null(display.SidecarIntegrityError);
        Assert.Equal("mf_h264_software_cpu_memory", display.EncoderBackend);
        Assert.Equal(3, File.ReadAllLines(Path.Combine(dir, "frame_timestamps_0_4.jsonl")).Length);
        Assert.Equal("3", File.ReadAllText(Path.Combine(dir, "clip_0_4.frames")));
    }
}
