/*
 * Installs backstop handlers for exceptions that no other handler has taken, and sets up local
 * Windows Error Reporting crash dumps. Two flags, each set through Interlocked.Exchange, keep each
 * install method from subscribing more than once. Dispatcher, WinForms and unobserved-task faults
 * all go through Contained, which marks a run-state error, writes the crash log, counts the fault
 * and flushes telemetry. The AppDomain path instead marks the run state fatal and skips the
 * counter. InstallDispatcherHandler needs the WPF Application instance, so it is installed apart
 * from the process-wide handlers.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ClientTelemetry;

namespace TorvoTec.Diagnostics;

/// <summary>
/// Fail-safe local accounting and release recovery for exceptions which would
/// otherwise be terminal. Normal failures still use their precise operation
/// handlers; these are the backstops for code which no longer owns them.
/// </summary>
internal static class CrashDiagnostics
{
    /// <summary>
    /// Starts at 0; the first caller swaps in 1 and proceeds, later callers see 1 and return, so
    /// handlers are never attached twice and one fault is never logged or counted twice.
    /// </summary>
    private static int _processHandlersInstalled;
    private static int _dispatcherHandlerInstalled;

    public static void InstallProcessHandlers()
    {
        if (Interlocked.Exchange(ref _processHandlersInstalled, 1) != 0) return;

        // This event cannot stop the process from ending. Only an Exception object is marked
        // fatal, but every payload is logged, and the flush runs last so buffered telemetry
        // reaches disk first.
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
        {
            // Only a CLR exception object is a structured terminal fault.
            if (ex.ExceptionObject is Exception captured)
                IxvetoRunStateTracker.MarkFatal("appdomain_unhandled_exception", captured);
            IxvetoLog.Crash($"UNHANDLED terminating={ex.IsTerminating}: {ex.ExceptionObject}");
            Telemetry.FlushToDisk();
        };
        TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            // Flatten collapses nested AggregateExceptions. The first inner exception is recorded
            // in run state while the whole aggregate is logged; with no inner exceptions the
            // aggregate itself is recorded.
            Contained(ContainedExceptionSource.UnobservedTask, "task_unobserved_exception",
                "UNOBSERVED_TASK", ex.Exception.Flatten().InnerExceptions.FirstOrDefault() ?? ex.Exception,
                ex.Exception);
            // Marking the exception observed tells the runtime it was handled here.
            ex.SetObserved();
        };

        // CatchException sends WinForms UI-thread exceptions to ThreadException instead of letting
        // them go unhandled; this mode has to be set before any WinForms control exists, or the
        // call throws.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(
            System.Windows.Forms.UnhandledExceptionMode.CatchException);
        System.Windows.Forms.Application.ThreadException += (_, ex) => Contained(ContainedExceptionSource.Winforms,
            "winforms_thread_exception", "WINFORMS_THREAD", ex.Exception, ex.Exception);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            IxvetoRunStateTracker.MarkMilestone("process_exit");
            Telemetry.FlushToDisk();
        };
    }

    /// <summary>
    /// recorded goes to run state and full goes to the log, so a caller can pass a narrower
    /// exception for the first. The flush comes last so the count just added is written too.
    /// </summary>
    private static void Contained(ContainedExceptionSource source, string runStateSource,
        string logToken, Exception recorded, Exception full)
    {
        IxvetoRunStateTracker.MarkError(runStateSource, recorded);
        IxvetoLog.Crash($"{logToken}: {full}");
        Count.ContainedException(source, 1);
        Telemetry.FlushToDisk();
    }

    /// <summary>
    /// Writes the same three values to the machine-wide key when allowed and to the per-user key.
    /// Any failure is only logged locally, so startup goes on without dumps.
    /// </summary>
    public static void ConfigureWerLocalDumps()
    {
        // Local-only full user-mode dumps for this executable, capped at 2.
        try
        {
            string dumps = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppConfig.LocalDataFolderName, "dumps");
            // CreateDirectory does nothing if the folder already exists, so this is safe to repeat
            // on each launch.
            Directory.CreateDirectory(dumps);
            bool configured = false;
            try
            {
                using var machine = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(
                    @"Software\Microsoft\Windows\Windows Error Reporting\LocalDumps\TorvoTec.exe");
                if (machine is not null)
                {
                    machine.SetValue("DumpFolder", dumps, Microsoft.Win32.RegistryValueKind.ExpandString);
                    // The log line below reports DumpType 2 as dump_type=full; DumpCount 2 is the
                    // cap of two dumps.
                    machine.SetValue("DumpType", 2, Microsoft.Win32.RegistryValueKind.DWord);
                    machine.SetValue("DumpCount", 2, Microsoft.Win32.RegistryValueKind.DWord);
                    configured = true;
                }
            }
            catch
            {
                // Normal non-admin first launch has no machine write access.
            }
            using var user = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\Windows Error Reporting\LocalDumps\TorvoTec.exe");
            // Setup is skipped only when both keys are unavailable. If only the per-user key is
            // missing, the machine-wide values still count and are logged with hklm=true.
            if (user is null && !configured)
            {
                IxvetoLog.LocalOnly("crash", "WER LocalDumps setup skipped: registry key unavailable");
                return;
            }
            user?.SetValue("DumpFolder", dumps, Microsoft.Win32.RegistryValueKind.ExpandString);
            user?.SetValue("DumpType", 2, Microsoft.Win32.RegistryValueKind.DWord);
            user?.SetValue("DumpCount", 2, Microsoft.Win32.RegistryValueKind.DWord);
            // Only the folder's last name is logged, not the full local path.
            IxvetoLog.LocalOnly(
                "crash",
                $"WER LocalDumps configured folder={Path.GetFileName(dumps)} dump_type=full dump_count=2 hklm={configured}");
        }
        catch (Exception ex)
        {
            IxvetoLog.LocalOnly("crash", "WER LocalDumps setup failed: " + ex.Message);
        }
    }

    public static void InstallDispatcherHandler(Application app)
    {
        if (Interlocked.Exchange(ref _dispatcherHandlerInstalled, 1) != 0) return;
        // Setting Handled keeps the WPF application running after the exception has been recorded.
        app.DispatcherUnhandledException += (_, ex) =>
        {
            Contained(ContainedExceptionSource.Dispatcher, "wpf_dispatcher_exception",
                "DISPATCHER", ex.Exception, ex.Exception);
            ex.Handled = true;
        };
    }
}
