/*
 * Counts capture-pipeline events with lock-free Interlocked updates and reports how they changed
 * between two moments as one line of text. Record* methods only add to cumulative long counters or
 * raise running maxima, and nothing is ever reset. Capture copies every counter into a Snapshot,
 * and Format subtracts an earlier snapshot from a later one to get counts and per-operation
 * average milliseconds. Two reporting paths read these counters: session windows, opened by
 * OpenWindow and emitted by FlushWindow, and an optional periodic detail log driven by repeated
 * MaybeFlushDetail calls.
 */
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace TorvoTec.Capture;

/// <summary>
/// Instrumentation for the CPU capture pipeline. This class only OBSERVES.
///
/// Counter semantics:
/// - acquire_none       : AcquireNextFrame returned no frame (timeout).
/// - acquire_desktop    : a frame with an actual desktop update.
/// - acquire_cursor_only: a frame signalled by pointer shape/position only.
/// - accumulated_frames : the DDA's AccumulatedFrames per desktop update.
///                        sum/count yields the mean; gt1 is how many desktop
///                        frames coalesced >1 submission; max is the worst
///                        single coalesce.
/// - stale_acquire_ge*  : empty acquires since the last desktop update,
///                        bucketed at 1/10/120 seconds of staleness.
/// - router_reject_*    : frames rejected before readback.
/// - gate_skip          : desktop frames skipped at the readback gate.
/// - readback_n         : successful readbacks.
/// - staging_avg        : average ms of the staging copy.
/// - map_avg/_max       : average/worst ms spent waiting on the map.
/// - readback_copy_avg  : average ms of the staging→buffer copy.
/// - publish_n/overwrite/cursor_only/cursor_clobber : publish outcomes.
/// - publish_lockwait_avg/_max : publish lock wait (ms).
/// - consume fresh/pad  : the encoder's inter-frame outcome.
/// - consume blockcopy_avg/_lockavg : average ms of the consume copy and
///   consume lock wait.
/// - reject_after_consume_window/_commit : a frame consumed but then rejected,
///   at the window or at commit. _src = the rejected frame was a source frame.
///
/// Periodic detail output is enabled by the env var IXVETO_CAPTURE_INSTRUMENT
/// (1/true/yes/on).
/// </summary>
internal sealed class CpuCaptureInstrumentation
{
    const string EnvVar = "IXVETO_CAPTURE_INSTRUMENT";
    /// <summary>
    /// Five seconds in Stopwatch ticks. The code treats every nowQpc it receives as a Stopwatch
    /// timestamp, so this compares directly with timestamp differences.
    /// </summary>
    static readonly long DetailFlushIntervalQpc = Stopwatch.Frequency * 5;

    /// <summary>
    /// Fixed at construction from the environment. When false, MaybeFlushDetail returns
    /// immediately.
    /// </summary>
    readonly bool _detailEnabled;
    long _acquireNone;
    long _acquireDesktopUpdate;
    long _acquireCursorOnly;
    long _accumulatedFramesSum;
    long _accumulatedFramesGt1;
    long _accumulatedFramesMax;
    /// <summary>
    /// Timestamp of the latest desktop update. Zero means none has been seen, and both
    /// RecordAcquireNone and Format then skip staleness.
    /// </summary>
    long _lastDesktopUpdateQpc;
    long _staleAcquireGe1S;
    long _staleAcquireGe10S;
    long _staleAcquireGe120S;
    long _routerRejectPreReadback;
    long _gateSkip;
    /// <summary>
    /// Tick totals are summed across calls and divided by the matching count only when formatted.
    /// The *MaxTicks fields hold the largest single value seen since construction.
    /// </summary>
    long _stagingCopyTicks;
    long _mapWaitTicks;
    long _mapWaitMaxTicks;
    long _readbackCopyTicks;
    long _readbackCount;
    long _publishCount;
    long _publishLockWaitTicks;
    long _publishLockWaitMaxTicks;
    long _mailboxOverwrite;
    long _cursorOnlyPublish;
    long _cursorOnlyClobber;
    long _consumeFresh;
    long _consumePad;
    long _consumeLockWaitTicks;
    long _consumeCopyTicks;
    long _consumeCopyCount;
    long _rejectAfterConsumeWindow;
    long _rejectAfterConsumeWindowSource;
    long _rejectAfterConsumeCommit;
    long _rejectAfterConsumeCommitSource;
    long _commits;

