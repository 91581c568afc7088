using System.Diagnostics;
using System.Text.Json;
using SystemAudio;
using TorvoTec.Tests.Support;

namespace TorvoTec.Tests.SystemAudioTests;

public sealed class SystemAudioTests : IDisposable
{
    private readonly string _dir = TempDir.New();
    private readonly List<string> _log = new();
    private int _latched;

    public void Dispose() => SystemAudioPolicy.ResetForTest();

    private void Configure(string environment)
    {
        SystemAudioPolicy.ResetForTest();
        SystemAudioRuntime.Configure(new SystemAudioSettings(_dir, "system_audio_probe.json", "1.0.0", "10.0.22631", environment, "Test"),
            (m, _, _, _) => { lock (_log) _log.Add(m); }, (m, _, _, _) => { lock (_log) _log.Add(m); },
            () => { }, () => Interlocked.Increment(ref _latched));
    }

    private static short[] Tone(int frames, short value) => Enumerable.Repeat(value, frames * SampleRing.ChannelCount).ToArray();

    /// <summary>A ring whose clock started ten seconds ago, so stamps up to 480 000 are in the past.</summary>
    private static SampleRing Ring() => new(new AudioClock(Stopwatch.GetTimestamp() - 10 * Stopwatch.Frequency));

    private static short[] Read(SampleRing ring, long from, int frames)
    {
        var dst = new short[frames * SampleRing.ChannelCount];
        ring.Read(from, dst, frames);
        return dst;
    }

    [Fact]
    public void Policy_takes_environment_over_latch_over_served_flag_over_default()
    {
        Configure("");
        Assert.Equal((false, SystemAudioPolicy.SourceDefault), SystemAudioPolicy.SnapshotForOpen());
        SystemAudioPolicy.Apply(true);
        Assert.Equal((true, SystemAudioPolicy.SourceServed), SystemAudioPolicy.SnapshotForOpen());

        for (var i = 0; i < 3; i++) SystemAudioPolicy.RecordSegmentOutcome(false, "write_failed:0x0060");
        Assert.Equal((false, SystemAudioPolicy.SourceLatch), SystemAudioPolicy.SnapshotForOpen());
        Assert.Equal(1, _latched);
        var latch = JsonDocument.Parse(File.ReadAllText(Path.Combine(_dir, "system_audio_probe.json"))).RootElement;
        Assert.Equal(3, latch.GetProperty("failures").GetInt32());

        SystemAudioPolicy.ApplyEnvironment("on");
        Assert.Equal((true, SystemAudioPolicy.SourceEnv), SystemAudioPolicy.SnapshotForOpen());
    }

    [Fact]
    public void A_failure_reported_twice_through_one_seal_handle_counts_once()
    {
        Configure("");
        var handle = new SystemAudioSealHandle(() => null);
        handle.RecordOutcome(false, "encoder_open_failed:encoder_load:0x80131524");
        handle.RecordOutcome(false, "encoder_open_failed:encoder_load:0x80131524");
        new SystemAudioSealHandle(() => null).RecordOutcome(false, "no_endpoint"); // not counted
        var latch = JsonDocument.Parse(File.ReadAllText(Path.Combine(_dir, "system_audio_probe.json"))).RootElement;
        Assert.Equal(1, latch.GetProperty("failures").GetInt32());
    }

    [Fact]
    public void Clock_maps_qpc_and_device_positions_to_48k_frames()
    {
        var qpc0 = Stopwatch.GetTimestamp();
        var clock = new AudioClock(qpc0);
        Assert.Equal(48_000, clock.IndexFromQpc(qpc0 + Stopwatch.Frequency));
        Assert.Equal(24, clock.IndexFromQpc(qpc0 + Stopwatch.Frequency / 2000));
        var qpc0Hns = (ulong)((Int128)qpc0 * 10_000_000 / Stopwatch.Frequency);
        Assert.Equal(48_000, clock.IndexFromQpcPositionHns(qpc0Hns + 10_000_000));
    }

