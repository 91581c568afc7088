/*
 * Immutable record pairing one display's indices, role, Screen and native bounds with its chosen
 * capture width, height, frame rate and throttling state.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorvoTec.RecorderCore.Capture;

public sealed record CaptureDisplaySettings(
    int LogicalDisplayIndex,
    int OriginalScreenIndex,
    CaptureDisplayRole Role,
    Screen Screen,
    Rectangle NativeBounds,
    int CaptureWidth,
    int CaptureHeight,
    int CaptureFps,
    bool IsResolutionThrottled,
    string ResolutionMode);
