using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using WinRT;
using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Clock;

namespace TorvoTec.Capture.Gen2;

internal interface IGen2FrameSource : IDisposable
{
    string FrontEndName { get; }
    string RuntimeFailureKey { get; }
    CaptureBackendKind BackendKind { get; }
    CapturePathSelection CapturePath { get; }
    void Start();
    Task StopAsync();
    /// <summary>
    /// Asks the source to send a fresh reference frame.
    /// </summary>
    void RequestReseed();
}
