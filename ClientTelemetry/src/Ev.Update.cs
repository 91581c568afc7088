/*
 * Builds update telemetry events for staging, applying, failure, required updates and app
 * relocation. Every event here uses Gate.Required. Version strings go through plain Add while
 * codes and routes use AddIdentifier, and error messages go through AddText with 256 as the limit.
 * Optional arguments are skipped when null.
 */
namespace ClientTelemetry;

public static partial class Ev
{
    public static TelemetryEvent UpdateStaged(
        string toVersion,
        long? bytes = null,
        bool? delta = null,
        long? durationMs = null,
        UpdateTrigger? trigger = null)
    {
        var a = new Attributes(5);
        // to_version is the one required key, so staging with only a version gives a single-key
        // event.
        a.Add("to_version", toVersion);
        if (bytes is { } b) a.Add("bytes", b);
        if (delta is { } d) a.Add("delta", d);
        if (durationMs is { } dm) a.Add("duration_ms", dm);
        if (trigger is { } t) a.Add("trigger", WireEnums.ToWire(t));
        return new TelemetryEvent("update.staged", Kind.Signal, Severity.Info, Gate.Required, a);
    }

    public static TelemetryEvent UpdateApplied(
        string toVersion,
        string? fromVersion = null,
        UpdateTrigger? trigger = null,
        long? waitedS = null)
    {
        var a = new Attributes(4);
        a.Add("to_version", toVersion);
        // from_version is optional, so an applied event may name only its target version.
        if (fromVersion is not null) a.Add("from_version", fromVersion);
        if (trigger is { } t) a.Add("trigger", WireEnums.ToWire(t));
        if (waitedS is { } w) a.Add("waited_s", w);
        return new TelemetryEvent("update.applied", Kind.Signal, Severity.Info, Gate.Required, a);
    }

    public static TelemetryEvent UpdateFailed(
        UpdateStage stage,
        string? errorCode = null,
        string? errorMessage = null,
        UpdateTrigger? trigger = null,
        long? attempt = null,
        string? sparkleCache = null)
    {
        var a = new Attributes(6);
        a.Add("stage", WireEnums.ToWire(stage));
        if (errorCode is not null) a.AddIdentifier("error_code", errorCode);
        if (errorMessage is not null) a.AddText("error_message", errorMessage, 256);
        if (trigger is { } t) a.Add("trigger", WireEnums.ToWire(t));
        if (attempt is { } at) a.Add("attempt", at);
        // sparkle_cache is text with a limit of 160, lower than the 256 used for error_message two
        // lines above.
        if (sparkleCache is not null) a.AddText("sparkle_cache", sparkleCache, 160);
        return new TelemetryEvent("update.failed", Kind.Signal, Severity.Warn, Gate.Required, a);
    }

    public static TelemetryEvent UpdateRequired(string route, string? minVersion = null)
    {
        var a = new Attributes(2);
        a.AddIdentifier("route", route);
        // route is required; min_version is optional and added as a plain string.
        if (minVersion is not null) a.Add("min_version", minVersion);
        return new TelemetryEvent("update.required", Kind.Signal, Severity.Info, Gate.Required, a);
    }

    public static TelemetryEvent UpdateRelocated(
        RelocationSource fromKind,
        RelocationOutcome outcome,
        RelocationTarget? toKind = null,
        string? existingVersion = null,
        string? errorMessage = null)
    {
        var a = new Attributes(5);
        // from_kind and outcome are always present; to_kind is a separate RelocationTarget enum,
        // added only when given.
        a.Add("from_kind", WireEnums.ToWire(fromKind));
        a.Add("outcome", WireEnums.ToWire(outcome));
        if (toKind is { } t) a.Add("to_kind", WireEnums.ToWire(t));
        if (existingVersion is not null) a.Add("existing_version", existingVersion);
        if (errorMessage is not null) a.AddText("error_message", errorMessage, 256);
        // UpdateFailed is the only event here at Warn; the other four use Info.
        return new TelemetryEvent("update.relocated", Kind.Signal, Severity.Info, Gate.Required, a);
    }
}
