using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace SystemAudio;

/// <summary>One mp4 segment's audio: its own Media Foundation sink writer, AAC
/// encoder, file.
///
/// The anchor is a QPC instant and every timestamp is derived from it, so the file's
/// PTS are its own timeline and later re-stitching synthesises nothing.
///
/// Frames stop the moment this segment has been told it ends — upTo is clamped to
/// the end. The drain below flushes the encoder's internal buffered frames, not the
/// ring.
///
/// When finalize exceeds its deadline the writer is leaked by design — Media
/// Foundation cannot be stopped from inside its own thread.</summary>
internal sealed class AudioSegmentWriter
{
    /// <summary>
    /// This bound applies to end-of-segment notification and finalize together.
    /// </summary>
    public static readonly TimeSpan FinalizeTimeout = TimeSpan.FromSeconds(20);

    private const int FrameLength = 1024;
    /// <summary>
    /// Samples are interleaved stereo, so a block holds two shorts per frame sample.
    /// </summary>
    private const int SamplesPerBlock = FrameLength * 2;
    private const int SoundThreshold = 32;

    private readonly string _path;
    private readonly string _fileName;
    private readonly int _segmentIndex;
    private readonly long _anchorWallMs;
    private readonly long _anchorQpc;
    private readonly long _anchorIndex;
    private readonly SampleRing _ring;
    private readonly CaptureCounters _captureCounters;
    private readonly Func<(SystemAudioMixFormat? Mix, bool Keepalive)> _streamFacts;

    private readonly byte[] _accessUnit; //< = AacEncoder.MaxOutBufBytes
    private readonly int _delay;
    private readonly string _encoderVersion;
    private readonly IMFSinkWriter _writer;
    private readonly int _streamIndex;
    private readonly Counters _opened;
    private readonly short[] _pcm = new short[SamplesPerBlock];

    private long _cursor;
    private long _frames;
    private long _zerosRead;
    private long _maxAbsErrorUs;
    private bool _maxErrorFrozen;
    private long _sealTailZeros;
    private long _sealOverrun;
    private long _soundSeconds;
    private volatile bool _overrunKnown;
    private long _lastSoundSecond = -1;
    /// <summary>
    /// long.MaxValue means no end has been set yet, so Feed is not clamped.
    /// </summary>
    private long _end = long.MaxValue;
    /// <summary>
    /// A value of -1 means no end wall instant, and it is reported as null.
    /// </summary>
    private long _endWallMs = -1;
    private readonly long _producedAtOpen;
    private long _interruptedAtMs;
    private volatile string? _interruptedReason;
    private volatile string? _finalizedPath;
    private volatile Counters? _sealed;
    private volatile bool _stopFeeding;
    private volatile bool _sealing;

    private AacEncoder? _encoder;

    public AudioSegmentWriter(string sessionDir, int segmentIndex, long anchorWallMs, long anchorQpc,
        SampleRing ring, AudioClock clock, CaptureCounters captureCounters, Func<(SystemAudioMixFormat? Mix, bool Keepalive)> streamFacts)
    {
        _segmentIndex = segmentIndex;
        _anchorWallMs = anchorWallMs;
        _anchorQpc = anchorQpc;
        _anchorIndex = clock.IndexFromQpc(anchorQpc);
        _ring = ring;
        _captureCounters = captureCounters;
        _streamFacts = streamFacts;
        _fileName = $"audio_{segmentIndex}.mp4";
        _path = Path.Combine(sessionDir, _fileName);
        _opened = Counters.Read(ring, captureCounters);
        _producedAtOpen = ring.ProducedUpTo;
        // The anchor report's max is this segment's, not the process's.
        ring.ResetMaxAbsError();
        // Every step that can fail releases.
        MediaFoundationLifetime.Acquire();
        // The stage names the step that failed and ends up in the open failure's reason.
        var stage = "encoder_load";
        IMFSinkWriter? writer = null;
        try
        {
            _encoder = new AacEncoder();
            _delay = _encoder.Delay;
            _encoderVersion = _encoder.Version;
            // The buffer is at least one byte long even if the encoder reports no output size.
            _accessUnit = new byte[Math.Max(_encoder.MaxOutBufBytes, 1)];
            // Reading starts the encoder delay past the anchor, while sample times still count
            // from frame zero.
            _cursor = _anchorIndex + _delay;

            stage = "create_sink_writer";
            writer = MediaFactory.MFCreateSinkWriterFromURL(_path, null, null);
            stage = "add_stream";
            using var outputType = CreateAacType(_encoder.AudioSpecificConfig);
            _streamIndex = writer.AddStream(outputType);
            stage = "set_input_media_type";
            writer.SetInputMediaType(_streamIndex, outputType, null);
            stage = "begin_writing";
            writer.BeginWriting();
            _writer = writer;
        }
        catch (Exception ex)
        {
            _encoder?.Dispose();
            _encoder = null;
            writer?.Dispose();
            // The failure left an empty .mp4 behind, and opening runs again on every
            // rotation while the device is down.
            DeletePartialFile();
            MediaFoundationLifetime.Release();
            // An open failure raised further down keeps its own stage and is not wrapped again.
            if (ex is AudioWriterOpenException) throw;
            throw new AudioWriterOpenException(stage, $"0x{ex.HResult:X8}", ex);
        }
    }