    /// <summary>
    /// Baseline snapshot and time of the previous detail log. Only MaybeFlushDetail reads or writes
    /// them.
    /// </summary>
    Snapshot _lastDetail;
    long _lastDetailFlushQpc;
    // The detail clock starts at the first call to MaybeFlushDetail.
    bool _detailArmed;
    /// <summary>
    /// The currently open window, swapped atomically so that OpenWindow can close its predecessor
    /// and FlushWindow can clear the slot only while it still holds that window.
    /// </summary>
    PipelineWindow? _openWindow;

    /// <summary>
    /// One session's aggregation window: a baseline snapshot at its start and
    /// a boundary snapshot at its end.
    /// </summary>
    internal sealed class PipelineWindow
    {
        /// <summary>
        /// Null until the first CloseAt. Ended dereferences it, so CloseAt must run before Ended is
        /// read.
        /// </summary>
        Snapshot? _end;
        long _endQpc;
        readonly object _gate = new();

        internal PipelineWindow(Snapshot baseline, long startQpc)
        {
            Baseline = baseline;
            StartQpc = startQpc;
        }

        internal Snapshot Baseline { get; }
        internal long StartQpc { get; }

        /// <summary>First closer wins, atomically; later calls keep the
        /// existing boundary.</summary>
        internal void CloseAt(Snapshot end, long endQpc)
        {
            // The lock makes the null check and both writes a single step, so concurrent closers
            // cannot leave _end from one call paired with _endQpc from another.
            lock (_gate)
            {
                if (!_end.HasValue)
                {
                    _end = end;
                    _endQpc = endQpc;
                }
            }
        }

        internal (Snapshot End, long EndQpc) Ended
        {
            // Both values are read under the same lock, so the snapshot and its timestamp always
            // come from the same CloseAt.
            get { lock (_gate) return (_end!.Value, _endQpc); }
        }
    }

    public CpuCaptureInstrumentation()
    {
        // An unset variable becomes empty and disables detail output. Case and surrounding spaces
        // are ignored, so " ON " enables it.
        var entered = (Environment.GetEnvironmentVariable(EnvVar) ?? string.Empty).Trim().ToLowerInvariant();
        _detailEnabled = entered == "1" || entered == "true" || entered == "yes" || entered == "on";
    }

    public void RecordAcquireNone(long nowQpc)
    {
        Interlocked.Increment(ref _acquireNone);

        var lastUpdateQpc = Interlocked.Read(ref _lastDesktopUpdateQpc);
        // Before any desktop update there is no reference time, so only the empty-acquire counter
        // moves.
        if (lastUpdateQpc == 0)
        {
            return;
        }

        // The three buckets are cumulative, not exclusive. With a Stopwatch frequency of
        // 10,000,000 and a gap of 150,000,000 ticks (15 s), both ge1s and ge10s are incremented,
        // but ge120s is not.
        var staleQpc = nowQpc - lastUpdateQpc;
        if (nowQpc - lastUpdateQpc >= Stopwatch.Frequency)
        {
            Interlocked.Increment(ref _staleAcquireGe1S);
        }

        if (staleQpc >= Stopwatch.Frequency * 10)
        {
            Interlocked.Increment(ref _staleAcquireGe10S);
        }

        if (staleQpc >= Stopwatch.Frequency * 120)
        {
            Interlocked.Increment(ref _staleAcquireGe120S);
        }
    }

    public void RecordAcquireCursorOnly() => Interlocked.Increment(ref _acquireCursorOnly);

    public void RecordAcquireDesktopUpdate(long accumulatedFrames, long acquisitionQpc)
    {
        // This count is the divisor for accum_mean in Format, so it is kept beside the
        // accumulated-frames sum.
        Interlocked.Increment(ref _acquireDesktopUpdate);
        Interlocked.Add(ref _accumulatedFramesSum, accumulatedFrames);
        if (accumulatedFrames > 1)
        {
            Interlocked.Increment(ref _accumulatedFramesGt1);
        }

        UpdateMax(ref _accumulatedFramesMax, accumulatedFrames);
        // Storing the acquisition time restarts staleness measurement for later empty acquires.
        Interlocked.Exchange(ref _lastDesktopUpdateQpc, acquisitionQpc);
    }

