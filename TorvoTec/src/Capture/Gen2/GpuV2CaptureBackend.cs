using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using TorvoTec.Input;
using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Clock;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Foundation.Metadata;
using Windows.Graphics.Capture;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace TorvoTec.Capture.Gen2;

/// <summary>
/// The Gen2 (GPU) capture of one display, the <see cref="IGen2FrameSink"/> its frame source feeds. A
/// delivered desktop texture is copied into the mailbox; on each cadence tick the encode loop copies
/// the mailbox into the composite, blends the system cursor onto it (the cursor blend shader),
/// converts it into a pool slot (BGRA to NV12) and commits the slot through the router, whose
/// <see cref="TextureVideoEncoder"/> hands it to the hardware encoder. The DDA front end is used
/// until it is demoted for the display, then WGC.
/// </summary>
internal sealed class GpuV2CaptureBackend : IGen2FrameSink, IDisposable
{
    private static readonly TimeSpan SlotTimeout = TimeSpan.FromSeconds(2);

    private readonly CaptureDisplaySettings _display;
    private readonly GpuEncoderContext _gpu;
    private readonly string _displayKey;
    private readonly CaptureCadenceController _cadence;
    private readonly CursorRenderer _cursorRenderer = new();
    private readonly CaptureInstrumentation? _instrument = CaptureInstrumentation.CreateIfEnabled();
    private readonly long _intervalQpc;
    private readonly object _frameSync = new();
    private readonly ID3D11Texture2D _mailbox;
    private readonly ID3D11Texture2D _composite;
    private readonly ID3D11ShaderResourceView _compositeView;
    private readonly ID3D11UnorderedAccessView _compositeUav;
    private readonly ID3D11Buffer _cursorPlacement;
    private IGen2FrameSource? _source;
    private RecorderWriteRouter? _router;
    private FrameStateSource? _frames;
    private CancellationTokenSource? _cts;
    private Task? _encodeTask;
    private (CursorSprite Sprite, ID3D11Texture2D Texture, ID3D11ShaderResourceView View)? _cursor;
    private bool _hasFrame;
    private bool _pending;
    private long _pendingQpc;
    private long _pendingCaptureWallMs;
    private TimestampKind _pendingKind;
    private TimestampQuality _pendingQuality;
    private long _lastDeliverQpc;
    private int _failureRaised;

    public GpuV2CaptureBackend(CaptureDisplaySettings display, GpuEncoderContext gpu)
    {
        _display = display;
        _gpu = gpu;
        _displayKey = CaptureHealthRegistry.KeyFor(display.Screen);
        _cadence = new CaptureCadenceController(Math.Max(display.CaptureFps, 1));
        _intervalQpc = Stopwatch.Frequency / Math.Max(display.CaptureFps, 1);
        var size = new Texture2DDescription
        {
            Width = (uint)gpu.Width,
            Height = (uint)gpu.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_Typeless,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
        };
        _mailbox = gpu.Device.CreateTexture2D(size);
        _composite = gpu.Device.CreateTexture2D(size);
        _compositeView = gpu.Device.CreateShaderResourceView(_composite,
            new ShaderResourceViewDescription(_composite, Vortice.Direct3D.ShaderResourceViewDimension.Texture2D, Format.B8G8R8A8_UNorm));
        // The blend shader reads and writes each pixel as one packed 32-bit word.
        _compositeUav = gpu.Device.CreateUnorderedAccessView(_composite,
            new UnorderedAccessViewDescription(_composite, UnorderedAccessViewDimension.Texture2D, Format.R32_UInt));
        _cursorPlacement = gpu.Device.CreateBuffer(new BufferDescription(32, BindFlags.ConstantBuffer));
    }

    /// <summary>Gen2 records at the display's native size only.</summary>
    public static bool IsNativeResolution(CaptureDisplaySettings display) =>
        (display.CaptureWidth & ~1) == (display.NativeBounds.Width & ~1) &&
        (display.CaptureHeight & ~1) == (display.NativeBounds.Height & ~1);

