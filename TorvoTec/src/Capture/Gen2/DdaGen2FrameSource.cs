/*
 * Captures one display through DXGI desktop duplication on the encoder's GPU device and hands each
 * desktop update to a frame sink as a texture. Start creates the duplication and launches
 * AcquireLoop on a pool thread. Each pass calls AcquireOneFrame, which waits up to 100ms for a
 * frame, classifies it, picks a timestamp, and then delivers or drops it, releasing any frame it
 * acquired. AcquireLoop turns failures into recovery: access-lost rebuilds the duplication, device
 * errors also re-resolve the output, access-denied runs a bounded hold, slot contention retries a
 * second later, and other errors are reported to the sink and end the loop. StopAsync and Dispose
 * share _sync with the loop but use timed waits, so a wedged native call leads to the task being
 * abandoned rather than shutdown hanging.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Vortice.Direct3D11;
using Vortice.DXGI;
using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Clock;
using TorvoTec.Sync;
using Screen = System.Windows.Forms.Screen;
using SharpGen.Runtime;

namespace TorvoTec.Capture.Gen2;

// gpu_v2 display frame source: IDXGIOutputDuplication -> texture -> IGen2FrameSink.
internal sealed class DdaGen2FrameSource : IGen2FrameSource, IDisposable
{
    /// <summary>
    /// Bound on each AcquireNextFrame wait, so an idle display still returns control to the loop,
    /// and to its cancellation check, this often.
    /// </summary>
    private const int AcquireTimeoutMs = 100;
    /// <summary>
    /// Pause in milliseconds before retrying after duplication-slot contention; Dispose also uses
    /// it as its wait on the acquire task.
    /// </summary>
    private const int SlotContentionRetryDelayMs = 1000;
    /// <summary>
    /// HRESULTs compared against SharpGen exception codes and the AcquireNextFrame result code;
    /// each one selects a recovery branch in AcquireLoop.
    /// </summary>
    private const int DxgiErrorWaitTimeout = unchecked((int)0x887A0027);
    private const int DxgiErrorAccessLost = unchecked((int)0x887A0026);
    private const int DxgiErrorAccessDenied = unchecked((int)0x887A002B);
    private const int DxgiErrorInvalidCall = unchecked((int)0x887A0001);
    private const int DxgiErrorDeviceRemoved = unchecked((int)0x887A0005);
    private const int DxgiErrorDeviceReset = unchecked((int)0x887A0007);

    private readonly IGen2FrameSink _sink;
    private readonly GpuEncoderContext _gpu;
    private readonly Screen _screen;
    private readonly int _displayIndex;
    /// <summary>
    /// Expected even capture size; EnsureDuplication rejects a duplication whose mode, rounded down
    /// to even, differs from it.
    /// </summary>
    private readonly int _outputWidth;
    private readonly int _outputHeight;
    private readonly CaptureDeniedHold _deniedHold;

    // Guards every mutable field and the duplication acquire/release. Acquire
    // waits are timeout-bounded (AcquireNextFrame 100ms) so stop can preempt
    // without poking the acquire thread.
    private readonly object _sync = new();
    /// <summary>
    /// _output is cached across duplication rebuilds and is cleared only by the device-error branch
    /// and Dispose; _duplication is rebuilt by access-lost, reseed and hold recovery.
    /// </summary>
    private IDXGIOutput1? _output;
    private IDXGIOutputDuplication? _duplication;
    /// <summary>
    /// Set together by Start and cleared together by StopAsync; Start treats a non-null
    /// _acquireTask as already running.
    /// </summary>
    private CancellationTokenSource? _acquireCts;
    private Task? _acquireTask;
    /// <summary>
    /// Before the first delivered frame, cursor-only acquires are dropped and the stamp selector is
    /// told it is choosing a first stamp. The one-shot log flags below are per duplication, because
    /// each successful EnsureDuplication resets them.
    /// </summary>
    private bool _deliveredFirstFrame;
    private bool _droppedPreSeedNoDesktopUpdateLogged;
    private bool _protectedContentLogged;
    private bool _slotContentionLogged;
    private volatile bool _acquireTaskAbandoned; // bounded-stop regime ran out of patience
    /// <summary>
    /// These are volatile because they are read outside _sync: RequestReseed sets the flag from any
    /// thread, and AcquireOneFrame checks it before taking the lock.
    /// </summary>
    private volatile bool _reseedRequested;
    private volatile bool _disposed;

    public string FrontEndName => "dda_gpu";
    public string RuntimeFailureKey => FrontEndName;
    public CaptureBackendKind BackendKind => CaptureBackendKind.DesktopDuplication;

    public CapturePathSelection CapturePath => CapturePathSelection.Dxgi("gpu_v2_dda");

    /// <summary>
    /// Only stores the display, device and size; no DXGI object is created until Start.
    /// </summary>
    public DdaGen2FrameSource(
        IGen2FrameSink sink,
        GpuEncoderContext gpu,
        Screen screen,
        int displayIndex,
        int outputWidth,
        int outputHeight)
    {
        _sink = sink;
        _gpu = gpu;
        _screen = screen;
        _displayIndex = displayIndex;
        _outputWidth = outputWidth;
        _outputHeight = outputHeight;
        // The hold reports the denial to the sink on entry, as the CPU path does, and rebuilds the
        // duplication while it waits; an escalation comes back as the hold's result. Marking the
        // source unavailable is deliberately empty: the liveness watchdog owns any demote.
        _deniedHold = new CaptureDeniedHold(
            displayIndex,
            DesktopFeatureFlags.Seeded.CaptureRecovery?.DeniedHoldSeconds,
            markSourceUnavailable: () => { },
            signalCaptureAccessDenied: _ => _sink.SourceAccessDenied(),
            tryRecreateDuplicationOnly: RecreateDuplicationForHold);
    }

    /// <summary>
    /// Calls while a task exists return at once. EnsureDuplication runs under _sync before the task
    /// starts, so a rotation or mode mismatch throws to the caller instead of into the loop.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_sync)
        {
            if (_acquireTask is not null)
            {
                return;
            }

            EnsureDuplication();
            _acquireCts = new CancellationTokenSource();
            var cancellationToken = _acquireCts.Token;
            _acquireTask = Task.Run(() => AcquireLoop(cancellationToken));
        }
    }

    /// <summary>
    /// Cancels the loop, waits 2s and then up to 10s more for it to finish, and only then disposes
    /// the duplication under _sync. If the entry lock or both waits time out, _acquireTaskAbandoned
    /// makes the final cleanup use a timed lock. A non-cancellation exception from the task
    /// propagates to the caller after the finally block runs.
    /// </summary>
    public async Task StopAsync()
    {
        Task? acquireTask;
        // Stop's entry lock can wedge while the acquire lane holds _sync across
        // a native call; snapshot lock-free then instead of hanging Stop.
        if (Monitor.TryEnter(_sync, TimeSpan.FromSeconds(2)))
        {
            try
            {
                _acquireCts?.Cancel();
                acquireTask = _acquireTask;
                _acquireTask = null;
                _acquireCts = null;
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }
        else
        {
            // Marked abandoned up front, because whoever holds _sync may never release it, and the
            // finally block's cleanup must not wait on it untimed.
            _acquireTaskAbandoned = true;
            IxvetoLog.LocalOnly("capture",
                $"gpu_v2 DDA stop entry lock wedged display={_displayIndex}: snapshotting lock-free and entering the bounded stop regime");
            // Takes the task and token source atomically without the lock; the loop still sees the
            // cancel through the token it captured at Start.
            acquireTask = Interlocked.Exchange(ref _acquireTask, null);
            Interlocked.Exchange(ref _acquireCts, null)?.Cancel();
        }

        try
        {
            // Total patience is 12s: a 2s wait, then 10s more before the task is given up as
            // abandoned.
            if (acquireTask is not null
                && !await WaitBoundedAsync(acquireTask, 2).ConfigureAwait(false))
            {
                // Still running: give the cancel checkpoints a second window, then abandon.
                IxvetoLog.Capture(
                    $"capture task stop wedged display={_displayIndex} backend=gpu_v2_dda; waiting {12 - 2}s more before abandoning");
                if (!await WaitBoundedAsync(acquireTask, 10).ConfigureAwait(false))
                {
                    _acquireTaskAbandoned = true;
                    IxvetoLog.Capture(
                        $"abandoning capture task display={_displayIndex} backend=gpu_v2_dda (wedged native call)");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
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
    /// Returns true when the task finishes within the timeout, and awaiting it then rethrows its
    /// fault or cancellation. On timeout the task keeps running; this call only stops watching it.
    /// </summary>
    private static async Task<bool> WaitBoundedAsync(Task task, int timeoutSeconds)
    {
        if (ReferenceEquals(
            await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))).ConfigureAwait(false),
            task))
        {
            await task.ConfigureAwait(false);
            return true;
        }
        return false;
    }

    // While no acquire task is known wedged the untimed enter stays. Once
    // _acquireTaskAbandoned is set, cleanup is timed and best-effort: skip
    // rather than let shutdown hang on a stuck lock.
    private bool TryEnterSyncForCleanup()
    {
        if (!_acquireTaskAbandoned)
        {
            Monitor.Enter(_sync);
            return true;
        }
        // Same 2s budget as the entry locks in StopAsync and Dispose.
        if (Monitor.TryEnter(_sync, TimeSpan.FromSeconds(2)))
        {
            return true;
        }
        IxvetoLog.LocalOnly("capture",
            $"gpu_v2 DDA cleanup skipped display={_displayIndex}: abandoned acquire task still holds the state lock");
        return false;
    }

    /// <summary>
    /// Does nothing when a duplication exists. Otherwise it resolves the output once and duplicates
    /// it on the encoder device. Every caller holds _sync. The mode is rounded down to even before
    /// the comparison, so a 1367-wide mode compares as 1366.
    /// </summary>
    private void EnsureDuplication()
    {
        if (_duplication != null)
        {
            return;
        }

        if (_output == null)
        {
            _output = ResolveOutputOnChainAdapter();
        }
        _duplication = _output.DuplicateOutput(_gpu.Device);
        var description = _duplication.Description;
        // Any rotation other than Identity is refused; the duplication is disposed before throwing
        // so no half-built one stays in the field.
        if (description.Rotation != ModeRotation.Identity)
        {
            var rotation = description.Rotation;
            DisposeDuplication();
            throw new NotSupportedException($"dda_gpu refused: display rotation {rotation} (v1 supports Identity only).");
        }
        int modeWidth = ((int)description.ModeDescription.Width) & ~1;
        int modeHeight = ((int)description.ModeDescription.Height) & ~1;
        if (modeWidth != _outputWidth || modeHeight != _outputHeight)
        {
            DisposeDuplication();
            throw new InvalidOperationException(
                $"dda_gpu mode {modeWidth}x{modeHeight} does not match output {_outputWidth}x{_outputHeight}.");
        }

        // A fresh duplication starts a new seeding phase: first-frame stamp rules apply again, the
        // one-shot logs may fire again, and any pending reseed counts as satisfied by this
        // rebuild.
        _protectedContentLogged = false;
        _deliveredFirstFrame = false;
        _droppedPreSeedNoDesktopUpdateLogged = false;
        _reseedRequested = false;
        _slotContentionLogged = false;
        IxvetoLog.Capture(
            $"gpu_v2 DDA duplication created display={_displayIndex} size={_outputWidth}x{_outputHeight} " +
            $"rotation=identity");
    }

    /// <summary>
    /// Only sets a flag; the dispose-and-rebuild happens on the acquire thread at the start of its
    /// next AcquireOneFrame.
    /// </summary>
    public void RequestReseed()
    {
        _reseedRequested = true;
    }

    // Recreates the duplication for the denied-hold phase under _sync.
    private void RecreateDuplicationForHold()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                throw new OperationCanceledException();
            }
            DisposeDuplication();
            EnsureDuplication();
        }
    }

    private IDXGIOutput1 ResolveOutputOnChainAdapter()
    {
        // The output must live on THIS source's adapter — a DuplicateOutput onto
        // a foreign-adapter output fails or captures the wrong GPU.
        using var dxgiDevice = _gpu.Device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgiDevice.GetAdapter();
        using var adapter1 = adapter.QueryInterface<IDXGIAdapter1>();
        // The chain adapter's LUID, plus this screen's display-config LUID when one is found, are
        // what Matches compares each output against.
        var adapterDescription = adapter1.Description1;
        var adapterLuid = DxgiDisplayResolver.AdapterLuidToInt64(
            adapterDescription.Luid.LowPart,
            adapterDescription.Luid.HighPart);
        long? configAdapterLuid = DxgiDisplayResolver.TryGetDisplayConfigAdapterLuid(_screen);

        // Walks outputs in index order until EnumOutputs fails, skipping outputs not attached to
        // the desktop. Each enumerated output is disposed; a match returns its own IDXGIOutput1
        // reference.
        uint outputIndex = 0;
        while (adapter.EnumOutputs(outputIndex, out var output).Success)
        {
            using (output)
            {
                var description = output.Description;
                if (!description.AttachedToDesktop)
                {
                    outputIndex++;
                    continue;
                }

                if (DxgiDisplayResolver.Matches(_screen, description, adapterLuid, configAdapterLuid))
                {
                    return output.QueryInterface<IDXGIOutput1>();
                }
            }

            outputIndex++;
        }

        // Reached when no attached output matches; the exception surfaces to Start or to the
        // recovery branch that was rebuilding.
        throw new InvalidOperationException($"dda_gpu: output for {_screen.DeviceName} not on the chain's adapter.");
    }

    /// <summary>
    /// Runs until cancellation or a break. The contention pause and the denied hold are deferred
    /// from the catch blocks through pendingContentionPace and pendingDeniedHr, and run at the top
    /// of the next pass before the next acquire.
    /// </summary>
    private async Task AcquireLoop(CancellationToken cancellationToken)
    {
        int pendingDeniedHr = 0;
        bool pendingContentionPace = false;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (pendingContentionPace)
                {
                    pendingContentionPace = false;
                    await Task.Delay(SlotContentionRetryDelayMs, cancellationToken).ConfigureAwait(false);
                }
                if (pendingDeniedHr != 0)
                {
                    int deniedHr = pendingDeniedHr;
                    pendingDeniedHr = 0;
                    // The hold's outcome decides what happens: Cancelled ends the loop quietly,
                    // Escalated reports the hold's exception and ends it, and any other outcome
                    // falls through to acquire.
                    var held = await _deniedHold
                        .RunAsync(deniedHr, cancellationToken)
                        .ConfigureAwait(false);
                    if (held.Outcome == CaptureDeniedHoldOutcome.Cancelled)
                    {
                        break;
                    }
                    if (held.Outcome == CaptureDeniedHoldOutcome.Escalated)
                    {
                        _sink.SourceFailed("dda-duplication-recreate", held.EscalationException);
                        break;
                    }
                }
                AcquireOneFrame(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SharpGenException exception) when (exception.HResult == DxgiErrorWaitTimeout)
            {
            }
            catch (SharpGenException exception) when (exception.HResult == DxgiErrorAccessLost)
            {
                // Access lost: the duplication is rebuilt on the cached output. A denied rebuild
                // goes to the hold and contention goes to the paced retry. Any other rebuild error
                // is only logged, so the next pass finds no duplication and tries
                // EnsureDuplication again.
                IxvetoLog.Capture(
                    $"gpu_v2 DDA duplication reset display={_displayIndex}: {exception.Message}");
                lock (_sync)
                {
                    if (_disposed)
                    {
                        break;
                    }
                    DisposeDuplication();
                    try
                    {
                        EnsureDuplication();
                    }
                    catch (Exception ex) when (CaptureAccessDeniedClassifier.IsAccessDenied(ex))
                    {
                        IxvetoLog.Capture($"gpu_v2 DDA reset retry display={_displayIndex}: {ex.Message}");
                        pendingDeniedHr = CaptureAccessDeniedClassifier.LoggableHResult(ex);
                        continue;
                    }
                    catch (Exception ex) when (DuplicationSlotContentionClassifier.IsSlotContention(ex))
                    {
                        LogSlotContentionOnce();
                        pendingContentionPace = true;
                        continue;
                    }
                    catch (Exception ex)
                    {
                        IxvetoLog.Capture($"gpu_v2 DDA reset retry display={_displayIndex}: {ex.Message}");
                    }
                }
            }
            catch (SharpGenException exception) when (exception.HResult == DxgiErrorAccessDenied)
            {
                // DXGI_ERROR_ACCESS_DENIED -> bounded denied-hold phase.
                pendingDeniedHr = exception.HResult;
            }
            catch (SharpGenException exception)
                when (exception.HResult == DxgiErrorInvalidCall
                    || exception.HResult == DxgiErrorDeviceRemoved
                    || exception.HResult == DxgiErrorDeviceReset)
            {
                // Device-level errors discard both the duplication and the output before
                // rebuilding. Unlike the access-lost branch, any rebuild failure other than slot
                // contention is reported to the sink and ends the loop.
                IxvetoLog.Capture(
                    $"gpu_v2 DDA device error display={_displayIndex} hr=0x{exception.HResult:X8}: {exception.Message}");
                lock (_sync)
                {
                    if (_disposed)
                    {
                        break;
                    }
                    DisposeDuplication();
                    // A replaced adapter invalidates the cached output; re-resolve it.
                    _output?.Dispose();
                    _output = null;

                    try
                    {
                        EnsureDuplication();
                    }
                    catch (Exception ex) when (DuplicationSlotContentionClassifier.IsSlotContention(ex))
                    {
                        LogSlotContentionOnce();
                        pendingContentionPace = true;
                        continue;
                    }
                    catch (Exception ex)
                    {
                        _sink.SourceFailed("dda-duplication-recreate", ex);
                        break;
                    }
                }
            }
            catch (Exception exception) when (CaptureAccessDeniedClassifier.IsAccessDenied(exception))
            {
                // Same grant-denied class from DuplicateOutput/AcquireNextFrame: enter
                // the bounded denied-hold phase instead of aborting.
                pendingDeniedHr = CaptureAccessDeniedClassifier.LoggableHResult(exception);
            }
            catch (Exception exception) when (DuplicationSlotContentionClassifier.IsSlotContention(exception))
            {
                // Duplication-slot arbitration is a yield-and-retry condition, never a hard failure.
                LogSlotContentionOnce();
                pendingContentionPace = true;
            }
            catch (Exception exception)
            {
                // Anything unclassified is reported once and ends the loop. _acquireTask still
                // refers to the finished task until StopAsync clears it, so a Start call in
                // between returns without relaunching.
                _sink.SourceFailed("dda-acquire-loop", exception);
                break;
            }
        }
    }

    /// <summary>
    /// One acquire pass. On the fast path the duplication is read without the lock; the lock is
    /// taken only when the duplication is missing or a reseed is pending, and the local copy is
    /// then refreshed. Returns quietly once disposed.
    /// </summary>
    private void AcquireOneFrame(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var duplication = _duplication;
        if (duplication == null || _reseedRequested)
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                if (_reseedRequested)
                {
                    // Reseed time is logged in milliseconds from Stopwatch ticks; for example,
                    // 250,000 ticks at 10,000,000 Hz gives 25 ms. A failed rebuild is logged and
                    // rethrown to AcquireLoop's classifiers.
                    var reseedWatch = Stopwatch.GetTimestamp();
                    DisposeDuplication();
                    try
                    {
                        EnsureDuplication();
                        IxvetoLog.LocalOnly("capture",
                            $"gpu_v2 DDA reseed display={_displayIndex} outcome=ok " +
                            $"ms={(Stopwatch.GetTimestamp() - reseedWatch) * 1000 / Stopwatch.Frequency}");
                    }
                    catch (Exception reseedEx)
                    {
                        IxvetoLog.LocalOnly("capture",
                            $"gpu_v2 DDA reseed display={_displayIndex} outcome={reseedEx.GetType().Name} " +
                            $"ms={(Stopwatch.GetTimestamp() - reseedWatch) * 1000 / Stopwatch.Frequency}");
                        throw;
                    }
                }
                else
                {
                    EnsureDuplication();
                }
                duplication = _duplication;
            }
        }

        // Release only the frame this call acquired.
        var frame = default(OutduplFrameInfo);
        IDXGIResource? resource = null;
        // Set only after CheckError succeeds, so neither a timeout nor a failed acquire calls
        // ReleaseFrame.
        var frameAcquired = false;
        try
        {
            var acquireResult = duplication!.AcquireNextFrame(
                AcquireTimeoutMs,
                out frame,
                out resource);
            // Here the timeout arrives as a result code rather than an exception; it is recorded
            // and the loop simply tries again.
            if (acquireResult.Code == DxgiErrorWaitTimeout)
            {
                _sink.RecordAcquireOutcome(Gen2AcquireOutcome.Timeout, 0);
                return;
            }

            acquireResult.CheckError();
            frameAcquired = true;
            if (resource == null)
            {
                return; // no desktop update in this acquire; nothing to deliver
            }
            // Masked protected content is logged once per duplication, and the frame is still
            // processed as usual.
            if (frame.ProtectedContentMaskedOut && !_protectedContentLogged)
            {
                _protectedContentLogged = true;
                IxvetoLog.Capture(
                    $"gpu_v2 DDA protected content masked display={_displayIndex}");
            }
            // The present time, accumulated frame count and mouse update time are used to tell a
            // desktop update from a pointer-only or empty acquire.
            var updateEvidence = DesktopDuplicationFrameClassifier.Classify(
                frame.LastPresentTime,
                frame.AccumulatedFrames,
                frame.LastMouseUpdateTime);
            if (!updateEvidence.HasDesktopUpdate)
            {
                // Pointer-only acquires go to the sink's cursor-only path once the
                // first frame was delivered; before that they are dropped.
                _sink.RecordAcquireOutcome(Gen2AcquireOutcome.CursorOnly, frame.AccumulatedFrames);
                if (_deliveredFirstFrame && updateEvidence.HasPointerUpdate)
                {
                    _sink.DeliverCursorOnlyFrame(frame.LastMouseUpdateTime);
                    return;
                }
                if (!_deliveredFirstFrame && !_droppedPreSeedNoDesktopUpdateLogged)
                {
                    _droppedPreSeedNoDesktopUpdateLogged = true;
                    IxvetoLog.Capture(
                        $"gpu_v2 DDA dropped pre-seed non-desktop update display={_displayIndex} " +
                        $"pointer_update={updateEvidence.HasPointerUpdate.ToString().ToLowerInvariant()}");
                }
                return;
            }

            // Counted before the delivery decision, so the sink's outcome counts include frames
            // later declined by ShouldDeliverFrame or the size check.
            _sink.RecordAcquireOutcome(Gen2AcquireOutcome.DesktopUpdate, frame.AccumulatedFrames);
            // observedQpc is when the frame was seen. SelectDesktopUpdateStamp chooses the stamp
            // from it and LastPresentTime, and is told whether this is the first delivery since
            // the duplication was made.
            long observedQpc = Stopwatch.GetTimestamp();
            var (stampQpc, timestampKind, timestampQuality) = DisplayCapture.SelectDesktopUpdateStamp(
                !_deliveredFirstFrame,
                frame.LastPresentTime,
                observedQpc);
            // A declined frame leaves _deliveredFirstFrame unchanged, so the next frame is still
            // treated as the first.
            if (!_sink.ShouldDeliverFrame(stampQpc, observedQpc, !_deliveredFirstFrame))
            {
                return;
            }
            using var texture = resource.QueryInterface<ID3D11Texture2D>();
            var textureDescription = texture.Description;
            // A texture smaller than the expected size on either axis, e.g. 1280x720 against
            // 1920x1080, is reported as a size change and not delivered; a larger one is passed
            // on.
            if ((int)textureDescription.Width < _outputWidth || (int)textureDescription.Height < _outputHeight)
            {
                _sink.SourceFailed(
                    "dda-size-change",
                    new InvalidOperationException(
                        $"dda_gpu texture {textureDescription.Width}x{textureDescription.Height} " +
                        $"is smaller than output {_outputWidth}x{_outputHeight}; segment restart required."));
                return;
            }

            _sink.DeliverFrame(texture, stampQpc, observedQpc, timestampKind, timestampQuality);
            // Set only after DeliverFrame returns, so a throw from the sink leaves the next frame
            // still treated as the first.
            _deliveredFirstFrame = true;
        }
        finally
        {
            // The resource is disposed before ReleaseFrame. ReleaseFrame errors are swallowed, so
            // they neither replace an exception already in flight nor end the loop.
            resource?.Dispose();
            if (frameAcquired)
            {
                try
                {
                    duplication!.ReleaseFrame();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Callers hold _sync; nulling the field makes the next EnsureDuplication build a new one.
    /// </summary>
    private void DisposeDuplication()
    {
        _duplication?.Dispose();
        _duplication = null;
    }

    /// <summary>
    /// Logs once per duplication; the flag is reset only by a successful EnsureDuplication, not
    /// when contention ends.
    /// </summary>
    private void LogSlotContentionOnce()
    {
        if (_slotContentionLogged)
        {
            return;
        }

        _slotContentionLogged = true;
        IxvetoLog.LocalOnly("capture",
            $"gpu_v2 DDA duplication slot contention display={_displayIndex} " +
            $"hr=0x{unchecked((int)0x887A0022):X8}; " +
            "holding on the reseed hedge (third-party capture holds the output slot)");
    }

    /// <summary>
    /// Sets _disposed first so rebuilds under _sync refuse. It then cancels under a 2s lock
    /// attempt, waits up to one second for the loop, and disposes the duplication and the output.
    /// Either timeout marks the task abandoned, so the final cleanup lock is timed too. Repeat
    /// calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancel and wait bounded so dispose can't block app shutdown on a
        // wedged acquire thread.
        if (Monitor.TryEnter(_sync, TimeSpan.FromSeconds(2)))
        {
            try
            {
                _acquireCts?.Cancel();
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }
        else
        {
            _acquireTaskAbandoned = true;
            IxvetoLog.LocalOnly("capture",
                $"gpu_v2 DDA dispose entry lock wedged display={_displayIndex}: entering the bounded cleanup regime");
            _acquireCts?.Cancel();
        }
        // Stays true when there is no task, and when Wait throws, because a faulted or cancelled
        // task has already finished.
        bool acquireSettled = true;
        try
        {
            acquireSettled = _acquireTask?.Wait(SlotContentionRetryDelayMs) ?? true;
        }
        catch
        {
        }

        if (!acquireSettled)
        {
            _acquireTaskAbandoned = true;
            IxvetoLog.Capture(
                $"gpu_v2 DDA dispose timed out waiting for acquire task display={_displayIndex}; abandoning wedged thread");
        }

        if (TryEnterSyncForCleanup())
        {
            try
            {
                DisposeDuplication();
                _output?.Dispose();
                _output = null;
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }
    }
}
