/*
 * Collects latency samples into fourteen fixed millisecond buckets and keeps a running count, sum
 * and maximum. Every update goes through Interlocked, so Record can run on several threads without
 * a lock. Readers get the mean, the maximum, a count at or above a threshold, and quantile
 * estimates interpolated from the bucket counts. Each field is updated separately, so a reader
 * racing with Record may see them one sample apart.
 */
using System.Threading;

namespace TorvoTec.RecorderCore.Diagnostics;

internal sealed class LatencyHistogram
{
    /// <summary>
    /// Bucket 0 holds [0,1), bucket i holds [EdgesMs[i-1], EdgesMs[i]), and the extra last bucket
    /// holds 5000 and above.
    /// </summary>
    private static readonly long[] EdgesMs =
    {
        1, 2, 4, 8, 16, 33, 66, 100, 250, 500, 1000, 2500, 5000
    };

    private readonly long[] _bucketCounts = new long[EdgesMs.Length + 1];
    private long _count;
    private long _sumMs;
    private long _maxMs;

    public void Record(long valueMs)
    {
        // Negative inputs are recorded as 0.
        if (valueMs < 0) valueMs = 0;

        Interlocked.Increment(ref _bucketCounts[BucketIndex(valueMs)]);
        Interlocked.Increment(ref _count);
        Interlocked.Add(ref _sumMs, valueMs);
        UpdateMax(ref _maxMs, valueMs);
    }

    public long Count => Interlocked.Read(ref _count);

    public long MaxMs => Interlocked.Read(ref _maxMs);

    public long MeanMs
    {
        get
        {
            var count = Interlocked.Read(ref _count);
            // Integer division, so the mean truncates.
            return count <= 0 ? 0 : Interlocked.Read(ref _sumMs) / count;
        }
    }

    public long CountAtOrAbove(long thresholdMs)
    {
        long total = 0;
        for (var index = 0; index <= EdgesMs.Length; index++)
        {
            // Counts whole buckets whose lower edge is at or above the threshold. Example: a
            // threshold of 10 counts buckets from 16 up and leaves out samples of 10 to 15.
            var bucketStart = index == 0 ? 0 : EdgesMs[index - 1];
            if (bucketStart >= thresholdMs)
                total += Interlocked.Read(ref _bucketCounts[index]);
        }

        return total;
    }

    public long QuantileMs(double quantile)
    {
        var count = Interlocked.Read(ref _count);
        if (count <= 0) return 0;

        // Example: with count 10 and quantile 0.5, the target is 5. If 4 samples lie in [4,8) and
        // 6 lie in [8,16), the second bucket gives fraction 1/6 and the estimate is 8 + 8/6, about
        // 9.
        var target = Math.Clamp((long)Math.Ceiling(quantile * count), 1, count);
        long seen = 0;
        for (var index = 0; index <= EdgesMs.Length; index++)
        {
            var bucketCount = Interlocked.Read(ref _bucketCounts[index]);
            if (seen + bucketCount < target)
            {
                seen += bucketCount;
                continue;
            }

            var lower = index == 0 ? 0 : EdgesMs[index - 1];
            // The open last bucket uses the recorded maximum as its upper edge.
            var upper = index == EdgesMs.Length
                ? Math.Max(Interlocked.Read(ref _maxMs), lower)
                : EdgesMs[index];
            var fraction = bucketCount > 0 ? (target - seen) / (double)bucketCount : 0;
            var estimate = lower + fraction * (upper - lower);
            // Interpolation never reports more than the recorded maximum.
            return Math.Min((long)Math.Round(estimate), Interlocked.Read(ref _maxMs));
        }

        return Interlocked.Read(ref _maxMs);
    }

    private static int BucketIndex(long valueMs)
    {
        for (var index = 0; index < EdgesMs.Length; index++)
        {
            if (valueMs < EdgesMs[index])
                return index;
        }

        return EdgesMs.Length;
    }

    /// <summary>
    /// The loop retries until the value is stored or the current maximum is already at least as
    /// large.
    /// </summary>
    private static void UpdateMax(ref long target, long value)
    {
        long observed;
        do
        {
            observed = Interlocked.Read(ref target);
            if (value <= observed)
                return;
        }
        while (Interlocked.CompareExchange(ref target, value, observed) != observed);
    }
}
