using System;
using System.Threading;

namespace SystemAudio;

// A bounded 16-bit interleaved frame ring at 48kHz, indexed by ABSOLUTE frame position. The
// capture thread places packets at the position their own sample clock says they belong
// (QPC-derived, AudioClock.FrameIndexFromQpc). Read-time mix remains the primary alignment
// path; this keeps provenance current and only performs conservative capture-time edits.
internal sealed class SampleRing
{
    public const int RingFrames = 96000;
    public const int ChannelCount = 2;
    public const int FeedMarginMs = 250;
    public const int FeedMarginSamples = 12000;
    public const int LeadClampSamples = 12000;

    const int SlackSamples = 96;        // 2ms
    const int CorrectLaterSamples = 480;
    const int CorrectLaterDeadlineSamples = 480 * 100; // 1s at 48kHz
    const int LowRmsPeak = 512;

    readonly AudioClock _clock;

    // Slot for absolute frame i is (i mod RingFrames)*ChannelCount. Producer/consumer hand off
    // PCM through (_producedUpTo, _consumedUpTo), so the array itself is plain memory.
    readonly short[] _pcm = new short[RingFrames * ChannelCount];
    long _producedUpTo; // volatile – written by Place, read by the audio thread
    long _consumedUpTo; // volatile – written by the audio thread, read by the capture thread
    long _firstProduced = -1; // volatile – positions below it were never written
    long _pendingSince = -1;  // where the current 2–10ms drift was first seen

    // Set when an overlap was trimmed; counted as a correction once a packet with frames
    // left lands after it.
    bool _overlapPending;

    long _zerosFilled;
    long _samplesDropped;
    long _corrections;
    long _maxAbsErrorUs;
    long _droppedFrames;
    long _discontinuities;
    long _timestampErrors;

    public SampleRing(AudioClock clock)
    {
        _clock = clock;
    }

    public long ProducedUpTo => Volatile.Read(ref _producedUpTo);

    /// True once anything was ever placed. Until then the ring holds nothing written this run.
    public bool HasProducedAny => Volatile.Read(ref _firstProduced) >= 0;

    public long ZerosFilled => Interlocked.Read(ref _zerosFilled);
    public long SamplesDropped => Interlocked.Read(ref _samplesDropped);
    public long Corrections => Interlocked.Read(ref _corrections);
    public long MaxAbsErrorUs => Interlocked.Read(ref _maxAbsErrorUs);

    /// Frames dropped because they lay beyond the ring window ahead of the consumer, ms.
    public long DroppedMs => AudioClock.FramesToMs(Interlocked.Read(ref _droppedFrames));

    /// Packets flagged DATA_DISCONTINUITY by WASAPI (buffer overflow upstream).
    public long Discontinuities => Interlocked.Read(ref _discontinuities);

    /// Packets whose QPC-derived position was implausible and fell back to write-cursor continuity.
    public long TimestampErrors => Interlocked.Read(ref _timestampErrors);

