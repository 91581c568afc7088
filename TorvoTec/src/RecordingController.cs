using System.Diagnostics;
using System.Text.Json;
using ClientTelemetry;
using SystemAudio;
using TorvoTec.Capture;
using TorvoTec.Capture.Gen2;
using TorvoTec.CoreBridge;
using TorvoTec.Input;
using TorvoTec.Input.Uia;
using TorvoTec.RecorderCore;
using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Clock;
using TorvoTec.RecorderCore.Segments;
using TorvoTec.Storage;
using TorvoTec.Sync;
using TorvoTec.Update;
using TorvoTec.Upload;

namespace TorvoTec;

/// <summary>
/// Records the desktop while the user is signed in and recording is wanted and allowed. A start opens
/// a session folder and its first segment (manifest in Recording, the active-session marker), then the
/// capture of each display the topology policy selects (Gen2 where the GPU chain is available, Gen1
/// otherwise), the system audio and the input. Segments rotate every
/// <see cref="AppConfig.ClipDurationSeconds"/>; each is sealed into a Complete, Suspect or quarantined
/// manifest, its metadata is written and the upload service is woken. A privacy context parks the
/// session until the masking policy's resume linger has passed after it, a listed app already running
/// parks a start (capture contention, armed as the settings say); a lock, a suspend, low disk, a recording pause, a version floor or a sign-out ends it; a
/// failed capture is retried along <see cref="AppConfig.CaptureRetryDelaysSeconds"/>.
/// </summary>
internal sealed class RecordingController : IDisposable
{
    private static readonly JsonSerializerOptions SnakeCase = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly StorageManager _storage;
    private readonly Func<bool> _signedIn;
    private readonly Func<long> _availableDisk;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly AdaptiveCaptureProfileStore _profiles = new();
    private readonly SessionParks _parks = new();
    private readonly CancellationTokenSource _life = new();
    private readonly List<(RecorderWriteRouter Router, CaptureDisplaySettings Display, DisplayCapture? Cpu, GpuV2CaptureBackend? Gpu)> _displays = new();
    private SystemAudioSession? _audio;
    private SystemAvailabilityEvents? _availability;
    private RecentApplicationWindowTracker? _tracker;
    private CameraMonitor? _camera;
    private CancellationTokenSource? _linger;
    private CancellationTokenSource? _retryWait;
    private bool _diskBlocked;
    private SessionConnectState _connectState = SessionConnectState.Attached;
    private string? _sessionDir;
    private int _segmentIndex;
    private SegmentManifest? _segment;
    private DisplayTopologyPolicyResult? _policy;
    private CancellationTokenSource? _segmentTimer;
    private int _retryAttempt;
    private long _recordingSinceMs;
    private bool _installHold;
    private string? _unsupportedReason;
    private PrivacyContext? _privacy;
    private bool _announced;

    /// <param name="availableDisk">The free bytes where recordings go (the storage's probe when not given).</param>
    /// <param name="delay">How retries and timers wait (Task.Delay when not given).</param>
    public RecordingController(StorageManager storage, Func<bool> signedIn, Func<long>? availableDisk = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _storage = storage;
        _signedIn = signedIn;
        _availableDisk = availableDisk ?? storage.AvailableDiskSpaceBytes;
        _delay = delay ?? Task.Delay;
        Privacy.OnPrivacyStart = context =>
        {
            Interlocked.Exchange(ref _linger, null)?.Cancel();
            _ = RunAsync(() => ParkAsync(context));
        };
        Privacy.OnPrivacyEnd = ended => _ = ResumeAfterLingerAsync();
        Contention.Changed += Privacy.CaptureContentionChanged;
        RecordingPause.Changed += OnRecordingPauseChanged;
    }