    public void RecordRouterRejectPreReadback() => Interlocked.Increment(ref _routerRejectPreReadback);

    public void RecordGateSkip() => Interlocked.Increment(ref _gateSkip);

    /// <summary>
    /// Each call counts as one readback. The three tick totals are later averaged over that count,
    /// and only the map wait also keeps a maximum.
    /// </summary>
    public void RecordReadbackPhases(long stagingCopyTicks, long mapWaitTicks, long readbackCopyTicks)
    {
        Interlocked.Add(ref _stagingCopyTicks, stagingCopyTicks);
        Interlocked.Add(ref _mapWaitTicks, mapWaitTicks);
        UpdateMax(ref _mapWaitMaxTicks, mapWaitTicks);
        Interlocked.Add(ref _readbackCopyTicks, readbackCopyTicks);
        Interlocked.Increment(ref _readbackCount);
    }

    public void RecordPublish(bool overwrotePendingFrame, long lockWaitTicks)
    {
        Interlocked.Increment(ref _publishCount);
        Interlocked.Add(ref _publishLockWaitTicks, lockWaitTicks);
        UpdateMax(ref _publishLockWaitMaxTicks, lockWaitTicks);
        if (overwrotePendingFrame)
        {
            // Counts publishes that replaced a frame still waiting to be consumed.
            Interlocked.Increment(ref _mailboxOverwrite);
        }
    }

    public void RecordCursorOnlyPublish(bool clobberedPendingSourceFrame)
    {
        Interlocked.Increment(ref _cursorOnlyPublish);
        if (clobberedPendingSourceFrame)
        {
            Interlocked.Increment(ref _cursorOnlyClobber);
        }
    }

    /// <summary>
    /// Every consume is counted as either fresh or pad, and also in ConsumeCopyCount. That count is
    /// the divisor for both the copy-time average and the lock-wait average.
    /// </summary>
    public void RecordConsume(bool freshFrame, long lockWaitTicks, long blockCopyTicks)
    {
        if (freshFrame)
        {
            Interlocked.Increment(ref _consumeFresh);
        }
        else
        {
            Interlocked.Increment(ref _consumePad);
        }

        Interlocked.Add(ref _consumeLockWaitTicks, lockWaitTicks);
        Interlocked.Add(ref _consumeCopyTicks, blockCopyTicks);
        Interlocked.Increment(ref _consumeCopyCount);
    }

    /// <summary>
    /// The plain window and commit counters count every such rejection. The *Source counters are
    /// subsets of them.
    /// </summary>
    public void RecordRejectAfterConsume(bool atCommit, bool wasSourceFrame)
    {
        if (atCommit)
        {
            Interlocked.Increment(ref _rejectAfterConsumeCommit);
            if (wasSourceFrame)
            {
                Interlocked.Increment(ref _rejectAfterConsumeCommitSource);
            }
        }
        else
        {
            Interlocked.Increment(ref _rejectAfterConsumeWindow);
            if (wasSourceFrame)
            {
                Interlocked.Increment(ref _rejectAfterConsumeWindowSource);
            }
        }
    }

    public void RecordCommit() => Interlocked.Increment(ref _commits);

    /// <summary>
    /// Opens a session aggregation window at nowQpc. Closes any prior window
    /// at the same boundary with the new window's baseline.
    /// </summary>
    public PipelineWindow OpenWindow(long nowQpc)
    {
        // The baseline is taken before the swap, so the new window's start and the old window's
        // end share exactly the same counter values and no events fall between windows.
        var baseline = Capture();
        var window = new PipelineWindow(baseline, nowQpc);
        // If FlushWindow has already closed the prior window, CloseAt keeps that earlier boundary.
        Interlocked.Exchange(ref _openWindow, window)?.CloseAt(baseline, nowQpc);
        return window;
    }

