using System.Diagnostics;
using System.Drawing;
using TorvoTec.RecorderCore.Clock;

namespace TorvoTec.RecorderCore.Capture;

/// <summary>Where the cursor was, and how it is drawn, when a cadence tick sampled it.</summary>
internal readonly record struct PadCursorObservation(int X, int Y, bool SystemSprite)
{
    public static PadCursorObservation WithSystemSprite(int x, int y) => new(x, y, true);
}

/// <summary>
/// The cursor drawn into a committed frame: its hotspot in desktop coordinates, whether it was drawn,
/// and whether the drawing came from the duplicated pointer shape or the system cursor.
/// </summary>
internal readonly record struct CursorFrameSample(bool HasCursor, Point Hotspot, bool Drawn, bool DuplicatedPointer, PadCursorObservation Observation)
{
    public static CursorFrameSample None { get; } = default;

    public static CursorFrameSample FromDuplicatedPointer(Point hotspot, in PadCursorObservation cursor) =>
        new(true, hotspot, true, true, cursor);

    public static CursorFrameSample FromSystemCursor(Point position, bool drawn, in PadCursorObservation cursor) =>
        new(true, position, drawn, false, cursor);
}

/// <summary>The stamp a pad frame carries: the tick's own time, as a duplicate of the last source frame.</summary>
internal readonly record struct PadStamp(long TimestampTicks, long WallMs, TimestampKind TimestampKind, TimestampQuality TimestampQuality, CaptureFrameKind FrameKind);

/// <summary>
/// Decides, on a cadence tick with no new desktop frame pending, whether a pad frame is committed. A
/// cursor that moved since the last tick is re-blended at once; while input is active (or with the
/// legacy constant cadence) every tick pads; an idle display gets a pixel-true heartbeat once per
/// <see cref="HeartbeatInterval"/> so its timeline never goes silent; otherwise nothing.
/// </summary>
internal sealed class PadCommitPolicy
{
    internal static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);

    private readonly long _heartbeatQpc = (long)(HeartbeatInterval.TotalSeconds * Stopwatch.Frequency);
    private readonly Func<bool>? _legacyPadCadence;
    private PadCursorObservation? _lastCursor;
    private long _lastCommitQpc;

    /// <param name="targetFps">The cadence the ticks come at (the controller paces them); one pad at most per tick.</param>
    /// <param name="legacyPadCadence">True while the constant-rate cadence (a pad on every tick) is in force.</param>
    public PadCommitPolicy(int targetFps, Func<bool>? legacyPadCadence = null)
    {
        _legacyPadCadence = legacyPadCadence;
    }

    /// <summary>A real frame goes out on this tick; its cursor is the one the next pad compares with.</summary>
    public void NotePendingFrameTick(PadCursorObservation cursor) => _lastCursor = cursor;

    public PadCommitDecision DecideNoPendingTick(long nowQpc, bool hasRecentActivity, PadCursorObservation cursor)
    {
        var moved = _lastCursor is { } last && (last.X != cursor.X || last.Y != cursor.Y);
        _lastCursor = cursor;
        if (moved) return new PadCommitDecision(PadCommitKind.BlendedPad, CursorBlendChanged: true);
        if (hasRecentActivity || _legacyPadCadence?.Invoke() == true) return new PadCommitDecision(PadCommitKind.BlendedPad, false);
        if (_lastCommitQpc == 0 || nowQpc - _lastCommitQpc >= _heartbeatQpc) return new PadCommitDecision(PadCommitKind.PixelTrueHeartbeat, false);
        return PadCommitDecision.None;
    }

    public void MarkCommitted(long qpc) => _lastCommitQpc = qpc;

    public static PadStamp CreatePadStamp(long nowQpc) =>
        new(nowQpc, RecordingClock.Shared.WallMsFromQpc(nowQpc), TimestampKind.DuplicateQpc, TimestampQuality.Authoritative, CaptureFrameKind.Duplicate);
}
