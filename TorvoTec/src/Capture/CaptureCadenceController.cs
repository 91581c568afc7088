using System.Diagnostics;

namespace TorvoTec.Capture;

internal sealed class CaptureCadenceController
{
    public const int ActiveLookbackMs = 1000;

    private readonly long _targetIntervalQpc;
    private readonly TorvoTec.RecorderCore.Capture.PadCommitPolicy _padPolicy;
    private long _nextDueQpc;
    private bool _wasActive;

    public CaptureCadenceController(
        int targetFps,
        TorvoTec.RecorderCore.Capture.PadCommitPolicy? padPolicy = null)
    {
        _targetIntervalQpc = Math.Max(1, Stopwatch.Frequency / Math.Max(targetFps, 1));
        _padPolicy = padPolicy ?? new TorvoTec.RecorderCore.Capture.PadCommitPolicy(targetFps);
    }

    public CaptureCadenceDecision OnWake(
        long nowQpc,
        bool hasFirstFrame,
        bool hasPendingFrame,
        bool hasRecentActivity,
        TorvoTec.RecorderCore.Capture.PadCursorObservation cursor = default)
    {
        bool activityRose = hasRecentActivity && !_wasActive;
        _wasActive = hasRecentActivity;

        if (_nextDueQpc != 0 && nowQpc < _nextDueQpc && !activityRose)
        {
            return CaptureCadenceDecision.NotDue;
        }

        long lateByQpc = _nextDueQpc == 0 ? 0 : nowQpc - _nextDueQpc;
        bool reanchored = lateByQpc > 5 * _targetIntervalQpc;
        long tickTime = reanchored || _nextDueQpc == 0 ? nowQpc : _nextDueQpc;
        _nextDueQpc = tickTime + _targetIntervalQpc;

        if (!hasFirstFrame && !hasPendingFrame)
        {
            return new CaptureCadenceDecision(
                TorvoTec.RecorderCore.Capture.PadCommitKind.None,
                reanchored,
                LateMs(lateByQpc));
        }

        if (hasPendingFrame)
        {
            _padPolicy.NotePendingFrameTick(cursor);
            return new CaptureCadenceDecision(
                TorvoTec.RecorderCore.Capture.PadCommitKind.PendingFrame,
                reanchored,
                LateMs(lateByQpc));
        }

        var padDecision = _padPolicy.DecideNoPendingTick(nowQpc, hasRecentActivity, cursor);
        return new CaptureCadenceDecision(
            padDecision.Kind,
            reanchored,
            LateMs(lateByQpc),
            padDecision.CursorBlendChanged);
    }

    public void MarkCommitted(long qpc)
    {
        _padPolicy.MarkCommitted(qpc);
    }

    private static long LateMs(long lateByQpc)
    {
        return lateByQpc <= 0
            ? 0
            : lateByQpc * 1000L / Stopwatch.Frequency;
    }
}

internal readonly record struct CaptureCadenceDecision(
    TorvoTec.RecorderCore.Capture.PadCommitKind Kind,
    bool Reanchored,
    long LateMs,
    bool CursorBlendChanged = false)
{
    public static CaptureCadenceDecision NotDue { get; } =
        new(TorvoTec.RecorderCore.Capture.PadCommitKind.None, false, 0);

    public bool ShouldCommit => Kind != TorvoTec.RecorderCore.Capture.PadCommitKind.None;
}
