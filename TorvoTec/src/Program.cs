/*
 * Serves as the process entry point, choosing between a UI Automation probe run and the full
 * recorder. The recorder path installs crash handling, wires system audio logging and counters,
 * seeds policies from a cached desktop config, and starts telemetry with sending off before
 * Velopack runs. A named mutex then decides the primary instance. Only the primary instance
 * enables sending, reports an earlier crash and tracks run state. Every launch still builds and
 * runs the WPF App, and any exception is recorded as fatal, flushed and rethrown.
 */
using System.Windows;
using TorvoTec.Capture;
using TorvoTec.Diagnostics;
using TorvoTec.Input.Uia;
using TorvoTec.RecorderCore;
using TorvoTec.Settings;
using TorvoTec.Sync;
using TorvoTec.Upload;
using NuGet.Versioning;
using SystemAudio;
using Velopack;

namespace TorvoTec;

internal class Program
{
    /// <summary>
    /// Stays null on `--auth-callback` launches, because the mutex is never created there.
    /// </summary>
    internal static Mutex? SingleInstanceMutex { get; private set; }
    internal static bool SingleInstanceMutexCreatedNew { get; private set; }

    [STAThread]
    private static void Main(string[] args)
    {
        // Probe launches return before crash handlers, telemetry and the mutex are set up. Run
        // state is suppressed so a probe is not tracked as a recorder run.
        if (UiaProbeWorker.IsProbeLaunch(args))
        {
            IxvetoRunStateTracker.Suppress();
            UiaProbeWorker.Run(args);
            return;
        }

        RunRecorder(args);
    }

    private static void RunRecorder(string[] args)
    {
        // Installed first so that failures in any later setup step are still captured.
        CrashDiagnostics.InstallProcessHandlers();
        CrashDiagnostics.ConfigureWerLocalDumps();

        try
        {
            SystemAudioRuntime.Configure(
                AppConfig.SystemAudio,
                (message, member, file, line) => IxvetoLog.Capture(message, member, file, line),
                (message, member, file, line) => IxvetoLog.LocalOnly("capture", message, member, file, line),
                () => RecorderCore.Encode.LeakedWriterCounter.Increment(),
                () => ClientTelemetry.Count.SystemAudioLatched(1));

            // Seed telemetry's config from disk before VelopackApp runs startup hooks.
            SeedDesktopConfigFromCache();
            IxvetoTelemetry.Start(sendEnabled: false);

            // With auto-apply off, pending updates are not applied at startup. Uninstall first
            // removes the startup registration.
            VelopackApp.Build()
                .SetAutoApplyOnStartup(false)
                .OnBeforeUninstallFastCallback(_ => StartupManager.RemoveRegistration())
                .Run();

            // `--auth-callback` is the browser-redirect path. It must NOT claim
            // the mutex; otherwise every sign-in attempt would be swallowed by
            // the existing process.
            bool isAuthCallback = args.Contains("--auth-callback");

            if (!isAuthCallback)
            {
                // If another process already holds this name, createdNew is false and this call
                // gains no ownership.
                SingleInstanceMutex = new Mutex(initiallyOwned: true, AppConfig.MutexName, out bool createdNew);
                SingleInstanceMutexCreatedNew = createdNew;
            }

            // Secondary instances still run the App but suppress run-state tracking.
            if (!isAuthCallback && SingleInstanceMutexCreatedNew)
            {
                ClientTelemetry.Telemetry.SetSendEnabled(true);
                PostCrashReporter.ReportPreviousCrashIfAny();
                IxvetoRunStateTracker.MarkStarted(args);
                IxvetoRunStateTracker.StartHeartbeat();
            }
            else
                IxvetoRunStateTracker.Suppress();

            IxvetoLog.App("Program Main begin");

            var app = new App();
            IxvetoRunStateTracker.MarkMilestone("app_constructed");
            app.InitializeComponent();
            IxvetoRunStateTracker.MarkMilestone("wpf_initialized");
            app.Run();
            // Reached only when app.Run returns without throwing.
            IxvetoRunStateTracker.MarkCleanShutdown("app_run_returned");
        }
        catch (Exception ex)
        {
            IxvetoRunStateTracker.MarkFatal("program_main_exception", ex);
            IxvetoLog.Crash($"FATAL Main: {ex}");
            // Flushed before the rethrow so buffered telemetry reaches disk before the process
            // ends.
            ClientTelemetry.Telemetry.FlushToDisk();
            throw;
        }
    }

    /// <summary>
    /// Pre-seed the desktop config from a previously cached payload.
    ///
    /// Safe to fail silently.
    /// </summary>
    private static void SeedDesktopConfigFromCache()
    {
        try
        {
            // A null result means no cache exists, so every policy keeps its default. Any throw
            // here is swallowed by the empty catch.
            var cached = new DesktopConfigCache(null).Load();
            if (cached is null) return;
            IxvetoTelemetry.ApplyConfig(cached.Config);
            VideoBitratePolicy.Apply(cached.Config.Video, cached.Config.VideoSource);
            H264WireProfilePolicy.Apply(cached.Config.FeatureFlags);
            SystemAudio.SystemAudioPolicy.Apply(cached.Config.FeatureFlags?.SystemAudio);
            RecorderCorePolicy.ApplyPolicy(cached.Config.RecorderCore, cached.Config.RecorderCoreSource);
            UploadRetentionPolicy.Apply(cached.Config.Upload);
            UploadCompletionRegion.Apply(cached.Config.Upload);
            // Missing feature flags fall back to Defaults instead of leaving Seeded null.
            DesktopFeatureFlags.Seeded = cached.Config.FeatureFlags?.Normalize() ?? DesktopFeatureFlags.Defaults;
            DesktopMaskingPolicy.Seeded = cached.Config.Masking;
            IxvetoLog.LocalOnly("telemetry", $"telemetry seeded from cached desktop config version={cached.ConfigVersion} cached_at={cached.CachedAt:O} masking_blocked_apps={cached.Config.Masking.BlockedApps.Length}");
        }
        catch { }
    }
}
