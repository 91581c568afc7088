
namespace TorvoTec.Upload;

/// <summary>
/// <para>
/// Counts the time during which upload was usable, as reported by the supplied predicate.
/// Time the predicate reports as unusable is paused rather than counted.
/// </para>
/// <para>
/// DISCONTINUITY. <see cref="Tick"/> accrues at most <see cref="TickInterval"/> per wake, so a
/// suspended process or a stalled ticker does not count its gap as opportunity.
/// </para>
/// <para>
/// PERSISTENCE. The reading lives in <c>.upload-opportunity-seconds.txt</c> in the given
/// directory so a restart does not reset it. A missing or unreadable file reads as zero.
/// </para>
/// <para>
/// THREADING. Every member holds the same lock, so a reader always sees a whole tick. The
/// predicate in <see cref="Tick"/> is evaluated outside the lock.
/// </para>
/// </summary>
internal sealed class UploadOpportunityClock
{
    internal const string FileName = ".upload-opportunity-seconds.txt";

    /// <summary>Ticker cadence, and the most a single tick can accrue.</summary>
    internal static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(1);

    private readonly string _path;
    private readonly Func<bool> _usable;
    private readonly TimeProvider _time;

    /// <summary>All guarded by <see cref="_gate"/>.</summary>
    private readonly object _gate = new();
    private TimeSpan _elapsed;
    /// <summary>
    /// Raw TimeProvider timestamp of the last Tick or Start, which is the base for the next delta.
    /// </summary>
    private long _lastTick;
    /// <summary>
    /// Timestamp of the first unusable tick in the current pause, or null while upload is usable.
    /// It is used only to report the pause length.
    /// </summary>
    private long? _pausedSince;
    private ITimer? _timer;

    public UploadOpportunityClock(string directory, Func<bool> usable, TimeProvider? time = null)
    {
        _path = Path.Combine(directory, FileName);
        _usable = usable;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Total upload opportunity accrued, whole seconds.</summary>
    public long Seconds
    {
        get { lock (_gate) return (long)_elapsed.TotalSeconds; }
    }

    /// <summary>
    /// Starts the ticker and restores the persisted reading. Idempotent: the first caller
    /// wins.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_timer != null) return;
            // A persisted value only raises _elapsed, so calling Start after Stop keeps the higher
            // in-memory reading even if the file is older.
            var stored = Load();
            // Never roll the clock back.
            if (stored > _elapsed) _elapsed = stored;
            // The last-tick mark is reset so time spent stopped is not counted when ticking
            // resumes.
            _lastTick = _time.GetTimestamp();
            _timer = _time.CreateTimer(_ => Tick(), null, TickInterval, TickInterval);
        }
    }

    public void Stop()
    {
        ITimer? timer;
        lock (_gate) { timer = _timer; _timer = null; }
        timer?.Dispose();
    }

    /// <summary>One accrual step. Internal for tests (whose fake <see cref="TimeProvider"/>
    /// only moves when something asks); the ticker path is this method plus a timer.</summary>
    internal void Tick()
    {
        // The predicate runs before the lock is taken, so a slow predicate never blocks readers of
        // Seconds.
        var usable = false;
        try
        {
            usable = _usable();
        }
        catch
        {
            // A predicate that throws counts as upload not being usable.
        }

        lock (_gate)
        {
            var now = _time.GetTimestamp();
            var delta = _time.GetElapsedTime(_lastTick, now);
            // _lastTick advances even while paused, so the first usable tick after a pause accrues
            // only the time since the previous tick, capped at TickInterval.
            _lastTick = now;

            if (!usable)
            {
                if (_pausedSince is null)
                {
                    _pausedSince = now;
                    ClientTelemetry.Count.UploadPauseOpened();
                    IxvetoLog.LocalOnly("upload", "upload opportunity paused (signed out, network down or the platform not answering)");
                }
                return;
            }

            if (_pausedSince is { } since)
            {
                var pause = _time.GetElapsedTime(since, now);
                _pausedSince = null;
                ClientTelemetry.Observe.UploadPauseS(pause.TotalSeconds);
                IxvetoLog.LocalOnly("upload", $"upload opportunity resumed after {pause.TotalSeconds:F0}s");
            }

            // The cap is why a one-hour suspend adds one minute, not an hour. A tick that arrives
            // early adds only its real delta, for example 20s.
            _elapsed += delta < TickInterval ? delta : TickInterval;
            // Every usable tick writes the file, which is roughly one write a minute. Paused ticks
            // return early and write nothing.
            Persist();
        }
    }

    private TimeSpan Load()
    {
        try
        {
            // Zero and negative values read as zero, matching the case of a missing file.
            return File.Exists(_path) && long.TryParse(File.ReadAllText(_path).Trim(), out System.Int64 s) && s > 0
                ? TimeSpan.FromSeconds(s)
                : TimeSpan.Zero;
        }
        catch
        {
            // An unreadable file reads as zero accumulated opportunity.
            return TimeSpan.Zero;
        }
    }

    private void Persist()
    {
        // Written via a temp file and a rename, because the process gets killed.
        try
        {
            // The process id in the temp name keeps two processes sharing the directory from
            // writing to the same temp file. The final rename is still last-writer-wins.
            var tmp = $"{_path}.{Environment.ProcessId}.tmp";
            File.WriteAllText(tmp, ((long)_elapsed.TotalSeconds).ToString());
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            IxvetoLog.LocalOnly("upload", "upload opportunity clock persist failed: " + ex.Message);
        }
    }

}
