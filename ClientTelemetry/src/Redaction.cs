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

public sealed partial class Attributes
{
    /// <summary>
    /// Normalises a machine identifier (ids, exception types, HRESULTs, file names, hashes): every
    /// character outside letters, digits and <c>. _ - : / @ +</c> becomes '_', so no whitespace,
    /// control character or prose leaves the device under an identifier's name. A value past 256
    /// chars keeps its first 247 and ends in '~' and 8 hex digits of its SHA-256, so two long ids
    /// that share a prefix stay distinct in the dedupe key.
    /// </summary>
    private static string Identifier(string value)
    {
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (!(char.IsAsciiLetterOrDigit(chars[i]) || chars[i] is '.' or '_' or '-' or ':' or '/' or '@' or '+'))
                chars[i] = '_';
        var clean = new string(chars);
        if (clean.Length <= MaxIdentifierChars) return clean;
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        return string.Concat(clean.AsSpan(0, MaxIdentifierChars - 9), "~", Convert.ToHexString(hash, 0, 4).ToLowerInvariant());
    }
}