    /// <summary>Closes the window (boundary snapshot + QPC, idempotent) and emits its deltas.</summary>
    public void FlushWindow(PipelineWindow window, long nowQpc, int displayIndex, Action<string> log)
    {
        // If OpenWindow has already closed this window, this later boundary is ignored and the
        // earlier one is reported.
        window.CloseAt(Capture(), nowQpc);
        // Only clear the open slot if it still holds this window.
        Interlocked.CompareExchange(ref _openWindow, null, window);

        var (end, endQpc) = window.Ended;
        var baseline = window.Baseline;

        // A window with no acquire of any kind and no commit logs nothing, even if other counters
        // moved.
        if (end.AcquireNone == baseline.AcquireNone &&
            end.AcquireDesktopUpdate == baseline.AcquireDesktopUpdate &&
            end.AcquireCursorOnly == baseline.AcquireCursorOnly &&
            end.Commits == baseline.Commits)
        {
            return;
        }

        // The duration comes from the recorded boundary rather than from nowQpc, so it matches the
        // end snapshot being reported.
        log(Format("capture pipeline summary", displayIndex, endQpc, baseline, end, windowQpc: endQpc - window.StartQpc));
    }

    /// <summary>
    /// When detail output is enabled, emits a summary of the counter deltas
    /// at most every ~5s, starting from the first call.
    /// </summary>
    public void MaybeFlushDetail(long nowQpc, int displayIndex, Action<string> log)
    {
        if (!_detailEnabled) return;

        if (!_detailArmed)
        {
            // First drive tick of the session: start the summary clock now.
            _detailArmed = true;
            _lastDetailFlushQpc = nowQpc;
            // Because this call only records a baseline, the first log line comes at least five
            // seconds later and excludes counts from before this call.
            _lastDetail = Capture();
            return;
        }

        // Calls within five seconds of the last log are ignored and the baseline is kept, so the
        // next log covers the whole gap.
        if (nowQpc - _lastDetailFlushQpc < DetailFlushIntervalQpc) return;

        var now = Capture();
        log(Format("[cpu-capture-instrument]", displayIndex, nowQpc, _lastDetail, now, nowQpc - _lastDetailFlushQpc));
        // Moving the baseline forward makes each log a delta from the previous one.
        _lastDetail = now;
        _lastDetailFlushQpc = nowQpc;
    }

