using System;
using System.Collections.Generic;

namespace ClientTelemetry;

/// <summary>
/// Repeat collapsing for adjacent identical high-severity signals (Error+). Adjacent means
/// one dedupe key seen again within the window; every other event kind and every
/// lower-severity signal passes with repeats = 0. The tracked set is size-capped: overflow
/// passes through untracked rather than evicting a tracked key, which would lose its summary.
/// </summary>
internal sealed class SignalDeduper
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);
    public const int MaxTracked = 256;

    private sealed class Entry
    {
        public long FirstMono;
        public int Suppressed;
        public TelemetryEvent Latest;
    }

    private readonly Dictionary<string, Entry> _entries = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Returns false when the event is suppressed; a window closed by this very event is
    /// returned as a repeat summary through <paramref name="closed"/>.
    /// </summary>
    public bool Admit(TelemetryEvent e, long mono, out TelemetryEvent closed)
    {
        closed = null;
        // Only Error-or-higher signals are tracked; everything else passes unchanged.
        if (e.Kind != Kind.Signal || e.Severity < Severity.Error)
            return true;
        var key = e.DedupeKey();
        if (_entries.TryGetValue(key, out var entry))
        {
            // The window is measured from the first event of the key, not the latest, so steady
            // repeats still produce a summary every 5 minutes.
            if (mono - entry.FirstMono < Window.TotalMilliseconds)
            {
                entry.Suppressed++;
                entry.Latest = e;
                return false;
            }
            // The expired window is reported and this event opens a new window for the same key.
            closed = Summary(entry);
        }
        else if (_entries.Count >= MaxTracked)
        {
            // At capacity an unseen key passes untracked instead of evicting a tracked one.
            return true;
        }
        // The admitted event itself is not kept as Latest; only suppressed repeats produce a
        // summary.
        _entries[key] = new Entry { FirstMono = mono };
        return true;
    }

    /// <summary>Expire windows that have elapsed; yields repeat summaries.</summary>
    public System.Collections.Generic.IEnumerable<TelemetryEvent> Expire(long mono)
    {
        // Removals are deferred until enumeration ends, since a dictionary cannot be modified
        // while iterated.
        List<string> done = null;
        foreach (var (key, entry) in _entries)
        {
            if (mono - entry.FirstMono < Window.TotalMilliseconds)
                continue;
            (done ??= new List<string>()).Add(key);
            var summary = Summary(entry);
            if (summary is not null)
                yield return summary;
        }
        if (done is not null)
        {
            foreach (var key in done)
                _entries.Remove(key);
        }
    }

    /// <summary>
    /// Half of MaxValue treats every window as expired while keeping mono minus FirstMono from
    /// overflowing.
    /// </summary>
    public System.Collections.Generic.IEnumerable<TelemetryEvent> Drain() => Expire(long.MaxValue / 2);

    private static TelemetryEvent Summary(Entry entry)
    {
        // A window with no suppressed repeats yields no summary.
        if (entry.Suppressed == 0 || entry.Latest is null)
            return null;
        // The summary is the last suppressed event, carrying how many repeats were suppressed.
        entry.Latest.Repeats = entry.Suppressed;
        return entry.Latest;
    }
}