    /// Place the packet's frames at the absolute position its own QPC clock implies. The drift
    /// buckets decide: sub-2ms error leaves the timeline alone; 2–10ms is corrected once it has
    /// persisted for a second or lands on quiet audio; larger error, a discontinuity or a reopen
    /// is corrected at once.
    public void Place(long stampIndex, ReadOnlySpan<short> frames, uint flags, bool afterReopen)
    {
        var n = frames.Length / ChannelCount;
        if (n <= 0) return;

        bool silent = (flags & NativeMethods.AUDCLNT_BUFFERFLAGS_SILENT) != 0;
        var now = _clock.NowIndex;

        bool timestampError = (flags & NativeMethods.AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR) != 0
            || stampIndex > now + FeedMarginSamples;

        long expected = _producedUpTo;
        long target;
        if (timestampError)
        {
            // A bad timestamp cannot place this packet at a true clock.  Use bounded
            // write-cursor continuity so no unbounded expected-position loop occurs.
            Interlocked.Increment(ref _timestampErrors);
            // On a bad stamp before anything is placed, the packet is put so that it ends exactly
            // at the current clock position.
            target = HasProducedAny ? expected : now - n;
        }
        else if (!HasProducedAny)
        {
            // Nothing placed this run: the packet's own stamp is ground truth measured in this
            // clock, so it seeds the timeline with nothing inserted and nothing guessed. From
            // here drift is the ordinary bucket machinery below.
            target = stampIndex;
        }
        else
        {
            // Example: with expected 1000 and a stamp of 1200, err is 200 frames, about 4.2ms, so
            // it falls into the wait-or-quiet bucket.
            long err = stampIndex - expected; // >0: a gap before this packet; <0: an overlap
            long absErr = Math.Abs(err);
            RecordMaxError(absErr);

            bool discontinuity = (flags & NativeMethods.AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY) != 0;
            if (discontinuity) Interlocked.Increment(ref _discontinuities);

            bool correct = discontinuity || afterReopen;   // known gap / rebased clock: no waiting

            if (!correct)
            {
                // Below 96 frames (2ms) the timeline is left alone, and any pending drift timer is
                // reset so that a later drift starts its own one-second wait.
                if (absErr < SlackSamples)
                {
                    _pendingSince = -1;
                }
                else if (absErr < CorrectLaterSamples)
                {
                    // Let the drift persist before correcting, unless the audio is quiet.
                    if (_pendingSince < 0) _pendingSince = expected;
                    // The deadline is measured in produced frames from where the drift was first
                    // seen, not in wall time, so it only advances while packets keep arriving.
                    correct = silent
                           || Peak(frames) < LowRmsPeak
                           || expected - _pendingSince >= CorrectLaterDeadlineSamples;
                }
                else
                {
                    correct = true;
                }
            }

            // When a correction is due but err is 0 there is nothing to move, and the packet is
            // written at the cursor.
            if (correct && err != 0)
            {
                if (err > 0)
                {
                    if (FillZeros(expected, stampIndex)) Interlocked.Increment(ref _corrections);
                    target = stampIndex;
                }
                else
                {
                    // Drop only the already-placed overlap, never the inserted zeros.
                    int skip = (int)Math.Min(-err, n);
                    Interlocked.Add(ref _samplesDropped, skip);
                    frames = frames.Slice(skip * ChannelCount);
                    n -= skip;
                    target = expected;
                    _overlapPending = true;
                }
            }
            else
            {
                target = expected;
            }

            if (correct) _pendingSince = -1;
            // A trimmed overlap counts as a correction only once a later packet with frames left
            // is actually written after it.
            if (_overlapPending && n > 0)
            {
                _overlapPending = false;           // a real packet landed after the jump
                Interlocked.Increment(ref _corrections);
            }
        }

        Write(target, frames, n, silent);
    }

    /// <summary>
    /// Copies [fromIndex, fromIndex + frames) into dst; positions never produced or outside the
    /// ring window read as zeros. Returns the frames that were silent and advances
    /// _consumedUpTo. Only call it with from == the preceding to: once the consumer has passed a
    /// position, the capture thread clears it, so a span read twice would not be what was played.
    /// </summary>
    public int Read(long fromIndex, Span<short> dst, int frames)
    {
        long produced = Volatile.Read(ref _producedUpTo);
        long first = Volatile.Read(ref _firstProduced);
        long toIndex = fromIndex + frames;
        // The read start is pushed up to the first produced position and to one ring window behind
        // the producer; anything older has been overwritten or was never written, so it reads as
        // zeros.
        long readFrom = Math.Max(fromIndex, Math.Max(first < 0 ? long.MaxValue : first, produced - RingFrames));
        long readTo = Math.Min(toIndex, produced);
        int silent = 0;

        if (readFrom >= readTo)
        {
            // Only the requested frames are cleared, and dst may be longer than that.
            dst[..(frames * ChannelCount)].Clear();
            silent = frames;
        }
        else
        {
            int head = (int)(readFrom - fromIndex);
            int tail = (int)(toIndex - readTo);
            if (head > 0) dst[..(head * ChannelCount)].Clear();
            if (tail > 0)
            {
                int tailStart = (frames - tail) * ChannelCount;
                dst[tailStart..(frames * ChannelCount)].Clear();
            }

            long position = readFrom;
            int copyStart = head * ChannelCount;
            CopyOut(position, dst.Slice(copyStart, ((frames - tail) * ChannelCount) - copyStart));
            silent = head + tail;
        }

        // The consumer cursor advances to the requested end even when part of the span was
        // zero-filled.
        AdvanceConsumed(toIndex);
        return silent;
    }

    /// <summary>
    /// Monotonic advance of the consumed cursor; a lower value is ignored.
    /// </summary>
    public void AdvanceConsumed(long upTo)
    {
        if (upTo > Volatile.Read(ref _consumedUpTo)) Volatile.Write(ref _consumedUpTo, upTo);
    }

    public void ResetMaxAbsError() => Interlocked.Exchange(ref _maxAbsErrorUs, 0);

