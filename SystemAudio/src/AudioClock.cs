/*
 * Converts performance-counter timestamps and 100-ns positions into 48 kHz sample indices counted
 * from a starting timestamp, Qpc0.
 */
using System.Diagnostics;

namespace SystemAudio;

readonly struct AudioClock
{
    public const int SampleRate = 48_000;
    readonly long _qpc0Hns;

    public AudioClock(long qpc0)
    {
        Qpc0 = qpc0;
        // Qpc0 in 100-ns units, computed in Int128 so that a large tick count times 10^7 cannot
        // overflow.
        _qpc0Hns = (long)((Int128)qpc0 * 10_000_000 / Stopwatch.Frequency);
    }

    public long Qpc0 { get; }
    public long IndexFromQpc(long ticks)
    {
        long frequency = Stopwatch.Frequency;
        // Rounds to the nearest sample: with a 10 MHz counter, 10,000,000 ticks past Qpc0 give
        // 48,000.
        return (long)(((Int128)(ticks - Qpc0) * SampleRate + frequency / 2) / frequency);
    }

    /// <summary>
    /// 48,000 / 10,000,000 reduces to 3/625 and +312 rounds, so 10,000,000 hns after Qpc0 gives
    /// 30,000,312 / 625 = 48,000; these constants only fit a 48 kHz rate.
    /// </summary>
    public long IndexFromQpcPositionHns(ulong positionHns) => (((long)positionHns - _qpc0Hns) * 3 + 312) / 625;
    public long NowIndex => IndexFromQpc(Stopwatch.GetTimestamp());
    public static long FramesToMs(long frames) => frames * 1000 / SampleRate;
    public static long MsToFrames(long ms) => ms * SampleRate / 1000;
}