    public int SegmentIndex => _segmentIndex;

    public long End => Volatile.Read(ref _end);

    /// <summary>True once the seal has begun.</summary>
    public bool IsSealing => _sealing;

    /// <summary>The end's wall instant travels with it so the nominal duration can
    /// close at the recorder's seal time even before the file is sealed.</summary>
    public void SetEnd(long endIndex, long endWallMs)
    {
        // The end only ever moves earlier. A repeated or later end is ignored, so the first
        // boundary a reader sees stays valid.
        if (endIndex < Volatile.Read(ref _end))
        {
            Volatile.Write(ref _endWallMs, endWallMs);
            // Publish the end last: the mixer's Feed must never read a segment
            // whose boundary is visible while its wall instant is not.
            Volatile.Write(ref _end, endIndex);
        }
    }

    /// <summary>Encode what the ring has, up to the segment's end.</summary>
    public void Feed(long upTo) => Feed(upTo, ref _zerosRead);

    private void Feed(long upTo, ref long zeros)
    {
        upTo = Math.Min(upTo, Volatile.Read(ref _end));
        if (_stopFeeding)
        {
            // After a write failure the ring is still marked consumed up to here, so the producer
            // is not held back by a dead segment.
            _ring.AdvanceConsumed(upTo);
            return;
        }
        // Once sealing has begun the encoder may be disposed, so nothing more is encoded.
        if (_sealing) return;
        while (_cursor + FrameLength <= upTo)
        {
            Interlocked.Add(ref zeros, _ring.Read(_cursor, _pcm, FrameLength));
            if (!EncodeAndWrite()) return;
            _cursor += FrameLength;
        }
        SampleMaxError();
    }

    /// <summary>Freeze the segment's check value before the listener is
    /// released: after release the cadence drifts and the seal-time
    /// samples measure that instead of the device's drift.</summary>
    public void FreezeMaxError()
    {
        SampleMaxError();
        _maxErrorFrozen = true;
    }

    /// <summary>Feed right up to the recorder's own end index, so the two sealed
    /// files cover the same span instead of the audio one trailing by whatever was
    /// captured after the decision.</summary>
    public void FeedTo(long end, int waitMs)
    {
        // Wait, bounded by waitMs, for the ring to reach the end.
        var deadline = Environment.TickCount64 + waitMs;
        while (_ring.ProducedUpTo < end && Environment.TickCount64 < deadline && !_stopFeeding) Thread.Sleep(5);
        Feed(end, ref _sealTailZeros);
        // A final partial block is encoded with what was read; its zero tail is
        // counted as seal tail zeros.
        if (_stopFeeding || _sealing) return;
        var rest = end - _cursor;
        // Nothing is left when rest is 0 or less. A full frame would already have been encoded by
        // Feed.
        if (rest is <= 0 or >= FrameLength) return;
        var count = (int)rest;
        // The span covers count stereo samples, so it is count * 2 shorts. Whatever Read reports
        // as zero-filled is added to the seal tail.
        Interlocked.Add(ref _sealTailZeros, _ring.Read(_cursor, _pcm.AsSpan(0, count * 2), count));
        // The rest of the block is cleared so the encoder sees silence, not the previous frame's
        // samples.
        _pcm.AsSpan(count * 2).Clear();
        if (EncodeAndWrite()) _cursor += FrameLength;
    }

