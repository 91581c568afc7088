using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace TorvoTec.Diagnostics;

internal sealed record WebView2HealthProbe(
    string? LoaderVersion,
    string? RegisteredVersion,
    string? RegisteredLocation,
    bool BrowserExecutableExists,
    string? FolderOverride)
{
    /// <summary>
    /// Healthy needs a loader-visible version. The on-disk executable check only counts when both
    /// registry version and location are known; a missing registration is not held against the
    /// runtime, since the loader already proved it works.
    /// </summary>
    public bool IsHealthy =>
        !string.IsNullOrEmpty(LoaderVersion)
        && (RegisteredVersion is null || RegisteredLocation is null || BrowserExecutableExists);
}

internal static class WebView2Health
{
    private sealed record RepairMarker(DateTimeOffset AttemptedAt, string? RegisteredVersion);

    private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    private const string RuntimeClientsKey = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    private const string RuntimeClientsKeyUser = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    /// <summary>per-user marker file that debounces automatic repair attempts</summary>
    private static readonly string MarkerPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppConfig.LocalDataFolderName, "diagnostics", "webview2-repair.json");

    /// <summary>at most one auto bootstrapper run per process (no retry loops)</summary>
    private static int _autoRepairStarted;
    private static int _userRepairStarted;

    /// <summary>
    /// Cheap synchronous read of the WebView2 runtime state: loader-visible version (proves the
    /// runtime works), registry-registered version + install location, whether the browser
    /// executable is actually on disk there, and any machine-wide browser-folder override.
    /// Never throws.
    /// </summary>
    public static WebView2HealthProbe Probe()
    {
        string? Loader = null;
        try
        {
            Loader = CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch (Exception)
        {
            // Loader absent or broken.
        }

        string? Registered = null;
        string? Location = null;
        try
        {
            using var Hklm = Registry.LocalMachine.OpenSubKey(RuntimeClientsKey);
            // HKCU is consulted only when the machine-wide key is absent; a machine key with no
            // values hides a per-user registration.
            using var Hkcu = Hklm is null ? Registry.CurrentUser.OpenSubKey(RuntimeClientsKeyUser) : null;
            var Client = Hklm ?? Hkcu;
            Registered = Client?.GetValue("pv") as string;
            // Prefers "location" and falls back to "InstallLocation" when the first is missing or
            // not a string.
            Location = Client?.GetValue("location") as string ?? Client?.GetValue("InstallLocation") as string;
        }
        catch (Exception)
        {
        }

        var ExePresent = false;
        try
        {
            if (!string.IsNullOrEmpty(Registered) && !string.IsNullOrEmpty(Location))
            {
                // Accepts the executable either under a version-named subfolder of the location or
                // directly in it.
                ExePresent = File.Exists(Path.Combine(Location, Registered, "msedgewebview2.exe"))
                    || File.Exists(Path.Combine(Location, "msedgewebview2.exe"));
            }
        }
        catch (Exception)
        {
        }

        string? Override = null;
        try
        {
            // The environment variable wins over policy; the policy key is read only when the
            // variable is empty or unset.
            Override = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (string.IsNullOrEmpty(Override))
            {
                const string PolicyKey = @"Software\Policies\Microsoft\Edge\WebView2\BrowserExecutableFolder";
                using var Policy =
                    Registry.LocalMachine.OpenSubKey(PolicyKey) ?? Registry.CurrentUser.OpenSubKey(PolicyKey);
                if (Policy is not null)
                {
                    // Policy is per-exe-name, with "*" as the wildcard default.
                    var ExeName = Path.GetFileName(Environment.ProcessPath) ?? "";
                    // An entry for this process's exe name takes precedence over the "*" default.
                    // An unknown ProcessPath gives an empty name, so only "*" can match.
                    Override = Policy.GetValue(ExeName) as string ?? Policy.GetValue("*") as string;
                }
            }
        }
        catch (Exception)
        {
        }

        return new WebView2HealthProbe(
            NullIfEmpty(Loader),
            NullIfEmpty(Registered),
            NullIfEmpty(Location),
            ExePresent,
            NullIfEmpty(Override));
    }

    public static string Describe(WebView2HealthProbe Probe) =>
        $"loader_version={Probe.LoaderVersion ?? "none"} " +
        $"registered_version={Probe.RegisteredVersion ?? "none"} " +
        $"location={Probe.RegisteredLocation ?? "-"} " +
        $"exe_present={Probe.BrowserExecutableExists} " +
        $"override={Probe.FolderOverride ?? "-"}";

    /// <summary>
    /// HRESULTs arrive as signed 32-bit values, hence the negative literals. Any code not listed,
    /// including ordinary exceptions with a generic HResult, maps to Unknown.
    /// </summary>
    public static WebView2FailureClass Classify(Exception Ex) =>
        Ex is WebView2RuntimeNotFoundException
            ? WebView2FailureClass.RuntimeMissing
            : Ex.HResult switch
            {
                -2147467259 or -2147024894 => WebView2FailureClass.RuntimeBroken, // E_FAIL / 0x80070002 file-not-found
                -2147024891 or -2147024816 or -2147024784 or -2147019873 => WebView2FailureClass.UserDataFolder, // E_ACCESSDENIED / ERROR_FILE_EXISTS / ERROR_DISK_FULL / ERROR_INVALID_STATE
                -2147023282 => WebView2FailureClass.RuntimeBroken, // ERROR_PRODUCT_UNINSTALLED
                _ => WebView2FailureClass.Unknown
            };

    /// <summary>
    /// Automatic startup/idle repair: at most one attempt per process, marker-debounced (no retry
    /// while the runtime version is unchanged), and never elevates by itself — an elevation prompt
    /// needs a user gesture.
    /// Returns true when the runtime is healthy after the repair.
    /// </summary>
    public static Task<bool> TryAutoRepairAsync()
    {
        // Exchange flips the flag before any check, so even a run that AutoRepairAllowed rejects
        // uses up this process's single automatic attempt.
        if (Interlocked.Exchange(ref _autoRepairStarted, 1) != 0)
        {
            IxvetoLog.LocalOnly("app", "WebView2 auto-repair skipped: already attempted this run");
            return Task.FromResult(false);
        }

        var Probe = WebView2Health.Probe();
        if (!AutoRepairAllowed(Probe))
        {
            return Task.FromResult(false);
        }

        return RepairCoreAsync(Probe, elevate: false, kind: "auto");
    }

    /// <summary>
    /// One-click Repair from the dashboard Help section: may trigger a UAC prompt (the trusted
    /// user gesture), at most one bootstrapper run per process (no retry loops), and proceeds
    /// even when the loader itself fails (putting a missing runtime back is the whole point).
    /// </summary>
    public static Task<bool> TryUserRepairAsync()
    {
        // Kept separate from the automatic flag, so a user repair still runs after an automatic
        // one in the same process, but only once.
        if (Interlocked.Exchange(ref _userRepairStarted, 1) != 0)
        {
            IxvetoLog.LocalOnly("app", "WebView2 user repair skipped: already attempted this run");
            return Task.FromResult(false);
        }

        var Probe = WebView2Health.Probe();
        // Elevation is requested only when the loader still works; with no loader the bootstrapper
        // runs unelevated, which keeps the install on the path reachable without a UAC prompt.
        return RepairCoreAsync(Probe, elevate: Probe.LoaderVersion is not null, kind: "user");
    }

    private static async Task<bool> RepairCoreAsync(WebView2HealthProbe Probe, bool elevate, string kind)
    {
        IxvetoLog.App($"WebView2 repair starting kind={kind} elevated={elevate} ({WebView2Health.Describe(Probe)})");
        // A fresh GUID per run keeps concurrent or leftover downloads from colliding on one path;
        // the finally block deletes it whatever the outcome.
        var SetupPath = Path.Combine(Path.GetTempPath(), $"IxvetoWebView2Setup-{Guid.NewGuid():N}.exe");

        // One deadline bounds the whole repair: download, bootstrapper exit and the health polling
        // below.
        using var Deadline = new CancellationTokenSource(TimeSpan.FromMinutes(8));
        try
        {
            byte[] DownloadedHash;
            using (var Http = new HttpClient())
            {
                await using var Download = await Http.GetStreamAsync(BootstrapperUrl, Deadline.Token).ConfigureAwait(false);
                await using var File = System.IO.File.Create(SetupPath);
                await Download.CopyToAsync(File, Deadline.Token).ConfigureAwait(false);
                File.Position = 0;
                DownloadedHash = SHA256.HashData(File);
            }

            // Held open until the bootstrapper has exited so the file cannot be rewritten or
            // replaced, and checked against the bytes that were downloaded.
            using var SetupLock = new FileStream(SetupPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!SHA256.HashData(SetupLock).AsSpan().SequenceEqual(DownloadedHash))
            {
                throw new InvalidDataException("downloaded bootstrapper changed on disk before launch");
            }

            // Marker is written after the download succeeds but before the installer runs, so a
            // crash or hang during install still debounces the next automatic attempt. A failed
            // download writes no marker and leaves the next run free to retry.
            WriteMarker(new RepairMarker(DateTimeOffset.UtcNow, Probe.RegisteredVersion));

            // UseShellExecute is required for the "runas" verb to raise a UAC prompt.
            var Start = new ProcessStartInfo(SetupPath, "/silent /install") { UseShellExecute = true };
            if (elevate)
            {
                Start.Verb = "runas";
            }

            using var Process = System.Diagnostics.Process.Start(Start);
            if (Process is null)
            {
                IxvetoLog.App("WebView2 repair failed: bootstrapper process did not start");
                ClientTelemetry.Telemetry.Emit(ClientTelemetry.Ev.WebviewRepair(
                    kind, ClientTelemetry.RepairOutcome.Failed, null, "bootstrapper process did not start"));
                return false;
            }
            await Process.WaitForExitAsync(Deadline.Token).ConfigureAwait(false);

            // Ixveto's bootstrapper uses the default install mode. Some edgeupdate versions report
            // ERROR_PRODUCT_UNINSTALLED (0x8007064E) from this path while still registering an
            // operational user-scope runtime whose browser executable is present. Trust only a
            // fresh health probe below, not the bootstrapper's reporting quirk alone.
            var BootstrapperNote = Process.ExitCode == 0 ? null : $"bootstrapper exit_code=0x{Process.ExitCode:X8}";
            if (BootstrapperNote is not null)
            {
                IxvetoLog.App($"WebView2 repair {BootstrapperNote}");
            }

            // Polls a fresh probe every 3 seconds until healthy or until the shared 8-minute
            // deadline, which also covers the download and the bootstrapper wait. Task.Delay with
            // the deadline token throws OperationCanceledException, so a timeout inside this loop
            // ends in the "timed out" branch, not the unhealthy-after-wait log below.
            while (!Deadline.IsCancellationRequested)
            {
                var After = WebView2Health.Probe();
                if (After is not null && After.IsHealthy)
                {
                    IxvetoLog.App($"WebView2 repair succeeded kind={kind} runtime_version={After.LoaderVersion}");
                    ClientTelemetry.Telemetry.Emit(ClientTelemetry.Ev.WebviewRepair(
                        kind, ClientTelemetry.RepairOutcome.Succeeded, After.LoaderVersion, BootstrapperNote));
                    return true;
                }

                // Freshly written runtime registration can lag the process exit by a few seconds.
                await Task.Delay(TimeSpan.FromSeconds(3), Deadline.Token).ConfigureAwait(false);
            }
            IxvetoLog.App($"WebView2 repair failed: runtime still unhealthy after install wait ({WebView2Health.Describe(WebView2Health.Probe())})");
            ClientTelemetry.Telemetry.Emit(ClientTelemetry.Ev.WebviewRepair(
                kind, ClientTelemetry.RepairOutcome.Failed, null,
                BootstrapperNote is null
                    ? "runtime still unhealthy after install wait"
                    : $"runtime still unhealthy after install wait; {BootstrapperNote}"));
            return false;
        }
        catch (System.ComponentModel.Win32Exception Ex) when (Ex.NativeErrorCode == 1223)
        {
            IxvetoLog.App("WebView2 repair failed: elevation declined by user");
            ClientTelemetry.Telemetry.Emit(ClientTelemetry.Ev.WebviewRepair(
                kind, ClientTelemetry.RepairOutcome.Failed, null, "elevation declined"));
            return false;
        }
        catch (OperationCanceledException)
        {
            IxvetoLog.App($"WebView2 repair failed: timed out ({WebView2Health.Describe(WebView2Health.Probe())})");
            ClientTelemetry.Telemetry.Emit(ClientTelemetry.Ev.WebviewRepair(
                kind, ClientTelemetry.RepairOutcome.Failed, null, "timed out"));
            return false;
        }
        catch (Exception Ex)
        {
            IxvetoLog.App($"WebView2 repair failed: {ExceptionDescriber.Describe(Ex)}");
            ClientTelemetry.Telemetry.Emit(ClientTelemetry.Ev.WebviewRepair(
                kind, ClientTelemetry.RepairOutcome.Failed, null, ExceptionDescriber.Describe(Ex)));
            return false;
        }
        finally
        {
            try
            {
                System.IO.File.Delete(SetupPath);
            }
            catch (Exception)
            {
                // Temp file cleanup failure is non-fatal.
            }
        }
    }

    /// <summary>Delayed background health check: auto-repair only when the runtime loader reports no version.</summary>
    public static async Task CheckAndAutoRepairInBackgroundAsync()
    {
        try
        {
            // Waits 45 seconds so the check runs after startup has settled.
            await Task.Delay(TimeSpan.FromSeconds(45)).ConfigureAwait(false);
            var Probe = WebView2Health.Probe();
            if (Probe.IsHealthy)
            {
                return;
            }
            IxvetoLog.App($"WebView2 runtime unhealthy at startup; dashboard and staged updates may be blocked until repaired ({WebView2Health.Describe(Probe)})");
            // An unhealthy probe that still has a loader version, meaning only a missing
            // executable, is logged but not repaired automatically.
            if (Probe.LoaderVersion is null)
            {
                await TryAutoRepairAsync().ConfigureAwait(false);
            }
        }
        catch (Exception Ex)
        {
            IxvetoLog.LocalOnly("app", $"WebView2 startup health check error: {Ex.Message}");
        }
    }

    /// <summary>
    /// Any read or parse failure of the marker allows the attempt; only a valid, recent,
    /// same-version marker blocks it.
    /// </summary>
    private static bool AutoRepairAllowed(WebView2HealthProbe Probe)
    {
        try
        {
            if (System.IO.File.Exists(MarkerPath))
            {
                var Marker = JsonSerializer.Deserialize<RepairMarker>(System.IO.File.ReadAllText(MarkerPath));
                // Skips only when the last attempt was under 24 hours ago and the registered
                // version is unchanged. Both versions being null counts as unchanged, so a machine
                // with no registration at all is retried once a day at most.
                if (Marker is not null
                    && DateTimeOffset.UtcNow - Marker.AttemptedAt < TimeSpan.FromHours(24)
                    && Marker.RegisteredVersion == Probe.RegisteredVersion)
                {
                    IxvetoLog.LocalOnly("app", "WebView2 auto-repair skipped: attempted within 24h for same runtime version");
                    return false;
                }
            }
        }
        catch (Exception)
        {
            // Corrupt marker is non-fatal; proceed with the attempt.
        }
        return true;
    }

    private static void WriteMarker(RepairMarker Marker)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            // Atomic publish so a concurrent reader can never observe a partial marker.
            var TempPath = $"{MarkerPath}.{Guid.NewGuid():N}.tmp";
            System.IO.File.WriteAllText(TempPath, JsonSerializer.Serialize(Marker));
            // Replaces the marker in one move, overwriting the previous one.
            System.IO.File.Move(TempPath, MarkerPath, overwrite: true);
        }
        catch (Exception)
        {
            // Marker is a loop guard, never load-bearing.
        }
    }

    /// <summary>
    /// Whitespace-only values are also turned into null, so Describe prints "none" or "-" for them.
    /// </summary>
    private static string? NullIfEmpty(string? Value) =>
        string.IsNullOrWhiteSpace(Value) ? null : Value;
}
