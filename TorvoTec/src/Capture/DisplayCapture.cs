using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using TorvoTec.Input;
using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Clock;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace TorvoTec.Capture;

public sealed class DisplayCapture : IDisposable
{
    private const int AcquireTimeoutMs = 100;
    private const int InitialFrameWatchdogSeconds = 10;
    private const int DxgiErrorWaitTimeout = unchecked((int)0x887A0027);
    private const int DxgiErrorAccessLost = unchecked((int)0x887A0026);
    private const int DxgiErrorAccessDenied = unchecked((int)0x887A002B);
    private const int DxgiErrorInvalidCall = unchecked((int)0x887A0001);
    private const int DxgiErrorDeviceRemoved = unchecked((int)0x887A0005);
    private const int DxgiErrorDeviceReset = unchecked((int)0x887A0007);
    private const int DxgiErrorMoreData = unchecked((int)0x887A0003);
    private readonly object _sync = new();
    private readonly object _frameSync = new();
    private readonly Screen _screen;
    private readonly string _displayKey;
    private readonly Rectangle _outputBounds;
    private readonly int _sourceWidth;
    private readonly int _sourceHeight;
    private readonly int _sourceStride;
    private readonly int _outputWidth;
    private readonly int _outputHeight;
    private readonly int _outputStride;
    private readonly int _framesPerSecond;
    private readonly int _inputDisplayIndex;
    private readonly CaptureCadenceController _cadence;
    private readonly CursorRenderer _cursorRenderer = new();
    private readonly CpuCaptureInstrumentation _instrument = new();
    private readonly PipelineHeartbeat _heartbeat = new();
    private FrameStateSource? _frameState;
    private RecorderWriteRouter? _router;

    private Vortice.DXGI.IDXGIFactory1? _factory;
    private Vortice.DXGI.IDXGIAdapter1? _adapter;
    private Vortice.DXGI.IDXGIOutput1? _output;
    private Vortice.DXGI.IDXGIOutputDuplication? _duplication;
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private ID3D11Texture2D? _stagingTexture;

    private CancellationTokenSource? _captureCts;
    private Task? _captureTask;
    private Task? _encodeTask;
    private PipelineWatchdog? _watchdog;

    /// <summary>
    /// Lazily created hold that rides out access-denied windows for this
    /// display on the capture thread.
    /// </summary>
    private CaptureDeniedHold? _deniedHold;

    private byte[] _sourceBuffer;
    private byte[] _captureBuffer;
    private byte[] _latestBuffer;
    private byte[] _encodeBuffer;
    private byte[] _pointerShapeBuffer = [];
    private OutduplPointerShapeInfo _pointerShapeInfo;
    private CursorFrameSample _lastCommittedCursorSample = CursorFrameSample.None;
    private Point _pointerPosition;
    private bool _pointerVisible;
    private bool _hasPointerShape;
    private bool _hasCapturedFrame;
    private long _pendingFrameTimestampTicks;
    private long _pendingFrameWallMs;
    private TimestampKind _pendingTimestampKind;
    private TimestampQuality _pendingTimestampQuality;
    private CaptureFrameKind _pendingFrameKind;
    private ulong _pendingFrameVisualHash;
    private int? _pendingFrameChangeScore;
    private long _pendingSeedCaptureWallMs;
    private bool _hasCursorOnlyUpdate;
    private long _cursorOnlyUpdateQpc;
    private long _sourcePublishSeq;
    private long _cursorOnlyPublishSeq;
    private ulong _lastSourceFrameVisualHash;
    private bool _hasSourceFrameVisualHash;
    private bool _hasFirstFrame;
    private volatile bool _disposed;
    private int _frameArrivedErrors;
    private readonly HashSet<(uint AdapterIndex, uint OutputIndex, int HResult)> _duplicationCandidateFailuresLogged = [];
    private readonly HashSet<string> _loggedOverlayFailureCategories = [];
    private long _lastPointerLogTicks;
    private string? _lastPointerLogMessage;
    private long _producedFrameCount;
    private long _encodedFrameCount;
    private readonly long _captureFrameIntervalQpc;
    private long _nextCaptureQpc;

    // The re-seed hedge: duplication objects are recreated when the
    // router's episode capture floor moves past the last seeded frame.
    // The handled floor advances on any handled install attempt (success,
    // denied, or contention); an unlanded floor is retried at most once
    // per retry interval.
    private long _reseedHandledFloorWallMs;
    private long _lastReseedAttemptQpc;
    private static readonly long ReseedRetryIntervalQpc = Stopwatch.Frequency; // ~1 s
    private bool _duplicationFirstFramePending;
    private bool _slotContentionLogged;
    private const int SlotContentionRetryDelayMs = 1000;

    // Early-pad re-blend gate: source commit order stays recorded; this only
    // decides whether a heartbeat cursor-only re-submit is worth re-blending
    // (a pixel-true fast path, not its cadence). Encode-thread owned.
    private bool _encodeBufferHoldsLastCommit;

    private int _failureRaised;
    private int _accessDeniedSignaled;
    private bool _sourceUnavailable;

    // _inCommit marks the encoder commit so the stop paths can tell a
    // wedged commit apart. _captureTaskAbandoned is set when a stop path
    // gives up on a wedged task; subsequent cleanup then skips the _sync
    // the leaked task may hold and leaks the resources with it.
    private volatile bool _inCommit;
    private volatile bool _captureTaskAbandoned;

    // One-shot device facts captured at device provisioning and logged
    // once from EnsureDevice.
    private string? _adapterDescription;
    private long? _adapterLuid;
    private string? _outputDeviceName;
    private string? _outputMatchReason;
    private FeatureLevel _featureLevel;
    private string? _deviceVideo;
    private bool _deviceFactsLogged;
    private long _lastPacingStallLogTicks;

    public DisplayCapture(CaptureDisplaySettings settings, Func<bool>? legacyPadCadence = null)
    {
        DisplayIndex = settings.LogicalDisplayIndex;
        _inputDisplayIndex = settings.OriginalScreenIndex;
        _screen = settings.Screen;
        _displayKey = CaptureHealthRegistry.KeyFor(_screen);
        _framesPerSecond = Math.Max(settings.CaptureFps, 1);
        _cadence = new CaptureCadenceController(
            _framesPerSecond,
            new PadCommitPolicy(_framesPerSecond, legacyPadCadence));
        _captureFrameIntervalQpc = Math.Max(1, Stopwatch.Frequency / _framesPerSecond);

        var nativeBounds = settings.NativeBounds;
        _outputBounds = nativeBounds;
        _sourceWidth = NormalizeDimension(nativeBounds.Width);
        _sourceHeight = NormalizeDimension(nativeBounds.Height);
        _sourceStride = checked(_sourceWidth * 4);

        _outputWidth = NormalizeDimension(settings.CaptureWidth);
        _outputHeight = NormalizeDimension(settings.CaptureHeight);
        _outputStride = checked(_outputWidth * 4);
        var length = checked(_outputStride * _outputHeight);
        if (_sourceWidth != _outputWidth || _sourceHeight != _outputHeight)
        {
            _sourceBuffer = new byte[checked(_sourceStride * _sourceHeight)];
        }

        _captureBuffer = new byte[length];
        _latestBuffer = new byte[length];
        _encodeBuffer = new byte[length];
    }

    public int DisplayIndex { get; }

    public int OutputWidth => _outputWidth;

    public int OutputHeight => _outputHeight;

    public ID3D11Device? D3DDevice => _device;

    public Action<Exception>? CaptureFailed { get; set; }

    public Action? CaptureAccessDenied { get; set; }

    /// <summary>
    /// Decides whether a watchdog ceiling hit may fire for this display.
    /// When unset, the watchdog fires unconditionally.
    /// </summary>
    internal Func<bool>? StallLegFireEnabled { get; set; }

    /// <summary>Optional override for the denied-hold cap, in seconds.</summary>
    internal Func<int?>? DeniedHoldCapSeconds { get; set; }

