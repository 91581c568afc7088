/*
 * Flags a capture surface that delivers no fresh source frames while input stays active. Each
 * Observe call queues one frame, adds its duration and input count to running totals, then
 * dequeues frames that ended more than 120 seconds before the newest frame's end, subtracting them
 * so the totals match the queue. After 500 input events and 120 seconds of encoded time, Observe
 * returns a message when source time is zero or filler reaches 98 percent, and null otherwise.
 */
using TorvoTec.RecorderCore.Clock;

namespace TorvoTec.Capture;

internal sealed class CaptureFreshnessGuard
{
    private const long NanosecondsPerSecond = 1_000_000_000L;
    private const long NanosecondsPerMillisecond = 1_000_000L;
    private const long ActiveInputEventThreshold = 500L;
    private const long MinimumObservedMilliseconds = 120_000L;
    private const long FillerDominanceNumerator = 98L;
    private const long ObservationWindowNanoseconds = 120_000_000_000L;

    private readonly int _displayIndex;
    private readonly int _captureFps;
    private long _encodedDurationNs;
    private long _sourceDurationNs;
    private long _fillerDurationNs;
    private long _activeInputEvents;
    private readonly Queue<Observation> _window = new();

    public CaptureFreshnessGuard(int displayIndex, int captureFps)
    {
        _displayIndex = displayIndex;
        // Clamping to at least 1 keeps the default-duration division in Observe from dividing by
        // zero.
        _captureFps = Math.Max(captureFps, 1);
    }

    public string? Observe(TimestampKind timestampKind, int activeInputEvents, long ptsNs, long durationNs)
    {
        // A non-positive duration is replaced by one frame interval, e.g. 30 fps gives
        // 1,000,000,000 / 30 = 33,333,333 ns.
        var observation = new Observation(
            timestampKind,
            activeInputEvents,
            ptsNs,
            durationNs > 0 ? durationNs : NanosecondsPerSecond / _captureFps);
        _window.Enqueue(observation);
        Add(observation);
        TrimWindow(observation.EndNs);
        if (_window.Count <= 0)
        {
            return null;
        }

        // Rounds up to whole milliseconds, so 1 ns of encoded time counts as 1 ms.
        var durationMs = (_encodedDurationNs + NanosecondsPerMillisecond - 1) / NanosecondsPerMillisecond;
        if (_activeInputEvents < ActiveInputEventThreshold || durationMs < MinimumObservedMilliseconds)
        {
            return null;
        }

        if (_sourceDurationNs <= 0)
        {
            return $"capture surface stale for display {_displayIndex}: {_activeInputEvents} active input events but no source desktop frames";
        }

        // Integer form of filler/encoded >= 98%: with 120,000 ms encoded, 117,600 ms of filler
        // triggers the message.
        if (_fillerDurationNs * 100 >= _encodedDurationNs * FillerDominanceNumerator)
        {
            return $"capture surface stale for display {_displayIndex}: {_activeInputEvents} active input events while {_fillerDurationNs / NanosecondsPerMillisecond}/{_encodedDurationNs / NanosecondsPerMillisecond}ms reused the last source frame";
        }

        return null;
    }

    /// <summary>
    /// Only DuplicateQpc frames count as filler; every other kind adds to source time.
    /// </summary>
    private static bool IsFiller(TimestampKind timestampKind) =>
        timestampKind is TimestampKind.DuplicateQpc;

    private void TrimWindow(long currentEndNs)
    {
        var minimumStartNs = currentEndNs - ObservationWindowNanoseconds;
        // One observation is always kept even if it alone spans past the window; an observation
        // ending exactly at the boundary is dropped.
        while (_window.Count > 1 && _window.Peek().EndNs <= minimumStartNs)
        {
            Remove(_window.Dequeue());
        }
    }

    private void Add(Observation observation)
    {
        _encodedDurationNs += observation.DurationNs;
        _activeInputEvents += observation.ActiveInputEvents;
        if (IsFiller(observation.TimestampKind))
        {
            _fillerDurationNs += observation.DurationNs;
            return;
        }

        _sourceDurationNs += observation.DurationNs;
    }

    private void Remove(Observation observation)
    {
        _encodedDurationNs -= observation.DurationNs;
        _activeInputEvents -= observation.ActiveInputEvents;
        if (IsFiller(observation.TimestampKind))
        {
            _fillerDurationNs -= observation.DurationNs;
            return;
        }

        _sourceDurationNs -= observation.DurationNs;
    }

    private readonly record struct Observation(
        TimestampKind TimestampKind,
        int ActiveInputEvents,
        long PtsNs,
        long DurationNs)
    {
        public long EndNs => PtsNs + DurationNs;
    }
}
