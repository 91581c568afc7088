/*
 * Immutable value record holding one capture profile's frame rates and downscaling flags.
 */
namespace TorvoTec.RecorderCore.Capture;

public sealed record AdaptiveCaptureProfile(
    int Index,
    string Name,
    int PrimaryFps,
    int SecondaryFps,
    bool SecondaryDownscaleTo1080Floor,
    bool PrimaryOnly);