    public void InitializeDevice()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            EnsureDuplication();
        }
    }

    internal void AttachRouter(RecorderWriteRouter router, FrameStateSource source)
    {
        if (source is null)
        {
            throw new InvalidOperationException("FrameStateSource is required for DXGI cursor/video/sidecar alignment.");
        }

        if (_router is not null)
        {
            _router.GateClosed -= InvalidateMailboxForGateClose;
        }
        _router = router;
        _frameState = source;
        router.GateClosed += InvalidateMailboxForGateClose;
    }

    public void Start()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_router is null)
            {
                throw new InvalidOperationException("Call AttachRouter before Start.");
            }

            if (_captureTask is not null)
            {
                return;
            }

            EnsureDuplication();
            // The _disposed check follows EnsureDuplication because Dispose can flip it without
            // the lock in its bounded regime.
            if (_disposed)
            {
                // Dispose landed while bring-up held the sync. Dispose can
                // already have run its cleanup pass, so this fresh
                // duplication would be orphaned: release it here.
                IxvetoLog.LocalOnly(
                    "capture",
                    $"dxgi start aborted display={DisplayIndex}: disposed during " +
                    "duplication bring-up; tearing down the fresh duplication");
                DisposeDuplication();
                throw new ObjectDisposedException(GetType().FullName);
            }

            var router = _router;
            _captureCts = new CancellationTokenSource();
            _heartbeat.Beat();
            _captureTask = Task.Run(() => CaptureLoop(_captureCts.Token));
            _encodeTask = Task.Run(() => EncodeLoop(_captureCts.Token));
            _watchdog = new PipelineWatchdog(
                DisplayIndex,
                _heartbeat,
                () => Volatile.Read(ref _hasFirstFrame),
                router.GateOpenElapsedMsOrNegative,
                () => InitialFrameWatchdogSeconds,
                OnPipelineStall,
                null,
                _captureCts.Token,
                // A source-unavailable hold is a normal wait (no replacement
                // frame is possible) and must not burn the hard ceiling.
                () => Volatile.Read(ref _sourceUnavailable),
                null,
                () => StallLegFireEnabled?.Invoke() ?? true);
        }
    }

    public async Task StopAsync()
    {
        Task? captureTask;
        Task? encodeTask;
        PipelineWatchdog? watchdog;
        // The lock wait is bounded so that a capture task wedged in a native call while holding
        // _sync cannot block stop forever.
        if (Monitor.TryEnter(_sync, TimeSpan.FromSeconds(2)))
        {
        try
        {
            if (_captureTask is null && _encodeTask is null)
            {
                return;
            }

            _captureCts?.Cancel();

            captureTask = _captureTask;
            encodeTask = _encodeTask;
            watchdog = _watchdog;
            _captureTask = null;
            _encodeTask = null;
            _watchdog = null;
            _captureCts = null;
        }
        finally
        {
            Monitor.Exit(_sync);
        }
        }
        else
        {
            // Same guard as Dispose: Stop must terminate with the sync
            // holder wedged, so it flips into the bounded stop regime
            // before snapshotting lock-free. Without the flip, the cleanup
            // below would block on the lock the wedged task holds.
            _captureTaskAbandoned = true;
            IxvetoLog.LocalOnly(
                "capture",
                $"dxgi stop entry lock wedged display={DisplayIndex}: " +
                "snapshotting lock-free and entering the bounded stop regime");
            // Each slot is taken with Interlocked.Exchange, so a Stop or Dispose racing without
            // the lock takes each task at most once.
            captureTask = Interlocked.Exchange(ref _captureTask, null);
            encodeTask = Interlocked.Exchange(ref _encodeTask, null);
            watchdog = Interlocked.Exchange(ref _watchdog, null);
            Interlocked.Exchange(ref _captureCts, null)?.Cancel();
            if (captureTask is null && encodeTask is null)
            {
                return;
            }
        }
        try
        {
            // Capture is awaited first because only a wedged capture task can still hold _sync.
            // This decides whether the cleanup below may take the lock.
            await AwaitStopBoundedAsync(
                captureTask, "capture", commitWedgeEligible: false,
                holdsSyncWhenWedged: true).ConfigureAwait(false);
            await AwaitStopBoundedAsync(
                encodeTask, "encode", commitWedgeEligible: true,
                holdsSyncWhenWedged: false).ConfigureAwait(false);
            await AwaitStopBoundedAsync(
                watchdog?.Completion, "watchdog",
                commitWedgeEligible: false,
                holdsSyncWhenWedged: false).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Cleanup takes the sync it guards, unless an abandoned
            // task may still hold it — then the bounded path skips and
            // leaks (same rule as Dispose).
            if (TryEnterSyncForCleanup())
            {
                try
                {
                    DisposeDuplication();
                }
                finally
                {
                    Monitor.Exit(_sync);
                }
            }
        }
    }

    /// <summary>
    /// Bounded task await for the stop path. A task that does not finish
    /// within the first bound is given one more, longer bound, except an
    /// encode task wedged inside the encoder commit, which is abandoned
    /// straight away.
    /// </summary>
    private async Task AwaitStopBoundedAsync(
        Task? task, string taskName, bool commitWedgeEligible, bool holdsSyncWhenWedged)
    {
        if (task is null)
        {
            return;
        }

        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false) ==
            task)
        {
            await task.ConfigureAwait(false);
            return;
        }

        // An encode task wedged inside the commit is abandoned after the first 2 s bound rather
        // than waiting the further 10 s.
        if (commitWedgeEligible && _inCommit)
        {
            Log($"abandoning encode task wedged in encoder commit display={DisplayIndex}");
            return;
        }

        Log(
            $"{taskName} task stop wedged display={DisplayIndex} " +
            $"in_commit={(_inCommit ? "true" : "false")}; waiting {InitialFrameWatchdogSeconds}s more before abandoning");
        if (await Task.WhenAny(
                task, Task.Delay(TimeSpan.FromSeconds(InitialFrameWatchdogSeconds))).ConfigureAwait(false) == task)
        {
            await task.ConfigureAwait(false);
            return;
        }

        if (holdsSyncWhenWedged)
        {
            // The capture loop (or duplication bring-up) can be wedged
            // holding _sync, so cleanup must not take it. The encode loop
            // never holds _sync at a wedge point.
            _captureTaskAbandoned = true;
        }
        Log($"abandoning {taskName} task display={DisplayIndex} (wedged native call)");
    }

    /// <summary>
    /// Cleanup-path sync acquisition that respects the abandoned-task
    /// flag (bounded, logged on skip). Caller pairs with Monitor.Exit on
    /// entry.
    /// </summary>
    private bool TryEnterSyncForCleanup()
    {
        // Without an abandoned task the lock is taken unbounded. Once a task has been abandoned,
        // the wait is capped at 2 s and the resources are leaked on timeout.
        if (!_captureTaskAbandoned)
        {
            Monitor.Enter(_sync);
            return true;
        }

        if (Monitor.TryEnter(_sync, TimeSpan.FromSeconds(2)))
        {
            return true;
        }

        IxvetoLog.LocalOnly(
            "capture",
            $"dxgi cleanup skipped display={DisplayIndex}: abandoned capture " +
            "task still holds the state lock");
        return false;
    }

    private void EnsureDuplication()
    {
        if (_duplication is not null && _device is not null && _context is not null && _stagingTexture is not null)
        {
            return;
        }

        DisposeDuplication();
        EnsureDevice();
    }

    // CreateDevice + CreateDuplication + the rotation gate: everything
    // Start needs so the encode pump exists from the outset.
    private void EnsureDevice()
    {
        CreateDeviceAndDuplication();

        // Duplication of a rotated output is refused here and its resources released. The thrown
        // NotSupportedException counts as a bring-up failure and moves on to the next candidate.
        var description = _duplication!.Description;
        if (description.Rotation != ModeRotation.Identity)
        {
            var rotation = description.Rotation;
            DisposeDuplication();
            throw new NotSupportedException(
                $"DXGI duplication rotation {rotation} unsupported on display={DisplayIndex}; WGC handles rotated displays.");
        }

        RecreateStagingTexture();
        if (!_deviceFactsLogged)
        {
            _deviceFactsLogged = true;
            Log(
                $"dxgi device created display={DisplayIndex} adapter={_adapterDescription ?? "-"} " +
                $"adapter_luid={FormatLuid(_adapterLuid)} feature_level={_featureLevel} " +
                $"output={_outputDeviceName ?? _screen.DeviceName} match={_outputMatchReason ?? "-"} " +
                $"video={_deviceVideo ?? "-"}");
        }
    }

    /// <summary>
    /// Rebuilds only the duplication on the existing device and output.
    /// A rotated output or a mode that no longer matches the source size
    /// falls back to a full device rebuild.
    /// </summary>
    private void EnsureDuplicationOnly()
    {
        if (_output is null || _device is null || _context is null || _stagingTexture is null)
        {
            // No live device: full bring-up.
            DisposeDuplication();
            EnsureDevice();
            return;
        }

        CreateDuplication();

        var description = _duplication!.Description;
        // A mode size different from the constructor's source size would break the staging texture
        // and buffers, so it escalates to a full device rebuild.
        if (description.Rotation != ModeRotation.Identity ||
            (int)description.ModeDescription.Width != _sourceWidth ||
            (int)description.ModeDescription.Height != _sourceHeight)
        {
            IxvetoLog.LocalOnly(
                "capture",
                $"duplication-only recreate mode change display={DisplayIndex} rotation={description.Rotation} " +
                $"mode={description.ModeDescription.Width}x{description.ModeDescription.Height} " +
                $"expected={_sourceWidth}x{_sourceHeight}; rebuilding device");
            DisposeDuplication();
            EnsureDevice();
        }
    }

    /// <summary>
    /// Provisions the D3D11 device and duplication, walking candidate
    /// outputs in match-score order: a candidate whose CreateDevice or
    /// DuplicateOutput fails releases its output, adapter, device and
    /// factory and the next candidate is tried, so one rejected output
    /// cannot block healthy outputs. If every candidate fails, the
    /// AggregateException lists each failure.
    /// </summary>
    private void CreateDeviceAndDuplication()
    {
        var candidates = EnumerateOutputCandidates(_screen);
        var failures = new List<Exception>();

        foreach (var candidate in candidates)
        {
            try
            {
                // Unwind a previous failed candidate before moving on:
                // DisposeDuplication releases whatever the last attempt
                // created (a device without a duplication, or nothing).
                DisposeDuplication();

                _factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
                OpenCandidate(candidate);
                CreateDevice();
                CreateDuplication();
                return;
            }
            catch (Exception ex) when (IsDuplicationBringUpFailure(ex))
            {
                // Each failure is logged only once per adapter, output and HRESULT.
                // CreateDuplication clears the set after a success.
                failures.Add(ex);
                if (_duplicationCandidateFailuresLogged.Add((candidate.AdapterIndex, candidate.OutputIndex, ex.HResult)))
                {
                    Log(
                        $"dxgi duplication candidate failed display={DisplayIndex} " +
                        $"adapter_index={candidate.AdapterIndex} output_index={candidate.OutputIndex} " +
                        $"adapter={candidate.AdapterDescription} adapter_luid={FormatLuid(candidate.AdapterLuid)} " +
                        $"output={candidate.OutputDeviceName} bounds={FormatBounds(candidate.DesktopBounds)} " +
                        $"match={candidate.MatchReason} score={candidate.Score} hr=0x{ex.HResult:X8} " +
                        $"remote_session={RemoteSessionProbe.LogValue}: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        DisposeDuplication();
        if (failures.Count > 0)
        {
            throw new AggregateException(
                "No DXGI duplication candidate succeeded for " + _screen.DeviceName + ".", failures);
        }

        throw new InvalidOperationException("Could not resolve DXGI output for " + _screen.DeviceName + ".");
    }

    /// <summary>
    /// Opens one adapter/output candidate: leaves _factory/_adapter/
    /// _output set on success. On failure the members stay set and the
    /// caller's DisposeDuplication releases them.
    /// </summary>
    private void OpenCandidate(DxgiOutputCandidate candidate)
    {
        _factory!.EnumAdapters1(candidate.AdapterIndex, out var candidateAdapter).CheckError();
        _adapter = candidateAdapter;
        _adapterDescription = candidate.AdapterDescription;
        _adapterLuid = candidate.AdapterLuid;

        _adapter.EnumOutputs(candidate.OutputIndex, out var candidateOutput).CheckError();
        using (candidateOutput)
        {
            _output = candidateOutput.QueryInterface<IDXGIOutput1>();
        }

        _outputDeviceName = candidate.OutputDeviceName;
        _outputMatchReason = candidate.MatchReason;
    }

    private static IReadOnlyList<DxgiOutputCandidate> EnumerateOutputCandidates(Screen screen)
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        var displayConfigAdapterLuid = DxgiDisplayResolver.TryGetDisplayConfigAdapterLuid(screen);
        var candidates = new List<DxgiOutputCandidate>();
        for (uint adapterIndex = 0; ; adapterIndex++)
        {
            var adapterResult = factory.EnumAdapters1(adapterIndex, out var candidateAdapter);
            if (adapterResult.Failure)
            {
                break;
            }

            using (candidateAdapter)
            {
                var description = candidateAdapter.Description1;
                var adapterLuid = DxgiDisplayResolver.AdapterLuidToInt64(description.Luid.LowPart, description.Luid.HighPart);
                for (uint outputIndex = 0; ; outputIndex++)
                {
                    var outputResult = candidateAdapter.EnumOutputs(outputIndex, out var candidateOutput);
                    if (outputResult.Failure)
                    {
                        break;
                    }

                    using (candidateOutput)
                    {
                        var outputDescription = candidateOutput.Description;
                        if (!outputDescription.AttachedToDesktop)
                        {
                            continue;
                        }

                        var match = DxgiDisplayResolver.Score(screen, outputDescription, adapterLuid, displayConfigAdapterLuid);
                        // Outputs scoring zero or less are never tried. If none remain, the method
                        // ends with the "could not resolve" error rather than an aggregate.
                        if (match.Score <= 0)
                        {
                            continue;
                        }

                        candidates.Add(new DxgiOutputCandidate(
                            adapterIndex,
                            outputIndex,
                            description.Description,
                            adapterLuid,
                            outputDescription.DeviceName,
                            DxgiDisplayResolver.DesktopBounds(outputDescription),
                            match.Score,
                            match.Reason));
                    }
                }
            }
        }

        // Higher scores are tried first, with ties broken by enumeration order, so the walk is
        // deterministic.
        return candidates
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.AdapterIndex)
            .ThenBy(candidate => candidate.OutputIndex)
            .ToArray();
    }

    /// <summary>
    /// Resolves the native desktop bounds of the capturing output for a
    /// screen as a pure query (no device or duplication is created and
    /// nothing is disposed). Falls back to the screen's own bounds when
    /// no output matches.
    /// </summary>
    public static Rectangle ResolveNativeBoundsForScreen(Screen screen)
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        var displayConfigAdapterLuid = DxgiDisplayResolver.TryGetDisplayConfigAdapterLuid(screen);
        for (uint adapterIndex = 0; ; adapterIndex++)
        {
            var adapterResult = factory.EnumAdapters1(adapterIndex, out var candidateAdapter);
            if (adapterResult.Failure)
            {
                break;
            }

            using (candidateAdapter)
            {
                for (uint outputIndex = 0; ; outputIndex++)
                {
                    var outputResult = candidateAdapter.EnumOutputs(outputIndex, out var candidateOutput);
                    if (outputResult.Failure)
                    {
                        break;
                    }

                    using (candidateOutput)
                    {
                        var outputDescription = candidateOutput.Description;
                        if (!outputDescription.AttachedToDesktop)
                        {
                            continue;
                        }

                        // Here the first matching output wins, while CreateDeviceAndDuplication
                        // ranks outputs by score. The two can pick different outputs when several
                        // match.
                        var description = candidateAdapter.Description1;
                        var adapterLuid = DxgiDisplayResolver.AdapterLuidToInt64(description.Luid.LowPart, description.Luid.HighPart);
                        if (!DxgiDisplayResolver.Matches(screen, outputDescription, adapterLuid, displayConfigAdapterLuid))
                        {
                            continue;
                        }

                        var coordinates = outputDescription.DesktopCoordinates;
                        return Rectangle.FromLTRB(coordinates.Left, coordinates.Top, coordinates.Right, coordinates.Bottom);
                    }
                }
            }
        }

        return screen.Bounds;
    }

    private void CreateDevice()
    {
        var created = CaptureD3DDevice.Create(_adapter!, DriverType.Unknown);
        _device = created.Device;
        _context = created.Context;
        _featureLevel = created.FeatureLevel;
        _deviceVideo = created.VideoLogValue;
    }

    private void CreateDuplication()
    {
        _duplication = _output!.DuplicateOutput(_device!);
        // The first frame after creation is stamped at acquisition and
        // labeled degraded rather than attributed as an authoritative
        // present.
        _duplicationFirstFramePending = true;
        _slotContentionLogged = false;
        _duplicationCandidateFailuresLogged.Clear(); // fresh candidate walk
    }

    private static bool IsDuplicationBringUpFailure(Exception ex) =>
        ex is SharpGen.Runtime.SharpGenException or InvalidOperationException or NotSupportedException;

    private static string FormatLuid(long? luid) =>
        luid is { } value ? $"0x{value:x16}" : "-";

    private static string FormatBounds(Rectangle bounds) =>
        bounds.Left + "," + bounds.Top + "," + bounds.Width + "x" + bounds.Height;

    private void RecreateStagingTexture()
    {
        _stagingTexture?.Dispose();

        var description = new Texture2DDescription
        {
            Width = (uint)Math.Max(_sourceWidth, 1),
            Height = (uint)Math.Max(_sourceHeight, 1),
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None
        };

        _stagingTexture = _device!.CreateTexture2D(description);
    }

    private async Task CaptureLoop(CancellationToken cancellationToken)
    {
        int? pendingDeniedHoldHr = null;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The denied hold runs at the top of the loop, outside any catch block and lock,
                // so awaiting it does not hold _sync.
                if (pendingDeniedHoldHr is { } entryHr)
                {
                    pendingDeniedHoldHr = null;
                    var denied = await AwaitDeniedHoldAsync(entryHr, cancellationToken)
                        .ConfigureAwait(false);
                    if (!denied)
                    {
                        break;
                    }
                    continue;
                }

                // Episode seed barrier first: a duplication that predates
                // the current episode's seeds does not capture, it rebuilds.
                if (!TryReseedForInstall(ref pendingDeniedHoldHr))
                {
                    break; // disposed or failed while handling the install
                }
                if (pendingDeniedHoldHr is not null)
                {
                    continue; // access denied during the hedge; hold it
                }

                // A null duplication here means a rebuild hit slot contention. The 1 s delay runs
                // without _sync so Stop and Dispose can still take it.
                if (_duplication is null)
                {
                    // Slot contention: off the state monitor across the
                    // delay, and interruptible by cancellation; the encode
                    // loop proceeds from its mailbox in the meantime.
                    await Task.Delay(SlotContentionRetryDelayMs, cancellationToken).ConfigureAwait(false);
                    if (!TryRebuildDuplicationForContention(ref pendingDeniedHoldHr))
                    {
                        break;
                    }
                    continue;
                }

                CaptureFrame(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SharpGen.Runtime.SharpGenException ex) when (ex.HResult == DxgiErrorWaitTimeout)
            {
            }
            catch (SharpGen.Runtime.SharpGenException ex) when (ex.HResult == DxgiErrorAccessLost)
            {
                Log($"duplication reset display={DisplayIndex}: {ex.Message}");
                lock (_sync)
                {
                    if (_disposed)
                    {
                        break;
                    }

                    _duplication?.Dispose();
                    _duplication = null;
                    try
                    {
                        EnsureDuplication();
                        // The attempt time is stamped so the seed barrier does not rebuild the
                        // fresh duplication again within the retry interval.
                        _lastReseedAttemptQpc = Stopwatch.GetTimestamp();
                        continue;
                    }
                    catch (Exception retryError) when (CaptureAccessDeniedClassifier.IsAccessDenied(retryError))
                    {
                        Log($"duplication reset retry display={DisplayIndex}: {retryError.Message}");
                        pendingDeniedHoldHr = CaptureAccessDeniedClassifier.LoggableHResult(retryError);
                        continue;
                    }
                    catch (Exception retryError) when (DuplicationSlotContentionClassifier.IsSlotContention(retryError))
                    {
                        // Another holder owns the output slot: not a denial,
                        // not a failure. The next iteration retries off the
                        // state monitor.
                        LogSlotContentionOnce();
                        continue;
                    }
                    catch (Exception retryError)
                    {
                        Log($"duplication reset retry display={DisplayIndex}: {retryError.Message}");
                        SignalCaptureFailure("duplication-recreate", retryError);
                        break;
                    }
                }
            }
            catch (SharpGen.Runtime.SharpGenException ex) when (ex.HResult == DxgiErrorAccessDenied)
            {
                // Access denied: hold instead of failing the capture.
                pendingDeniedHoldHr = ex.HResult;
            }
            catch (SharpGen.Runtime.SharpGenException ex) when (
                ex.HResult == DxgiErrorInvalidCall ||
                ex.HResult == DxgiErrorDeviceRemoved ||
                ex.HResult == DxgiErrorDeviceReset)
            {
                // Device loss is recoverable: rebuild the device in-loop
                // instead of failing the capture.
                Log($"duplication device error display={DisplayIndex} " +
                    $"hr=0x{ex.HResult:X8}: {ex.Message}");
                lock (_sync)
                {
                    if (_disposed)
                    {
                        break;
                    }

                    _duplication?.Dispose();
                    _duplication = null;
                    try
                    {
                        EnsureDuplication();
                        _lastReseedAttemptQpc = Stopwatch.GetTimestamp();
                        continue;
                    }
                    catch (Exception retryError) when (DuplicationSlotContentionClassifier.IsSlotContention(retryError))
                    {
                        LogSlotContentionOnce();
                        continue;
                    }
                    catch (Exception retryError)
                    {
                        SignalCaptureFailure("duplication-recreate", retryError);
                        break;
                    }
                }
            }
            catch (Exception ex) when (DuplicationSlotContentionClassifier.IsSlotContention(ex))
            {
                // The encode loop keeps beating while the holder owns the
                // slot; the seed barrier and the contention retry recover.
                LogSlotContentionOnce();
            }
            catch (Exception ex)
            {
                SignalCaptureFailure("capture-loop", ex);
                break;
            }
        }
    }

    /// <summary>
    /// Runs the access-denied hold on this (capture) thread. True when
    /// capture recovered and should resume; false when the hold ended
    /// without recovery (escalations are raised as capture failures).
    /// </summary>
    private async Task<bool> AwaitDeniedHoldAsync(int entryHResult, CancellationToken cancellationToken)
    {
        // The hold is created on first use and reused afterwards. The cap override is read only
        // once, at creation.
        var result = await (_deniedHold ??= new CaptureDeniedHold(
                DisplayIndex,
                DeniedHoldCapSeconds?.Invoke(),
                MarkSourceUnavailable,
                SignalCaptureAccessDenied,
                RecreateDuplicationOnly))
            .RunAsync(entryHResult, cancellationToken)
            .ConfigureAwait(false);
        switch (result.Outcome)
        {
            case CaptureDeniedHoldOutcome.Recovered:
                Interlocked.Exchange(ref _accessDeniedSignaled, 0);
                return true;
            case CaptureDeniedHoldOutcome.Escalated:
                SignalCaptureFailure("duplication-recreate", result.EscalationException);
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Recreates the duplication under _sync. Throws OperationCanceledException
    /// when disposed; other throws propagate to the caller's handling.
    /// </summary>
    private void RecreateDuplicationOnly()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                // Cancellation is the signal for a disposed instance, and TryReseedForInstall
                // rethrows it so the capture loop exits.
                throw new OperationCanceledException();
            }
            _duplication?.Dispose();
            _duplication = null;
            EnsureDuplicationOnly();
            _lastReseedAttemptQpc = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// The episode seed barrier: when the router's episode capture floor
    /// is ahead of the last seeded frame, the duplication that exists can
    /// only hold a stale desktop image; discard it and recreate it. Runs
    /// once per new floor, then at most once per retry interval. False:
    /// the instance was disposed or the recreate failed.
    /// </summary>
    private bool TryReseedForInstall(ref int? pendingDeniedHoldHr)
    {
        var activation = _router.EpisodeCaptureFloorWallMs;
        if (activation <= 0)
        {
            return true;
        }

        long seedWall;
        lock (_frameSync)
        {
            seedWall = _pendingSeedCaptureWallMs;
        }
        var now = Stopwatch.GetTimestamp();
        if (!IsReseedAttemptDue(
                activation,
                seedWall,
                _reseedHandledFloorWallMs,
                now,
                _lastReseedAttemptQpc,
                ReseedRetryIntervalQpc))
        {
            // The seed has landed at or past the floor, so the floor counts as handled without
            // rebuilding. A later floor will still trigger the barrier.
            if (seedWall >= activation)
            {
                _reseedHandledFloorWallMs = activation;
            }
            return true;
        }

        // The handled floor and attempt time are recorded before the recreate. A denied, contended
        // or failed attempt then waits out the retry interval instead of retrying on every loop
        // iteration.
        _reseedHandledFloorWallMs = activation;
        _lastReseedAttemptQpc = now;
        try
        {
            RecreateDuplicationOnly();
        }
        catch (Exception error) when (CaptureAccessDeniedClassifier.IsAccessDenied(error))
        {
            IxvetoLog.LocalOnly(
                "capture",
                $"install reseed display={DisplayIndex} backend=dxgi outcome=denied " +
                $"ms={(Stopwatch.GetTimestamp() - now) * 1000 / Stopwatch.Frequency}");
            pendingDeniedHoldHr = CaptureAccessDeniedClassifier.LoggableHResult(error);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error) when (DuplicationSlotContentionClassifier.IsSlotContention(error))
        {
            IxvetoLog.LocalOnly(
                "capture",
                $"install reseed display={DisplayIndex} backend=dxgi outcome=slot_contention " +
                $"ms={(Stopwatch.GetTimestamp() - now) * 1000 / Stopwatch.Frequency}");
            LogSlotContentionOnce();
            return true;
        }
        catch (Exception error)
        {
            SignalCaptureFailure("duplication-recreate", error);
            return false;
        }

        // A fresh duplication must bypass the readback cadence gate
        // so the next frame is read back immediately.
        Interlocked.Exchange(ref _nextCaptureQpc, 0);
        IxvetoLog.LocalOnly(
            "capture",
            $"install reseed display={DisplayIndex} backend=dxgi outcome=ok " +
            $"ms={(Stopwatch.GetTimestamp() - now) * 1000 / Stopwatch.Frequency}");
        return true;
    }

    /// <summary>
    /// Pure decision for the episode seed barrier: an activation floor is
    /// owed while the fresh seed has not landed, and an unlanded floor is
    /// retried only per new floor or once per retry interval. Static for
    /// testability.
    /// </summary>
    internal static bool IsReseedAttemptDue(
        long floorWallMs,
        long seedCaptureWallMs,
        long handledFloorWallMs,
        long nowQpc,
        long lastAttemptQpc,
        long retryIntervalQpc)
    {
        // Example: with floor=5000, seed=4000 and handled=5000, the attempt is due only once the
        // retry interval has passed since the last attempt. A new floor of 6000 is due at once. A
        // seed of 5000 or more is never due.
        return floorWallMs > 0 &&
               seedCaptureWallMs < floorWallMs &&
               (floorWallMs != handledFloorWallMs ||
                nowQpc - lastAttemptQpc >= retryIntervalQpc);
    }

    /// <summary>
    /// Recovery after a duplication release: replaces the lost object.
    /// True = handled (the caller keeps looping); false = this instance
    /// was disposed or the rebuild failed.
    /// </summary>
    private bool TryRebuildDuplicationForContention(ref int? pendingDeniedHoldHr)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return false;
            }
            _lastReseedAttemptQpc = Stopwatch.GetTimestamp();
            try
            {
                EnsureDuplicationOnly();
            }
            catch (Exception error) when (CaptureAccessDeniedClassifier.IsAccessDenied(error))
            {
                pendingDeniedHoldHr = CaptureAccessDeniedClassifier.LoggableHResult(error);
                return true;
            }
            catch (Exception error) when (DuplicationSlotContentionClassifier.IsSlotContention(error))
            {
                LogSlotContentionOnce();
                return true;
            }
            catch (Exception error)
            {
                SignalCaptureFailure("duplication-recreate", error);
                return false;
            }
        }

        // Reset the readback pacing timestamp so the fresh duplication
        // reads back its next frame.
        Interlocked.Exchange(ref _nextCaptureQpc, 0);
        return true;
    }

    // Log-once: slot contention repeats every loop iteration while another
    // holder keeps the output slot.
    private void LogSlotContentionOnce()
    {
        if (_slotContentionLogged)
        {
            return;
        }
        _slotContentionLogged = true;
        IxvetoLog.LocalOnly(
            "capture",
            $"duplication slot contention display={DisplayIndex} " +
            $"hr=0x{unchecked((int)0x887A0022):X8}; " +
            "holding on the reseed hedge (third-party capture holds the output slot)");
    }

    private void SignalCaptureAccessDenied(int hresult)
    {
        // Only the first denial since the last recovery is logged and raised. AwaitDeniedHoldAsync
        // resets the flag when the hold recovers.
        if (Interlocked.Exchange(ref _accessDeniedSignaled, 1) != 0)
        {
            return;
        }

        Log(
            $"display access denied display={DisplayIndex} hr=0x{hresult:X8} " +
            $"remote_session={RemoteSessionProbe.LogValue}: holding source and retrying duplication");
        try
        {
            CaptureAccessDenied?.Invoke();
        }
        catch
        {
        }
    }

    private void MarkSourceUnavailable()
    {
        lock (_frameSync)
        {
            _sourceUnavailable = true;
            _hasCapturedFrame = false;
            // Marking the source unavailable drops the pending frames and also stops pads until a
            // new publish clears the flag.
            _hasCursorOnlyUpdate = false;
        }
    }

    private void CaptureFrame(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        OutduplFrameInfo frameInfo = default;
        IDXGIResource? desktopResource = null;
        var frameAcquired = false;
        try
        {
            var acquireResult = _duplication!.AcquireNextFrame(AcquireTimeoutMs, out frameInfo, out desktopResource);
            if (acquireResult.Code == DxgiErrorWaitTimeout)
            {
                _instrument.RecordAcquireNone(Stopwatch.GetTimestamp());
                return;
            }
            acquireResult.CheckError();
            frameAcquired = true;
            if (desktopResource is null)
            {
                return;
            }

            UpdatePointerState(frameInfo);

            var classified = DesktopDuplicationFrameClassifier.Classify(
                frameInfo.LastPresentTime,
                frameInfo.AccumulatedFrames,
                frameInfo.LastMouseUpdateTime);
            if (!classified.HasDesktopUpdate)
            {
                if (classified.HasPointerUpdate)
                {
                    PublishCursorOnlyFrame();
                    _instrument.RecordAcquireCursorOnly();
                }
                return;
            }

            var acquisitionQpc = Stopwatch.GetTimestamp();
            _instrument.RecordAcquireDesktopUpdate(frameInfo.AccumulatedFrames, acquisitionQpc);
            // The flag is read and cleared together, so only the single frame after a
            // CreateDuplication is labeled degraded.
            var firstFrameAfterCreate = _duplicationFirstFramePending;
            _duplicationFirstFramePending = false;
            // A zero present time (or the first frame after creation)
            // anchors at acquisition; a nonzero stamp carries DWM's
            // present time.
            var (sourceQpc, timestampKind, timestampQuality) =
                SelectDesktopUpdateStamp(firstFrameAfterCreate, frameInfo.LastPresentTime, acquisitionQpc);
            var sourceWallMs = RecordingClock.Shared.WallMsFromQpc(acquisitionQpc);
            // Router acceptance is checked before the GPU copy, so frames the router would drop
            // never pay for a readback.
            if (!(_router?.CanAcceptFrame(RecordingClock.Shared.WallMsFromQpc(sourceQpc), sourceWallMs) ?? false))
            {
                _instrument.RecordRouterRejectPreReadback();
                return;
            }
            if (ShouldSkipExpensiveReadback(sourceQpc))
            {
                _instrument.RecordGateSkip();
                return;
            }

            using var texture = desktopResource.QueryInterface<ID3D11Texture2D>();
            // The staging texture is sized from the constructor's source dimensions. A desktop
            // texture of a different size cannot be copied into it, so this segment fails instead
            // of resizing.
            if (!TextureMatchesOutput(texture))
            {
                SignalCaptureFailure(
                    "duplication-size-change",
                    new InvalidOperationException($"DXGI texture size changed for display={DisplayIndex}; segment restart required."));
                return;
            }

            var copyStart = Stopwatch.GetTimestamp();
            _context!.CopyResource(_stagingTexture!, texture);
            var copyEnd = Stopwatch.GetTimestamp();
            _context.Map(_stagingTexture!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None, out var mapped).CheckError();
            var mapEnd = Stopwatch.GetTimestamp();
            try
            {
                if (_sourceBuffer is not null)
                {
                    // When scaling, the full-resolution frame lands in _sourceBuffer and is
                    // downscaled into _captureBuffer. Without scaling it is copied straight into
                    // _captureBuffer.
                    CopyFrame(mapped, _sourceBuffer, _sourceWidth, _sourceHeight, _sourceStride);
                    BgraFrameScaler.DownscaleNearest(
                        _sourceBuffer,
                        _sourceWidth,
                        _sourceHeight,
                        _sourceStride,
                        _captureBuffer,
                        _outputWidth,
                        _outputHeight,
                        _outputStride);
                }
                else
                {
                    CopyFrame(mapped, _captureBuffer, _outputWidth, _outputHeight, _outputStride);
                }
            }
            finally
            {
                // The unmap runs in finally, so a throw from copying or scaling cannot leave the
                // staging texture mapped for the next frame.
                _context.Unmap(_stagingTexture!, 0);
            }

            _instrument.RecordReadbackPhases(copyEnd - copyStart, mapEnd - copyEnd, Stopwatch.GetTimestamp() - mapEnd);
            PublishCapturedFrame(sourceQpc, sourceWallMs, timestampKind, timestampQuality);
        }
        finally
        {
            desktopResource?.Dispose();
            // ReleaseFrame is called only after a successful acquire. A timeout or failed acquire
            // holds no frame to release.
            if (frameAcquired)
            {
                try
                {
                    _duplication.ReleaseFrame();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Present-time attribution: a nonzero LastPresentTime on a normal
    /// update is DWM's QPC present time and becomes an authoritative
    /// desktop-update stamp. A zero present time, or the first frame after
    /// the duplication was created, anchors at acquisition instead.
    /// </summary>
    internal static (long StampQpc, TimestampKind Kind, TimestampQuality Quality)
        SelectDesktopUpdateStamp(
            bool firstFrameAfterCreate,
            long lastPresentTimeQpc,
            long acquisitionQpc)
    {
        if (firstFrameAfterCreate || lastPresentTimeQpc == 0)
        {
            return (
                acquisitionQpc,
                TimestampKind.AcquisitionQpc,
                firstFrameAfterCreate
                    ? TimestampQuality.Degraded
                    : TimestampQuality.Unknown);
        }
        return (lastPresentTimeQpc, TimestampKind.DxgiLastPresentTime, TimestampQuality.Authoritative);
    }

    private static unsafe void CopyFrame(MappedSubresource mapped, byte[] destination, int width, int height, int stride)
    {
        fixed (byte* dest = destination)
        {
            var source = (byte*)mapped.DataPointer;
            for (var y = 0; y < height; y++)
            {
                // The row offset is computed in long, so y times RowPitch cannot overflow int on
                // tall or wide surfaces.
                var sourceRow = (nint)source + y * (long)mapped.RowPitch;
                var destinationRow = dest + y * stride;
                // The GPU row pitch can exceed width*4, so each row is read at its own offset and
                // only width*4 bytes are copied into the tightly packed destination row.
                Buffer.MemoryCopy((void*)sourceRow, destinationRow, stride, checked(width * 4));
            }
        }
    }

    private bool TextureMatchesOutput(ID3D11Texture2D texture)
    {
        var description = texture.Description;
        return (int)description.Width == _sourceWidth && (int)description.Height == _sourceHeight;
    }

    private void DisposeDuplication()
    {
        _duplication?.Dispose();
        _duplication = null;
        _stagingTexture?.Dispose();
        _stagingTexture = null;
        _context?.Dispose();
        _context = null;
        _device?.Dispose();
        _device = null;
        _output?.Dispose();
        _output = null;
        _adapter?.Dispose();
        _adapter = null;
        _factory?.Dispose();
        _factory = null;
        _hasPointerShape = false;
        _pointerVisible = false;
    }

    public void Dispose()
    {
        if (Monitor.TryEnter(_sync, TimeSpan.FromSeconds(2)))
        {
            try
            {
                if (_disposed)
                {
                    return;
                }

                _captureCts?.Cancel();
                _disposed = true;
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }
        else
        {
            // Bounded dispose: a wedged capture task holds _sync until
            // its native call returns. Do not wait on it; flip _disposed
            // and take the bounded cleanup path (a leaked device is
            // recoverable; a silently dead recording is not). The capture
            // and encode loops observe the flip and the cancellation.
            if (_disposed)
            {
                return;
            }
            _captureTaskAbandoned = true;
            IxvetoLog.LocalOnly(
                "capture",
                $"dxgi dispose entry lock wedged display={DisplayIndex}: entering the bounded cleanup regime");
            _captureCts?.Cancel();
            _disposed = true;
        }

        // Stop listening for gate closes before the tail work below.
        var router = _router;
        if (router is not null)
        {
            router.GateClosed -= InvalidateMailboxForGateClose;
        }

        try
        {
            // The waits reuse the 1000 ms contention delay as their bound. A capture task still
            // running afterwards is marked abandoned so cleanup will not block on _sync.
            if (!(_captureTask?.Wait(SlotContentionRetryDelayMs) ?? true))
            {
                _captureTaskAbandoned = true;
                Log($"capture task stop timed out display={DisplayIndex}");
            }
        }
        catch
        {
        }

        try
        {
            if (!(_encodeTask?.Wait(SlotContentionRetryDelayMs) ?? true))
            {
                Log($"encode task stop timed out display={DisplayIndex}");
            }
        }
        catch
        {
        }

        // Cleanup honors the abandoned-task flag the same way the
        // stop path does.
        if (TryEnterSyncForCleanup())
        {
            try
            {
                DisposeDuplication();
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }

        Log($"capture summary display={DisplayIndex}: produced={_producedFrameCount} encoded={_encodedFrameCount}");
        _cursorRenderer.Dispose();
    }

    internal CpuCaptureInstrumentation.PipelineWindow OpenPipelineWindow() =>
        _instrument.OpenWindow(Stopwatch.GetTimestamp());

    internal void LogPipelineSummary(CpuCaptureInstrumentation.PipelineWindow window) =>
        _instrument.FlushWindow(
            window, Stopwatch.GetTimestamp(), DisplayIndex, m => Log(m));

    private static void Log(string message,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        IxvetoLog.Capture(message, memberName, filePath, lineNumber);
    }

    private void PublishCapturedFrame(long sourceQpc, long seedCaptureWallMs, TimestampKind timestampKind, TimestampQuality timestampQuality)
    {
        var visualHash = FrameVisualFingerprint.ComputeSampledHash(_captureBuffer, _outputWidth, _outputHeight, _outputStride);
        // The change score is the Hamming distance between this frame's sampled hash and the last
        // published source hash. It stays null for the first source frame, since there is nothing
        // yet to compare against.
        int? changeScore = _hasSourceFrameVisualHash
            ? FrameVisualFingerprint.HammingDistance(_lastSourceFrameVisualHash, visualHash)
            : null;
        var sourceWallMs = RecordingClock.Shared.WallMsFromQpc(sourceQpc);
        var swapStart = Stopwatch.GetTimestamp();
        lock (_frameSync)
        {
            var floor = _router?.EpisodeCaptureFloorWallMs ?? 0L;
            // The seed wall time is compared with the episode floor under _frameSync, the same
            // lock InvalidateMailboxForGateClose takes. A gate close therefore cannot slip in
            // between this check and the buffer swap.
            if (floor <= 0 || seedCaptureWallMs < floor)
            {
                // No open episode, or the frame predates the current
                // episode: discard it without clobbering the published frame.
                return;
            }

            _instrument.RecordPublish(_hasCapturedFrame, Stopwatch.GetTimestamp() - swapStart);
            _sourceUnavailable = false;
            (_latestBuffer, _captureBuffer) = (_captureBuffer, _latestBuffer);
            _hasCapturedFrame = true;
            _hasFirstFrame = true;
            _pendingFrameTimestampTicks = sourceQpc;
            _pendingFrameWallMs = sourceWallMs;
            _pendingTimestampKind = timestampKind;
            _pendingTimestampQuality = timestampQuality;
            _pendingFrameKind = CaptureFrameKind.Source;
            _pendingFrameVisualHash = visualHash;
            _pendingFrameChangeScore = changeScore;
            _pendingSeedCaptureWallMs = seedCaptureWallMs;
            // The sequence moves on every publish. ReleaseConsumedMailbox then clears the flag
            // only if no newer frame has landed since the commit took its snapshot.
            _sourcePublishSeq++;
            _lastSourceFrameVisualHash = visualHash;
            _hasSourceFrameVisualHash = true;
            _producedFrameCount++;
        }

        CaptureHealthRegistry.RecordFirstFrame(_displayKey, "dxgi");
    }

    private void PublishCursorOnlyFrame()
    {
        lock (_frameSync)
        {
            // Cursor-only updates are dropped until a source frame exists, since there is no image
            // to blend the pointer onto.
            if (!_hasFirstFrame)
            {
                return;
            }

            _instrument.RecordCursorOnlyPublish(false);
            _sourceUnavailable = false;
            _hasCursorOnlyUpdate = true;
            _cursorOnlyUpdateQpc = Stopwatch.GetTimestamp();
            _cursorOnlyPublishSeq++;
        }
    }

    private bool ShouldSkipExpensiveReadback(long sourceQpc)
    {
        var now = Stopwatch.GetTimestamp();
        var nextCaptureQpc = Interlocked.Read(ref _nextCaptureQpc);
        // A deadline of 0 never skips. Otherwise, frames that arrive before the deadline skip the
        // copy and map, which caps readbacks at about the capture fps.
        if (nextCaptureQpc != 0 && now < nextCaptureQpc)
        {
            return true;
        }

        // The next deadline runs from now, not from the previous deadline, so after a long gap
        // readbacks do not burst to catch up.
        Interlocked.Exchange(ref _nextCaptureQpc, now + _captureFrameIntervalQpc);
        return false;
    }

    /// <summary>
    /// Runs on the encode thread, which owns the capture mailbox
    /// consumption and the encode buffer.
    /// </summary>
    private bool TryPrepareForCommit(PadCommitKind kind, long nowQpc, out PreparedCommit prepared, out bool skipCursorBlend)
    {
        skipCursorBlend = false;
        switch (kind)
        {
            case PadCommitKind.PendingFrame:
                return TryPrepareMailboxFrame(out prepared);
            case PadCommitKind.BlendedPad:
                return TryPrepareBlendedPad(nowQpc, out prepared);
            case PadCommitKind.PixelTrueHeartbeat:
                // A heartbeat re-submit reuses the encode buffer as it was last committed, cursor
                // blend included, so no copy or re-blend is needed. Otherwise it falls back to a
                // full blended pad.
                if (_encodeBufferHoldsLastCommit)
                {
                    skipCursorBlend = true;
                    return TryPrepareHeartbeatResubmit(nowQpc, out prepared);
                }
                return TryPrepareBlendedPad(nowQpc, out prepared);
            default:
                prepared = default;
                return false;
        }
    }

    private bool TryPrepareMailboxFrame(out PreparedCommit prepared)
    {
        var consumeQpc = Stopwatch.GetTimestamp();
        lock (_frameSync)
        {
            var copyStart = Stopwatch.GetTimestamp();
            if (!_hasCapturedFrame && !_hasCursorOnlyUpdate)
            {
                prepared = default;
                return false;
            }

            var memcpyStart = Stopwatch.GetTimestamp();
            Buffer.BlockCopy(_latestBuffer, 0, _encodeBuffer, 0, _latestBuffer.Length);
            _instrument.RecordConsume(true, copyStart - consumeQpc, Stopwatch.GetTimestamp() - memcpyStart);

            var snapshot = PointerSnapshot.Create(_pointerVisible, _hasPointerShape, _pointerPosition, _pointerShapeInfo, _pointerShapeBuffer);
            if (_hasCapturedFrame)
            {
                prepared = new PreparedCommit(
                    snapshot,
                    _pendingFrameTimestampTicks,
                    _pendingFrameWallMs,
                    _pendingTimestampKind,
                    _pendingTimestampQuality,
                    _pendingFrameKind,
                    _pendingFrameVisualHash,
                    _pendingFrameChangeScore,
                    _pendingSeedCaptureWallMs,
                    ConsumedMailbox: true,
                    SourceSeqSnapshot: _sourcePublishSeq,
                    CursorOnlySeqSnapshot: _cursorOnlyPublishSeq);
            }
            else
            {
                prepared = new PreparedCommit(
                    snapshot,
                    _cursorOnlyUpdateQpc,
                    RecordingClock.Shared.WallMsFromQpc(_cursorOnlyUpdateQpc),
                    TimestampKind.AcquisitionQpc,
                    TimestampQuality.Degraded,
                    CaptureFrameKind.CursorOnly,
                    _lastSourceFrameVisualHash,
                    0,
                    _pendingSeedCaptureWallMs,
                    ConsumedMailbox: true,
                    SourceSeqSnapshot: _sourcePublishSeq,
                    CursorOnlySeqSnapshot: _cursorOnlyPublishSeq);
            }

            return true;
        }
    }

    private bool TryPrepareBlendedPad(long nowQpc, out PreparedCommit prepared)
    {
        var consumeQpc = Stopwatch.GetTimestamp();
        lock (_frameSync)
        {
            var copyStart = Stopwatch.GetTimestamp();
            // A pad needs a first frame. While the source is unavailable it is withheld, so a
            // stale or cleared image is not padded.
            if (!_hasFirstFrame || _sourceUnavailable)
            {
                prepared = default;
                return false;
            }

            var memcpyStart = Stopwatch.GetTimestamp();
            Buffer.BlockCopy(_latestBuffer, 0, _encodeBuffer, 0, _latestBuffer.Length);
            _instrument.RecordConsume(false, copyStart - consumeQpc, Stopwatch.GetTimestamp() - memcpyStart);

            // A pad carries its own stamp from the pad policy rather than
            // the last source frame's timestamp.
            var stamp = PadCommitPolicy.CreatePadStamp(nowQpc);
            prepared = new PreparedCommit(
                default,
                stamp.TimestampTicks,
                stamp.WallMs,
                stamp.TimestampKind,
                stamp.TimestampQuality,
                stamp.FrameKind,
                _lastSourceFrameVisualHash,
                0,
                _pendingSeedCaptureWallMs,
                ConsumedMailbox: false,
                SourceSeqSnapshot: 0,
                CursorOnlySeqSnapshot: 0);
            return true;
        }
    }

    private bool TryPrepareHeartbeatResubmit(long nowQpc, out PreparedCommit prepared)
    {
        lock (_frameSync)
        {
            if (!_hasFirstFrame || _sourceUnavailable)
            {
                prepared = default;
                return false;
            }

            // Like TryPrepareBlendedPad, but the encode buffer already
            // holds the last commit, so nothing is copied.
            var stamp = PadCommitPolicy.CreatePadStamp(nowQpc);
            prepared = new PreparedCommit(
                default,
                stamp.TimestampTicks,
                stamp.WallMs,
                stamp.TimestampKind,
                stamp.TimestampQuality,
                stamp.FrameKind,
                _lastSourceFrameVisualHash,
                0,
                _pendingSeedCaptureWallMs,
                ConsumedMailbox: false,
                SourceSeqSnapshot: 0,
                CursorOnlySeqSnapshot: 0);
            return true;
        }
    }

    private void ReleaseConsumedMailbox(in PreparedCommit prepared)
    {
        lock (_frameSync)
        {
            // The flag is cleared only when the sequence still equals the snapshot. A frame
            // published (or a gate close) during the commit bumps the sequence and keeps its
            // pending flag set.
            if (_sourcePublishSeq == prepared.SourceSeqSnapshot)
            {
                _hasCapturedFrame = false;
            }
            if (_cursorOnlyPublishSeq == prepared.CursorOnlySeqSnapshot)
            {
                _hasCursorOnlyUpdate = false;
            }
        }
    }

    // Fires on every gate close: drops the pending mailbox and the seed,
    // bumps the publish sequences so an in-flight commit cannot release a
    // newer frame, and blanks the latest buffer.
    private void InvalidateMailboxForGateClose()
    {
        lock (_frameSync)
        {
            _hasCapturedFrame = false;
            _hasCursorOnlyUpdate = false;
            _hasFirstFrame = false;
            _pendingSeedCaptureWallMs = 0;
            _sourcePublishSeq++;
            _cursorOnlyPublishSeq++;
            // The latest buffer is cleared so that no pixels from a closed episode can be padded
            // into the next one.
            Array.Clear(_latestBuffer);
        }
    }

    private void LogPointerDebug(string message)
    {
        if (!AppConfig.CaptureDebugLoggingEnabled)
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        if (message == _lastPointerLogMessage && now - _lastPointerLogTicks < Stopwatch.Frequency * 2)
        {
            return;
        }

        _lastPointerLogTicks = now;
        _lastPointerLogMessage = message;
        Log(message);
    }

    private unsafe void UpdatePointerState(OutduplFrameInfo frameInfo)
    {
        byte[]? shapeBuffer = null;
        OutduplPointerShapeInfo shapeInfo = default;
        var hasShape = false;
        if (frameInfo.PointerShapeBufferSize > 0)
        {
            shapeBuffer = new byte[(int)frameInfo.PointerShapeBufferSize];
            SharpGen.Runtime.Result getShapeResult;
            fixed (byte* pointerShapeDestination = shapeBuffer)
            {
                getShapeResult = _duplication!.GetFramePointerShape(
                    (uint)shapeBuffer.Length,
                    (nint)pointerShapeDestination,
                    out var shapeBufferSizeRequired,
                    out shapeInfo);
                // The first call can report that the buffer is too small, either as MoreData or as
                // a success with a larger required size. The buffer is then grown to the required
                // size and the shape is read once more.
                if (getShapeResult.Code == DxgiErrorMoreData ||
                    (getShapeResult.Success && shapeBufferSizeRequired > shapeBuffer.Length))
                {
                    shapeBuffer = new byte[(int)shapeBufferSizeRequired];
                    fixed (byte* retryShapeDestination = shapeBuffer)
                    {
                        getShapeResult = _duplication.GetFramePointerShape(
                            (uint)shapeBuffer.Length,
                            (nint)retryShapeDestination,
                            out _,
                            out shapeInfo);
                    }
                }
            }

            hasShape = getShapeResult.Success;
            LogPointerDebug(
                hasShape
                    ? $"pointer shape display={DisplayIndex}: type={(PointerShapeType)shapeInfo.Type} size={shapeInfo.Width}x{shapeInfo.Height} pitch={shapeInfo.Pitch} buffer={frameInfo.PointerShapeBufferSize}"
                    : $"pointer shape read failed display={DisplayIndex} hr=0x{getShapeResult.Code:X8}");
        }

        // Shape and position are written under _frameSync because the encode thread snapshots them
        // under the same lock. A failed shape read keeps the previous shape.
        lock (_frameSync)
        {
            if (hasShape && shapeBuffer is not null)
            {
                _pointerShapeBuffer = shapeBuffer;
                _pointerShapeInfo = shapeInfo;
                _hasPointerShape = true;
            }

            // A zero LastMouseUpdateTime means this frame carries no pointer update, so the last
            // known position and visibility are kept.
            if (frameInfo.LastMouseUpdateTime != 0)
            {
                _pointerVisible = frameInfo.PointerPosition.Visible;
                _pointerPosition = new Point(frameInfo.PointerPosition.Position.X, frameInfo.PointerPosition.Position.Y);
            }
        }

        if (frameInfo.LastMouseUpdateTime != 0)
        {
            LogPointerDebug($"pointer pos display={DisplayIndex}: visible={_pointerVisible} pos={_pointerPosition.X},{_pointerPosition.Y} bounds={_outputBounds.Left},{_outputBounds.Top},{_outputBounds.Right},{_outputBounds.Bottom}");
        }
    }

    private bool TryOverlayDuplicatedPointer(
        byte[] destination,
        PointerSnapshot snapshot,
        in PadCursorObservation cursor,
        out CursorFrameSample sample,
        out string reason)
    {
        sample = CursorFrameSample.None;

        // The shape is blended at source pixel offsets, which do not line up with a scaled output
        // buffer. Scaled captures therefore fall back to the system cursor renderer.
        if (_sourceBuffer is not null)
        {
            reason = "scaled-output";
            return false;
        }

        if (!snapshot.Visible || !snapshot.HasShape)
        {
            reason = $"not-ready visible={snapshot.Visible} hasShape={snapshot.HasShape}";
            return false;
        }

        var shapeType = (PointerShapeType)snapshot.ShapeInfo.Type;
        if (shapeType != PointerShapeType.Color)
        {
            reason = $"unsupported-shape type={shapeType}";
            return false;
        }

        var width = (int)snapshot.ShapeInfo.Width;
        var height = (int)snapshot.ShapeInfo.Height;
        var pitch = (int)snapshot.ShapeInfo.Pitch;
        if (width <= 0 || height <= 0 || pitch <= 0)
        {
            reason = $"invalid-shape size={width}x{height} pitch={pitch}";
            return false;
        }

        // The pointer rectangle is clipped to the output bounds in desktop coordinates. Example:
        // bounds left=1920 and pointer x=1910 with width 32 give visibleLeft=1920,
        // sourceStartX=10, destStartX=0 and copyWidth=22.
        var visibleLeft = Math.Max(snapshot.Position.X, _outputBounds.Left);
        var visibleTop = Math.Max(snapshot.Position.Y, _outputBounds.Top);
        var visibleRight = Math.Min(snapshot.Position.X + width, _outputBounds.Right);
        var visibleBottom = Math.Min(snapshot.Position.Y + height, _outputBounds.Bottom);
        if (visibleLeft >= visibleRight || visibleTop >= visibleBottom)
        {
            reason = $"offscreen pos={snapshot.Position.X},{snapshot.Position.Y} size={width}x{height}";
            return false;
        }

        var sourceStartX = visibleLeft - snapshot.Position.X;
        var sourceStartY = visibleTop - snapshot.Position.Y;
        var destStartX = visibleLeft - _outputBounds.Left;
        var destStartY = visibleTop - _outputBounds.Top;
        var copyWidth = visibleRight - visibleLeft;
        var copyHeight = visibleBottom - visibleTop;

        BlendColorPointer(destination, snapshot.ShapeBuffer, destStartX, destStartY, sourceStartX, sourceStartY, copyWidth, copyHeight, pitch);

        var hotspot = new Point(snapshot.Position.X + snapshot.ShapeInfo.HotSpot.X, snapshot.Position.Y + snapshot.ShapeInfo.HotSpot.Y);
        sample = CursorFrameSample.FromDuplicatedPointer(hotspot, in cursor);
        reason = $"blended type={shapeType} pos={snapshot.Position.X},{snapshot.Position.Y} size={width}x{height} dest={destStartX},{destStartY}";
        return true;
    }

    private unsafe void BlendColorPointer(
        byte[] destination,
        byte[] pointerShapeBuffer,
        int destStartX,
        int destStartY,
        int sourceStartX,
        int sourceStartY,
        int copyWidth,
        int copyHeight,
        int pointerPitch)
    {
        fixed (byte* dest = destination)
        fixed (byte* shape = pointerShapeBuffer)
        {
            for (var row = 0; row < copyHeight; row++)
            {
                var sourceRow = shape + (sourceStartY + row) * pointerPitch + sourceStartX * 4;
                var destinationRow = dest + (destStartY + row) * _outputStride + destStartX * 4;
                for (var column = 0; column < copyWidth; column++)
                {
                    var sourcePixel = sourceRow + column * 4;
                    var destinationPixel = destinationRow + column * 4;
                    var alpha = sourcePixel[3];
                    // A fully transparent pointer pixel leaves the frame untouched. A fully opaque
                    // one is copied directly, skipping the blend arithmetic.
                    if (alpha == 0)
                    {
                        continue;
                    }

                    if (alpha == 255)
                    {
                        *destinationPixel = *sourcePixel;
                        destinationPixel[1] = sourcePixel[1];
                        destinationPixel[2] = sourcePixel[2];
                        destinationPixel[3] = 255;
                        continue;
                    }

                    // Integer alpha blend per channel: with alpha 128, a source of 255 over a
                    // destination of 0 gives (255*128 + 0*127)/255 = 128.
                    var inverseAlpha = 255 - alpha;
                    *destinationPixel = (byte)((*sourcePixel * alpha + *destinationPixel * inverseAlpha) / 255);
                    destinationPixel[1] = (byte)((sourcePixel[1] * alpha + destinationPixel[1] * inverseAlpha) / 255);
                    destinationPixel[2] = (byte)((sourcePixel[2] * alpha + destinationPixel[2] * inverseAlpha) / 255);
                    destinationPixel[3] = 255;
                }
            }
        }
    }

    /// <summary>
    /// Reads pad-decision inputs under _frameSync: whether a first frame
    /// exists and whether a source or cursor-only update is pending.
    /// </summary>
    private bool HasPendingFrameForCadence(out bool hasFirstFrame)
    {
        lock (_frameSync)
        {
            hasFirstFrame = _hasFirstFrame;
            return _hasCapturedFrame || _hasCursorOnlyUpdate;
        }
    }

    private bool HasRecentActivityForCadence(long nowQpc)
    {
        var frameState = _frameState;
        if (frameState is null)
        {
            return false;
        }

        var nowWallMs = RecordingClock.Shared.WallMsFromQpc(nowQpc);
        // Activity is looked up by the original screen index, over the last second up to now.
        return frameState.HasRecentActivityForDisplay(_inputDisplayIndex, nowWallMs - 1000, nowWallMs);
    }

    private PadCursorObservation SampleCursorForPad(long nowQpc)
    {
        var wallMs = RecordingClock.Shared.WallMsFromQpc(nowQpc);
        var mouse = _frameState?.MousePositionForFrame(wallMs);
        var position = mouse is null
            ? Cursor.Position
            : new Point(mouse.X, mouse.Y);

        return PadCursorObservation.WithSystemSprite(position.X, position.Y);
    }

    private async Task EncodeLoop(CancellationToken cancellationToken)
    {
        // The timer interval is one frame period. Example: 30 fps gives 10,000,000/30 = 333,333
        // ticks, about 33.3 ms.
        using var timer = new PeriodicTimer(TimeSpan.FromTicks(TimeSpan.TicksPerSecond / Math.Max(_framesPerSecond, 1)));
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false);
                var now = Stopwatch.GetTimestamp();
                // The encode loop beats every iteration, including the
                // stretches where nothing is committable.
                _heartbeat.Beat();
                _instrument.MaybeFlushDetail(now, DisplayIndex, m => Log(m));

                // Keep frames out of the encoder while the router's gate
                // is closed.
                if (_router.GateOpenElapsedMsOrNegative() < 0)
                {
                    continue;
                }

                var hasPendingFrame = HasPendingFrameForCadence(out var hasFirstFrame);
                var cursor = SampleCursorForPad(now);
                var decision = _cadence.OnWake(
                    now,
                    hasFirstFrame,
                    hasPendingFrame,
                    HasRecentActivityForCadence(now),
                    cursor);
                // The pacing log fires only for re-anchors more than 2 s late, and at most once
                // every 30 s.
                if (decision.Reanchored && decision.LateMs > 2000 &&
                    now - _lastPacingStallLogTicks >= Stopwatch.Frequency * 30)
                {
                    _lastPacingStallLogTicks = now;
                    IxvetoLog.LocalOnly(
                        "capture",
                        $"encode pacing re-anchored display={DisplayIndex} late_ms={decision.LateMs}");
                }

                if (!decision.ShouldCommit)
                {
                    continue;
                }

                if (!TryPrepareForCommit(decision.Kind, now, out var prepared, out var skipBlend))
                {
                    continue;
                }

                // Any commit that copies fresh pixels into the encode buffer invalidates the
                // re-submit fast path, even if the commit is later rejected.
                if (!skipBlend)
                {
                    _encodeBufferHoldsLastCommit = false;
                }

                var wallMs = prepared.WallMs;
                if (!_router.CanAcceptFrame(wallMs, prepared.SeedCaptureWallMs))
                {
                    // A rejected mailbox frame is still released, so it is not offered again, and
                    // it is counted as dropped. Pads consume nothing and release nothing.
                    if (prepared.ConsumedMailbox)
                    {
                        ReleaseConsumedMailbox(in prepared);
                        _router.NoteFrameDropped(DisplayIndex);
                    }
                    _instrument.RecordRejectAfterConsume(
                        false,
                        prepared.FrameKind == CaptureFrameKind.Source);
                    continue;
                }

                var cursorSample = CursorFrameSample.None;
                if (skipBlend)
                {
                    cursorSample = _lastCommittedCursorSample;
                }
                else if (!TryOverlayDuplicatedPointer(_encodeBuffer, prepared.PointerSnapshot, in cursor, out cursorSample, out var dxgiPointerReason))
                {
                    var mouse = _frameState?.MousePositionForFrame(wallMs);
                    var fallback = mouse is null
                        ? Cursor.Position
                        : new Point(mouse.X, mouse.Y);
                    cursorSample = CursorFrameSample.FromSystemCursor(fallback, false, in cursor);
                    if (!_cursorRenderer.TryOverlayCursor(_encodeBuffer, _outputBounds, _outputStride, fallback, in cursor, out cursorSample, out var overlayReason))
                    {
                        LogPointerDebug($"cursor overlay skipped display={DisplayIndex}: dxgi={dxgiPointerReason}; fallback={overlayReason}");
                        // Once per failure category: skip reasons embed live
                        // cursor coordinates, so the category (reason prefix)
                        // bounds the log by distinct failure modes.
                        var category = overlayReason.Split(' ')[0];
                        // The `or` pattern binds before &&, so every listed category logs once.
                        if (category is "no-cursor-info" or "copy-icon-failed" or "get-icon-info-failed"
                            or "draw-icon-failed" or "invalid-icon-size" or "renderer-disposed" &&
                            _loggedOverlayFailureCategories.Add(category))
                        {
                            Log($"dxgi cursor overlay unavailable display={DisplayIndex}: dxgi={dxgiPointerReason}; fallback={overlayReason}");
                        }
                    }
                    else
                    {
                        LogPointerDebug($"cursor overlay fallback display={DisplayIndex}: dxgi={dxgiPointerReason}; fallback={overlayReason}");
                    }
                }
                else
                {
                    LogPointerDebug($"cursor overlay dxgi display={DisplayIndex}: {dxgiPointerReason}");
                }

                // Map the committed cursor's desktop coords to the monitor
                // that contains them; zero when no cursor was sampled.
                var pointerMonitorIndex = cursorSample.HasCursor
                    ? MonitorTable.Current.IndexOfNearest(cursorSample.Hotspot.X, cursorSample.Hotspot.Y)
                    : 0;

                // _inCommit brackets only the router commit. The stop path uses it to abandon an
                // encode task wedged there without waiting out the longer bound.
                _inCommit = true;
                bool appended;
                try
                {
                    appended = _router.CommitFrame(new FrameCommitRequest(
                        DisplayIndex,
                        _encodeBuffer,
                        prepared.TimestampTicks,
                        wallMs,
                        prepared.SeedCaptureWallMs,
                        prepared.TimestampKind,
                        prepared.TimestampQuality,
                        prepared.FrameKind,
                        CaptureBackendKind.DesktopDuplication,
                        prepared.VisualHash,
                        prepared.ChangeScore,
                        cursorSample,
                        pointerMonitorIndex)
                    {
                        // Only a changed cursor blend is reported; otherwise
                        // the diagnostic is omitted.
                        CursorBlendChanged = decision.CursorBlendChanged ? true : null,
                    });
                }
                finally
                {
                    _inCommit = false;
                }

                if (prepared.ConsumedMailbox)
                {
                    ReleaseConsumedMailbox(in prepared);
                }

                // Only an appended commit marks the encode buffer as the last commit and advances
                // the cadence. A refused commit keeps the next heartbeat on the blended path.
                if (appended)
                {
                    _encodeBufferHoldsLastCommit = true;
                    _lastCommittedCursorSample = cursorSample;
                    _cadence.MarkCommitted(now);
                    _encodedFrameCount++;
                    _instrument.RecordCommit();
                }
                else
                {
                    _instrument.RecordRejectAfterConsume(
                        true,
                        prepared.FrameKind == CaptureFrameKind.Source);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                SignalCaptureFailure("encode-loop", ex);
                break;
            }
        }
    }

    private void OnPipelineStall(CapturePipelineStallException stall)
    {
        // A commit wedge is rewrapped with an encode-side message that notes whether the commit
        // was in progress. Every other stall is raised as it stands.
        if (stall.Stage == "commit_wedge")
        {
            SignalCaptureFailure(
                "dxgi-pipeline-stall",
                new CapturePipelineStallException(
                    DisplayIndex,
                    stall.SilentSeconds,
                    stall.Stage,
                    "encode loop produced no heartbeat for >25s " +
                    $"(wedged native call) backend=dxgi display={DisplayIndex} " +
                    $"in_commit={(_inCommit ? "true" : "false")}"));
            return;
        }

        SignalCaptureFailure("dxgi-watchdog", stall);
    }

    private void SignalCaptureFailure(string source, Exception ex)
    {
        // Only the first 10 failures are logged. Just the first failure ever reaches
        // CaptureFailed, and a throwing handler is swallowed so it cannot end the calling loop.
        if (Interlocked.Increment(ref _frameArrivedErrors) <= 10)
        {
            Log($"{source} failure display={DisplayIndex}: {IxvetoLog.ExceptionSummary(ex)}");
        }

        if (Interlocked.Exchange(ref _failureRaised, 1) != 0)
        {
            return;
        }

        try
        {
            CaptureFailed?.Invoke(ex);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rounds down to an even size with a floor of 2, so width and height stay even and never reach
    /// zero: 1921 becomes 1920, 1 becomes 2, and 0 or a negative value becomes 2.
    /// </summary>
    private static int NormalizeDimension(int value) => Math.Max(value & ~1, 2);

    private readonly record struct DxgiOutputCandidate(
        uint AdapterIndex,
        uint OutputIndex,
        string AdapterDescription,
        long AdapterLuid,
        string OutputDeviceName,
        Rectangle DesktopBounds,
        int Score,
        string MatchReason);

    private readonly record struct PreparedCommit(
        PointerSnapshot PointerSnapshot,
        long TimestampTicks,
        long WallMs,
        TimestampKind TimestampKind,
        TimestampQuality TimestampQuality,
        CaptureFrameKind FrameKind,
        ulong VisualHash,
        int? ChangeScore,
        long SeedCaptureWallMs,
        bool ConsumedMailbox,
        long SourceSeqSnapshot,
        long CursorOnlySeqSnapshot);

    private readonly record struct PointerSnapshot(
        bool Visible,
        bool HasShape,
        Point Position,
        OutduplPointerShapeInfo ShapeInfo,
        byte[] ShapeBuffer)
    {
        public static PointerSnapshot Create(bool visible, bool hasShape, Point position, OutduplPointerShapeInfo shapeInfo, byte[] shapeBuffer)
        {
            // Without a shape the snapshot carries an empty array rather than a stale shape
            // buffer.
            var snapshotShapeBuffer = hasShape && shapeBuffer.Length > 0 ? shapeBuffer : [];
            return new PointerSnapshot(visible, hasShape, position, shapeInfo, snapshotShapeBuffer);
        }
    }
}
