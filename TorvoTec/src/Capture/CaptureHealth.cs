using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TorvoTec.RecorderCore.Capture;

namespace TorvoTec.Capture;

/// <summary>How well one DXGI output matches a screen; a zero score is no match.</summary>
internal sealed record DxgiDisplayMatch(int Score, string Reason, bool DeviceNameMatch, bool BoundsMatch, bool DisplayConfigLuidMatch);

/// <summary>Whether this process runs in a remote desktop session, as a log token.</summary>
internal static class RemoteSessionProbe
{
    private const int SmRemoteSession = 0x1000;

    public static string LogValue
    {
        get
        {
            try
            {
                return GetSystemMetrics(SmRemoteSession) != 0 ? "true" : "false";
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                return "unknown";
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}

/// <summary>
/// Per-display capture health: the backend that last produced a first frame, and the Gen2 front ends
/// (tiers) demoted after a runtime failure. A display whose every Gen2 tier is demoted records on
/// the CPU path.
/// </summary>
internal static class CaptureHealthRegistry
{
    /// <summary>The Gen2 front ends a display can fall back through.</summary>
    internal static readonly string[] Gen2Tiers = ["dda_gpu", "wgc_gpu"];

    private static readonly ConcurrentDictionary<string, string> FirstFrameBackend = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<(string Display, string Tier), string> Demoted = new();

    public static string KeyFor(Screen screen) => CaptureDisplayKey.For(screen);

    public static void RecordFirstFrame(string displayKey, string backend) => FirstFrameBackend[displayKey] = backend;

    /// <summary>A Gen2 front end failed at runtime on this display; WGC paths count as the WGC tier.</summary>
    public static void Demote(string displayKey, string runtimeFailureKey, string reason)
    {
        var tier = runtimeFailureKey.StartsWith("dda", StringComparison.OrdinalIgnoreCase) ? "dda_gpu" : "wgc_gpu";
        Demoted[(displayKey, tier)] = reason;
        IxvetoLog.Capture($"gpu_v2 tier demoted display={displayKey} tier={tier} reason={reason}");
    }

    public static bool IsDemoted(string displayKey, string tier) => Demoted.ContainsKey((displayKey, tier));

    public static bool AllGen2TiersDemoted(string displayKey, out string reason)
    {
        var reasons = new List<string>();
        foreach (var tier in Gen2Tiers)
        {
            if (!Demoted.TryGetValue((displayKey, tier), out var why))
            {
                reason = "";
                return false;
            }
            reasons.Add($"{tier}:{why}");
        }
        reason = "gen2_demoted_" + string.Join("+", reasons);
        return true;
    }
}

/// <summary>
/// A sampled visual hash of a BGRA frame: the luma of an 8x8 grid of sample points, one bit each for
/// above or below their mean. Frames that look alike differ in few bits.
/// </summary>
internal static class FrameVisualFingerprint
{
    public static ulong ComputeSampledHash(byte[] buffer, int width, int height, int stride)
    {
        Span<int> luma = stackalloc int[64];
        var sum = 0L;
        for (var i = 0; i < 64; i++)
        {
            var x = ((i % 8) * 2 + 1) * width / 16;
            var y = ((i / 8) * 2 + 1) * height / 16;
            var p = y * stride + x * 4;
            luma[i] = p + 2 < buffer.Length ? (buffer[p] * 29 + buffer[p + 1] * 150 + buffer[p + 2] * 77) >> 8 : 0;
            sum += luma[i];
        }
        var mean = sum / 64;
        ulong hash = 0;
        for (var i = 0; i < 64; i++)
            if (luma[i] > mean) hash |= 1UL << i;
        return hash;
    }

    public static int HammingDistance(ulong a, ulong b) => BitOperations.PopCount(a ^ b);
}

/// <summary>The encode loop's liveness: each pass beats, the watchdog reads the silence.</summary>
internal sealed class PipelineHeartbeat
{
    private long _lastBeatQpc = Stopwatch.GetTimestamp();

    public void Beat() => Volatile.Write(ref _lastBeatQpc, Stopwatch.GetTimestamp());

    public double SilentSeconds(long nowQpc) => (nowQpc - Volatile.Read(ref _lastBeatQpc)) / (double)Stopwatch.Frequency;
}

/// <summary>
/// Watches one display's pipeline while its gate is open: no first frame within the initial budget, or
/// an encode loop silent for <see cref="PipelineStallPolicy.PipelineStallSeconds"/>, is a stall,
/// raised once. Time the source is unavailable (an access-denied hold) does not count, and a hard
/// ceiling fires only while <c>stallLegFireEnabled</c> allows it.
/// </summary>
internal sealed class PipelineWatchdog
{
    private readonly Func<long> _qpcNow;

    public PipelineWatchdog(int displayIndex, PipelineHeartbeat heartbeat, Func<bool> hasFirstFrame, Func<long> gateOpenElapsedMsOrNegative,
        Func<int> initialFrameWatchdogSeconds, Action<CapturePipelineStallException> onStall, Func<long>? qpcNow, CancellationToken ct,
        Func<bool> sourceUnavailable, Func<TimeSpan, CancellationToken, Task>? delayAsync, Func<bool> stallLegFireEnabled)
    {
        _qpcNow = qpcNow ?? Stopwatch.GetTimestamp;
        var delay = delayAsync ?? Task.Delay;
        Completion = Task.Run(async () =>
        {
            long unavailableSince = 0;
            while (!ct.IsCancellationRequested)
            {
                try { await delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                var now = _qpcNow();
                if (sourceUnavailable())
                {
                    // The hold is a normal wait: the silence starts over when the source returns.
                    unavailableSince = now;
                    heartbeat.Beat();
                    continue;
                }
                var gateMs = gateOpenElapsedMsOrNegative();
                var sinceUnavailableMs = unavailableSince == 0 ? long.MaxValue : (now - unavailableSince) * 1000 / Stopwatch.Frequency;
                if (gateMs >= 0 && !hasFirstFrame() && Math.Min(gateMs, sinceUnavailableMs) > initialFrameWatchdogSeconds() * 1000L)
                {
                    Fire(new CapturePipelineStallException(displayIndex, gateMs / 1000.0, CapturePipelineStallException.StageInitialFrame,
                        $"no first frame {gateMs}ms after the gate opened display={displayIndex}"));
                    return;
                }
                var silent = heartbeat.SilentSeconds(now);
                if (silent > PipelineStallPolicy.PipelineStallSeconds && stallLegFireEnabled())
                {
                    Fire(new CapturePipelineStallException(displayIndex, silent, CapturePipelineStallException.StageCommitWedge,
                        $"encode loop silent {silent:F0}s display={displayIndex}"));
                    return;
                }
            }

            void Fire(CapturePipelineStallException stall)
            {
                try { onStall(stall); }
                catch (Exception ex) { IxvetoLog.Capture($"pipeline stall handler failed display={displayIndex}: {ex.Message}"); }
            }
        }, CancellationToken.None);
    }

    public Task Completion { get; }
}
