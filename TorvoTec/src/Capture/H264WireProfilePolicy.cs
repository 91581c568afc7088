using TorvoTec.Sync;

namespace TorvoTec.Capture;

/// <summary>
/// The H.264 wire profile a new encoder opens with: High unless the served flags turn it off, and
/// not High any more once it has failed to open <see cref="HighFailureLimit"/> times in a row in this
/// process (each writer then falls back to Legacy itself).
/// </summary>
internal static class H264WireProfilePolicy
{
    internal const int HighFailureLimit = 2;

    private static volatile Served _served = new(null);
    private static int _highFailures;

    public static void Apply(DesktopFeatureFlags? flags)
    {
        var next = new Served(flags?.H264HighProfile);
        if (next == _served) return;
        _served = next;
        IxvetoLog.Capture($"h264 wire profile policy applied wire={SnapshotForOpen().Wire} source={SnapshotForOpen().Source}");
    }

    /// <summary>The wire profile ("high" or "legacy") and where it came from ("served" or "default").</summary>
    public static (string Wire, string Source) SnapshotForOpen()
    {
        var served = _served.HighProfile;
        return (served == false ? "legacy" : "high", served is null ? "default" : "served");
    }

    public static bool HighAttemptWorthwhile => Volatile.Read(ref _highFailures) < HighFailureLimit;

    public static void RecordHighOpenOutcome(bool succeeded)
    {
        if (succeeded) Interlocked.Exchange(ref _highFailures, 0);
        else Interlocked.Increment(ref _highFailures);
    }

    internal static void ResetForTest()
    {
        _served = new(null);
        Interlocked.Exchange(ref _highFailures, 0);
    }

    private sealed record Served(bool? HighProfile);
}
