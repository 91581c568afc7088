/*
 * Collects capture-pipeline counters from any thread with Interlocked operations and periodically
 * turns them into one log line of per-window deltas, rates and average timings. CreateIfEnabled
 * returns an instance only when the environment switch holds a recognized truthy value, so callers
 * keep a nullable reference and skip recording when it is null. The Record methods only bump
 * counters. MaybeFlush is called with the current Stopwatch timestamp: it first stores a baseline
 * Snapshot, and once at least five seconds have passed it compares a fresh Snapshot against that
 * baseline, logs the differences and makes the fresh Snapshot the new baseline.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace TorvoTec.Capture.Gen2;

/// <summary>
/// Diagnostics-only counters for capture. Active only when the
/// IXVETO_CAPTURE_INSTRUMENT environment variable is set.
/// </summary>
internal sealed class CaptureInstrumentation
{
    private const string EnvVar = "IXVETO_CAPTURE_INSTRUMENT";
    /// <summary>
    /// Stopwatch ticks in five seconds; with a 10,000,000 Hz counter this is 50,000,000, and
    /// MaybeFlush compares raw timestamp differences against it.
    /// </summary>
    private static readonly long FlushIntervalQpc = Stopwatch.Frequency * 5; // ~5s

    /// <summary>
    /// The counters below only grow and are never reset; each report is built from their difference
    /// against the previous Snapshot.
    /// </summary>
    private long _acquireTimeout;
    private long _acquireDesktopUpdate;
    private long _acquireCursorOnly;
    private long _accumulatedFramesSum;
    private long _accumulatedFramesGt1;
    private long _accumulatedFramesMax;
    private long _gateReject;
    private long _routerReject;
    private long _deliver;
    private long _deliverCursorOnly;
    private long _mailboxOverwrite;
    private long _deliverCopyTicks;
    private long _deliverCopyCount;
    private long _deliverLockWaitTicks;
    private long _encodeCopyTicks;
    private long _encodeCopyCount;
    private long _consumeSource;
    private long _consumeDuplicate;

    /// <summary>
    /// These three fields are used only by MaybeFlush and are plain fields, unlike the Interlocked
    /// counters.
    /// </summary>
    private Snapshot _last;
    private long _lastFlushQpc;
    private bool _flushArmed;

    public static CaptureInstrumentation? CreateIfEnabled()
    {
        // A missing variable gives null, which matches none of the patterns and so leaves
        // instrumentation off; trimming and lowercasing first means a value such as " On " also
        // enables it.
        var value = Environment.GetEnvironmentVariable(EnvVar)?.Trim().ToLowerInvariant();
        var enabled = value is "1" or "true" or "yes" or "on";
        return enabled ? new CaptureInstrumentation() : null;
    }

    public void RecordAcquireOutcome(Gen2AcquireOutcome outcome, long accumulatedFrames)
    {
        // Outcomes other than these three cases change no counter.
        switch (outcome)
        {
            case Gen2AcquireOutcome.Timeout:
                Interlocked.Increment(ref _acquireTimeout);
                break;
            case Gen2AcquireOutcome.CursorOnly:
                Interlocked.Increment(ref _acquireCursorOnly);
                break;
            case Gen2AcquireOutcome.DesktopUpdate:
                Interlocked.Increment(ref _acquireDesktopUpdate);
                // Only desktop updates feed the accumulated-frame statistics; this counts acquires
                // whose accumulated frame count exceeds 1.
                if (accumulatedFrames > 1)
                {
                    Interlocked.Increment(ref _accumulatedFramesGt1);
                }
                // A negative count adds 0 to the sum, but UpdateMax still receives the raw value,
                // which cannot beat the initial maximum of 0.
                Interlocked.Add(ref _accumulatedFramesSum, Math.Max(accumulatedFrames, 0));
                UpdateMax(ref _accumulatedFramesMax, accumulatedFrames);
                break;
        }
    }

    public void RecordGateReject() => Interlocked.Increment(ref _gateReject);

    public void RecordRouterReject() => Interlocked.Increment(ref _routerReject);

    public void RecordDeliver(bool overwroteUnconsumed, long copyTicks, long lockWaitTicks)
    {
        Interlocked.Increment(ref _deliver);
        if (overwroteUnconsumed)
        {
            Interlocked.Increment(ref _mailboxOverwrite);
        }
        // _deliverCopyCount advances once per delivery and is also the divisor for the lock-wait
        // average in MaybeFlush.
        Interlocked.Add(ref _deliverCopyTicks, copyTicks);
        Interlocked.Increment(ref _deliverCopyCount);
        Interlocked.Add(ref _deliverLockWaitTicks, lockWaitTicks);
    }

    public void RecordDeliverCursorOnly() => Interlocked.Increment(ref _deliverCursorOnly);

    public void RecordEncodeCopy(long copyTicks)
    {
        Interlocked.Add(ref _encodeCopyTicks, copyTicks);
        Interlocked.Increment(ref _encodeCopyCount);
    }

    public void RecordConsume(bool fresh)
    {
        if (fresh)
        {
            Interlocked.Increment(ref _consumeSource);
        }
        else
        {
            Interlocked.Increment(ref _consumeDuplicate);
        }
    }

    public void MaybeFlush(long nowQpc, string frontEnd, int displayIndex, Action<string> log)
    {
        // Example for AvgMs: 20,000 ticks over 4 copies at 10,000,000 Hz gives 20,000 × 1000 /
        // 10,000,000 / 4 = 0.5 ms; with no new copies it reports 0.0 instead of dividing by zero.
        long Delta(long cur, long prev) => cur - prev;
        double AvgMs(long ticksCur, long ticksPrev, long countCur, long countPrev)
        {
            var n = countCur - countPrev;
            return n > 0 ? (ticksCur - ticksPrev) * 1000.0 / Stopwatch.Frequency / n : 0.0;
        }

        // The first call only records a baseline and logs nothing, so the first report covers the
        // interval that starts at this call.
        if (!_flushArmed)
        {
            _flushArmed = true;
            _lastFlushQpc = nowQpc;
            _last = Capture();
            return;
        }

        var elapsedQpc = nowQpc - _lastFlushQpc;
        // Calls inside the interval return before reading any counter.
        if (elapsedQpc < FlushIntervalQpc)
        {
            return;
        }

        var current = Capture();
        var elapsedSec = elapsedQpc / (double)Stopwatch.Frequency;
        // Rate closes over the variable elapsedSec, so the fallback to 1.0 below also applies to
        // it, even though that assignment comes later.
        double Rate(long cur, long prev) => (cur - prev) / elapsedSec;

        var desktopDelta = current.AcquireDesktopUpdate - _last.AcquireDesktopUpdate;
        var accFramesDelta = current.AccumulatedFramesSum - _last.AccumulatedFramesSum;
        // Example: 30 desktop updates in the window whose accumulated counts sum to 45 give a mean
        // of 1.50; a window with no desktop updates reports 0.
        var accFramesMean = desktopDelta > 0 ? accFramesDelta / (double)desktopDelta : 0.0;

        if (elapsedSec <= 0)
        {
            elapsedSec = 1.0;
        }

        // InvariantCulture keeps '.' as the decimal separator whatever the thread culture is; max
        // is the lifetime maximum because that counter is never reset, while the other fields are
        // deltas or rates for this window.
        log(string.Create(CultureInfo.InvariantCulture,
            $"[capture-instrument] frontend={frontEnd} display={displayIndex} window={elapsedSec:F1}s | "
            + $"acquire/s desk={Rate(current.AcquireDesktopUpdate, _last.AcquireDesktopUpdate):F1} "
            + $"cursor={Rate(current.AcquireCursorOnly, _last.AcquireCursorOnly):F1} "
            + $"timeout={Rate(current.AcquireTimeout, _last.AcquireTimeout):F1} | "
            + $"accumframes mean={accFramesMean:F2} max={current.AccumulatedFramesMax} coalesced_gt1={Delta(current.AccumulatedFramesGt1, _last.AccumulatedFramesGt1)} | "
            + $"gate_reject={Delta(current.GateReject, _last.GateReject)} "
            + $"router_reject={Delta(current.RouterReject, _last.RouterReject)} "
            + $"deliver/s={Rate(current.Deliver, _last.Deliver):F1} "
            + $"cursor_deliver/s={Rate(current.DeliverCursorOnly, _last.DeliverCursorOnly):F1} "
            + $"mailbox_overwrite={Delta(current.MailboxOverwrite, _last.MailboxOverwrite)} | "
            + $"deliver_copy_ms={AvgMs(current.DeliverCopyTicks, _last.DeliverCopyTicks, current.DeliverCopyCount, _last.DeliverCopyCount):F2} "
            + $"deliver_lockwait_ms={AvgMs(current.DeliverLockWaitTicks, _last.DeliverLockWaitTicks, current.DeliverCopyCount, _last.DeliverCopyCount):F2} "
            + $"encode_copy_ms={AvgMs(current.EncodeCopyTicks, _last.EncodeCopyTicks, current.EncodeCopyCount, _last.EncodeCopyCount):F2} | "
            + $"consume src={Delta(current.ConsumeSource, _last.ConsumeSource)} "
            + $"dup={Delta(current.ConsumeDuplicate, _last.ConsumeDuplicate)}"));

        // Advancing the baseline only after logging makes each report cover just the time since
        // the previous one.
        _last = current;
        _lastFlushQpc = nowQpc;
    }

    /// <summary>
    /// Compare-and-swap loop: with target 3 and value 5, if another thread stores 4 first,
    /// CompareExchange returns 4, the loop rereads 4, and 5 still wins; a value that is not larger
    /// returns without writing.
    /// </summary>
    private static void UpdateMax(ref long target, long value)
    {
        long observed;
        do
        {
            observed = Interlocked.Read(ref target);
            if (value <= observed)
            {
                return;
            }
        }
        while (Interlocked.CompareExchange(ref target, value, observed) != observed);
    }

    /// <summary>
    /// Each field is read atomically on its own, so a record landing between two reads can show in
    /// one counter of this snapshot and in a related counter only in the next.
    /// </summary>
    private Snapshot Capture() => new()
    {
        AcquireTimeout = Interlocked.Read(ref _acquireTimeout),
        AcquireDesktopUpdate = Interlocked.Read(ref _acquireDesktopUpdate),
        AcquireCursorOnly = Interlocked.Read(ref _acquireCursorOnly),
        AccumulatedFramesSum = Interlocked.Read(ref _accumulatedFramesSum),
        AccumulatedFramesGt1 = Interlocked.Read(ref _accumulatedFramesGt1),
        AccumulatedFramesMax = Interlocked.Read(ref _accumulatedFramesMax),
        GateReject = Interlocked.Read(ref _gateReject),
        RouterReject = Interlocked.Read(ref _routerReject),
        Deliver = Interlocked.Read(ref _deliver),
        DeliverCursorOnly = Interlocked.Read(ref _deliverCursorOnly),
        MailboxOverwrite = Interlocked.Read(ref _mailboxOverwrite),
        DeliverCopyTicks = Interlocked.Read(ref _deliverCopyTicks),
        DeliverCopyCount = Interlocked.Read(ref _deliverCopyCount),
        DeliverLockWaitTicks = Interlocked.Read(ref _deliverLockWaitTicks),
        EncodeCopyTicks = Interlocked.Read(ref _encodeCopyTicks),
        EncodeCopyCount = Interlocked.Read(ref _encodeCopyCount),
        ConsumeSource = Interlocked.Read(ref _consumeSource),
        ConsumeDuplicate = Interlocked.Read(ref _consumeDuplicate),
    };

    private struct Snapshot
    {
        public long AcquireTimeout;
        public long AcquireDesktopUpdate;
        public long AcquireCursorOnly;
        public long AccumulatedFramesSum;
        public long AccumulatedFramesGt1;
        public long AccumulatedFramesMax;
        public long GateReject;
        public long RouterReject;
        public long Deliver;
        public long DeliverCursorOnly;
        public long MailboxOverwrite;
        public long DeliverCopyTicks;
        public long DeliverCopyCount;
        public long DeliverLockWaitTicks;
        public long EncodeCopyTicks;
        public long EncodeCopyCount;
        public long ConsumeSource;
        public long ConsumeDuplicate;
    }
}
