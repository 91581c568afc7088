using System.Diagnostics;
using ClientTelemetry;

namespace TorvoTec.RecorderCore.Clock;

/// <summary>
/// A stable latched mapping between QPC ticks and UTC Unix milliseconds.
///
/// Capture frames, audio and system-sampler timestamps that resolve through the
/// same clock instance share one timeline, so one Unix-ms timestamp names one
/// instant across sources.
///
/// The mapping is latched when the clock is built. A wall-clock step (NTP sync,
/// manual change, DST) after the latch does NOT move the timeline - elapsed
/// time keeps deriving from QPC - until <see cref="Relatch"/> is called.
/// </summary>
public sealed class RecordingClock
{
    /// <summary>Milliseconds per QPC tick for this machine.</summary>
    private static readonly double TicksToMs =
        1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Process-local monotonic epoch: QPC ticks when this type was initialized.
    /// Origin for <see cref="MonotonicMs"/>.
    /// </summary>
    private static readonly long ProcessStartQpc = Stopwatch.GetTimestamp();

    /// <summary>Single latched clock shared by capture, audio, and system sampler.</summary>
    public static readonly RecordingClock Shared = new(
        qpcNow: Stopwatch.GetTimestamp,
        wallNowMs: () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>
    /// Corrections smaller than one second are applied without logging or telemetry.
    /// </summary>
    private const long RelatchLogThresholdMs = 1_000;

    private readonly Func<long> _qpcNow;
    private readonly Func<long> _wallNowMs;

    /// <summary>
    /// The latched anchor. Volatile-read + interlocked exchange ensures a racing
    /// <see cref="WallMsFromQpc"/> observes either the old or new anchor as a
    /// consistent pair, never a torn pair.
    /// </summary>
    private Anchor _anchor;

    /// <summary>
    /// Builds a clock whose anchor is latched immediately from the supplied time sources.
    /// Production callers use <see cref="Shared"/>; tests can supply scripted QPC/wall-ms
    /// sequences.
    /// </summary>
    internal RecordingClock(Func<long> qpcNow, Func<long> wallNowMs)
    {
        _qpcNow = qpcNow;
        _wallNowMs = wallNowMs;
        // QPC is read before the wall clock, so the anchor pair is taken as close together in time
        // as possible.
        _anchor = new Anchor(qpcNow(), wallNowMs());
    }

    /// <summary>Now, expressed in Unix milliseconds, derived from the latched anchor.</summary>
    public double NowMs() => WallMsFromQpc(_qpcNow());

    /// <summary>
    /// Converts a QPC tick count to Unix milliseconds using the latched anchor. Elapsed
    /// time is QPC-derived, so a wall-clock adjustment after latch does not move
    /// subsequent timestamps.
    /// </summary>
    public long WallMsFromQpc(long qpcTicks)
    {
        var anchor = Volatile.Read(ref _anchor);
        // With a 10 MHz QPC, 25,000,000 ticks past the anchor give 2,500 ms, which is added to the
        // anchor's WallMs.
        return anchor.WallMs + (long)Math.Round((qpcTicks - anchor.Qpc) * TicksToMs);
    }

    /// <summary>Inverse of <see cref="WallMsFromQpc"/>.</summary>
    public long QpcFromWallMs(long wallMs)
    {
        var anchor = Volatile.Read(ref _anchor);
        return anchor.Qpc + (long)Math.Round((wallMs - anchor.WallMs) / TicksToMs);
    }

    /// <summary>
    /// Explicit re-latch. Returns the millisecond correction applied so callers
    /// can log the extent of in-session drift.
    ///
    /// Callers that call this mid-session MUST invalidate any derived per-frame
    /// state, because all previously emitted Unix-ms values are re-anchored.
    /// </summary>
    public long Relatch(string reason)
    {
        var nextQpc = _qpcNow();
        var nextWallMs = _wallNowMs();
        // The new anchor is published before the correction is computed, so readers switch to it
        // at once.
        var previous = Interlocked.Exchange(ref _anchor, new Anchor(nextQpc, nextWallMs));
        // This projects where the old anchor would have put this same instant. The difference from
        // the fresh wall reading is the drift that has built up.
        var previousWallMs = previous.WallMs + (long)Math.Round((nextQpc - previous.Qpc) * TicksToMs);
        var correction = nextWallMs - previousWallMs;
        if (Math.Abs(correction) >= RelatchLogThresholdMs)
        {
            IxvetoLog.Capture($"recording_clock relatch reason={reason} correction_ms={correction}");
            Telemetry.Emit(Ev.ClockJumped(correction, 0, ClockJumpSource.WakeRelatch));
        }

        return correction;
    }

    /// <summary>
    /// Monotonic millisecond clock that does not move backwards, for thread-activity
    /// and watchdog timers. Not usable for encoder timestamps - those go through
    /// <see cref="NowMs"/> so they stay on the shared timeline.
    /// </summary>
    public static long MonotonicMs()
    {
        var now = Stopwatch.GetTimestamp();
        // Measured from type initialization, not from the anchor, so a relatch never moves this
        // clock.
        return (long)Math.Round((now - ProcessStartQpc) * TicksToMs);
    }

    /// <summary>Ms elapsed between two QPC readings without touching the anchor.</summary>
    public static long MsBetween(long fromQpc, long toQpc) =>
        (toQpc - fromQpc) * 1000L / Stopwatch.Frequency;

    /// <summary>
    /// The immutable latched pair; the shared field is swapped via
    /// Interlocked.Exchange on relatch.
    /// </summary>
    private sealed record Anchor(long Qpc, long WallMs);
}
