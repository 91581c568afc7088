using ClientTelemetry;
using TorvoTec.Update;

namespace TorvoTec.Diagnostics;

/// <summary>
/// Reports how the previous run ended, read from its run-state record before this run overwrites it:
/// a recorded fatal exception or a crash dump of the app is a crash; a run that neither shut down
/// cleanly nor recorded a cause is an unclean exit. The update routine learns the prior version and
/// exit reason either way.
/// </summary>
internal static class PostCrashReporter
{
    private const int BreadcrumbBudgetChars = 8192;

    /// <param name="thisRunStartedAt">When this run began (the process start when not given): the prior
    /// run's breadcrumbs end there, so a restart soon after it adds none of this run's own lines.</param>
    public static void ReportPreviousCrashIfAny(DateTimeOffset? thisRunStartedAt = null)
    {
        try
        {
            var prior = IxvetoRunStateTracker.ReadPrevious();
            if (prior is null) return;
            AppUpdates.ReportPreviousRun(prior.AppVersion, prior.ExitReason);
            if (prior.CleanShutdown == true) return;

            var uptimeS = Math.Max(0, (long)(prior.LastSeenAt - prior.StartedAt).TotalSeconds);
            var until = prior.LastSeenAt.AddMinutes(1);
            var thisRun = thisRunStartedAt ?? IxvetoLog.ProcessStartedAt;
            var breadcrumbs = IxvetoLog.ReadTail(prior.StartedAt, thisRun < until ? thisRun : until, BreadcrumbBudgetChars);
            // A UI Automation call still in flight when the process ended names the app it was reading.
            var uia = UiaBreadcrumb.TryReadInFlight();
            var dump = AppDumpSince(prior.StartedAt, prior.ProcessId);
            if (prior.LastExceptionType is not null || dump is not null)
            {
                Telemetry.Emit(Ev.AppCrashed(
                    prior.LastExceptionType is not null ? CrashKind.UnhandledException : CrashKind.WerDump,
                    exceptionType: prior.LastExceptionType,
                    faultModule: uia?.TargetExe,
                    priorRunId: prior.RunId,
                    milestone: prior.Milestone,
                    uptimeS: uptimeS,
                    breadcrumbs: breadcrumbs,
                    stack: prior.LastExceptionDetail));
                IxvetoLog.Crash($"previous run crashed run_id={prior.RunId} exception={prior.LastExceptionType ?? "-"} dump={dump ?? "-"} milestone={prior.Milestone ?? "-"}");
            }
            else
            {
                Telemetry.Emit(Ev.AppUncleanExit(priorRunId: prior.RunId, milestone: prior.Milestone, uptimeS: uptimeS, breadcrumbs: breadcrumbs));
                IxvetoLog.Crash($"previous run ended uncleanly run_id={prior.RunId} milestone={prior.Milestone ?? "-"} uia={uia?.Op ?? "-"}");
            }
        }
        catch (Exception ex)
        {
            IxvetoLog.LocalOnly("crash", "previous-run report failed: " + IxvetoLog.ExceptionSummary(ex));
        }
    }

    /// <summary>The newest crash dump written during the prior run that is not a UI Automation helper's.</summary>
    private static string? AppDumpSince(DateTimeOffset startedAt, int priorPid)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppConfig.LocalDataFolderName, "dumps");
        if (!Directory.Exists(dir)) return null;
        var helpers = UiaProbeRegistry.Read();
        return new DirectoryInfo(dir).GetFiles("*.dmp")
            .Where(f => f.LastWriteTimeUtc >= startedAt.UtcDateTime)
            .Where(f => !UiaProbeRegistry.IsHelperRecord(helpers, UiaProbeRegistry.ParseDumpPid(f.Name), f.LastWriteTimeUtc, priorPid))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault()?.Name;
    }
}
