/*
 * Builds the app-lifecycle and miscellaneous client events: crashes and unclean exits, safe mode,
 * setup steps, clock jumps, config and WebView repair, DNS fallback, telemetry budget, UI command
 * forwarding, verbose diagnostics, task runs and enrollment. Each factory is static and shares no
 * state with the others. It adds its required attributes, adds each optional one only when the
 * argument is non-null, and maps enums through WireEnums.ToWire. It then hands the set to a new
 * TelemetryEvent with a constant name, kind, severity and gate, so the factories can be called in
 * any order.
 */
namespace ClientTelemetry;

public static partial class Ev
{
    public static TelemetryEvent AppCrashed(
        CrashKind crashKind,
        string? exceptionType = null,
        string? signalName = null,
        string? faultModule = null,
        string? priorRunId = null,
        string? milestone = null,
        long? uptimeS = null,
        string? breadcrumbs = null,
        ShutdownEvidence? shutdownEvidence = null,
        string? bugcheck = null,
        bool? activeSession = null,
        long? segmentIndex = null,
        string? faultOffset = null,
        string? appOffset = null,
        string? binaryUuid = null,
        string? incidentId = null,
        string? crashQueue = null,
        CrashStackSource? stackSource = null,
        long? exitSignal = null,
        string? stack = null,
        string? trail = null)
    {
        // The count of 21 equals the parameter count, one key per parameter; only crash_kind is
        // certain to be present.
        var a = new Attributes(21);
        a.Add("crash_kind", WireEnums.ToWire(crashKind));
        if (exceptionType is not null) a.AddIdentifier("exception_type", exceptionType);
        if (signalName is not null) a.AddIdentifier("signal_name", signalName);
        if (faultModule is not null) a.AddIdentifier("fault_module", faultModule);
        if (priorRunId is not null) a.AddIdentifier("prior_run_id", priorRunId);
        if (milestone is not null) a.AddIdentifier("milestone", milestone);
        if (uptimeS is { } u) a.Add("uptime_s", u);
        // Long text fields get larger limits than error messages: 8192 for breadcrumbs and 3072
        // for stack and trail, against 256 for error_message elsewhere.
        if (breadcrumbs is not null) a.AddText("breadcrumbs", breadcrumbs, 8192);
        if (shutdownEvidence is { } se) a.Add("shutdown_evidence", WireEnums.ToWire(se));
        if (bugcheck is not null) a.AddIdentifier("bugcheck", bugcheck);
        if (activeSession is { } active) a.Add("active_session", active);
        if (segmentIndex is { } s) a.Add("segment_index", s);
        if (faultOffset is not null) a.AddIdentifier("fault_offset", faultOffset);
        if (appOffset is not null) a.AddIdentifier("app_offset", appOffset);
        if (binaryUuid is not null) a.AddIdentifier("binary_uuid", binaryUuid);
        if (incidentId is not null) a.AddIdentifier("incident_id", incidentId);
        if (crashQueue is not null) a.AddIdentifier("crash_queue", crashQueue);
        // stack_source is an enum and exit_signal a number, so both go through Add rather than
        // AddIdentifier.
        if (stackSource is { } ss) a.Add("stack_source", WireEnums.ToWire(ss));
        if (exitSignal is { } es) a.Add("exit_signal", es);
        if (stack is not null) a.AddText("stack", stack, 3072);
        if (trail is not null) a.AddText("trail", trail, 3072);
        return new TelemetryEvent("app.crashed", Kind.Signal, Severity.Error, Gate.Required, a);
    }

    public static TelemetryEvent AppSafeMode(long crashExits, bool afterRetry)
    {
        var a = new Attributes(2);
        // No argument is optional, so both keys are always present; AppSafeMode(3, true) gives
        // crash_exits=3 and after_retry=true.
        a.Add("crash_exits", crashExits);
        a.Add("after_retry", afterRetry);
        return new TelemetryEvent("app.safe_mode", Kind.Signal, Severity.Warn, Gate.Required, a);
    }

    /// <summary>
    /// In the parameter list, SetupStep names the enum type, not this method, because only types
    /// are looked up in a type position.
    /// </summary>
    public static TelemetryEvent SetupStep(SetupStep step, SetupStep? previous = null, long? previousMs = null)
    {
        var a = new Attributes(3);
        a.Add("step", WireEnums.ToWire(step));
        // previous and previous_ms are checked separately, so either can be sent without the
        // other.
        if (previous is { } p) a.Add("previous", WireEnums.ToWire(p));
        if (previousMs is { } pm) a.Add("previous_ms", pm);
        return new TelemetryEvent("setup.step", Kind.Signal, Severity.Info, Gate.Required, a);
    }

