using ClientTelemetry;

namespace TorvoTec;

/// <summary>
/// Tracks one auto-pause episode at a time. It records how long the capture was
/// held down and by which condition, whether resume attempts were refused along
/// the way, and whether the capture resumed or the session ended first. The
/// episode is emitted only when it lasted at least <see cref="ReportThreshold"/>.
/// </summary>
internal sealed class SessionParks
{
    /// <summary>The bar an episode must clear before it is reported.</summary>
    internal static readonly TimeSpan ReportThreshold = TimeSpan.FromMinutes(1);

    /// <summary>Guards every mutable field.</summary>
    private readonly object _sync = new();

    /// <summary>
    /// Zero means no park is open. A started park stores at least 1, so a tick count of zero can
    /// never be mistaken for "closed".
    /// </summary>
    private long _startedTicks;
    private string _recordingId = "-";
    /// <summary>Why this park was opened. Never rewritten: a hand-off to another condition keeps the original reason.</summary>
    private string _reason = "";
    /// <summary>Why the capture is held down now.</summary>
    private string _heldBy = "";
    /// <summary>
    /// Set once any park or resume has ended without the session ending. A park opened while this
    /// is still false is recorded as happening at the start of the capture.
    /// </summary>
    private bool _clipOpened;
    private bool _atStart;
    /// <summary>
    /// Counted only while a park is open and reset when the next park opens, so refusals never
    /// carry over between episodes.
    /// </summary>
    private long _refusals;
    private ResumeRefusal? _refused;

    /// <summary>
    /// The capture went down for <paramref name="reason"/>. A pause that arrives
    /// while a park is already open is a hand-off, never a new park: only the
    /// condition currently holding the capture is updated.
    /// </summary>
    public void Paused(string recordingId, string reason)
    {
        lock (_sync)
        {
            // The park is already open, so the start time, original reason and refusal count stay.
            // Only the holder changes, which surfaces later as handedTo.
            if (_startedTicks != 0)
            {
                _heldBy = reason;
                return;
            }
            // TickCount64 can in principle read 0, and 0 is the closed marker, so it is clamped to
            // 1.
            _startedTicks = Math.Max(1, Environment.TickCount64);
            _recordingId = string.IsNullOrEmpty(recordingId) ? "-" : recordingId;
            _reason = reason;
            _heldBy = reason;
            // Set before the park closes. A park that opens before any earlier park has ended is
            // marked as being at the start.
            _atStart = !_clipOpened;
            _refusals = 0;
            _refused = null;
        }
    }

    /// <summary>
    /// A resume was refused while the capture stayed down. The call is ignored
    /// when no park is open.
    /// </summary>
    public void Refused(ResumeRefusal refusal)
    {
        lock (_sync)
        {
            if (_startedTicks == 0)
            {
                return;
            }
            _refusals++;
            _refused = refusal;
        }
    }

    /// <summary>The capture resumed, which ends the open park.</summary>
    public void Recording() => End(ParkEnd.Resumed, sessionEnded: false);

    /// <summary>The session ended before the park did.</summary>
    public void SessionEnded() => End(ParkEnd.SessionEnded, sessionEnded: true);

    private void End(ParkEnd endedBy, bool sessionEnded)
    {
        TelemetryEvent? outcome = null;
        lock (_sync)
        {
            if (_startedTicks != 0)
            {
                // Despite the name, this holds elapsed milliseconds. It is clamped at 0 as a guard
                // against a negative span.
                var minutes = Math.Max(0, Environment.TickCount64 - _startedTicks);
                // The threshold is compared in milliseconds. For example, a park of 59,999 ms is
                // dropped and one of 60,000 ms is reported.
                if (minutes >= (long)ReportThreshold.TotalMilliseconds)
                {
                    outcome = Ev.SessionParked(_recordingId, _reason, minutes, _atStart, endedBy,
                        heldBy: _heldBy == _reason ? null : _heldBy,
                        refusals: _refusals > 0 ? _refusals : null, refused: _refused);
                }
                // The park closes whether or not it was reported, so a later Paused starts a fresh
                // episode.
                _startedTicks = 0;
            }
            // A later park belongs to a capture that is already running, unless
            // the session ended.
            _clipOpened = !sessionEnded;
        }
        // Emitting happens outside the lock, so the telemetry runner never runs while _sync is
        // held.
        if (outcome != null)
        {
            Telemetry.Emit(outcome);
        }
    }
}