    /// <summary>A privacy end resumes once the masking policy's linger has passed with no new privacy start.</summary>
    private async Task ResumeAfterLingerAsync()
    {
        var linger = new CancellationTokenSource();
        Interlocked.Exchange(ref _linger, linger)?.Cancel();
        try
        {
            await _delay(TimeSpan.FromMilliseconds(Privacy.Policy.PrivacyResumeLingerMs), linger.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        await RunAsync(() =>
        {
            if (!linger.IsCancellationRequested) _privacy = null;
            return Task.CompletedTask;
        }).ConfigureAwait(false);
        await EvaluateAsync("privacy_end").ConfigureAwait(false);
    }

    private void OnRecordingPauseChanged() => _ = RecordingPause.IsPaused ? StopAsync("recording_paused") : EvaluateAsync("recording_pause");

    private void OnMaskingApplied(DesktopMaskingPolicy policy)
    {
        Privacy.ApplyPolicy(policy);
        Contention.ApplyPolicy(policy);
        Changed?.Invoke();
    }

    public PrivacyManager Privacy { get; } = new();
    /// <summary>Listed apps running that contend for the capture; it parks the session like a privacy context.</summary>
    public CaptureContentionMonitor Contention { get; } = new();
    public FrameStateSource Frames { get; } = new();
    public InputRecorder Input => _input ??= new InputRecorder(Frames);
    private InputRecorder? _input;

    public SessionState State { get; private set; } = SessionState.Idle;

    /// <summary>Why recording is not running (or last ended), as the end reasons TelemetryMap reads.</summary>
    public string? Reason { get; private set; }

    /// <summary>The user paused recording (the tray's and the window's pause).</summary>
    public bool UserPaused => !Settings.UserSettings.Current.RecordingEnabled;

    public event Action? Changed;

    /// <summary>The segment being written, which uploads leave alone.</summary>
    public (string? Directory, int? Index) ActiveSegment => _segment is null ? (null, null) : (_sessionDir, _segmentIndex);

    /// <summary>The upload service to wake when a segment is sealed.</summary>
    public UploadService? Uploads { get; set; }

    public CoreBridgeRecordingState Snapshot => new()
    {
        State = State.ToString(),
        Transition = Reason,
        Expected = _signedIn() && !UserPaused,
        ManualControlsAllowed = _signedIn(),
        CurrentSegmentIndex = _segmentIndex,
        HasActiveSession = _sessionDir is not null,
        UnsupportedTopologyReason = _unsupportedReason,
        RecordingsPaused = RecordingPause.IsPaused,
    };

    /// <summary>What masks the screen now, the masking policy in force and the capture contention.</summary>
    public CoreBridgeMaskingState MaskingSnapshot
    {
        get
        {
            var (context, policy) = (Privacy.CurrentContext, Privacy.Policy);
            return new()
            {
                Status = context is null ? "normal" : "masked",
                ContextType = context?.Type ?? "",
                ContextDetail = context?.Detail ?? "",
                ContextAppName = context?.AppName ?? "",
                Mode = policy.Mode,
                BlockedAppCount = policy.BlockedApps.Length,
                SensitiveBrowserTitleKeywordCount = policy.SensitiveBrowserTitleKeywords.Length,
                ExcludedBrowserTitleKeywordCount = policy.ExcludedBrowserTitleKeywords.Length,
                CaptureContention = Contention.IsContended,
            };
        }
    }

    /// <summary>The free space against what the displays recorded need; low as the controller's state says.</summary>
    public CoreBridgeDiskState DiskSnapshot => new()
    {
        AvailableBytes = _availableDisk(),
        MinimumRequiredBytes = AppConfig.MinimumDiskSpaceBytesForDisplayCount(_policy?.LogicalDisplayCount ?? 1),
        LowDisk = State == SessionState.LowDisk,
    };

    /// <summary>
    /// Starts following what the machine says: lock and suspend, the foreground window (privacy), the
    /// camera, capture contention, the served masking policy, and the input devices; then evaluates.
    /// </summary>
    public void StartListening(Func<string?> userId, UiaProbeSupervisor? uia)
    {
        _availability = new SystemAvailabilityEvents();
        _availability.SessionBecameInactive += reason =>
        {
            if (reason is SessionInactiveReason.ConsoleDisconnect or SessionInactiveReason.RemoteDisconnect)
                _connectState = SessionConnectState.Disconnected;
            _ = StopAsync(reason switch
            {
                SessionInactiveReason.Lock => "screen_lock",
                SessionInactiveReason.Logoff => "session_logoff",
                _ => "session_disconnect",
            });
        };
        _availability.Suspending += () => _ = StopAsync("system_sleep");
        _availability.SessionBecameActive += reason =>
        {
            _connectState = SessionConnectState.Attached;
            _ = EvaluateAsync("session_active");
        };
        // On wake the recording clock is latched to the wall clock again before anything resumes.
        _availability.ResumedGate += automatic => RecordingClock.Shared.Relatch("wake");
        _availability.Resumed += automatic =>
        {
            AppUpdates.NotifyWake();
            _ = EvaluateAsync("resumed");
        };
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        _camera = new CameraMonitor { ActiveChanged = Privacy.CameraActiveChanged };
        _camera.SetEventSink(Input.Events);
        _camera.Start();
        Contention.ApplyPolicy(DesktopMaskingPolicy.Seeded);
        Contention.SetAuthState(_signedIn() ? Auth.AuthState.SignedIn : Auth.AuthState.SignedOut);
        Contention.Start();
        Privacy.ApplyPolicy(DesktopMaskingPolicy.Seeded);
        DesktopSyncClient.MaskingApplied += OnMaskingApplied;
        _tracker = new RecentApplicationWindowTracker(Privacy);
        if (uia is not null)
        {
            // A new window in front, and focus moving inside the window in front, are asked whether the
            // focused element is a secure field.
            _tracker.ForegroundChanged += (info, window) => ProbeSecureField(uia, UiaProbeSite.ForegroundProbe, info, window);
            _tracker.FocusChanged += (info, window) => ProbeSecureField(uia, UiaProbeSite.SecureFieldBridge, info, window);
        }
        if (_tracker.Start(_camera.IsActive, Contention.IsContended) is { } context) _ = RunAsync(() => ParkAsync(context));
        Input.Start();
        _ = Task.Run(DiskWatchAsync);
        _ = EvaluateAsync("listening");
    }

    private void ProbeSecureField(UiaProbeSupervisor uia, UiaProbeSite site, Hardware.ForegroundWindowInfo info, nint window) => _ = Task.Run(() =>
    {
        if (uia.Probe(site, window, info.ExeName, UiaProbeReads.SecureField) is { Status: UiaProbeStatus.Ok } answer)
            Privacy.SecureFieldChanged(answer.Secure);
    });

    /// <summary>Sign-in changed: the contention monitor follows, and recording starts or ends.</summary>
    public Task OnAuthChangedAsync(Auth.AuthState state)
    {
        Contention.SetAuthState(state);
        return state == Auth.AuthState.SignedIn ? EvaluateAsync("auth") : StopAsync("auth_signed_out");
    }

    /// <summary>The user's pause or resume (tray, window).</summary>
    public Task SetUserPausedAsync(bool paused)
    {
        Settings.UserSettings.Current.RecordingEnabled = !paused;
        Settings.UserSettings.Save();
        ArmContention();
        return paused ? StopAsync("user_stop") : EvaluateAsync("user_resume");
    }

    /// <summary>
    /// Starts recording when every gate is open and no listed app contends for the capture, or says which
    /// gate is closed.
    /// </summary>
    public Task EvaluateAsync(string trigger) => RunAsync(async () =>
    {
        ArmContention();
        if (_segment is not null) return;
        if (Refusal() is { } refusal)
        {
            SetState(refusal.State, refusal.Reason);
            return;
        }
        var contended = await Task.Run(() => Contention.WaitForAnswer(TimeSpan.FromMilliseconds(CaptureContentionMonitor.ScanIntervalMs)))
            .ConfigureAwait(false);
        if (contended && Privacy.PrimeCaptureContention(true) is { } context)
        {
            await ParkAsync(context).ConfigureAwait(false);
            return;
        }
        await StartAsync(trigger).ConfigureAwait(false);
    });

    /// <summary>The contention monitor scans while the settings want recording (and the user is signed in), parked or not.</summary>
    private void ArmContention() => Contention.SetRecordingArmed(CaptureContentionMonitor.ArmedBySettings);

    /// <summary>
    /// The first closed gate, in order: sign-in, the user's pause, the account's pause, the version floor, disk, an install.
    /// Low disk is reported once per block.
    /// </summary>
    private (SessionState State, string Reason)? Refusal()
    {
        if (!_signedIn()) return (SessionState.Idle, "auth_signed_out");
        if (_privacy is not null) return (SessionState.PrivacyPaused, "privacy_mask");
        if (UserPaused) return (SessionState.Paused, "user_stop");
        if (RecordingPause.IsPaused) return (SessionState.Paused, "recording_paused");
        if (AppUpdates.IsBelowFloor) return (SessionState.UpdateRequired, "force_update");
        if (_installHold) return (SessionState.Idle, "force_update");
        if (_availability is { SessionInteractive: false }) return (SessionState.Idle, "screen_lock");
        var (low, free, needed) = DiskLow(_policy?.LogicalDisplayCount ?? 1);
        if (low && !_diskBlocked) Telemetry.Emit(Ev.DiskLow(free, needed, DiskAction.BlockedStart));
        _diskBlocked = low;
        return low ? (SessionState.LowDisk, "low_disk") : null;
    }

    /// <summary>Whether the free space is below what this many displays need.</summary>
    private (bool Low, long Free, long Needed) DiskLow(int displayCount)
    {
        var free = _availableDisk();
        var needed = AppConfig.MinimumDiskSpaceBytesForDisplayCount(Math.Max(1, displayCount));
        return (free < needed, free, needed);
    }

    private async Task StartAsync(string trigger)
    {
        Interlocked.Exchange(ref _retryWait, null)?.Cancel();
        var fresh = _sessionDir is null;
        _sessionDir ??= _storage.CreateSessionDirectory();
        var recordingId = Path.GetFileName(_sessionDir);
        Telemetry.SetContext(recordingId, null);
        _parks.Recording();
        if (fresh) _profiles.ResetForNewRecordingSession();
        OpenSegment();
        try
        {
            StartCapture();
        }
        catch (Exception ex)
        {
            await CaptureFailedAsync(ex, "capture_start").ConfigureAwait(false);
            return;
        }
        _audio ??= new SystemAudioSession(_sessionDir);
        _audio.PostOpen(_segmentIndex, _segment!.StartedWallMs, Stopwatch.GetTimestamp());
        if (!_announced) Telemetry.Emit(Ev.SessionStarted(recordingId, _displays.Count));
        _announced = true;
        IxvetoLog.Recording($"recording started session={recordingId} seg={_segmentIndex} displays={_displays.Count} trigger={trigger}");
        _recordingSinceMs = Environment.TickCount64;
        SetState(SessionState.Recording, null);
        ArmRotation();
    }

    /// <summary>The segment's manifest in Recording and the active-session marker, before anything is captured.</summary>
    private void OpenSegment()
    {
        _segment = new SegmentManifest
        {
            SessionId = Path.GetFileName(_sessionDir!),
            SegmentIndex = _segmentIndex,
            State = SegmentManifestState.Recording,
            StartedWallMs = (long)RecordingClock.Shared.NowMs(),
        };
        new SegmentManifestStore(_sessionDir!, _segmentIndex).Save(_segment);
        _storage.MarkSessionActive(_sessionDir!, _segmentIndex);
    }

    /// <summary>The topology, the recorder core, and each display's writer and capture.</summary>
    private void StartCapture()
    {
        var policy = DisplayTopologyPolicy.Evaluate(_profiles.GetSelection(_policy?.TopologySignature ?? "").Profile);
        var selection = _profiles.GetSelection(policy.TopologySignature);
        if (selection.Profile != policy.Profile) policy = DisplayTopologyPolicy.Evaluate(selection.Profile);
        _policy = policy;
        _unsupportedReason = policy.UnsupportedReason;
        if (!policy.IsSupported) throw new NotSupportedException(policy.UnsupportedReason);
        var gpu = RecorderCorePolicy.Resolve().Kind == RecorderCoreKind.GpuV2 && Gen2Availability.TryProbe(policy.Displays, out _);
        foreach (var display in policy.Displays)
        {
            var (width, height) = (Math.Max(display.CaptureWidth & ~1, 2), Math.Max(display.CaptureHeight & ~1, 2));
            GpuV2CaptureBackend? backend = null;
            if (gpu && GpuV2CaptureBackend.IsNativeResolution(display) && GpuEncoderContext.TryCreate(display.Screen, width, height, out var context, out _))
                backend = new GpuV2CaptureBackend(display, context);
            SegmentEncoderFactory factory = backend?.EncoderFactory ?? ((path, w, h, fps) => new VideoEncoder(path, w, h, fps));
            var router = new RecorderWriteRouter(display.LogicalDisplayIndex, display.OriginalScreenIndex, width, height, display.CaptureFps, factory, Frames);
            router.OpenSegment(_sessionDir!, _segmentIndex);
            if (backend is not null)
            {
                backend.CaptureFailed = ex => _ = RunAsync(() => CaptureFailedAsync(ex, "capture_failure"));
                backend.CaptureAccessDenied = () => IxvetoLog.Recording($"capture access denied display={display.LogicalDisplayIndex}");
                backend.AttachRouter(router, Frames);
                _displays.Add((router, display, null, backend));
                backend.Start();
            }
            else
            {
                var capture = new DisplayCapture(display)
                {
                    CaptureFailed = ex => _ = RunAsync(() => CaptureFailedAsync(ex, "capture_failure")),
                    CaptureAccessDenied = () => IxvetoLog.Recording($"capture access denied display={display.LogicalDisplayIndex}"),
                    DeniedHoldCapSeconds = () => DesktopFeatureFlags.Seeded.CaptureRecovery?.DeniedHoldSeconds,
                };
                _displays.Add((router, display, capture, null));
                capture.InitializeDevice();
                capture.AttachRouter(router, Frames);
                capture.Start();
            }
        }
        Input.OpenSegment(_sessionDir!, _segmentIndex, policy.Displays.ToDictionary(d => d.LogicalDisplayIndex, d => d.OriginalScreenIndex));
    }

    /// <summary>A capture failed to start or failed while recording: the segment ends and a retry follows the ladder.</summary>
    private async Task CaptureFailedAsync(Exception ex, string source)
    {
        if (_sessionDir is null) return;
        Telemetry.Emit(Ev.CaptureStartFailed(errorCode: ex.GetType().Name, errorMessage: ex.Message, source: source,
            hresult: Capture.CaptureAccessDeniedClassifier.LoggableHResult(ex).ToString("X8")));
        if (source == "capture_start")
            Telemetry.Emit(Ev.SessionStartFailed(ex is NotSupportedException && _unsupportedReason is not null
                ? SessionStartFailure.TopologyUnsupported : SessionStartFailure.CaptureFailed, ex.GetType().Name, ex.Message));
        if (_policy is not null) _profiles.RecordFailure(_policy, source);
        await EndSegmentAsync("capture_failure", ex.Message).ConfigureAwait(false);
        var delays = AppConfig.CaptureRetryDelaysSeconds;
        // A capture that held for the settle time starts the ladder over.
        if (_recordingSinceMs > 0 && Environment.TickCount64 - _recordingSinceMs >= AppConfig.CaptureRetrySettleSeconds * 1000L) _retryAttempt = 0;
        var delay = delays[Math.Min(_retryAttempt, delays.Length - 1)];
        _retryAttempt++;
        var failureClass = source == "capture_start" ? FailureClass.HardInit : FailureClass.Runtime;
        Telemetry.Emit(Ev.CaptureRecoveryScheduled(JsonNamingPolicy.SnakeCaseLower.ConvertName(failureClass.ToString()), _retryAttempt, delay, State.ToString()));
        IxvetoLog.Recording($"capture failed source={source} attempt={_retryAttempt} retry_in_s={delay}: {IxvetoLog.ExceptionSummary(ex)}");
        SetState(SessionState.Idle, "capture_failure");
        // A stop or a new start ends this wait.
        var wait = new CancellationTokenSource();
        Interlocked.Exchange(ref _retryWait, wait)?.Cancel();
        _ = Task.Run(async () =>
        {
            try
            {
                await _delay(TimeSpan.FromSeconds(delay), wait.Token).ConfigureAwait(false);
                await EvaluateAsync("capture_retry").ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>A privacy context began: the segment ends with its mask trigger and the session parks.</summary>
    private async Task ParkAsync(PrivacyContext context)
    {
        _privacy = context;
        if (_segment is not null)
        {
            _segment.MaskTrigger = context.Type;
            _segment.MaskDetail = context.Detail;
            await EndSegmentAsync("privacy_mask", null).ConfigureAwait(false);
        }
        _parks.Paused(_sessionDir is null ? "-" : Path.GetFileName(_sessionDir), "privacy_mask");
        SetState(SessionState.PrivacyPaused, "privacy_mask");
    }

    /// <summary>Ends recording for the reason given; the session folder is released.</summary>
    public Task StopAsync(string reason) => RunAsync(() => StopCoreAsync(reason));

    private async Task StopCoreAsync(string reason)
    {
        Interlocked.Exchange(ref _retryWait, null)?.Cancel();
        await EndSegmentAsync(reason, null).ConfigureAwait(false);
        if (_sessionDir is not null)
        {
            Telemetry.Emit(Ev.SessionEnded(Path.GetFileName(_sessionDir), TelemetryMap.SessionEndReasonFor(reason)));
            _parks.SessionEnded();
            _audio?.Dispose();
            _audio = null;
            _sessionDir = null;
            _segmentIndex = 0;
            _announced = false;
        }
        SetState(reason is "low_disk" ? SessionState.LowDisk : reason is "force_update" ? SessionState.UpdateRequired
            : reason is "user_stop" or "recording_paused" ? SessionState.Paused : SessionState.Idle, reason);
    }

    /// <summary>
    /// Seals the open segment: captures stop and their writers finalize, the input and audio close,
    /// and the manifest is Complete, Suspect or quarantined as its evidence says; then its metadata is
    /// written and uploads are woken. The next segment gets the next index.
    /// </summary>
    private async Task EndSegmentAsync(string reason, string? error)
    {
        _segmentTimer?.Cancel();
        var manifest = _segment;
        if (manifest is null || _sessionDir is null) return;
        _segment = null;
        var dir = _sessionDir;
        var endWallMs = (long)RecordingClock.Shared.NowMs();
        manifest.State = SegmentManifestState.Finalizing;
        manifest.EndedWallMs = endWallMs;
        manifest.EndReason = reason;
        new SegmentManifestStore(dir, manifest.SegmentIndex).Save(manifest);
        var audioSeal = _audio?.PostSeal(manifest.SegmentIndex, endWallMs, Stopwatch.GetTimestamp());
        var finalizeErrors = new List<string>();
        foreach (var (router, display, cpu, gpuBackend) in _displays)
        {
            if (cpu is not null) await cpu.StopAsync().ConfigureAwait(false);
            if (gpuBackend is not null) await gpuBackend.StopAsync().ConfigureAwait(false);
            if (router.SealSegment() is { } sealedDisplay)
            {
                sealedDisplay.NativeWidth = display.NativeBounds.Width;
                sealedDisplay.NativeHeight = display.NativeBounds.Height;
                sealedDisplay.ResolutionMode = display.ResolutionMode;
                sealedDisplay.ResolutionThrottled = display.IsResolutionThrottled;
                sealedDisplay.DisplayRole = display.Role.ToString().ToLowerInvariant();
                manifest.Displays.Add(sealedDisplay);
            }
            if (router.LastFinalizeError is { } finalizeError) finalizeErrors.Add(finalizeError.Message);
            cpu?.Dispose();
            gpuBackend?.Dispose();
        }
        _displays.Clear();
        if (_input is not null && _policy is not null && manifest.Displays.Count > 0)
            manifest.SessionFacts = new SegmentSessionFacts
            {
                Input = _input.SealSegment(reason),
                // Remote tools are not recorded.
                Session = new SegmentSessionEnvironment
                {
                    Remote = RemoteSessionProbe.LogValue == "true", ConnectState = _connectState.ToString().ToLowerInvariant(),
                },
                Displays = _policy.Displays.Select(d => DxgiDisplayResolver.DisplayFactFor(d.Screen)).ToList(),
            };
        if (audioSeal is not null && audioSeal.Wait(TimeSpan.FromSeconds(PipelineStallPolicy.AudioSealBudgetSeconds)) && audioSeal.Facts is { } audio)
        {
            manifest.Audio = JsonSerializer.SerializeToElement(audio, SnakeCase).Deserialize<SegmentAudioFacts>();
            if (audioSeal.PublishedPath is { } audioPath && File.Exists(audioPath))
                (manifest.AudioFile, manifest.AudioBytes) = (Path.GetFileName(audioPath), new FileInfo(audioPath).Length);
        }
        manifest.ClaimedDurationMs = manifest.Displays.Select(SegmentSet.GetEncodedDurationMs).Max() ?? null;
        if (_policy is not null)
        {
            (manifest.TopologyMode, manifest.TopologyEpoch, manifest.TopologySignature) = (_policy.Mode.ToString().ToLowerInvariant(), _policy.TopologyEpoch, _policy.TopologySignature);
            (manifest.PhysicalDisplayCount, manifest.LogicalRecordedDisplayCount) = (_policy.PhysicalDisplayCount, _policy.LogicalDisplayCount);
            (manifest.AdaptiveProfile, manifest.AdaptiveProfileIndex) = (_policy.Profile.Name, _policy.Profile.Index);
        }

        var store = new SegmentManifestStore(dir, manifest.SegmentIndex);
        if (manifest.Displays.Count == 0 || manifest.Displays.Any(d => d.EncodedFrameCount <= 0))
        {
            SegmentFate.Quarantine(dir, manifest.SegmentIndex, manifest, QuarantineReason.ZeroFrames, FateOrigin.Seal, error ?? reason);
        }
        else
        {
            var stale = manifest.Displays.FirstOrDefault(d => d.CaptureSurfaceStale);
            if (finalizeErrors.Count > 0) SegmentManifestStore.SaveSuspect(dir, manifest.SegmentIndex, manifest, "finalize: " + finalizeErrors[0]);
            else if (stale is not null) SegmentManifestStore.SaveCaptureFreshnessSuspect(dir, manifest.SegmentIndex, manifest);
            else
            {
                manifest.State = SegmentManifestState.Complete;
                store.Save(manifest);
            }
            using (Telemetry.Scope(manifest.SessionId, manifest.SegmentIndex)) SegmentFate.EmitSealed(manifest, FateOrigin.Seal);
            UploadSessionMetadataWriter.Write(dir, manifest);
            Uploads?.Trigger();
        }
        _storage.ClearSessionActive(dir);
        IxvetoLog.Recording($"segment ended session={manifest.SessionId} seg={manifest.SegmentIndex} reason={reason} state={manifest.State}");
        _segmentIndex++;
    }

    /// <summary>Seals the segment at the clip length and opens the next in the same session.</summary>
    private void ArmRotation()
    {
        var timer = _segmentTimer = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _ = Task.Run(async () =>
        {
            try
            {
                await _delay(TimeSpan.FromSeconds(AppConfig.ClipDurationSeconds), timer.Token).ConfigureAwait(false);
                await RunAsync(() => timer.IsCancellationRequested ? Task.CompletedTask : NextSegmentAsync("rotation")).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>Ends the open segment for the reason given and opens the next in the same session.</summary>
    private async Task NextSegmentAsync(string reason)
    {
        if (_segment is null) return;
        await EndSegmentAsync(reason, null).ConfigureAwait(false);
        // A gate that closed during the segment (an install waiting for its boundary) ends the session here.
        if (Refusal() is { } refusal) await StopCoreAsync(refusal.Reason).ConfigureAwait(false);
        else await StartAsync(reason).ConfigureAwait(false);
    }

    /// <summary>
    /// A display was added, removed or resized: the screen map is rebuilt, and the open segment ends with
    /// topology_change for the next, which opens with the new layout.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        MonitorTable.Invalidate();
        _ = RunAsync(() => NextSegmentAsync("topology_change"));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void StopFollowingDisplays() => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;

    /// <summary>Every DiskCheckIntervalSeconds: recording ends when the free space falls below what its displays need.</summary>
    private async Task DiskWatchAsync()
    {
        try
        {
            while (!_life.IsCancellationRequested)
            {
                await _delay(TimeSpan.FromSeconds(AppConfig.DiskCheckIntervalSeconds), _life.Token).ConfigureAwait(false);
                if (_segment is not null && DiskLow(_displays.Count).Low) await StopAsync("low_disk").ConfigureAwait(false);
                else if (State == SessionState.LowDisk) await EvaluateAsync("disk").ConfigureAwait(false);
                Changed?.Invoke(); // the free space the window shows
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>The update's install moment: recording ends now, or when the open segment ends when not immediate.</summary>
    public async Task<bool> EndForInstallAsync(bool immediate, CancellationToken ct)
    {
        _installHold = true;
        var segment = _segmentIndex;
        try
        {
            while (!immediate && _segment is not null && _segmentIndex == segment)
                await _delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        await StopAsync("force_update").ConfigureAwait(false);
        return true;
    }

    public void ResumeAfterAbortedInstall()
    {
        _installHold = false;
        _ = EvaluateAsync("install_aborted");
    }

    private void SetState(SessionState state, string? reason)
    {
        if (State == state && Reason == reason) return;
        (State, Reason) = (state, reason);
        Changed?.Invoke();
    }

    /// <summary>Runs one controller step at a time.</summary>
    private async Task RunAsync(Func<Task> step)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await step().ConfigureAwait(false); }
        catch (Exception ex) { IxvetoLog.Recording("recording step failed: " + IxvetoLog.ExceptionSummary(ex)); }
        finally { _gate.Release(); }
    }

    public void Dispose()
    {
        RecordingPause.Changed -= OnRecordingPauseChanged;
        DesktopSyncClient.MaskingApplied -= OnMaskingApplied;
        StopAsync("app_quit").Wait(TimeSpan.FromSeconds(PipelineStallPolicy.FinalizeTimeoutSeconds + PipelineStallPolicy.AudioSealBudgetSeconds));
        _life.Cancel();
        _linger?.Cancel();
        _retryWait?.Cancel();
        _tracker?.Dispose();
        _camera?.Dispose();
        Contention.Dispose();
        if (_availability is not null) StopFollowingDisplays();
        _availability?.Dispose();
        _input?.Dispose();
        Privacy.Dispose();
    }
}
