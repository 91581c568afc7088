using TorvoTec.RecorderCore.Encode;

namespace TorvoTec.Capture;

/// <summary>
/// StreamIndex is the writer's video stream slot.
/// </summary>
internal readonly record struct OpenedWriter(
    Vortice.MediaFoundation.IMFSinkWriter Writer,
    int StreamIndex,
    string WireProfile,
    string WireProfileSource,
    H264EncoderChainInfo Chain);