    string Format(string prefix, int displayIndex, long nowQpc, Snapshot last, Snapshot now, long windowQpc)
    {
        long Delta(long before, long after) => after - before;

        // Converts summed ticks to mean milliseconds per operation. For example, 30,000 ticks over
        // 3 operations at a frequency of 10,000,000 gives 30,000 × 1000 / 10,000,000 / 3 = 1.00
        // ms. A zero or negative count gives 0 instead of dividing by zero.
        double AvgMsFromTicks(long ticksDelta, long countDelta) =>
            countDelta <= 0
                ? 0
                : ticksDelta * 1000.0 / Stopwatch.Frequency / countDelta;

        double MeanAccum(long sumDelta, long countDelta) =>
            countDelta <= 0 ? 0 : (double)sumDelta / countDelta;

        // Window length in seconds, floored at 0.001. It is only printed and never used as a
        // divisor.
        var windowSeconds = Math.Max((double)windowQpc / Stopwatch.Frequency, 0.001);
        var lastUpdateQpc = Interlocked.Read(ref _lastDesktopUpdateQpc);
        // stale_now_ms is -1 when no desktop update has been recorded. Otherwise it is the time
        // from the latest update to nowQpc, rounded to whole milliseconds and read live rather
        // than from either snapshot.
        var staleNow = lastUpdateQpc == 0
            ? -1
            : TicksToMs(nowQpc - lastUpdateQpc);

        var desktopFrames = Delta(last.AcquireDesktopUpdate, now.AcquireDesktopUpdate);
        var readbackCount = Delta(last.ReadbackCount, now.ReadbackCount);
        var publishCount = Delta(last.PublishCount, now.PublishCount);
        var consumeCopies = Delta(last.ConsumeCopyCount, now.ConsumeCopyCount);

        // Most fields are deltas between the two snapshots. accum_max, map_max_ms and
        // publish_lockwait_max_ms instead print the later snapshot's value, which is the maximum
        // since construction.
        return string.Format(CultureInfo.InvariantCulture,
            "{0} display={1} window={2:F0}s "
            + "acq_none={3} acq_desk={4} acq_cursor={5} accum_mean={6:F2} accum_gt1={7} accum_max={8} "
            + "stale_now_ms={9} stale_ge1s={10} stale_ge10s={11} stale_ge120s={12} "
            + "gate_skip={13} pre_reject={14} "
            + "readback_n={15} staging_avg_ms={16:F2} map_avg_ms={17:F2} map_max_ms={18:F2} readback_copy_avg_ms={19:F2} "
            + "publish_n={20} mailbox_overwrite={21} cursor_only={22} cursor_clobber={23} publish_lockwait_avg_ms={24:F2} publish_lockwait_max_ms={25:F2} "
            + "consume_fresh={26} consume_pad={27} blockcopy_avg_ms={28:F2} consume_lockwait_avg_ms={29:F2} "
            + "reject_window={30} reject_window_src={31} reject_commit={32} reject_commit_src={33} commits={34}",
            prefix,
            displayIndex,
            windowSeconds,
            Delta(last.AcquireNone, now.AcquireNone),
            desktopFrames,
            Delta(last.AcquireCursorOnly, now.AcquireCursorOnly),
            MeanAccum(Delta(last.AccumulatedFramesSum, now.AccumulatedFramesSum), desktopFrames),
            Delta(last.AccumulatedFramesGt1, now.AccumulatedFramesGt1),
            now.AccumulatedFramesMax,
            staleNow,
            Delta(last.StaleAcquireGe1S, now.StaleAcquireGe1S),
            Delta(last.StaleAcquireGe10S, now.StaleAcquireGe10S),
            Delta(last.StaleAcquireGe120S, now.StaleAcquireGe120S),
            Delta(last.GateSkip, now.GateSkip),
            Delta(last.RouterRejectPreReadback, now.RouterRejectPreReadback),
            readbackCount,
            AvgMsFromTicks(Delta(last.StagingCopyTicks, now.StagingCopyTicks), readbackCount),
            AvgMsFromTicks(Delta(last.MapWaitTicks, now.MapWaitTicks), readbackCount),
            TicksToMsF(now.MapWaitMaxTicks),
            AvgMsFromTicks(Delta(last.ReadbackCopyTicks, now.ReadbackCopyTicks), readbackCount),
            publishCount,
            Delta(last.MailboxOverwrite, now.MailboxOverwrite),
            Delta(last.CursorOnlyPublish, now.CursorOnlyPublish),
            Delta(last.CursorOnlyClobber, now.CursorOnlyClobber),
            AvgMsFromTicks(Delta(last.PublishLockWaitTicks, now.PublishLockWaitTicks), publishCount),
            TicksToMsF(now.PublishLockWaitMaxTicks),
            Delta(last.ConsumeFresh, now.ConsumeFresh),
            Delta(last.ConsumePad, now.ConsumePad),
            AvgMsFromTicks(Delta(last.ConsumeCopyTicks, now.ConsumeCopyTicks), consumeCopies),
            AvgMsFromTicks(Delta(last.ConsumeLockWaitTicks, now.ConsumeLockWaitTicks), consumeCopies),
            Delta(last.RejectAfterConsumeWindow, now.RejectAfterConsumeWindow),
            Delta(last.RejectAfterConsumeWindowSource, now.RejectAfterConsumeWindowSource),
            Delta(last.RejectAfterConsumeCommit, now.RejectAfterConsumeCommit),
            Delta(last.RejectAfterConsumeCommitSource, now.RejectAfterConsumeCommitSource),
            Delta(last.Commits, now.Commits));
    }

    /// <summary>
    /// Rounds to the nearest whole millisecond. TicksToMsF keeps the fraction for the F2 fields.
    /// </summary>
    static long TicksToMs(long ticks) => (long)Math.Round(ticks * 1000.0 / Stopwatch.Frequency);

