namespace TorvoTec.Capture;

/// <summary>A desktop pointer position.</summary>
internal sealed record MousePoint(int X, int Y);

/// <summary>
/// The input timeline capture reads: the input recorder notes each event with its display and, for
/// pointer events, the position; capture asks whether a display saw input in a span (pad cadence),
/// how many events it saw (capture freshness), and where the pointer was at a frame's time. Only the
/// last <see cref="Capacity"/> events are kept.
/// </summary>
internal sealed class FrameStateSource
{
    internal const int Capacity = 4096;

    private readonly Event[] _ring = new Event[Capacity];
    private readonly object _sync = new();
    private long _count;

    public void NoteInput(int displayIndex, long wallMs, MousePoint? pointer = null)
    {
        lock (_sync)
        {
            _ring[_count % Capacity] = new Event(displayIndex, wallMs, pointer);
            _count++;
        }
    }

    public bool HasRecentActivityForDisplay(int displayIndex, long fromWallMs, long toWallMs) =>
        ActiveInputEvents(displayIndex, fromWallMs, toWallMs) > 0;

    public int ActiveInputEvents(int displayIndex, long fromWallMs, long toWallMs)
    {
        var found = 0;
        lock (_sync)
        {
            for (var i = _count - 1; i >= 0 && i >= _count - Capacity; i--)
            {
                var e = _ring[i % Capacity];
                if (e.WallMs < fromWallMs) break;
                if (e.WallMs <= toWallMs && e.DisplayIndex == displayIndex) found++;
            }
        }
        return found;
    }

    /// <summary>The last pointer position noted at or before <paramref name="wallMs"/>; null when none is kept.</summary>
    public MousePoint? MousePositionForFrame(long wallMs)
    {
        lock (_sync)
        {
            for (var i = _count - 1; i >= 0 && i >= _count - Capacity; i--)
            {
                var e = _ring[i % Capacity];
                if (e.Pointer is not null && e.WallMs <= wallMs) return e.Pointer;
            }
        }
        return null;
    }

    private readonly record struct Event(int DisplayIndex, long WallMs, MousePoint? Pointer);
}