    public int DisplayIndex => _display.LogicalDisplayIndex;

    public CaptureBackendKind BackendKind => _source?.BackendKind ?? CaptureBackendKind.DesktopDuplication;

    /// <summary>The segment encoder on this chain, for the display's router.</summary>
    public SegmentEncoderFactory EncoderFactory => (path, width, height, fps) => new TextureVideoEncoder(_gpu, path, DisplayIndex, width, height, fps);

    public Action<Exception>? CaptureFailed { get; set; }

    public Action? CaptureAccessDenied { get; set; }

    public void AttachRouter(RecorderWriteRouter router, FrameStateSource frames)
    {
        if (_router is not null) _router.GateClosed -= OnGateClosed;
        (_router, _frames) = (router, frames);
        router.GateClosed += OnGateClosed;
    }

    public void Start()
    {
        if (_router is null) throw new InvalidOperationException("Call AttachRouter before Start.");
        if (_encodeTask is not null) return;
        var (w, h) = (_gpu.Width, _gpu.Height);
        _source = CaptureHealthRegistry.IsDemoted(_displayKey, "dda_gpu")
            ? new WgcGen2FrameSource(this, _gpu, _display.Screen, DisplayIndex, w, h)
            : new DdaGen2FrameSource(this, _gpu, _display.Screen, DisplayIndex, w, h);
        _source.Start();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _encodeTask = Task.Run(() => EncodeLoop(ct));
        IxvetoLog.Capture($"gpu_v2 capture started display={DisplayIndex} front_end={_source.FrontEndName} mft=\"{_gpu.HardwareMftName}\"");
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_source is not null) await _source.StopAsync().ConfigureAwait(false);
        if (_encodeTask is not null) await _encodeTask.ConfigureAwait(false);
        _encodeTask = null;
    }

    public bool ShouldDeliverFrame(long sourceQpc, long captureQpc, bool bypassPacing = false)
    {
        if (!bypassPacing && captureQpc - Volatile.Read(ref _lastDeliverQpc) < _intervalQpc)
        {
            _instrument?.RecordGateReject();
            return false;
        }
        var clock = RecordingClock.Shared;
        if (_router?.CanAcceptFrame(clock.WallMsFromQpc(sourceQpc), clock.WallMsFromQpc(captureQpc)) != true)
        {
            _instrument?.RecordRouterReject();
            return false;
        }
        return true;
    }

    public void DeliverFrame(ID3D11Texture2D ownerDeviceTexture, long sourceQpc, long captureQpc,
        TimestampKind timestampKind, TimestampQuality timestampQuality)
    {
        var start = Stopwatch.GetTimestamp();
        lock (_frameSync)
        {
            var overwrote = _pending;
            // The source may be a pixel larger on an axis (even rounding): only the output size is copied.
            _gpu.ImmediateContext.CopySubresourceRegion(_mailbox, 0, 0, 0, 0, ownerDeviceTexture, 0,
                new Vortice.Mathematics.Box(0, 0, 0, _gpu.Width, _gpu.Height, 1));
            (_hasFrame, _pending, _pendingQpc, _pendingKind, _pendingQuality) = (true, true, sourceQpc, timestampKind, timestampQuality);
            _pendingCaptureWallMs = RecordingClock.Shared.WallMsFromQpc(captureQpc);
            Volatile.Write(ref _lastDeliverQpc, captureQpc);
            _instrument?.RecordDeliver(overwrote, Stopwatch.GetTimestamp() - start, 0);
        }
    }

    public void DeliverCursorOnlyFrame(long sourceQpc) => _instrument?.RecordDeliverCursorOnly();

    public void SourceFailed(string stage, Exception ex)
    {
        CaptureHealthRegistry.Demote(_displayKey, _source?.RuntimeFailureKey ?? "dda_gpu", stage);
        Fail(stage, ex);
    }

    public void SourceAccessDenied()
    {
        IxvetoLog.Capture($"gpu_v2 display access denied display={DisplayIndex} remote_session={RemoteSessionProbe.LogValue}");
        try { CaptureAccessDenied?.Invoke(); }
        catch { }
    }

    public void RecordAcquireOutcome(Gen2AcquireOutcome outcome, long accumulatedFrames) =>
        _instrument?.RecordAcquireOutcome(outcome, accumulatedFrames);

    private void OnGateClosed()
    {
        // A frame delivered for the closed episode is not carried into the next one.
        lock (_frameSync) _pending = false;
        _source?.RequestReseed();
    }

    private async Task EncodeLoop(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromTicks(TimeSpan.TicksPerSecond / Math.Max(_display.CaptureFps, 1)));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var router = _router!;
                if (router.GateOpenElapsedMsOrNegative() < 0) continue;
                var now = Stopwatch.GetTimestamp();
                var wallNow = RecordingClock.Shared.WallMsFromQpc(now);
                var pointer = _frames?.MousePositionForFrame(wallNow) is { } p ? new Point(p.X, p.Y) : System.Windows.Forms.Cursor.Position;
                var cursor = PadCursorObservation.WithSystemSprite(pointer.X, pointer.Y);
                bool hasFrame, pending;
                lock (_frameSync) (hasFrame, pending) = (_hasFrame, _pending);
                var recent = _frames?.HasRecentActivityForDisplay(_display.OriginalScreenIndex, wallNow - CaptureCadenceController.ActiveLookbackMs, wallNow) == true;
                var decision = _cadence.OnWake(now, hasFrame, pending, recent, cursor);
                if (!decision.ShouldCommit) continue;
                if (CommitTick(router, decision, now, pointer, cursor)) _cadence.MarkCommitted(now);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Fail("gpu-v2-encode-loop", ex);
        }
    }

    private bool CommitTick(RecorderWriteRouter router, CaptureCadenceDecision decision, long now, Point pointer, PadCursorObservation cursor)
    {
        var slot = _gpu.AcquireSlot(SlotTimeout);
        if (slot < 0)
        {
            Fail("gpu-v2-pool", new CapturePipelineStallException(DisplayIndex, SlotTimeout.TotalSeconds,
                CapturePipelineStallException.StagePoolStarvation, $"no free encoder slot in {SlotTimeout.TotalSeconds}s display={DisplayIndex}"));
            return false;
        }
        var committed = false;
        try
        {
            long stampQpc, seedWallMs;
            TimestampKind kind;
            TimestampQuality quality;
            CaptureFrameKind frameKind;
            lock (_frameSync)
            {
                var fresh = decision.Kind == PadCommitKind.PendingFrame && _pending;
                _instrument?.RecordConsume(fresh);
                if (fresh)
                {
                    (stampQpc, kind, quality, frameKind) = (_pendingQpc, _pendingKind, _pendingQuality, CaptureFrameKind.Source);
                    _pending = false;
                }
                else
                {
                    var pad = PadCommitPolicy.CreatePadStamp(now);
                    (stampQpc, kind, quality, frameKind) = (pad.TimestampTicks, pad.TimestampKind, pad.TimestampQuality, pad.FrameKind);
                }
                seedWallMs = _pendingCaptureWallMs;
                var copyStart = Stopwatch.GetTimestamp();
                _gpu.ImmediateContext.CopyResource(_composite, _mailbox);
                _instrument?.RecordEncodeCopy(Stopwatch.GetTimestamp() - copyStart);
            }
            var sample = BlendCursor(pointer, cursor);
            _gpu.ConvertToSlot(_compositeView, slot);
            var wallMs = RecordingClock.Shared.WallMsFromQpc(stampQpc);
            committed = router.CommitFrame(new FrameCommitRequest(DisplayIndex, [], stampQpc, wallMs, seedWallMs, kind, quality, frameKind,
                BackendKind, 0, null, sample, sample.HasCursor ? MonitorTable.Current.IndexOfNearest(pointer.X, pointer.Y) : 0)
            {
                GpuSampleSlot = slot,
                CursorBlendChanged = decision.CursorBlendChanged ? true : null,
            });
            if (!committed) router.NoteFrameDropped(DisplayIndex);
            return committed;
        }
        finally
        {
            // A slot the encoder did not take goes back to the pool.
            if (!committed) _gpu.ReturnUnsubmittedSlot(slot);
        }
    }

    /// <summary>Blends the system cursor onto the composite with the cursor shader.</summary>
    private CursorFrameSample BlendCursor(Point pointer, in PadCursorObservation cursor)
    {
        if (!_cursorRenderer.TryRenderSprite(out var sprite, out _)) return CursorFrameSample.FromSystemCursor(pointer, false, in cursor);
        if (_cursor?.Sprite != sprite)
        {
            _cursor?.View.Dispose();
            _cursor?.Texture.Dispose();
            var handle = GCHandle.Alloc(sprite.Bgra, GCHandleType.Pinned);
            try
            {
                var texture = _gpu.Device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)sprite.Width, Height = (uint)sprite.Height, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource,
                }, new SubresourceData(handle.AddrOfPinnedObject(), (uint)sprite.Width * 4));
                _cursor = (sprite, texture, _gpu.Device.CreateShaderResourceView(texture));
            }
            finally
            {
                handle.Free();
            }
        }
        var bounds = _display.NativeBounds;
        ReadOnlySpan<int> placement =
        [
            pointer.X - sprite.Hotspot.X - bounds.Left, pointer.Y - sprite.Hotspot.Y - bounds.Top,
            sprite.Width, sprite.Height, _gpu.Width, _gpu.Height, 0, 0,
        ];
        var context = _gpu.ImmediateContext;
        context.UpdateSubresource(placement, _cursorPlacement);
        context.CSSetShader(_gpu.CursorBlendShader);
        context.CSSetConstantBuffer(0, _cursorPlacement);
        context.CSSetShaderResource(0, _cursor!.Value.View);
        context.CSSetUnorderedAccessView(0, _compositeUav, uint.MaxValue);
        context.Dispatch((uint)(sprite.Width + 7) / 8, (uint)(sprite.Height + 7) / 8, 1);
        context.ClearState();
        return CursorFrameSample.FromSystemCursor(pointer, true, in cursor);
    }

    private void Fail(string stage, Exception ex)
    {
        IxvetoLog.Capture($"gpu_v2 {stage} failure display={DisplayIndex}: {IxvetoLog.ExceptionSummary(ex)}");
        if (Interlocked.Exchange(ref _failureRaised, 1) != 0) return;
        try { CaptureFailed?.Invoke(ex); }
        catch { }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        try { _encodeTask?.Wait(TimeSpan.FromSeconds(PipelineStallPolicy.EncodeTaskStopTimeoutSeconds)); } catch { }
        if (_router is not null) _router.GateClosed -= OnGateClosed;
        _source?.Dispose();
        _cursor?.View.Dispose();
        _cursor?.Texture.Dispose();
        _cursorPlacement.Dispose();
        _compositeUav.Dispose();
        _compositeView.Dispose();
        _composite.Dispose();
        _mailbox.Dispose();
        _cursorRenderer.Dispose();
        _gpu.ReleaseUser();
    }
}

/// <summary>Whether a Windows Graphics Capture session on a monitor can hide its capture border.</summary>
internal static class WgcMonitorCaptureBackend
{
    private static readonly Lazy<string?> Blocker = new(Probe);

    /// <summary>Null when the border can be suppressed, else why it cannot.</summary>
    public static string? BorderSuppressionBlocker => Blocker.Value;

    private static string? Probe()
    {
        try
        {
            if (!ApiInformation.IsPropertyPresent(typeof(GraphicsCaptureSession).FullName, nameof(GraphicsCaptureSession.IsBorderRequired)))
                return "border_api_missing";
            var access = GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless).AsTask().GetAwaiter().GetResult();
            return access == AppCapabilityAccessStatus.Allowed ? null : "borderless_access_" + access.ToString().ToLowerInvariant();
        }
        catch (Exception ex)
        {
            return "border_probe_failed_" + ex.GetType().Name;
        }
    }
}
