using System.Windows;
using DesktopUpdates;
using DeviceIdentity;
using TorvoTec.Auth;
using TorvoTec.CoreBridge;
using TorvoTec.Dashboard;
using TorvoTec.Diagnostics;
using TorvoTec.Settings;
using TorvoTec.Storage;
using TorvoTec.Sync;
using TorvoTec.Ui;
using TorvoTec.Update;
using TorvoTec.Upload;

namespace TorvoTec;

/// <summary>
/// The program: started by <see cref="Program"/>, it forwards a browser callback or a second launch
/// to the running instance, then brings up the device identity, settings, updates, recovery of an
/// interrupted recording, the auth session, the command pipe, the upload service, the desktop sync and
/// the tray, and shows the settings window unless launched in the background.
/// </summary>
public partial class App : Application
{
    private readonly StorageManager _storage = new();
    private UpdateService? _updates;
    private AppUpdateHost? _updateHost;
    private AppCommandServer? _commands;
    private UploadService? _uploads;
    private DesktopSyncClient? _sync;
    private CancellationTokenSource? _signedIn;
    private TrayIcon? _tray;
    private SettingsWindow? _window;
    private StartupRegistrationStatus? _startupRegistration;
    private bool _quitting;

    internal UpdateService? Updates => _updates;
    internal UploadService? Uploads => _uploads;
    internal DesktopSyncClient? Sync => _sync;
    internal DashboardApiClient Dashboard { get; private set; } = null!;
    /// <summary>The signed-in user's communications, which the window shows.</summary>
    internal CommunicationsSession Communications { get; private set; } = null!;
    internal GuardNoticePresenter GuardNotices { get; private set; } = null!;

    /// <summary>Something the window or tray shows has changed.</summary>
    internal event Action? StateChanged;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CrashDiagnostics.InstallDispatcherHandler(this);
        var args = e.Args;
        if (args.Contains("--auth-callback"))
        {
            // This process holds no mutex: it only hands the browser's redirect to the running instance.
            var url = args.SkipWhile(a => a != "--auth-callback").Skip(1).FirstOrDefault();
            if (url is not null && OAuthCallbackServer.IsAuthCallbackUrl(url)) OAuthCallbackServer.ForwardCallbackToRunningInstance(url);
            Shutdown();
            return;
        }
        if (!Program.SingleInstanceMutexCreatedNew)
        {
            AppCommandServer.SendCommandToRunningInstance(AppCommandServer.ShowSettingsCommand);
            Shutdown();
            return;
        }

        DeviceIdentityRuntime.Configure(AppConfig.DeviceIdentity, (message, member, file, line) => IxvetoLog.Auth(message, member, file, line));
        DeviceKey.WarmUp();
        TpmEndorsement.WarmUp();
        UserSettings.Load();

        _updateHost = new AppUpdateHost(EnterBelowFloorAsync, ExitBelowFloor, EndRecordingForInstallAsync, ResumeRecordingAfterAbortedInstall,
            budget => _uploads?.DrainAsync(budget) ?? Task.CompletedTask,
            () => Dispatcher.Invoke(() => _window?.IsActive == true),
            StopHelperProcessesForInstall,
            () => Dispatcher.Invoke(() => _window?.Close()));
        _updates = AppUpdates.Create(_updateHost);
        _updates.Changed += OnStateChanged;
        // A staged version installs now: the updater takes over this process.
        if (_updates.InstallStagedAtLaunch(args.Contains("--background"))) return;

        InterruptedSessionRecovery.Recover(_storage);
        _startupRegistration = StartupManager.SyncRegistration();
        RecordingPause.Initialize(() => AuthManager.Instance.Session?.UserId);
        RecordingPause.Changed += OnStateChanged;
        Dashboard = new DashboardApiClient(AuthManager.Instance);
        Communications = new CommunicationsSession(() => AuthManager.Instance.Session?.UserId,
            (revision, ct) => Dashboard.GetCommunicationsAsync(revision, ct));
        GuardNotices = new GuardNoticePresenter((id, revision, ct) => Dashboard.PresentGuardNoticeAsync(id, revision, ct));
        AuthManager.Instance.StateChanged += OnAuthStateChanged;
        AuthManager.Instance.StartCallbackServer(AppConfig.EnableCustomSchemeFallback && OAuthCallbackServer.RegisterUrlScheme());
        _commands = new AppCommandServer(command => Dispatcher.BeginInvoke(() => OnCommand(command)));
        _commands.Start();

        _uploads = new UploadService(_storage, ct => AuthManager.Instance.GetValidTokenAsync(ct),
            (rejected, ct) => AuthManager.Instance.TokenAfterRejectionAsync(rejected, ct),
            () => AuthManager.Instance.Session?.UserId, () => AuthManager.Instance.DeviceId, ActiveSegment,
            () => AuthManager.Instance.IsSignedIn);
        _uploads.ProgressChanged += _ => OnStateChanged();
        StartServices();