    public void BeginSeal(SystemAudioSealHandle handle)
    {
        // The flag orders against the mixer: the encoder is disposed below, so
        // nothing may still be inside EncodeAndWrite at that point.
        _sealing = true;
        // Final chance to sample the device/endpoint disagreement.
        SampleMaxError();
        long drainStart = Stopwatch.GetTimestamp();
        if (_encoder is { } encoder)
        {
            // Draining is capped at eight access units, so an encoder that keeps returning output
            // cannot stall the seal.
            for (var i = 0; i < 8; i++)
            {
                int written;
                try { written = encoder.Drain(_accessUnit); }
                catch (AacEncodeException) { break; }
                // Zero bytes means the encoder is empty. A failed write ends the drain too.
                if (written <= 0 || !WriteAccessUnit(written)) break;
            }
            encoder.Dispose();
            _encoder = null;
        }
        // The counters live on the listener; sampling them in the background task
        // could read them after the audio service died with them.
        _sealed = Counters.Read(_ring, _captureCounters).Since(_opened);
        // Overrun is against what the writer actually wrote: nominal end against
        // what its frames land on.
        var knownEnd = Volatile.Read(ref _end);
        var framesNow = Interlocked.Read(ref _frames);
        // Overrun is the samples the written frames cover minus the nominal span. For example, 100
        // frames (102_400 samples) against an end 100_000 past the anchor gives 2_400. With no end
        // set, the nominal span is 0.
        Volatile.Write(ref _sealOverrun, framesNow * FrameLength - (knownEnd == long.MaxValue ? 0 : knownEnd - _anchorIndex));
        _overrunKnown = true;
        var interruptedReason = _interruptedReason;
        string? discardReason = null;
        // A segment that wrote no frames is discarded, with the interruption reason if one was
        // recorded.
        if (framesNow == 0)
            discardReason = interruptedReason ?? "no_packets";
        else if (interruptedReason == null && _ring.ProducedUpTo <= _producedAtOpen)
            // Nothing was captured since opening: the file would hold only silence.
            discardReason = "no_packets";
        // Finalizing runs off this thread, and its result reaches callers only through the handle.
        Task.Run(() => CompleteSeal(handle, discardReason, drainStart));
    }

    /// <summary>First reason wins.</summary>
    public void MarkInterrupted(string reason, int hr)
    {
        // Only the first caller stores its reason and time. Later faults are neither logged nor
        // recorded.
        if (Interlocked.CompareExchange(ref _interruptedReason, reason, null) != null) return;
        Volatile.Write(ref _interruptedAtMs,
            _anchorWallMs + (Stopwatch.GetTimestamp() - _anchorQpc) * 1000 / Stopwatch.Frequency);
        Log.Capture($"system audio interrupted seg={_segmentIndex} reason={reason} hr=0x{hr:X8}");
    }

    public SystemAudioFacts LiveSnapshot()
    {
        var reason = _interruptedReason;
        return Snapshot(reason == null ? "on" : "interrupted", reason);
    }

    public SystemAudioFacts TimedOutSnapshot() =>
        Snapshot("failed", "finalize_timeout") with { File = null };

