/*
 * Coordinates system-audio recording per numbered segment. Callers on any thread post open, end
 * and seal requests, and a single feeder thread, started lazily, applies them in order. The feeder
 * creates one writer per opened segment and feeds each from a shared sample ring that a loopback
 * capture fills. Each segment's state is created on first mention and keeps its anchor, earliest
 * end, seal handle, writer and failure facts. While work is open the feeder wakes on each post or
 * every 50 ms, checks capture health, drains commands and then feeds writers. Dispose seals
 * unsealed segments and joins the feeder and capture within fixed bounds.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SystemAudio;

public sealed class SystemAudioSession : ISystemAudio, IDisposable
{
    private enum CommandKind
    {
        Open,
        End,
        Seal,
    }

    /// <summary>
    /// Carries only the kind and segment index; the feeder reads end times, handles and writers
    /// from the segment's state when it processes the command.
    /// </summary>
    private readonly record struct Command(CommandKind Kind, int SegmentIndex);
    /// <summary>
    /// A class rather than a struct, so Interlocked.CompareExchange swaps the wall time and QPC
    /// stamp together as one reference.
    /// </summary>
    private sealed record EndInstant(long WallMs, long Qpc);

    private sealed class SegmentState
    {
        public readonly int Index;
        /// <summary>
        /// OpenClaimed and SealPosted are 0/1 flags set by interlocked operations, so only the
        /// first PostOpen and the first PostSeal go further. OpenPublished is set only after the
        /// anchor and Handle are written.
        /// </summary>
        public int OpenClaimed;
        public int OpenPublished;
        public int SealPosted;
        public long AnchorWallMs;
        public long AnchorQpc;
        public volatile bool Off;
        public volatile SystemAudioSealHandle? Handle;
        public volatile AudioSegmentWriter? Writer;
        public volatile SystemAudioFacts? FailedFacts;
        private volatile EndInstant? _end;

        public SegmentState(int index) => Index = index;

        public EndInstant? End => _end;

        /// <summary>
        /// Keeps the earliest end by wall time. With 5000 ms stored, posting 4000 replaces it,
        /// while posting 5000 or 6000 leaves it. The loop retries when another thread swaps in a
        /// different end between the read and the compare-exchange.
        /// </summary>
        public void PostEnd(long wallMs, long qpc)
        {
            EndInstant candidate = new(wallMs, qpc);
            while (true)
            {
                EndInstant? current = _end;
                if (current is not null && current.WallMs <= wallMs)
                {
                    return;
                }
                if (ReferenceEquals(Interlocked.CompareExchange(ref _end, candidate, current), current))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Builds failure facts from the anchor and whatever end is known at this moment;
        /// ProcessSeal and TimedOutFacts copy in a later end when they report them.
        /// </summary>
        public void Fail(string reason, SystemAudioMixFormat? mixFormat = null) => FailedFacts = new SystemAudioFacts
        {
            State = "failed",
            Reason = reason,
            AnchorWallMs = AnchorWallMs,
            EndWallMs = _end?.WallMs,
            MixFormat = mixFormat,
        };

        /// <summary>
        /// Chooses the facts to report when a seal cannot finish normally. A live writer's own
        /// snapshot comes first, then stored failure facts with the current end. A segment marked
        /// Off gives null, and anything else gives a finalize_timeout failure.
        /// </summary>
        public SystemAudioFacts? TimedOutFacts()
        {
            AudioSegmentWriter? live = Writer;
            if (live is not null)
            {
                return live.TimedOutSnapshot();
            }
            SystemAudioFacts? failed = FailedFacts;
            if (failed is not null)
            {
                return failed with { EndWallMs = _end?.WallMs ?? failed.EndWallMs };
            }
            return Off ? null : new SystemAudioFacts
            {
                State = "failed",
                Reason = "finalize_timeout",
                AnchorWallMs = AnchorWallMs,
                EndWallMs = _end?.WallMs,
            };
        }
    }

    private readonly string _sessionDir;
    private readonly AudioClock _clock;
    private readonly SampleRing _ring;
    /// <summary>
    /// Lets writers read the capture's current mix format and keepalive flag; it reads _capture at
    /// call time, so it sees a replacement capture.
    /// </summary>
    private readonly Func<(SystemAudioMixFormat? Actual, bool Keepalive)> _streamFacts;
    private readonly ConcurrentQueue<Command> _commands = new();
    private readonly AutoResetEvent _wake = new(false);
    private readonly ConcurrentDictionary<int, SegmentState> _segments = new();
    private readonly CaptureCounters _captureCounters = new();
    /// <summary>
    /// Used only on the feeder thread, like _captureDeathHandled, _reopenOnNextOpen and
    /// _firstWriterAt.
    /// </summary>
    private readonly List<SegmentState> _openWriters = new();
    private Thread? _feeder;
    /// <summary>
    /// Moves from FeederNone to FeederQueued when the first PostOpen claims it, then to
    /// FeederStarted once StartFeeder finishes. It never moves back.
    /// </summary>
    private int _feederState;
    private volatile bool _feederExited;
    private AudioEndpoint? _endpoint;
    private LoopbackCapture? _capture;
    private bool _captureDeathHandled;
    private bool _reopenOnNextOpen;
    /// <summary>
    /// Holds -1 until the first writer of the session opens and is never reset, so the first-packet
    /// grace in FeedOpenWriters is measured from that first writer.
    /// </summary>
    private long _firstWriterAt = -1;
    private volatile bool _disposing;
    private int _disposed;

    /// <summary>
    /// A single budget shared by all pending seal handles in Dispose, not a wait per handle.
    /// </summary>
    private static readonly TimeSpan DisposeSealFloor = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan FeederJoinBound = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan CaptureJoinBound = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan DeadCaptureJoinBound = TimeSpan.FromMilliseconds(100);
    private const int SealRingWaitMs = 300;
    private const int FirstPacketGraceMs = 1000;
    private const int FeederCadenceMs = 50;
    private const int ConsumerSeedMs = 100;
    private const int ConsumerSeedFrames = 4800;
    private const int FeederNone = 0;
    private const int FeederQueued = 1;
    private const int FeederStarted = 2;

    public SystemAudioSession(string sessionDir)
    {
        _sessionDir = sessionDir;
        _clock = new AudioClock(Stopwatch.GetTimestamp());
        _ring = new SampleRing(_clock);
        _streamFacts = () =>
        {
            LoopbackCapture? capture = _capture;
            return (capture?.MixFormat, capture?.Keepalive ?? false);
        };
    }

    public void PostOpen(int segmentIndex, long anchorWallMs, long anchorQpc)
    {
        if (_disposing || !SystemAudioRuntime.IsConfigured)
        {
            return;
        }

        SegmentState state = _segments.GetOrAdd(segmentIndex, static index => new SegmentState(index));
        // A repeated PostOpen for the same index returns here, so the anchor comes from the first
        // call only.
        if (Interlocked.CompareExchange(ref state.OpenClaimed, 1, 0) != 0)
        {
            return;
        }
        state.AnchorWallMs = anchorWallMs;
        state.AnchorQpc = anchorQpc;
        state.Handle = new SystemAudioSealHandle(state.TimedOutFacts);
        // Written last with release semantics, so a thread that reads OpenPublished as 1 in
        // PostSeal or Dispose also sees the anchor and Handle assigned above.
        Volatile.Write(ref state.OpenPublished, 1);

        // With preview disabled the segment still gets a handle but is marked Off. Its later seal
        // then completes at once with null facts, and no feeder is started for it.
        if (!SystemAudioPolicy.PreviewEnabled())
        {
            state.Off = true;
            return;
        }

        _commands.Enqueue(new Command(CommandKind.Open, segmentIndex));
        // Only the call that moves the state from FeederNone to FeederQueued schedules
        // StartFeeder, so a session has at most one feeder thread.
        if (Interlocked.CompareExchange(ref _feederState, FeederQueued, FeederNone)
            == FeederNone)
        {
            ThreadPool.UnsafeQueueUserWorkItem(static session => session.StartFeeder(), this, false);
        }
        Wake();
    }

    public void PostEnd(int segmentIndex, long endWallMs, long endQpc)
    {
        SegmentState state = _segments.GetOrAdd(segmentIndex, static index => new SegmentState(index));
        // The end is stored even when no command follows, so a later ProcessOpen or seal can still
        // use it.
        state.PostEnd(endWallMs, endQpc);
        if (state.Off || Volatile.Read(in _feederState) == FeederNone || _feederExited)
        {
            return;
        }
        _commands.Enqueue(new Command(CommandKind.End, segmentIndex));
        Wake();
    }

    public SystemAudioSealHandle PostSeal(int segmentIndex, long endWallMs, long endQpc)
    {
        SegmentState state = _segments.GetOrAdd(segmentIndex, static index => new SegmentState(index));
        // A segment whose open was never published gets the shared None handle.
        if (Volatile.Read(in state.OpenPublished) == 0)
        {
            return SystemAudioSealHandle.None;
        }
        // The end still takes part on a repeated seal, so an earlier end posted by a later call
        // still wins.
        state.PostEnd(endWallMs, endQpc);
        SystemAudioSealHandle handle = state.Handle!;
        // Only the first seal queues work; later calls return the same handle.
        if (Interlocked.Exchange(ref state.SealPosted, 1) != 0)
        {
            return handle;
        }
        if (state.Off || Volatile.Read(in _feederState) == FeederNone)
        {
            handle.Complete(null);
            return handle;
        }
        // With the feeder gone, nothing would process a Seal command, so the handle is completed
        // here from TimedOutFacts.
        if (_feederExited)
        {
            CompleteWithoutFeeder(state);
            return handle;
        }
        _commands.Enqueue(new Command(CommandKind.Seal, segmentIndex));
        Wake();
        return handle;
    }

    public SystemAudioFacts? LiveFacts(int segmentIndex)
    {
        if (!_segments.TryGetValue(segmentIndex, out SegmentState? state))
        {
            return null;
        }
        AudioSegmentWriter? writer = state.Writer;
        SystemAudioSealHandle? handle = state.Handle;
        // No live facts exist before a writer is created or after the seal handle completes; an
        // exception from the snapshot is reported as null.
        if (writer is null || handle is null || handle.IsCompleted)
        {
            return null;
        }
        try
        {
            return writer.LiveSnapshot();
        }
        catch
        {
            return null;
        }
    }

    public string PolicyDescription
    {
        get
        {
            try
            {
                return SystemAudioPolicy.Describe();
            }
            catch
            {
                return "off:default";
            }
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) is not 0)
        {
            return;
        }
        try
        {
            _disposing = true;
            long now = Stopwatch.GetTimestamp();
            List<SystemAudioSealHandle> pending = new();
            foreach (SegmentState state in _segments.Values)
            {
                // Only segments that were opened but not yet sealed are sealed here. Their end is
                // "now", converted to wall time from each segment's own anchor.
                if (Volatile.Read(in state.OpenPublished) == 1
                    && Volatile.Read(in state.SealPosted) == 0)
                {
                    // Example: an anchor at 10,000 ms, 30,000,000 ticks since the anchor QPC and
                    // 10,000,000 ticks per second give 30,000,000 × 1000 / 10,000,000 = 3000, so
                    // wallMs is 13,000.
                    long wallMs = state.AnchorWallMs
                        + (now - state.AnchorQpc) * 1000 / Stopwatch.Frequency;
                    pending.Add(PostSeal(state.Index, wallMs, now));
                }
            }
            // Once the deadline passes or one handle times out, the remaining handles are not
            // waited on.
            long deadline = Stopwatch.GetTimestamp()
                + (long)DisposeSealFloor.TotalSeconds * Stopwatch.Frequency;
            foreach (SystemAudioSealHandle handle in pending)
            {
                long remainingMs = (deadline - Stopwatch.GetTimestamp()) * 1000 / Stopwatch.Frequency;
                if (remainingMs <= 0 || !handle.Wait(TimeSpan.FromMilliseconds(remainingMs)))
                {
                    break;
                }
            }
            // Wakes the feeder, which may be blocked in an infinite idle wait, so it re-reads
            // _disposing.
            Wake();
            SpinWait spin = new();
            // StartFeeder assigns _feeder before it sets FeederStarted in its finally block.
            // Spinning until then keeps _feeder from being read as null while the thread is still
            // being created.
            while (Volatile.Read(in _feederState) == FeederQueued)
            {
                spin.SpinOnce();
            }
            Thread? feeder = _feeder;
            bool feederJoined = feeder is null || feeder.Join(FeederJoinBound);
            LoopbackCapture? capture = _capture;
            bool captureJoined = true;
            if (capture is not null)
            {
                capture.Stop();
                captureJoined = capture.Join(CaptureJoinBound);
            }
            // The endpoint is disposed only once the capture thread has stopped, and _wake only
            // once the feeder has exited, because each thread may still use them.
            if (captureJoined)
            {
                _endpoint?.Dispose();
            }
            if (feederJoined)
            {
                _wake.Dispose();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A post can arrive after Dispose has disposed the event; the signal is then dropped.
    /// </summary>
    private void Wake()
    {
        try
        {
            _wake.Set();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void StartFeeder()
    {
        try
        {
            // Uses a 512 KiB stack. As a background thread it does not keep the process alive.
            Thread thread = new(FeederLoop, 524288)
            {
                IsBackground = true,
                Name = Settings.ThreadNamePrefix + "AudioWrite",
            };
            thread.Start();
            _feeder = thread;
        }
        catch (Exception ex)
        {
            FeederFailed(ex);
        }
        finally
        {
            // Runs in finally, so Dispose's spin also ends when creating the thread fails.
            Volatile.Write(ref _feederState, FeederStarted);
        }
    }

    private void FeederLoop()
    {
        try
        {
            // The loop ends only when disposing, with no queued commands and no open writers, so
            // seals posted by Dispose are processed first.
            do
            {
                // Waits with no timeout only when nothing is open, no capture exists and the
                // session is not disposing; otherwise it wakes every 50 ms to keep feeding.
                bool idle = _openWriters.Count == 0 && _capture is null && !_disposing;
                _wake.WaitOne(idle ? -1 : FeederCadenceMs);
                // Capture events are marked on open writers before commands can seal those writers
                // and before they are fed.
                ServiceCapture();
                DrainCommands();
                FeedOpenWriters();
            } while (!_disposing
                || !_commands.IsEmpty
                || _openWriters.Count != 0);
        }
        catch (Exception ex)
        {
            FeederFailed(ex);
        }
        finally
        {
            // Set on every exit, so later PostEnd calls stop queueing and PostSeal completes
            // handles directly.
            _feederExited = true;
        }
    }

    private void FeederFailed(Exception ex)
    {
        Log.Capture("system audio feeder failed: " + ex.GetType().Name + ": " + ex.Message);
        // Marked before handles are completed, so seals posted afterwards complete directly
        // instead of queueing.
        _feederExited = true;
        foreach (SegmentState state in _segments.Values)
        {
            CompleteWithoutFeeder(state);
        }
    }

    /// <summary>
    /// Skips handles that are missing or already completed. A failure outcome is recorded only when
    /// TimedOutFacts returns facts, which it does not for a segment marked Off, and the handle is
    /// completed either way.
    /// </summary>
    private static void CompleteWithoutFeeder(SegmentState state)
    {
        SystemAudioSealHandle? handle = state.Handle;
        if (handle is null || handle.IsCompleted)
        {
            return;
        }
        SystemAudioFacts? facts = state.TimedOutFacts();
        if (facts is not null)
        {
            handle.RecordOutcome(false, facts.Reason);
        }
        handle.Complete(facts);
    }

    private void DrainCommands()
    {
        while (_commands.TryDequeue(out Command command))
        {
            if (!_segments.TryGetValue(command.SegmentIndex, out SegmentState? state))
            {
                continue;
            }
            switch (command.Kind)
            {
                case CommandKind.Open:
                    ProcessOpen(state);
                    break;
                // An End that arrives before the writer exists does nothing here; ProcessOpen
                // applies the stored end once it creates the writer.
                case CommandKind.End:
                {
                    EndInstant? end = state.End;
                    if (end is null)
                    {
                        break;
                    }
                    AudioSegmentWriter? writer = state.Writer;
                    if (writer is null)
                    {
                        break;
                    }
                    writer.SetEnd(_clock.IndexFromQpc(end.Qpc), end.WallMs);
                    break;
                }
                // Seal is the only remaining kind.
                default:
                    ProcessSeal(state);
                    break;
            }
        }
    }

    private void ProcessOpen(SegmentState state)
    {
        (bool enabled, string disableReason) = SystemAudioPolicy.SnapshotForOpen();
        // A latch disable is recorded as the failure latched_off. Any other reason only marks the
        // segment Off, so its seal completes with null facts.
        if (!enabled)
        {
            if (disableReason == "latch")
            {
                state.Fail("latched_off");
            }
            else
            {
                state.Off = true;
            }
            return;
        }
        try
        {
            // Only when no writer is open does the ring's consumed mark move, to
            // ConsumerSeedFrames (4800) frames before this segment's anchor index; open writers
            // leave it where it is.
            if (_openWriters.Count == 0) _ring.AdvanceConsumed(_clock.IndexFromQpc(state.AnchorQpc) - ConsumerSeedFrames);
            LoopbackCapture capture = EnsureCapture();
            // The result is discarded. This waits up to 1000 ms for the first probe, after which
            // Unavailable is checked.
            _ = capture.WaitFirstProbe(FirstPacketGraceMs);
            if (capture.Unavailable is { } unavailable)
            {
                state.Fail(unavailable.SegmentReason, unavailable.MixFormat ?? capture.MixFormat);
                // Asks the capture to probe again, so a later open can try once more.
                capture.RequestReprobe();
                return;
            }
            // Freezes the max error of the writers already open before a new writer joins the
            // shared ring.
            foreach (SegmentState open in _openWriters)
            {
                open.Writer?.FreezeMaxError();
            }
            AudioSegmentWriter writer = new(
                _sessionDir,
                state.Index,
                state.AnchorWallMs,
                state.AnchorQpc,
                _ring,
                _clock,
                _captureCounters,
                _streamFacts);
            state.Writer = writer;
            _openWriters.Add(state);
            if (_firstWriterAt < 0)
            {
                _firstWriterAt = Environment.TickCount64;
            }
            // Applies an end that was posted before this open was processed.
            if (state.End is { } pending)
            {
                writer.SetEnd(_clock.IndexFromQpc(pending.Qpc), pending.WallMs);
            }
        }
        catch (AudioWriterOpenException openEx)
        {
            // Each open failure leaves Writer null and stores failure facts, so the later seal
            // completes with them.
            Log.Capture(
                $"system audio writer open failed seg={state.Index} "
                + $"stage={openEx.Stage} hr={openEx.Hr}");
            state.Fail(openEx.Reason);
            state.Handle!.RecordOutcome(false, openEx.Reason);
        }
        catch (Exception ex)
        {
            // The HResult is formatted as eight hex digits; for example, 255 becomes 0x000000FF.
            string hr = $"0x{ex.HResult:X8}";
            Log.Capture(
                $"system audio writer open failed seg={state.Index} stage=unexpected hr={hr}");
            string reason = "encoder_open_failed:unexpected:" + hr;
            state.Fail(reason);
            state.Handle!.RecordOutcome(false, reason);
        }
    }

    private void ProcessSeal(SegmentState state)
    {
        SystemAudioSealHandle? handle = state.Handle;
        if (handle is null)
        {
            return;
        }
        AudioSegmentWriter? writer = state.Writer;
        EndInstant? end = state.End;
        // No writer means the segment is off or its open failed. The handle completes with the
        // stored failure facts, updated to the latest end, or with null.
        if (writer is null)
        {
            SystemAudioFacts? failed = state.FailedFacts;
            handle.RecordOutcome(false, failed?.Reason);
            handle.Complete(failed is null ? null : failed with { EndWallMs = end?.WallMs ?? failed.EndWallMs });
            return;
        }

        // Without a posted end, the segment is sealed at the clock's current index.
        long endIndex = end is null
            ? _clock.NowIndex
            : _clock.IndexFromQpc(end.Qpc);
        // Without a posted wall time, the end's wall time is the anchor plus the duration of the
        // frames between the anchor index and the end index.
        writer.SetEnd(endIndex, end?.WallMs
            ?? state.AnchorWallMs + AudioClock.FramesToMs(endIndex - _clock.IndexFromQpc(state.AnchorQpc)));
        // Feeds the writer up to its end, waiting up to 300 ms for the ring to supply the frames.
        writer.FeedTo(writer.End, SealRingWaitMs);
        // Runs before removal, so an interruption that arrived during the wait is still marked on
        // this writer.
        ServiceCapture();
        // Removed before BeginSeal, so FeedOpenWriters stops feeding it.
        _openWriters.Remove(state);
        writer.BeginSeal(handle);
    }

    /// <summary>
    /// Reuses a live capture, asking it to reopen on the default device if the default changed
    /// since the last open. A dead capture is first serviced, so its failure reaches the open
    /// writers, then joined briefly. It is replaced by a new capture on the same endpoint, with the
    /// per-capture flags reset.
    /// </summary>
    private LoopbackCapture EnsureCapture()
    {
        LoopbackCapture? capture = _capture;
        if (capture is not null)
        {
            if (!capture.IsDead)
            {
                if (_reopenOnNextOpen)
                {
                    _reopenOnNextOpen = false;
                    capture.RequestReopenOnDefault();
                }
                return capture;
            }
            ServiceCapture();
            _ = capture.Join(DeadCaptureJoinBound);
        }
        _endpoint ??= new AudioEndpoint();
        capture = new LoopbackCapture(_endpoint, _ring, _clock, _captureCounters, Settings.ThreadNamePrefix + "Audio");
        _capture = capture;
        _captureDeathHandled = false;
        _reopenOnNextOpen = false;
        capture.Start();
        return capture;
    }

    /// <summary>
    /// Turns capture events into writer interruptions: a pending interruption, or a default-device
    /// change, which also schedules a reopen. Capture death is handled once per capture instance
    /// and marks writers only when the capture reports a Failure.
    /// </summary>
    private void ServiceCapture()
    {
        LoopbackCapture? capture = _capture;
        if (capture is null)
        {
            return;
        }
        LoopbackCapture.PendingInterruption? interruption = capture.ConsumePendingInterruption();
        if (interruption is not null)
        {
            foreach (SegmentState state in _openWriters)
            {
                state.Writer?.MarkInterrupted(interruption.Reason, interruption.Hr);
            }
        }
        if (_endpoint is not null && _endpoint.ConsumeDefaultChanged())
        {
            foreach (SegmentState state in _openWriters)
            {
                state.Writer?.MarkInterrupted("default_device_changed", 0);
            }
            _reopenOnNextOpen = true;
        }
        if (capture.IsDead && !_captureDeathHandled)
        {
            _captureDeathHandled = true;
            if (capture.Failure is { } failure)
            {
                foreach (SegmentState state in _openWriters)
                {
                    state.Writer?.MarkInterrupted("capture_" + failure.GetType().Name, failure.HResult);
                }
            }
        }
    }

    private void FeedOpenWriters()
    {
        // Writers are fed only up to FeedMarginSamples behind the clock's current index.
        long activeTarget = _clock.NowIndex - SampleRing.FeedMarginSamples;
        if (_openWriters.Count == 0)
        {
            // With no writers open but a capture running, the consumed mark follows the target so
            // frames nobody will write are marked consumed.
            if (_capture is not null)
            {
                _ring.AdvanceConsumed(activeTarget);
            }
            return;
        }
        // The grace is measured from the first writer of the session and applies only while the
        // ring has produced nothing.
        if (!_ring.HasProducedAny
            && Environment.TickCount64 - _firstWriterAt < FirstPacketGraceMs)
        {
            return;                          // <=1s grace for capture to start
        }
        foreach (SegmentState state in _openWriters)
        {
            state.Writer?.Feed(activeTarget);
        }
    }
}
