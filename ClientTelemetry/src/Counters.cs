/*
 * Builds time-ordered random identifiers and keeps in-memory counters and bucketed distributions.
 * UuidV7.New writes the current millisecond over the leading bytes of a random 16-byte value.
 * CounterStore guards its three maps with one lock. Count and Observe add into the maps, and
 * Snapshot copies everything out and empties the store in one step, so each increment appears in
 * exactly one snapshot.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ClientTelemetry;

internal static class UuidV7
{
    /// <summary>RFC 9562 UUIDv7; CSPRNG-backed (unpredictability invariant).</summary>
    public static System.Guid New(System.DateTimeOffset now)
    {
        Span<byte> b = stackalloc byte[16];
        RandomNumberGenerator.Fill(b);
        var ms = now.ToUnixTimeMilliseconds();
        // Bytes 0 to 5 hold the low 48 bits of the millisecond count, most significant first. For
        // ms = 0x0123456789AB they become 01 23 45 67 89 AB, so identifiers sort by creation time.
        b[0] = (byte)((ms >> 40) & 0xFF);
        b[1] = (byte)((ms >> 32) & 0xFF);
        b[2] = (byte)((ms >> 24) & 0xFF);
        b[3] = (byte)((ms >> 16) & 0xFF);
        b[4] = (byte)((ms >> 8) & 0xFF);
        b[5] = (byte)(ms & 0xFF);
        // Keeps the low nibble random and sets the high nibble of byte 6 to 7 (version); the next
        // line sets the top two bits of byte 8 to 10 (variant).
        b[6] = (byte)((b[6] & 0x0F) | 0x70);
        b[8] = (byte)((b[8] & 0x3F) | 0x80);
        // bigEndian keeps the bytes in array order, so the string form starts with the timestamp.
        return new System.Guid(b, bigEndian: true);
    }
}

/// <summary>
/// Process-local counter/distribution aggregates. Each flush yields one `counters.flushed`
/// event whose payload is the snapshot and then resets.
/// </summary>
internal sealed class CounterStore
{
    private readonly object _sync = new();
    private readonly Dictionary<string, long> _plain = new(System.StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, long>> _labeled = new(System.StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, long>> _distributions = new(System.StringComparer.Ordinal);

    public void Count(string name, string label, long by)
    {
        // A zero increment returns before taking the lock and creates no entry, so it cannot make
        // IsEmpty false; a negative one subtracts.
        if (by == 0) return;
        lock (_sync)
        {
            if (label is null)
            {
                _plain[name] = _plain.GetValueOrDefault(name) + by;
                return;
            }
            if (!_labeled.TryGetValue(name, out var byLabel))
                _labeled[name] = byLabel = new Dictionary<string, long>(System.StringComparer.Ordinal);
            byLabel[label] = byLabel.GetValueOrDefault(label) + by;
        }
    }

    public void Observe(string name, double value)
    {
        // Bucket is pure, so it runs outside the lock, and each observation adds exactly 1 to its
        // bucket.
        var bucket = Bucket(value);
        lock (_sync)
        {
            if (!_distributions.TryGetValue(name, out var dist))
                _distributions[name] = dist = new Dictionary<string, long>(System.StringComparer.Ordinal);
            dist[bucket] = dist.GetValueOrDefault(bucket) + 1;
        }
    }

    public bool IsEmpty
    {
        get { lock (_sync) return _plain.Count == 0 && _labeled.Count == 0 && _distributions.Count == 0; }
    }

    /// <summary>Snapshot and reset.</summary>
    public (IReadOnlyDictionary<string, object> counters, IReadOnlyDictionary<string, object> distributions)
        Snapshot()
    {
        lock (_sync)
        {
            var counters = new Dictionary<string, object>(System.StringComparer.Ordinal);
            foreach (var (k, v) in _plain) counters[k] = v;
            foreach (var (k, byLabel) in _labeled)
                counters[k] = new Dictionary<string, long>(byLabel);
            var distributions = new Dictionary<string, object>(System.StringComparer.Ordinal);
            foreach (var (k, byBucket) in _distributions)
                distributions[k] = new Dictionary<string, long>(byBucket);
            // Clearing under the same lock as the copies means no increment can land between copy
            // and clear and be lost.
            _plain.Clear();
            _labeled.Clear();
            _distributions.Clear();
            return (counters, distributions);
        }
    }

    /// <summary>Fixed coarse power-of-two bucket label; upper bound >= value, bounded set.</summary>
    internal static string Bucket(double value)
    {
        if (double.IsNaN(value) || value <= 1)
            return "le_1";
        // Rounds the base-2 exponent up: 3 gives ceil(1.58) = 2 and label le_4, 4 also gives le_4,
        // and 4.1 gives le_8. The cap puts every value above 2^40 into le_1099511627776.
        var exp = (int)System.Math.Ceiling(System.Math.Log2(value));
        exp = System.Math.Min(exp, 40);
        return $"le_{1L << exp}";
    }
}
