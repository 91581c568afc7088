/*
 * Samples this process's memory on a background timer, first 30 seconds after Start and then every
 * 15 minutes. Each sample reports private memory to ClientTelemetry. It writes a full log line
 * only on the first sample or when private memory has moved at least LogStepMb from the last
 * logged value. The baseline, the last logged value and the guard flags are statics that timer
 * callbacks and Stop share, so they are read and written with Interlocked.
 */
using System.Diagnostics;
using Timer = System.Threading.Timer;

namespace TorvoTec.Diagnostics;

internal static class ProcessMemoryDiagnostics
{
    internal const long LogStepMb = 64;

    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SampleInterval = TimeSpan.FromMinutes(15);
    private static readonly object Sync = new();
    private static Timer? _timer;
    /// <summary>
    /// Set to 1 while a callback runs, so a callback that overlaps a slow sample returns at once
    /// instead of sampling twice.
    /// </summary>
    private static int _isSampling;
    private static long _baselinePrivateBytes;
    /// <summary>
    /// long.MinValue means nothing has been logged yet, so the next sample always logs.
    /// </summary>
    private static long _lastLoggedPrivateMb = long.MinValue;
    /// <summary>
    /// Set on the first failure and never cleared, not even by Stop, so at most one failure message
    /// is logged.
    /// </summary>
    private static int _failureLogged;

    public static void Start()
    {
        lock (Sync)
        {
            // Repeated Start calls keep the existing timer and its schedule.
            if (_timer is not null)
            {
                return;
            }

            _timer = new Timer(_ => LogSnapshot(), null, InitialDelay, SampleInterval);
        }
    }

    public static void Stop()
    {
        lock (Sync)
        {
            _timer?.Dispose();
            _timer = null;
            // Resetting both makes the sample after the next Start become a new baseline and log
            // unconditionally.
            _baselinePrivateBytes = 0;
            _lastLoggedPrivateMb = long.MinValue;
        }
    }

    private static void LogSnapshot()
    {
        if (Interlocked.Exchange(ref _isSampling, 1) != 0)
        {
            return;
        }

        try
        {
            using var process = Process.GetCurrentProcess();
            process.Refresh();

            var privateBytes = process.PrivateMemorySize64;
            if (Interlocked.Read(ref _baselinePrivateBytes) <= 0)
            {
                // The compare-exchange against zero lets only the first sample set the baseline,
                // so private_delta_mb measures growth since that sample.
                Interlocked.CompareExchange(ref _baselinePrivateBytes, privateBytes, 0);
            }

            var baseline = Math.Max(Interlocked.Read(ref _baselinePrivateBytes), 1);
            var privateDeltaBytes = privateBytes - baseline;
            var privateMb = ToMb(privateBytes);
            ClientTelemetry.Observe.MemoryPrivateMb(privateMb);

            var lastLoggedPrivateMb = Interlocked.Read(ref _lastLoggedPrivateMb);
            // Example: if 300 MB was logged last, a sample of 350 MB differs by 50, which is under
            // 64, so it is skipped; a sample of 364 or 236 MB would log.
            if (lastLoggedPrivateMb != long.MinValue && Math.Abs(privateMb - lastLoggedPrivateMb) < LogStepMb)
            {
                return;
            }

            Interlocked.Exchange(ref _lastLoggedPrivateMb, privateMb);
            var gcInfo = GC.GetGCMemoryInfo();
            IxvetoLog.SystemEvent(
                "Process memory snapshot " +
                    $"private_mb={privateMb} " +
                    $"private_delta_mb={ToMb(privateDeltaBytes)} " +
                    $"working_set_mb={ToMb(process.WorkingSet64)} " +
                    $"managed_heap_mb={ToMb(GC.GetTotalMemory(false))} " +
                    $"gc_heap_mb={ToMb(gcInfo.HeapSizeBytes)} " +
                    $"committed_gc_mb={ToMb(gcInfo.TotalCommittedBytes)} " +
                    $"handles={process.HandleCount} " +
                    $"threads={process.Threads.Count} " +
                    $"gc0={GC.CollectionCount(0)} gc1={GC.CollectionCount(1)} gc2={GC.CollectionCount(2)}");
        }
        catch (Exception ex)
        {
            if (Interlocked.Exchange(ref _failureLogged, 1) == 0)
            {
                IxvetoLog.SystemEvent("Process memory snapshot failed: " + ex.Message);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _isSampling, 0);
        }
    }

    /// <summary>
    /// Rounds away from zero to whole mebibytes: 1 byte gives 1, 1,048,577 bytes gives 2 and
    /// -1,048,577 gives -2, so a small change never shows as 0.
    /// </summary>
    private static long ToMb(long bytes)
    {
        if (bytes < 0)
        {
            var absolute = -bytes;
            return -((absolute + 1024L * 1024L - 1) / (1024L * 1024L));
        }

        return (bytes + 1024L * 1024L - 1) / (1024L * 1024L);
    }
}
