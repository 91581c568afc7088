using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using CoreD3D11 = Vortice.Direct3D11.D3D11;
using CoreDevice = Vortice.Direct3D11.ID3D11Device;
using CoreDeviceContext = Vortice.Direct3D11.ID3D11DeviceContext;

namespace TorvoTec.Capture;

internal static class CaptureD3DDevice
{
    private static readonly FeatureLevel[] FeatureLevels = [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0];

    public static Created Create(IDXGIAdapter adapter, DriverType driverType)
    {
        var result = CoreD3D11.D3D11CreateDevice(
            adapter,
            driverType,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            FeatureLevels,
            out CoreDevice? device,
            out FeatureLevel featureLevel,
            out CoreDeviceContext? context);
        if (result.Success && device is not null && context is not null)
        {
            return new Created(device, context, featureLevel, VideoRefusedHResult: null);
        }

        context?.Dispose();
        device?.Dispose();
        CoreD3D11.D3D11CreateDevice(
            adapter,
            driverType,
            DeviceCreationFlags.BgraSupport,
            FeatureLevels,
            out device,
            out featureLevel,
            out context).CheckError();
        if (device is null || context is null)
        {
            context?.Dispose();
            device?.Dispose();
            throw new InvalidOperationException("D3D11CreateDevice reported success without a device and context.");
        }

        return new Created(device, context, featureLevel, VideoRefusedHResult: result.Code);
    }

    /// <summary>
    /// The created device. When the device with video support is refused, a
    /// BGRA-only device is created instead and the refusal's HResult is kept
    /// for the log.
    /// </summary>
    internal readonly record struct Created(
        CoreDevice Device,
        CoreDeviceContext Context,
        FeatureLevel FeatureLevel,
        int? VideoRefusedHResult)
    {
        public string VideoLogValue =>
            VideoRefusedHResult is int hr ? $"off video_refused_hr=0x{hr:X8}" : "on";
    }
}
