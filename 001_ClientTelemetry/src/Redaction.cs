namespace ClientTelemetry;

internal sealed class SystemClock : ITelemetryClock
{
    private readonly System.Diagnostics.Stopwatch _stopwatch =
        System.Diagnostics.Stopwatch.StartNew();

    public System.DateTimeOffset UtcNow => System.DateTimeOffset.UtcNow;

    /// <summary>
    /// Monotonic milliseconds since this clock was created, unaffected by wall-clock changes.
    /// </summary>
    public long MonoMs => _stopwatch.ElapsedMilliseconds;
}

/// <summary>Discrete Gen jump: wall and monotonic clocks disagree beyond threshold.</summary>
internal sealed class ClockJumpDetector
{
    /// <summary>
    /// A jump means wall and monotonic elapsed time differ by more than this; e.g. wall +5000
    /// against mono +1000 differs by 4000 and counts.
    /// </summary>
    private const long ThresholdMs = 2000;
    private const long ReportIntervalMs = 60_000;

    private long? _lastWallMs;
    private long? _lastMonoMs;
    /// <summary>
    /// Monotonic time of the last reported jump, used to report at most once per interval.
    /// </summary>
    private long? _lastReportMonoMs;

    public bool Observe(long wallMs, long monoMs,
        out long wallDeltaMs, out long monoDeltaMs)
    {
        wallDeltaMs = 0;
        monoDeltaMs = 0;
        var jump = false;
        // The first observation only records a baseline and never reports.
        if (_lastWallMs is { } lw && _lastMonoMs is { } lm)
        {
            wallDeltaMs = wallMs - lw;
            monoDeltaMs = monoMs - lm;
            // Within 60 s of a report, further jumps are absorbed silently, but the baselines
            // still advance so the next check compares against the latest reading.
            if (System.Math.Abs(wallDeltaMs - monoDeltaMs) > ThresholdMs &&
                (_lastReportMonoMs is not { } last ||
                 monoMs - _lastReportMonoMs.Value >= ReportIntervalMs))
            {
                jump = true;
                _lastReportMonoMs = monoMs;
            }
        }
        _lastWallMs = wallMs;
        _lastMonoMs = monoMs;
        return jump;
    }
}