    static double TicksToMsF(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Each counter is read atomically, but not all of them together. A concurrent Record call can
    /// land between reads, so a snapshot may hold only part of one operation's updates.
    /// </summary>
    Snapshot Capture() => new()
    {
        AcquireNone = Interlocked.Read(ref _acquireNone),
        AcquireDesktopUpdate = Interlocked.Read(ref _acquireDesktopUpdate),
        AcquireCursorOnly = Interlocked.Read(ref _acquireCursorOnly),
        AccumulatedFramesSum = Interlocked.Read(ref _accumulatedFramesSum),
        AccumulatedFramesGt1 = Interlocked.Read(ref _accumulatedFramesGt1),
        AccumulatedFramesMax = Interlocked.Read(ref _accumulatedFramesMax),
        StaleAcquireGe1S = Interlocked.Read(ref _staleAcquireGe1S),
        StaleAcquireGe10S = Interlocked.Read(ref _staleAcquireGe10S),
        StaleAcquireGe120S = Interlocked.Read(ref _staleAcquireGe120S),
        RouterRejectPreReadback = Interlocked.Read(ref _routerRejectPreReadback),
        GateSkip = Interlocked.Read(ref _gateSkip),
        StagingCopyTicks = Interlocked.Read(ref _stagingCopyTicks),
        MapWaitTicks = Interlocked.Read(ref _mapWaitTicks),
        MapWaitMaxTicks = Interlocked.Read(ref _mapWaitMaxTicks),
        ReadbackCopyTicks = Interlocked.Read(ref _readbackCopyTicks),
        ReadbackCount = Interlocked.Read(ref _readbackCount),
        PublishCount = Interlocked.Read(ref _publishCount),
        PublishLockWaitTicks = Interlocked.Read(ref _publishLockWaitTicks),
        PublishLockWaitMaxTicks = Interlocked.Read(ref _publishLockWaitMaxTicks),
        MailboxOverwrite = Interlocked.Read(ref _mailboxOverwrite),
        CursorOnlyPublish = Interlocked.Read(ref _cursorOnlyPublish),
        CursorOnlyClobber = Interlocked.Read(ref _cursorOnlyClobber),
        ConsumeFresh = Interlocked.Read(ref _consumeFresh),
        ConsumePad = Interlocked.Read(ref _consumePad),
        ConsumeLockWaitTicks = Interlocked.Read(ref _consumeLockWaitTicks),
        ConsumeCopyTicks = Interlocked.Read(ref _consumeCopyTicks),
        ConsumeCopyCount = Interlocked.Read(ref _consumeCopyCount),
        RejectAfterConsumeWindow = Interlocked.Read(ref _rejectAfterConsumeWindow),
        RejectAfterConsumeWindowSource = Interlocked.Read(ref _rejectAfterConsumeWindowSource),
        RejectAfterConsumeCommit = Interlocked.Read(ref _rejectAfterConsumeCommit),
        RejectAfterConsumeCommitSource = Interlocked.Read(ref _rejectAfterConsumeCommitSource),
        Commits = Interlocked.Read(ref _commits)
    };

    /// <summary>
    /// Compare-and-swap loop. It stops once value is not larger than the stored maximum or once its
    /// own swap succeeds. If another thread changed target in between, it rereads and tries again.
    /// </summary>
    static void UpdateMax(ref long target, long value)
    {
        long initial;
        do
        {
            initial = Interlocked.Read(ref target);
        } while (value > initial && Interlocked.CompareExchange(ref target, value, initial) != initial);
    }

    /// <summary>
    /// A plain copy of every cumulative counter at one moment. Format pairs two of them to compute
    /// deltas.
    /// </summary>
    internal struct Snapshot
    {
        public long AcquireNone;
        public long AcquireDesktopUpdate;
        public long AcquireCursorOnly;
        public long AccumulatedFramesSum;
        public long AccumulatedFramesGt1;
        public long AccumulatedFramesMax;
        public long StaleAcquireGe1S;
        public long StaleAcquireGe10S;
        public long StaleAcquireGe120S;
        public long RouterRejectPreReadback;
        public long GateSkip;
        public long StagingCopyTicks;
        public long MapWaitTicks;
        public long MapWaitMaxTicks;
        public long ReadbackCopyTicks;
        public long ReadbackCount;
        public long PublishCount;
        public long PublishLockWaitTicks;
        public long PublishLockWaitMaxTicks;
        public long MailboxOverwrite;
        public long CursorOnlyPublish;
        public long CursorOnlyClobber;
        public long ConsumeFresh;
        public long ConsumePad;
        public long ConsumeLockWaitTicks;
        public long ConsumeCopyTicks;
        public long ConsumeCopyCount;
        public long RejectAfterConsumeWindow;
        public long RejectAfterConsumeWindowSource;
        public long RejectAfterConsumeCommit;
        public long RejectAfterConsumeCommitSource;
        public long Commits;
    }
}