        _ = AuthManager.Instance.RestoreSessionAsync();
        _updates.Start();
        HardwareDiagnostics.LogSnapshotInBackground();
        ProcessMemoryDiagnostics.Start();
        _ = WebView2Health.CheckAndAutoRepairInBackgroundAsync();

        _tray = new TrayIcon(this);
        // A login launch starts without a window.
        if (!args.Contains("--background")) ShowSettings();
    }

    private void OnAuthStateChanged(object? sender, AuthStateChangedEventArgs e)
    {
        IxvetoTelemetry.OnAuthStateChanged(e.State);
        RecordingPause.OnAccountChanged();
        if (e.State == AuthState.SignedIn)
        {
            _ = ConsentRecorder.Instance.FlushAsync();
            Communications.SynchronizeOwner();
            StartSignedInWork();
        }
        else
        {
            Communications.Reset();
            StopSignedInWork();
        }
        OnAuthChanged(e.State);
        OnStateChanged();
    }

    /// <summary>While signed in: the desktop sync loop and the upload service, each taking the session's token.</summary>
    private void StartSignedInWork()
    {
        if (_signedIn is not null) return;
        _signedIn = new CancellationTokenSource();
        _sync = new DesktopSyncClient(ct => AuthManager.Instance.GetValidTokenAsync(ct), () => AuthManager.Instance.Session?.UserId,
            () => AuthManager.Instance.DeviceId, new DesktopConfigCache(null), AuthManager.Instance.ReregisterDeviceAsync);
        _sync.Synced += _ => OnStateChanged();
        var ct = _signedIn.Token;
        _ = Task.Run(async () =>
        {
            try { await _sync.RunAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        });
        _uploads?.Start();
    }

    private void StopSignedInWork()
    {
        _signedIn?.Cancel();
        _signedIn = null;
        _sync = null;
        _uploads?.Stop();
    }

    private void OnCommand(string command)
    {
        if (command == AppCommandServer.ShowSettingsCommand) ShowSettings();
        else if (command == AppCommandServer.QuitCommand) Quit(fromTray: false);
    }

    internal void ShowSettings()
    {
        if (_quitting) return;
        if (_window is null)
        {
            _window = new SettingsWindow(this);
            _window.Closed += (_, _) => _window = null;
        }
        _window.Show();
        _window.Activate();
    }

    internal void SignIn() => _ = Task.Run(async () =>
    {
        try
        {
            await AuthManager.Instance.BeginSignInAsync(url => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            IxvetoLog.Auth("sign-in failed: " + IxvetoLog.ExceptionSummary(ex));
        }
        OnStateChanged();
    });

    internal void SignOut() => _ = AuthManager.Instance.SignOutAsync();

    /// <summary>The signed-in user accepted the onboarding documents.</summary>
    internal void CompleteOnboarding()
    {
        if (AuthManager.Instance.Session?.UserId is not { } userId) return;
        _startupRegistration = ConsentRecorder.Instance.CompleteOnboarding(userId);
        _ = _recording?.EvaluateAsync("onboarding"); // the contention monitor is armed by the settings
        OnStateChanged();
    }

    internal void SetLaunchAtStartup(bool enabled)
    {
        UserSettings.Current.LaunchAtStartup = enabled;
        UserSettings.Save();
        _startupRegistration = StartupManager.SyncRegistration();
        OnStateChanged();
    }

    internal CoreBridgeSettingsState SettingsState() => new()
    {
        LaunchAtStartup = UserSettings.Current.LaunchAtStartup,
        LaunchAtStartupRegistered = _startupRegistration?.IsRegistered ?? false,
        LaunchAtStartupError = _startupRegistration?.Error ?? "",
        OnboardingCompleted = UserSettings.Current.OnboardingCompleted,
        Theme = UserSettings.Current.Theme,
    };

    /// <summary>
    /// Ends the program: recording stops, the command pipe and diagnostics close, uploads and helpers
    /// stop, a staged update installs when the tray's Quit asked for it, and telemetry is flushed.
    /// </summary>
    internal void Quit(bool fromTray)
    {
        if (_quitting) return;
        _quitting = true;
        if (_updateHost is not null) _updateHost.IsShuttingDown = true;
        StopRecordingForExit();
        _commands?.Dispose();
        ProcessMemoryDiagnostics.Stop();
        StopSignedInWork();
        StopHelperProcessesForInstall("app_quit");
        _window?.Close();
        Communications?.Dispose();
        _tray?.Dispose();
        if (fromTray) _updates?.InstallStagedOnQuit();
        else _updates?.Shutdown();
        ClientTelemetry.Telemetry.FlushToDisk();
        Shutdown();
    }

    /// <summary>Windows is logging off or shutting down: the same exit as the tray's Quit.</summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        Quit(fromTray: true);
    }

    internal void OnStateChanged() => StateChanged?.Invoke();
}