    public static TelemetryEvent AppUncleanExit(
        string? priorRunId = null,
        string? milestone = null,
        long? uptimeS = null,
        string? breadcrumbs = null,
        ShutdownEvidence? shutdownEvidence = null,
        string? bugcheck = null,
        bool? activeSession = null,
        long? segmentIndex = null,
        AppExitReason? exitReason = null,
        long? exitSignal = null,
        string? trail = null)
    {
        // Takes the context fields of AppCrashed minus the crash-specific ones, with identical
        // keys and limits (breadcrumbs 8192, trail 3072), and adds exit_reason. Every argument is
        // optional, so a call with none gives an empty set.
        var a = new Attributes(11);
        if (priorRunId is not null) a.AddIdentifier("prior_run_id", priorRunId);
        if (milestone is not null) a.AddIdentifier("milestone", milestone);
        if (uptimeS is { } u) a.Add("uptime_s", u);
        if (breadcrumbs is not null) a.AddText("breadcrumbs", breadcrumbs, 8192);
        if (shutdownEvidence is { } se) a.Add("shutdown_evidence", WireEnums.ToWire(se));
        if (bugcheck is not null) a.AddIdentifier("bugcheck", bugcheck);
        if (activeSession is { } active) a.Add("active_session", active);
        if (segmentIndex is { } s) a.Add("segment_index", s);
        if (exitReason is { } er) a.Add("exit_reason", WireEnums.ToWire(er));
        if (exitSignal is { } es) a.Add("exit_signal", es);
        if (trail is not null) a.AddText("trail", trail, 3072);
        // Reported at Warn, one level below the Error used by AppCrashed, under the same Required
        // gate.
        return new TelemetryEvent("app.unclean_exit", Kind.Signal, Severity.Warn, Gate.Required, a);
    }

    public static TelemetryEvent ClockJumped(long wallDeltaMs, long monoDeltaMs, ClockJumpSource source)
    {
        var a = new Attributes(3);
        // Both deltas are signed longs passed as given; no difference between wall and mono time
        // is computed here.
        a.Add("wall_delta_ms", wallDeltaMs);
        a.Add("mono_delta_ms", monoDeltaMs);
        a.Add("source", WireEnums.ToWire(source));
        return new TelemetryEvent("clock.jumped", Kind.Signal, Severity.Warn, Gate.Required, a);
    }

    public static TelemetryEvent ConfigApplied(
        long configVersion,
        TelemetryLevel? telemetryLevel = null,
        string? recorderCore = null)
    {
        var a = new Attributes(3);
        a.Add("config_version", configVersion);
        // Only config_version is always present; telemetry_level is mapped through
        // WireEnums.ToWire, and recorder_core is added as an identifier string.
        if (telemetryLevel is { } t) a.Add("telemetry_level", WireEnums.ToWire(t));
        if (recorderCore is not null) a.AddIdentifier("recorder_core", recorderCore);
        return new TelemetryEvent("config.applied", Kind.Signal, Severity.Info, Gate.Standard, a);
    }

    public static TelemetryEvent WebviewRepair(
        string repairKind,
        RepairOutcome outcome,
        string? runtimeVersion = null,
        string? errorMessage = null)
    {
        var a = new Attributes(4);
        a.AddIdentifier("repair_kind", repairKind);
        a.Add("outcome", WireEnums.ToWire(outcome));
        // runtime_version goes through plain Add as a string, not AddIdentifier, so any handling
        // AddIdentifier applies does not reach it.
        if (runtimeVersion is not null) a.Add("runtime_version", runtimeVersion);
        if (errorMessage is not null) a.AddText("error_message", errorMessage, 256);
        return new TelemetryEvent("webview.repair", Kind.Signal, Severity.Warn, Gate.Standard, a);
    }

    public static TelemetryEvent DnsFallbackExhausted(Endpoint endpoint, string? errorMessage = null)
    {
        var a = new Attributes(2);
        a.Add("endpoint", WireEnums.ToWire(endpoint));
        if (errorMessage is not null) a.AddText("error_message", errorMessage, 256);
        return new TelemetryEvent("dns.fallback_exhausted", Kind.Signal, Severity.Warn, Gate.Required, a);
    }

    public static TelemetryEvent TelemetryBudgetExceeded(long dropped, long? windowS = null)
    {
        var a = new Attributes(2);
        // dropped is always present and window_s only when given, so TelemetryBudgetExceeded(12)
        // carries dropped=12 alone.
        a.Add("dropped", dropped);
        if (windowS is { } w) a.Add("window_s", w);
        return new TelemetryEvent("telemetry.budget_exceeded", Kind.Signal, Severity.Warn, Gate.Required, a);
    }

