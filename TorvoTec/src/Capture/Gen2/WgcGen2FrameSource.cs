using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Clock;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.UI.Composition;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace TorvoTec.Capture.Gen2;

internal sealed class WgcGen2FrameSource : IGen2FrameSource, IDisposable
{
    private readonly IGen2FrameSink _sink;
    private readonly WinFormsScreen _screen;
    private readonly int _displayIndex;
    private readonly int _outputWidth;
    private readonly int _outputHeight;
    private readonly IDirect3DDevice _winrtDevice;
    private readonly WgcBorderMode _borderMode;
    private readonly string? _sessionBorderBlocker;
    private readonly object _processGate = new();
    private volatile bool _teardown;
    private volatile bool _gateAbandoned;
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _session;
    private SizeInt32 _currentContentSize;
    private volatile bool _disposed;

    public string FrontEndName => "wgc_gpu";
    public string RuntimeFailureKey => CapturePath.PathName;
    public CaptureBackendKind BackendKind => CaptureBackendKind.WindowsGraphicsCapture;
    public CapturePathSelection CapturePath
        => CapturePathSelection.Wgc(_borderMode, _sessionBorderBlocker, "gpu_v2_wgc");

    public WgcGen2FrameSource(
        IGen2FrameSink sink,
        GpuEncoderContext gpu,
        WinFormsScreen screen,
        int displayIndex,
        int outputWidth,
        int outputHeight,
        WgcBorderMode borderMode = WgcBorderMode.RequireSuppressedBorder)
    {
        _sink = sink;
        _screen = screen;
        _displayIndex = displayIndex;
        _outputWidth = outputWidth;
        _outputHeight = outputHeight;
        _borderMode = borderMode;
        _sessionBorderBlocker = WgcMonitorCaptureBackend.BorderSuppressionBlocker;
        // The DXGI interface is only needed to build the WinRT device. The `using` releases this
        // reference when the constructor returns.
        using var dxgi = gpu.Device.QueryInterface<IDXGIDevice>();
        _winrtDevice = WgcInterop.CreateWinRtDevice(dxgi.NativePointer);
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Start does nothing while a session already exists.
        if (_session is not null) return;
        // Teardown is cleared under the gate, so a source that was stopped earlier can start
        // again.
        lock (_processGate) { _teardown = false; }
        if (!GraphicsCaptureSession.IsSupported())
        {
            _sink.SourceAccessDenied();
            throw new NotSupportedException("Windows Graphics Capture is not supported on this Windows build.");
        }
        var blocker = _sessionBorderBlocker;
        if (blocker is not null && _borderMode == WgcBorderMode.RequireSuppressedBorder)
            throw new WgcBorderUnavailableException(
                blocker,
                $"gpu_v2 refused: capture border cannot be suppressed ({blocker}).");
        _item = WgcInterop.CreateItemForMonitor(_screen);
        _currentContentSize = _item.Size;
        // Width and height are rounded down to even numbers before comparing with the output, so
        // 1921x1081 content matches a 1920x1080 output. Any other mismatch fails Start before a
        // frame pool or session exists.
        var width = _currentContentSize.Width & ~1;
        var height = _currentContentSize.Height & ~1;
        if (width != _outputWidth || height != _outputHeight)
        {
            // The item was created before the size check, so it is released before throwing.
            DisposeCaptureObjects();
            throw new InvalidOperationException(
                $"gpu_v2 content size {width}x{height} does not match output {_outputWidth}x{_outputHeight}.");
        }
        _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _winrtDevice,
            DirectXPixelFormat.B8G8R8A8UIntNormalized,
            numberOfBuffers: 2,
            size: _currentContentSize);
        _framePool.FrameArrived += OnFrameArrived;
        _item.Closed += OnItemClosed;
        _session = _framePool.CreateCaptureSession(_item);
        // Some Windows builds do not expose the cursor toggle. On those builds capture continues
        // and the failure is only logged.
        try { _session.IsCursorCaptureEnabled = false; }
        catch (Exception ex)
        {
            IxvetoLog.Capture(
                $"gpu_v2 WGC cursor capture toggle unsupported display={_displayIndex}: " +
                $"{ex.GetType().Name}");
        }
        var borderSuppressed = _borderMode == WgcBorderMode.RequireSuppressedBorder;
        // Border suppression is attempted only in RequireSuppressedBorder mode. Any other mode
        // logs a warning that the border is visible.
        if (borderSuppressed)
            _session.IsBorderRequired = false;
        else
            IxvetoLog.Capture(
                $"WARNING gpu_v2 WGC visible capture border enabled display={_displayIndex} " +
                $"reason={blocker ?? "visible_border_requested"}");
        IxvetoLog.Capture(
            $"gpu_v2 WGC session created display={_displayIndex} border_suppressed={borderSuppressed.ToString().ToLowerInvariant()} " +
            $"border_visible={(!borderSuppressed).ToString().ToLowerInvariant()} cursor_capture_disabled=true");
        _session.StartCapture();
    }

    public Task StopAsync()
    {
        DisposeCaptureObjects();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces the running session with a new one created from the same
    /// <see cref="GraphicsCaptureItem"/> and frame pool; does nothing once
    /// the source is torn down.
    /// </summary>
    public void RequestReseed()
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        GraphicsCaptureSession? retiredSession;
        Direct3D11CaptureFramePool framePool;
        GraphicsCaptureItem item;
        lock (_processGate)
        {
            // A null session means another reseed is already in progress or capture has stopped.
            // Taking the session under the gate lets only one caller retire it.
            if (_disposed || _teardown || _framePool is null || _item is null || _session is null)
                return;
            retiredSession = _session;
            _session = null;
            framePool = _framePool;
            item = _item;
        }
        GraphicsCaptureSession? replacement = null;
        try
        {
            // The old session is disposed before the replacement is created from the same item and
            // pool. No second session exists while the swap happens.
            retiredSession.Dispose();
            replacement = framePool.CreateCaptureSession(item);
            try { replacement.IsCursorCaptureEnabled = false; }
            catch (Exception ex)
            {
                IxvetoLog.LocalOnly(
                    "capture",
                    $"gpu_v2 WGC reseed cursor capture toggle unsupported display={_displayIndex}: " +
                    $"{ex.GetType().Name}");
            }
            if (_borderMode == WgcBorderMode.RequireSuppressedBorder)
                replacement.IsBorderRequired = false;
            replacement.StartCapture();
        }
        catch (Exception ex)
        {
            try { replacement?.Dispose(); } catch { }
            bool torn;
            // A different pool reference means Stop, and possibly a new Start, happened during the
            // reseed. In that case the failure is logged but not reported to the sink.
            lock (_processGate) { torn = _disposed || _teardown || !ReferenceEquals(_framePool, framePool); }
            if (torn)
            {
                IxvetoLog.LocalOnly(
                    "capture",
                    $"gpu_v2 WGC reseed display={_displayIndex} outcome=skipped_torn_down " +
                    $"ms={(System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000L / System.Diagnostics.Stopwatch.Frequency}");
                return;
            }
            IxvetoLog.LocalOnly(
                "capture",
                $"gpu_v2 WGC reseed display={_displayIndex} outcome={ex.GetType().Name} " +
                $"ms={(System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000L / System.Diagnostics.Stopwatch.Frequency}");
            _sink.SourceFailed("gpu-v2-reseed-session", ex);
            return;
        }
        bool installed = false;
        lock (_processGate)
        {
            // The replacement is installed only if nothing was torn down or restarted meanwhile
            // and no other session was installed. Otherwise it is disposed, so exactly one session
            // is ever live.
            if (!_disposed && !_teardown && ReferenceEquals(_framePool, framePool)
                && _session is null)
            {
                _session = replacement!;
                installed = true;
            }
        }
        if (!installed)
        {
            try { replacement!.Dispose(); } catch { }
            IxvetoLog.LocalOnly(
                "capture",
                $"gpu_v2 WGC reseed display={_displayIndex} outcome=skipped_torn_down " +
                $"ms={(System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000L / System.Diagnostics.Stopwatch.Frequency}");
            return;
        }
        IxvetoLog.LocalOnly(
            "capture",
            $"gpu_v2 WGC reseed display={_displayIndex} outcome=ok " +
            $"ms={(System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000L / System.Diagnostics.Stopwatch.Frequency}");
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        try
        {
            while (true)
            {
                lock (_processGate)
                {
                    if (_disposed || _teardown)
                        return;
                    // The frame is taken and processed inside the gate. This stops teardown from
                    // disposing the pool while a frame is in use. The loop drains every queued
                    // frame and stops at the first null.
                    using var frame = sender.TryGetNextFrame();
                    if (frame is null)
                        return;
                    ProcessFrame(frame);
                }
            }
        }
        catch (Exception ex)
        {
            _sink.SourceFailed("gpu-v2-frame-arrived", ex);
        }
    }

    private void ProcessFrame(Direct3D11CaptureFrame frame)
    {
        if (_disposed) return;
        var content = frame.ContentSize;
        // When the content size changes but its even-rounded size still matches the output, the
        // pool is recreated at the new size. Any other size change ends the segment through the
        // sink.
        if (content.Width != _currentContentSize.Width || content.Height != _currentContentSize.Height)
        {
            var width = content.Width & ~1;
            var height = content.Height & ~1;
            if (width != _outputWidth || height != _outputHeight)
            {
                _sink.SourceFailed(
                    "gpu-v2-size-change",
                    new InvalidOperationException(
                        $"gpu_v2 content size changed to {content.Width}x{content.Height}; segment restart required."));
                return;
            }
            _currentContentSize = content;
            try
            {
                _framePool?.Recreate(
                    _winrtDevice,
                    DirectXPixelFormat.B8G8R8A8UIntNormalized,
                    numberOfBuffers: 2,
                    size: _currentContentSize);
            }
            catch (Exception ex)
            {
                _sink.SourceFailed("gpu-v2-frame-pool-recreate", ex);
                return;
            }
        }
        var qpc = TimeSpanToQpc(frame.SystemRelativeTime);
        _sink.RecordAcquireOutcome(Gen2AcquireOutcome.DesktopUpdate, 1);
        // The sink decides on pacing before the texture is fetched, so skipped frames never touch
        // the surface.
        if (!_sink.ShouldDeliverFrame(qpc, qpc, bypassPacing: false))
            return;
        using var texture = WgcInterop.GetTextureFromSurface(frame.Surface);
        var description = texture.Description;
        // The texture can be larger than the output by one pixel per axis because of the even
        // rounding. Only a smaller texture fails.
        if (description.Width < _outputWidth || description.Height < _outputHeight)
        {
            _sink.SourceFailed(
                "gpu-v2-texture-size",
                new InvalidOperationException(
                    $"gpu_v2 texture {description.Width}x{description.Height} is smaller than output {_outputWidth}x{_outputHeight}."));
            return;
        }
        _sink.DeliverFrame(
            texture,
            sourceQpc: qpc,
            captureQpc: qpc,
            timestampKind: TimestampKind.WgcSystemRelativeTime,
            timestampQuality: TimestampQuality.Authoritative);
    }

    private void OnItemClosed(GraphicsCaptureItem sender, object args)
    {
        // Closing the item, for example when the monitor goes away, is reported as a source
        // failure rather than ending silently.
        _sink.SourceFailed("gpu-v2-item-closed", new InvalidOperationException("gpu_v2 capture item closed."));
    }

    private void DisposeCaptureObjects()
    {
        // Once a previous teardown has given up on the gate, later calls only set the flag. They
        // do not wait again.
        if (_gateAbandoned)
        {
            _teardown = true;
            return;
        }
        else if (System.Threading.Monitor.TryEnter(_processGate, TimeSpan.FromSeconds(2)))
        {
            try { _teardown = true; }
            finally { System.Threading.Monitor.Exit(_processGate); }
        }
        else
        {
            // The gate is still held, so the objects are dropped without unsubscribing or
            // disposing them. The frame handler checks _teardown and stops once it regains the
            // gate.
            _gateAbandoned = true;
            _teardown = true;
            IxvetoLog.LocalOnly(
                "capture",
                $"gpu_v2 WGC teardown gate wedged display={_displayIndex}: leaking capture objects to stay bounded");
            _session = null;
            _framePool = null;
            _item = null;
            return;
        }
        if (_framePool is not null)
        {
            try { _framePool.FrameArrived -= OnFrameArrived; } catch { }
        }
        if (_item is not null)
        {
            try { _item.Closed -= OnItemClosed; } catch { }
        }
        _session?.Dispose();
        _framePool?.Dispose();
        _session = null;
        _framePool = null;
        _item = null;
    }

    public void Dispose()
    {
        // Dispose runs teardown only once. Later calls return at once.
        if (_disposed) return;
        _disposed = true;
        DisposeCaptureObjects();
    }

    private static long TimeSpanToQpc(TimeSpan relativeTime)
        => (long)Math.Round(relativeTime.Ticks * (System.Diagnostics.Stopwatch.Frequency / (double)TimeSpan.TicksPerSecond));
}
