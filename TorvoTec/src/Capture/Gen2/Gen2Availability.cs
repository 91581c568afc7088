/*
 * Decides whether Gen2 GPU capture can run; it succeeds when at least one display passes every
 * gate. A non-blank environment override skips the probe with a forced reason. For each display
 * the gates run in order (all Gen2 tiers demoted, native resolution, GPU context creation,
 * sink-writer probe), and the first failing gate records that display's reason for CPU fallback.
 * On success any fallback reasons are logged and the reason is empty. On failure the reasons are
 * joined with "; ", or the reason is "no_displays" when none were given.
 */
using TorvoTec.RecorderCore.Capture;

namespace TorvoTec.Capture.Gen2;

internal static class Gen2Availability
{
    public static bool TryProbe(
        IReadOnlyList<CaptureDisplaySettings> displays,
        out string unavailableReason)
    {
        // For example, a value of " Test " yields the reason forced_unavailable_test.
        var forced = Environment.GetEnvironmentVariable("IXVETO_GEN2_FORCE_UNAVAILABLE");
        if (!string.IsNullOrWhiteSpace(forced))
        {
            unavailableReason = "forced_unavailable_" + forced.Trim().ToLowerInvariant();
            return false;
        }

        // Per-display availability: Gen2 stays available when at least one
        // display passes the full gate set.
        int gpuCount = 0;
        var cpuDisplays = new List<string>();
        foreach (var display in displays)
        {
            if (CaptureHealthRegistry.AllGen2TiersDemoted(
                CaptureHealthRegistry.KeyFor(display.Screen), out var deviceDemoteReason))
            {
                cpuDisplays.Add($"display={display.LogicalDisplayIndex}_{deviceDemoteReason}");
                continue;
            }
            // Gen2 is native-resolution only.
            if (!GpuV2CaptureBackend.IsNativeResolution(display))
            {
                cpuDisplays.Add($"gen2_requires_native_resolution display={display.LogicalDisplayIndex} " +
                    $"capture={display.CaptureWidth}x{display.CaptureHeight} " +
                    $"native={display.NativeBounds.Width}x{display.NativeBounds.Height}");
                continue;
            }
            // Sizes are rounded down to even, so a 1367x769 capture probes as 1366x768.
            if (!GpuEncoderContext.TryCreate(
                display.Screen,
                display.CaptureWidth & ~1,
                display.CaptureHeight & ~1,
                out var gpu,
                out var gpuReason))
            {
                cpuDisplays.Add($"display={display.LogicalDisplayIndex}_{gpuReason}");
                continue;
            }

            try
            {
                if (!TextureVideoEncoder.TryProbeSinkWriter(
                    gpu,
                    display.LogicalDisplayIndex,
                    display.CaptureWidth & ~1,
                    display.CaptureHeight & ~1,
                    display.CaptureFps,
                    out var sinkReason))
                {
                    cpuDisplays.Add($"display={display.LogicalDisplayIndex}_{sinkReason}");
                    continue;
                }

                gpuCount++;
            }
            finally
            {
                // Released whether the sink probe passes, fails or throws; a failed TryCreate
                // continues before this try block, so nothing is released for it.
                gpu.ReleaseUser();
            }
        }

        if (gpuCount > 0)
        {
            if (cpuDisplays.Count > 0)
            {
                IxvetoLog.Capture(
                    $"gpu_v2 partial availability gpu_displays={gpuCount}/{displays.Count} " +
                    $"cpu_fallback_displays=[{string.Join("; ", cpuDisplays)}]");
            }
            unavailableReason = string.Empty;
            return true;
        }

        unavailableReason = cpuDisplays.Count > 0 ? string.Join("; ", cpuDisplays) : "no_displays";
        return false;
    }
}