    public static TelemetryEvent UiCommandForwardFailed(long attempts, string? command = null)
    {
        var a = new Attributes(2);
        // attempts is always sent; command is added as an identifier only when the caller names
        // it.
        a.Add("attempts", attempts);
        if (command is not null) a.AddIdentifier("command", command);
        return new TelemetryEvent("ui.command_forward_failed", Kind.Signal, Severity.Warn, Gate.Required, a);
    }

    public static TelemetryEvent DiagnosticsVerboseLine(string area, string line, string? source = null)
    {
        var a = new Attributes(3);
        a.AddIdentifier("area", area);
        // The line text is passed with a limit of 2048, well above the 256 used for error
        // messages.
        a.AddText("line", line, 2048);
        if (source is not null) a.AddIdentifier("source", source);
        // The only factory at Severity.Debug and Gate.Verbose; every other factory uses
        // Gate.Standard or Gate.Required.
        return new TelemetryEvent("diagnostics.verbose_line", Kind.Signal, Severity.Debug, Gate.Verbose, a);
    }

    public static TelemetryEvent TaskRunStarted(string runId, string? taskId = null, string? mode = null)
    {
        var a = new Attributes(3);
        // All four task.run_* factories add run_id as a required identifier, so each of those
        // events carries it.
        a.AddIdentifier("run_id", runId);
        if (taskId is not null) a.AddIdentifier("task_id", taskId);
        if (mode is not null) a.AddIdentifier("mode", mode);
        return new TelemetryEvent("task.run_started", Kind.Signal, Severity.Info, Gate.Standard, a);
    }

    public static TelemetryEvent TaskRunSubmitted(string runId, long? durationMs = null, long? artifacts = null)
    {
        var a = new Attributes(3);
        a.AddIdentifier("run_id", runId);
        if (durationMs is { } d) a.Add("duration_ms", d);
        if (artifacts is { } ar) a.Add("artifacts", ar);
        return new TelemetryEvent("task.run_submitted", Kind.Signal, Severity.Info, Gate.Standard, a);
    }

    public static TelemetryEvent TaskRunAbandoned(string runId, string? reason = null)
    {
        var a = new Attributes(2);
        a.AddIdentifier("run_id", runId);
        if (reason is not null) a.AddIdentifier("reason", reason);
        // Abandoned and superseded runs are logged at Warn and started and submitted ones at Info,
        // all under Gate.Standard.
        return new TelemetryEvent("task.run_abandoned", Kind.Signal, Severity.Warn, Gate.Standard, a);
    }

    public static TelemetryEvent TaskRunSuperseded(string runId, string? byRunId = null)
    {
        var a = new Attributes(2);
        a.AddIdentifier("run_id", runId);
        if (byRunId is not null) a.AddIdentifier("by_run_id", byRunId);
        return new TelemetryEvent("task.run_superseded", Kind.Signal, Severity.Warn, Gate.Standard, a);
    }

    public static TelemetryEvent TaskDeliveryFailed(
        ErrorKind errorKind,
        string? runId = null,
        string? artifactId = null,
        long? httpStatus = null,
        string? errorMessage = null)
    {
        var a = new Attributes(5);
        // error_kind is the only required key; run_id, artifact_id, http_status and error_message
        // are each optional.
        a.Add("error_kind", WireEnums.ToWire(errorKind));
        if (runId is not null) a.AddIdentifier("run_id", runId);
        if (artifactId is not null) a.AddIdentifier("artifact_id", artifactId);
        if (httpStatus is { } h) a.Add("http_status", h);
        if (errorMessage is not null) a.AddText("error_message", errorMessage, 256);
        return new TelemetryEvent("task.delivery_failed", Kind.Signal, Severity.Warn, Gate.Required, a);
    }

    public static TelemetryEvent EnrollSeatStatus(SeatStatus status)
    {
        var a = new Attributes(1);
        a.Add("status", WireEnums.ToWire(status));
        return new TelemetryEvent("enroll.seat_status", Kind.Signal, Severity.Info, Gate.Standard, a);
    }

    public static TelemetryEvent EnrollFailed(SeatStatus status, string? errorMessage = null)
    {
        var a = new Attributes(2);
        // Shares the status key and SeatStatus type with EnrollSeatStatus, but is raised at Error
        // under Gate.Required and may add error_message with the 256 limit.
        a.Add("status", WireEnums.ToWire(status));
        if (errorMessage is not null) a.AddText("error_message", errorMessage, 256);
        return new TelemetryEvent("enroll.failed", Kind.Signal, Severity.Error, Gate.Required, a);
    }
}