    [Fact]
    public void Ring_places_packets_fills_gaps_and_trims_overlaps()
    {
        var ring = Ring();
        ring.Place(1000, Tone(480, 100), 0, false);
        Assert.All(Read(ring, 1000, 480), s => Assert.Equal(100, s));

        // Under 2 ms late: the timeline is left alone and the packet follows on.
        ring.Place(1480 + 50, Tone(480, 200), 0, false);
        Assert.Equal(1960, ring.ProducedUpTo);

        // 20 ms late: the gap is filled with zeros at once.
        ring.Place(1960 + 960, Tone(480, 300), 0, false);
        Assert.Equal(960, ring.ZerosFilled);
        var span = Read(ring, 1480, 480 + 960 + 480);
        Assert.All(span[(480 * 2)..(1440 * 2)], s => Assert.Equal(0, s));
        Assert.All(span[(1440 * 2)..], s => Assert.Equal(300, s));

        // 12.5 ms of overlap: the already placed part is dropped, the rest lands after it.
        ring.Place(3400 - 600, Tone(960, 400), 0, false);
        Assert.Equal(600, ring.SamplesDropped);
        Assert.Equal(3400 + 360, ring.ProducedUpTo);
        Assert.Equal(2, ring.Corrections);
    }

    [Fact]
    public void Ring_corrects_a_small_drift_on_quiet_audio_and_waits_on_loud_audio()
    {
        var ring = Ring();
        ring.Place(1000, Tone(480, 5000), 0, false);
        ring.Place(1480 + 200, Tone(480, 5000), 0, false); // ~4 ms, loud: waits
        Assert.Equal(0, ring.ZerosFilled);
        ring.Place(1960 + 200, Tone(480, 10), 0, false);   // still ~4 ms, now quiet: corrected
        Assert.Equal(200, ring.ZerosFilled);
    }

    [Fact]
    public void Ring_takes_a_packet_stamped_before_the_clock_zero()
    {
        var ring = Ring();
        ring.Place(-200, Tone(480, 100), 0, false);
        Assert.Equal(280, ring.ProducedUpTo);
        Assert.All(Read(ring, 0, 280), s => Assert.Equal(100, s));
    }

    [Fact]
    public void Session_ends_each_segment_with_its_reason_and_completes_each_handle_once()
    {
        Configure("on");
        using (var session = new SystemAudioSession(_dir))
        {
            var start = Stopwatch.GetTimestamp();
            session.PostOpen(0, 1_000, start);
            session.PostEnd(0, 2_000, start + Stopwatch.Frequency);
            var first = session.PostSeal(0, 2_000, start + Stopwatch.Frequency);
            Assert.Same(first, session.PostSeal(0, 2_500, start + Stopwatch.Frequency));
            Assert.True(first.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(("failed", "no_endpoint"), (first.Facts!.State, first.Facts.Reason));
            Assert.Null(first.PublishedPath);

            session.PostOpen(1, 2_000, start + Stopwatch.Frequency);
            var second = session.PostSeal(1, 3_000, start + 2 * Stopwatch.Frequency);
            Assert.True(second.Wait(TimeSpan.FromSeconds(10)));
            Assert.NotSame(first, second);
            Assert.Equal("no_endpoint", second.Facts!.Reason);

            Assert.Same(SystemAudioSealHandle.None, session.PostSeal(7, 0, 0));
        }
        Assert.Empty(Directory.GetFiles(_dir, "audio_*.mp4"));
    }

    [Fact]
    public void Writer_without_the_native_encoder_fails_open_and_leaves_no_file()
    {
        Configure("on");
        var clock = new AudioClock(Stopwatch.GetTimestamp());
        var error = Assert.Throws<AudioWriterOpenException>(() => new AudioSegmentWriter(_dir, 3, 1_000, Stopwatch.GetTimestamp(),
            new SampleRing(clock), clock, new CaptureCounters(), () => (null, false)));
        Assert.StartsWith("encoder_open_failed:encoder_load:", error.Reason);
        Assert.False(File.Exists(Path.Combine(_dir, "audio_3.mp4")));
    }
}