    // Write a packet's frames at absolute position `position`, claiming only the span the
    // consumer has not passed. The overlap is clipped no matter why we were called.
    void Write(long position, ReadOnlySpan<short> frames, int count, bool silent)
    {
        long consumed = Volatile.Read(ref _consumedUpTo);

        // Clearing comes before clipping, so the clip below cannot hide a span that is still
        // inside the window and must not be played again.
        if (position < consumed)
        {
            // The span [position, consumed) was already passed by the consumer; clear what of
            // it is still inside the ring window so it cannot be played a second time.
            ClearPassed(position, consumed);
        }

        if (position < consumed)
        {
            int clip = (int)Math.Min(consumed - position, count);
            // Silent packets that get clipped are not counted as dropped samples, because they
            // carried no audio.
            if (!silent) Interlocked.Add(ref _samplesDropped, clip);
            position += clip;
            frames = frames.Slice(clip * ChannelCount);
            count -= clip;
        }

        // Never claim beyond the ring window the consumer can still see; drop the excess tail.
        int allowed = (int)Math.Max(0, Math.Min(RingFrames - (position - consumed), int.MaxValue));
        if (count > allowed)
        {
            Interlocked.Add(ref _droppedFrames, count - allowed);
            count = allowed;
        }
        if (count <= 0) return;

        if (silent) ClearSlots(position, count);
        else CopyIn(position, frames[..(count * ChannelCount)]);

        // _firstProduced is set once, at the first non-empty write, and Read uses it as the lower
        // bound of real data.
        if (Volatile.Read(ref _firstProduced) < 0) Volatile.Write(ref _firstProduced, position);
        AdvanceProduced(position + count);
    }

    // Extend the produced watermark, cleared, to cover [from, to). Returns false when nothing
    // was needed or permitted. Never extends more than one ring window past the consumer, so
    // zeros cannot overwrite audio it has not played yet.
    bool FillZeros(long from, long to)
    {
        long consumed = Volatile.Read(ref _consumedUpTo);
        // As in Write: the passed span is cleared, not counted as filled.
        if (from < consumed)
        {
            ClearPassed(from, consumed);
            from = consumed;
        }
        // The cap keeps inserted zeros within one ring window of the consumer, so a large jump
        // forward does not overwrite unread slots.
        to = Math.Min(to, consumed + RingFrames);
        if (to <= from) return false;

        Interlocked.Add(ref _zerosFilled, to - from);
        ClearSlots(from, (int)(to - from));
        AdvanceProduced(to);
        return true;
    }

    // Zero the part of [from, upTo) that still lies inside the ring window.
    void ClearPassed(long from, long upTo)
    {
        // Positions more than RingFrames behind upTo share their slots with newer positions, so
        // only the last window is cleared.
        from = Math.Max(from, upTo - RingFrames);
        if (upTo > from) ClearSlots(from, (int)(upTo - from));
    }

    /// <summary>
    /// Monotonic advance of the produced watermark; it never moves back.
    /// </summary>
    void AdvanceProduced(long upTo)
    {
        // Single writer (the capture thread), so a plain compare then publish is exact.
        if (upTo > _producedUpTo) Volatile.Write(ref _producedUpTo, upTo);
    }

    void RecordMaxError(long absErrFrames)
    {
        // Frames are converted to microseconds at 48kHz. For example, 96 frames is 2000us.
        long us = absErrFrames * 1_000_000 / AudioClock.SampleRate;
        long prev;
        // A compare-and-swap loop keeps the maximum correct if a reset or another writer races
        // with this update.
        do
        {
            prev = Interlocked.Read(ref _maxAbsErrorUs);
        }
        while (us > prev && Interlocked.CompareExchange(ref _maxAbsErrorUs, us, prev) != prev);
    }

    static int Peak(ReadOnlySpan<short> frames)
    {
        int peak = 0;
        foreach (var s in frames)
        {
            // The value is widened to int before Math.Abs, because Math.Abs(short.MinValue) would
            // overflow.
            int abs = Math.Abs((int)s);
            if (abs > peak) peak = abs;
        }
        return peak;
    }

    // A position before the clock's zero (a packet stamped before the session began) is negative;
    // the floored modulo still gives its slot in [0, RingFrames).
    static int Slot(long position) => (int)(((position % RingFrames) + RingFrames) % RingFrames) * ChannelCount;

    // Slot-level copies: a packet may wrap the window end, so move it in up to two runs.
    void CopyIn(long position, ReadOnlySpan<short> samples)
    {
        int slot = Slot(position);
        int first = Math.Min(samples.Length, _pcm.Length - slot);
        samples[..first].CopyTo(_pcm.AsSpan(slot, first));
        if (first < samples.Length) samples[first..].CopyTo(_pcm.AsSpan(0, samples.Length - first));
    }

    void CopyOut(long position, Span<short> dst)
    {
        int slot = Slot(position);
        int first = Math.Min(dst.Length, _pcm.Length - slot);
        _pcm.AsSpan(slot, first).CopyTo(dst[..first]);
        if (first < dst.Length) _pcm.AsSpan(0, dst.Length - first).CopyTo(dst[first..]);
    }

    void ClearSlots(long position, int count)
    {
        int slot = Slot(position);
        int total = count * ChannelCount;
        int first = Math.Min(total, _pcm.Length - slot);
        _pcm.AsSpan(slot, first).Clear();
        if (first < total) _pcm.AsSpan(0, total - first).Clear();
    }
}