    /// <summary>Runs off the mixer thread. Finalize is bounded, so a wedged writer
    /// is abandoned instead of blocking the seal.</summary>
    private void CompleteSeal(SystemAudioSealHandle handle, string? discardReason, long drainStart)
    {
        SystemAudioFacts facts;
        string? publishedPath = null;
        try
        {
            if (discardReason != null)
            {
                // A discarded segment never finalizes, so the file is removed and the Media
                // Foundation reference is released here.
                _writer.Dispose();
                DeletePartialFile();
                MediaFoundationLifetime.Release();
                facts = Snapshot("failed", discardReason);
            }
            else
            {
                var writer = _writer;
                var streamIndex = _streamIndex;
                var outcome = BoundedDrain.Run(() =>
                {
                    writer.NotifyEndOfSegment(streamIndex);
                    writer.Finalize();
                }, FinalizeTimeout, out var error);
                switch (outcome)
                {
                    case BoundedDrainOutcome.Ok:
                        _finalizedPath = _path;
                        publishedPath = _path;
                        var interrupted = _interruptedReason;
                        facts = Snapshot(interrupted == null ? "on" : "interrupted", interrupted);
                        var drainMs = (Stopwatch.GetTimestamp() - drainStart) * 1000 / Stopwatch.Frequency;
                        Log.Local($"system audio finalized {_fileName} frames={facts.Frames} drain_ms={drainMs}");
                        _writer.Dispose();
                        MediaFoundationLifetime.Release();
                        break;
                    // On a wedged writer, the writer is not disposed and the lifetime reference is
                    // not released, because the finalize call may still be running on it. The file
                    // is not deleted either.
                    case BoundedDrainOutcome.Wedged:
                        // Reported before the log line; this is runtime state that
                        // outlives any one handle.
                        try { SystemAudioRuntime.WriterLeaked?.Invoke(); } catch { }
                        Log.Capture($"finalize TIMED OUT {_fileName} frames={Interlocked.Read(ref _frames)} — leaking wedged writer");
                        facts = Snapshot("failed", "finalize_timeout");
                        break;
                    default:
                        // A reported fault without an exception is shown as 0x00000000.
                        facts = Snapshot("failed", "finalize_failed:0x" + (error?.HResult ?? 0).ToString("X8"));
                        _writer.Dispose();
                        DeletePartialFile();
                        MediaFoundationLifetime.Release();
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            facts = Snapshot("failed", "finalize_failed:0x" + ex.HResult.ToString("X8"));
            publishedPath = null;
        }
        // Only the "on" state counts as success. An interrupted but finalized file is reported as
        // not successful, yet it is still published.
        handle.RecordOutcome(facts.State == "on", facts.Reason);
        handle.Complete(facts, publishedPath);
    }

    private void SampleMaxError()
    {
        if (_maxErrorFrozen) return;
        var error = _ring.MaxAbsErrorUs;
        // The stored value only rises, and it stops changing once frozen.
        if (error > Volatile.Read(ref _maxAbsErrorUs))
            Volatile.Write(ref _maxAbsErrorUs, error);
    }

    /// <returns>false on a write failure; the caller stops feeding. Encoding
    /// continuing into the same queue would only repeat the failure, and an
    /// exception escaping into the mixer would end the capture for a codec fault.</returns>
    private bool EncodeAndWrite()
    {
        CountSound();
        int bytes;
        try { bytes = _encoder!.Encode(_pcm, _accessUnit); }
        catch (AacEncodeException ex)
        {
            MarkInterrupted($"write_failed:0x{ex.Error:X4}", 0);
            _stopFeeding = true;
            return false;
        }
        return WriteAccessUnit(bytes);
    }

    private bool WriteAccessUnit(int bytes)
    {
        // Zero bytes means the encoder buffered the frame without output. That is not a failure,
        // so feeding continues.
        if (bytes <= 0) return true;
        try
        {
            // The frame number is read before the write so this sample's time matches its position
            // in the file.
            var frame = Interlocked.Read(ref _frames);
            using var hmem = MediaFactory.MFCreateMemoryBuffer(bytes);
            hmem.Lock(out var data, out _, out _);
            try
            {
                Marshal.Copy(_accessUnit, 0, data, bytes);
                hmem.CurrentLength = bytes;
            }
            finally { hmem.Unlock(); }

            using var sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(hmem);
            sample.SampleTime = SampleTimeHns(frame);
            // The duration is the difference of two rounded times, so durations alternate by one
            // hns while the start times never drift.
            sample.SampleDuration = SampleTimeHns(frame + 1) - SampleTimeHns(frame);
            _writer.WriteSample(_streamIndex, sample);
            // The count rises only after WriteSample returns, so a failed write never shifts the
            // timeline or the frame total.
            Interlocked.Increment(ref _frames);
            return true;
        }
        catch (Exception ex)
        {
            MarkInterrupted($"write_failed:0x{ex.HResult:X8}", ex.HResult);
            _stopFeeding = true;
            return false;
        }
    }

    /// <summary>Checked on what is about to be encoded, which is what a listener
    /// hears.</summary>
    private void CountSound()
    {
        var samplesIntoSegment = _cursor - _anchorIndex;
        for (var s = 0; s < FrameLength; s++)
        {
            // A sample counts as sound only when either channel exceeds the threshold. Quiet hiss
            // at or below 32 on both channels is ignored.
            if (Math.Abs((int)_pcm[2 * s]) <= SoundThreshold && Math.Abs((int)_pcm[2 * s + 1]) <= SoundThreshold) continue;
            // Seconds are counted on the segment's own 48 kHz sample timeline from the anchor, not
            // on wall time. Sample 96_000 is second 2.
            var second = (samplesIntoSegment + s) / AacEncoder.SampleRate;
            if (second != _lastSoundSecond)
            {
                _lastSoundSecond = second;
                Interlocked.Increment(ref _soundSeconds);
            }
            // Skip to the last sample of the current second, since one audible sample is enough to
            // count that second. With samplesIntoSegment = 47_500 and second 0, s jumps to 499,
            // and the loop's increment lands on the first sample of second 1.
            s = (int)Math.Min(FrameLength, (second + 1) * AacEncoder.SampleRate - samplesIntoSegment) - 1;
        }
    }

    /// <summary>Sample times derive from the accumulated frame count, never from a
    /// rounded PTS.
    /// 1024 * 10⁷ / 48000 is not integral; rounding half up keeps the clock true
    /// over hours.</summary>
    private static long SampleTimeHns(long accessUnit) =>
        (accessUnit * FrameLength * 10_000_000L + AacEncoder.SampleRate / 2) / AacEncoder.SampleRate;

    private SystemAudioFacts Snapshot(string state, string? reason)
    {
        var (mix, keepalive) = _streamFacts();
        // After the seal, the counters frozen there are used, so late snapshots do not read the
        // listener.
        var counters = _sealed ?? Counters.Read(_ring, _captureCounters).Since(_opened);
        var endWall = Volatile.Read(ref _endWallMs);
        var finalizedPath = _finalizedPath;
        var interruptedReason = _interruptedReason;
        return new SystemAudioFacts
        {
            State = state,
            Reason = reason,
            File = finalizedPath == null ? null : _fileName,
            Source = "endpoint_loopback",
            Codec = "aac_lc",
            Encoder = _encoderVersion,
            SampleRate = AacEncoder.SampleRate,
            Channels = AacEncoder.Channels,
            Bitrate = AacEncoder.Bitrate,
            BandwidthHz = AacEncoder.BandwidthHz,
            Frames = Interlocked.Read(ref _frames),
            // In milliseconds, capped by the samples actually written.
            SoundMs = Math.Min(
                Interlocked.Read(ref _soundSeconds) * 1000,
                AudioClock.FramesToMs(Interlocked.Read(ref _frames) * FrameLength)),
            DelaySamples = _delay,
            AnchorWallMs = _anchorWallMs,
            EndWallMs = endWall < 0 ? null : endWall,
            ZerosFilled = Interlocked.Read(ref _zerosRead) + counters.ZerosFilled,
            SamplesDropped = counters.SamplesDropped,
            Corrections = counters.Corrections,
            MaxAbsErrorUs = Volatile.Read(ref _maxAbsErrorUs),
            TimestampErrors = counters.TimestampErrors,
            Discontinuities = counters.Discontinuities,
            DeviceReopens = counters.DeviceReopens,
            DroppedMs = counters.DroppedMs,
            StarvedPeriods = counters.StarvedPeriods,
            MixFormat = mix,
            Keepalive = keepalive,
            SealTailZeros = Interlocked.Read(ref _sealTailZeros),
            SealOverrunSamples = _overrunKnown ? Volatile.Read(ref _sealOverrun) : null,
            InterruptedAtMs = interruptedReason == null ? null : Volatile.Read(ref _interruptedAtMs)
        };
    }

    private sealed record Counters(
        long ZerosFilled,
        long SamplesDropped,
        long Corrections,
        long TimestampErrors,
        long Discontinuities,
        long DeviceReopens,
        long DroppedMs,
        long StarvedPeriods)
    {
        /// <summary>
        /// These are raw totals from the ring and the listener. Segment values come from
        /// subtracting the totals taken at open.
        /// </summary>
        public static Counters Read(SampleRing ring, CaptureCounters capture) => new(
            ring.ZerosFilled,
            ring.SamplesDropped,
            ring.Corrections,
            ring.TimestampErrors,
            ring.Discontinuities,
            capture.DeviceReopens,
            ring.DroppedMs,
            capture.StarvedPeriods);

        /// <summary>
        /// Each field is this reading minus the reading at open, so the counts cover only this
        /// segment.
        /// </summary>
        public Counters Since(Counters opened) => new(ZerosFilled - opened.ZerosFilled,
            SamplesDropped - opened.SamplesDropped, Corrections - opened.Corrections,
            TimestampErrors - opened.TimestampErrors, Discontinuities - opened.Discontinuities,
            DeviceReopens - opened.DeviceReopens,
            DroppedMs - opened.DroppedMs, StarvedPeriods - opened.StarvedPeriods);
    }

    /// <summary>AAC-LC 256 kb/s 48 kHz 2 ch.</summary>
    private static IMFMediaType CreateAacType(byte[] audioSpecificConfig)
    {
        var t = MediaFactory.MFCreateMediaType();
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        t.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
        SetUInt32(t, MediaTypeAttributeKeys.AudioSamplesPerSecond, AacEncoder.SampleRate);
        SetUInt32(t, MediaTypeAttributeKeys.AudioNumChannels, 2);
        SetUInt32(t, MediaTypeAttributeKeys.AudioBitsPerSample, 16);
        // 32_000 bytes per second is the 256 kb/s bitrate.
        SetUInt32(t, MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 32_000);
        SetUInt32(t, MediaTypeAttributeKeys.AudioBlockAlignment, 1);
        SetUInt32(t, MediaTypeAttributeKeys.AacPayloadType, 0);
        SetUInt32(t, MediaTypeAttributeKeys.AacAudioProfileLevelIndication, 0x29);
        SetUInt32(t, MediaTypeAttributeKeys.AllSamplesIndependent, 1);
        // HEAACWAVEINFO followed by the AudioSpecificConfig.
        var blob = new byte[12 + audioSpecificConfig.Length];
        // This is the same profile level value set on the media type above.
        blob[2] = 0x29;
        audioSpecificConfig.CopyTo(blob, 12);
        t.Set(MediaTypeAttributeKeys.UserData, blob);
        return t;
    }

    private static void SetUInt32(IMFAttributes attributes, Guid key, uint value) => attributes.Set(key, value);

    /// <summary>A failure before the first sample leaves an empty file that
    /// recovery cannot distinguish from unflushed footage.</summary>
    private void DeletePartialFile()
    {
        try
        {
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch (Exception ex)
        {
            Log.Capture($"system audio partial file cleanup failed {_fileName}: {ex.Message}");
        }
    }
}

internal sealed class AudioWriterOpenException(string stage, string hr, Exception? inner = null) : Exception(stage, inner)
{
    public string Stage { get; } = stage;
    public string Hr { get; } = hr;
    public string Reason => $"encoder_open_failed:{Stage}:{Hr}";
}

/// <summary>Runs a call that may hang, bounded by a timeout.</summary>
internal static class BoundedDrain
{
    public static BoundedDrainOutcome Run(Action body, TimeSpan timeout, out Exception? error)
    {
        error = null;
        var task = Task.Run(body);
        try
        {
            // Wait throws the body's fault wrapped in an AggregateException, which is unwrapped
            // below.
            if (task.Wait(timeout)) return BoundedDrainOutcome.Ok;
        }
        catch (Exception ex)
        {
            // A fault, not a hang: the writer is not wedged.
            error = ex is AggregateException { InnerException: { } inner } ? inner : ex;
            return BoundedDrainOutcome.Error;
        }
        // On timeout the task is left running; nothing here cancels it.
        return BoundedDrainOutcome.Wedged;
    }
}
