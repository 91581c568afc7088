namespace TorvoTec.RecorderCore.Encode;

/// <summary>
/// Process-wide count of MF writers that were left with residual references.
/// </summary>
internal static class LeakedWriterCounter
{
    private static long _count;

    /// <summary>
    /// Interlocked keeps increments from concurrent threads from being lost.
    /// </summary>
    public static void Increment() => Interlocked.Increment(ref _count);

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read on 32-bit processes.
    /// </summary>
    public static long Count => Interlocked.Read(ref _count);
}
