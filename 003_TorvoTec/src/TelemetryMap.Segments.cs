using ClientTelemetry;
using TorvoTec.RecorderCore.Segments;

namespace TorvoTec;

// Moved from TelemetryMap.cs: the mappings that read RecorderCore's segment manifests build with them.
internal static partial class TelemetryMap
{
    /// <summary>Which recording core produced this recording, or null when no manifest says.</summary>
    public static RecordingCore? RecordingCoreFor(IReadOnlyList<SegmentDisplayManifest> displays) =>
        Agreed(displays, static d => EncoderFactsOf(d.EncoderBackend)?.Core, RecordingCore.Mixed);

    /// <summary>Which encoder implementation produced this recording, or null when no manifest says.</summary>
    public static EncoderKind? EncoderKindFor(IReadOnlyList<SegmentDisplayManifest> displays) =>
        Agreed(displays, static d => EncoderFactsOf(d.EncoderBackend)?.Encoder, EncoderKind.Mixed);

    /// <summary>The backend that captured this recording, or null when no manifest says.</summary>
    public static CaptureSource? CaptureSourceFor(IReadOnlyList<SegmentDisplayManifest> displays) =>
        Agreed(displays, static d => d.Backend switch
        {
            RecorderCore.Capture.CaptureBackendKind.WindowsGraphicsCapture => CaptureSource.Wgc,
            RecorderCore.Capture.CaptureBackendKind.DesktopDuplication => CaptureSource.Dxgi,
            _ => (CaptureSource?)null,
        }, CaptureSource.Mixed);

    // Core and encoder are one claim about one implementation, read together
    // from the manifest's encoder backend. An unlisted value gives null.
    private static (RecordingCore Core, EncoderKind Encoder)? EncoderFactsOf(string encoderBackend) => encoderBackend switch
    {
        "mf_h264_software_cpu_memory" => (RecordingCore.CpuV1, EncoderKind.Software),
        "mf_h264_hardware_d3d11_texture" => (RecordingCore.GpuV2, EncoderKind.Hardware),
        _ => null,
    };

    // Combines one fact across a recording's manifests. One agreed value is
    // returned as is, no value gives null, and a disagreement gives Mixed.
    private static T? Agreed<T>(
        IReadOnlyList<SegmentDisplayManifest> displays,
        Func<SegmentDisplayManifest, T?> fact,
        T mixed)
        where T : struct, Enum
    {
        T? chosen = null;
        foreach (var display in displays)
        {
            // A manifest with no known value is skipped and does not count as a disagreement. For
            // example, [Hw, unknown, Hw] gives Hw.
            if (fact(display) is not { } v)
            {
                continue;
            }
            // A repeat of the chosen value changes nothing. The first different value after one
            // has been chosen ends the scan with mixed, for example [Sw, Hw] gives Mixed.
            if (!Nullable.Equals(chosen, v))
            {
                if (chosen is not null)
                {
                    return mixed;
                }
                chosen = v;
            }
        }
        // This is null when the list is empty or no manifest yields a value.
        return chosen;
    }
}
