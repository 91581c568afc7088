/*
 * Builds capture, encoder, UI-automation and disk telemetry events. Every factory follows one
 * pattern: required arguments are always added, each optional argument only when non-null, and
 * enums pass through WireEnums.ToWire. Free-form error text goes through AddText with 256 as its
 * limit. The finished Attributes set goes into a new TelemetryEvent along with a fixed name, kind,
 * severity and gate; nothing here reads the gate or severity.
 */
namespace ClientTelemetry;

public static partial class Ev
{
    public static TelemetryEvent CaptureStartFailed(
        long? displayIndex = null,
        CaptureBackend? backend = null,
        string? errorCode = null,
        string? errorMessage = null,
        string? source = null,
        string? hresult = null,
        string? site = null)
    {
        // Every parameter is optional, so a call with no arguments still produces a
        // capture.start_failed event, with an empty attribute set.
        var a = new Attributes(7);
        if (displayIndex is { } d) a.Add("display_index", d);
        if (backend is { } b) a.Add("backend", WireEnums.ToWire(b));
        if (errorCode is not null) a.AddIdentifier("error_code", errorCode);
        // error_message is the only key here added as limited text (256); error_code, source,
        // hresult and site are added as identifiers.
        if (errorMessage is not null) a.AddText("error_message", errorMessage, 256);
        if (source is not null) a.AddIdentifier("source", source);
        if (hresult is not null) a.AddIdentifier("hresult", hresult);
        if (site is not null) a.AddIdentifier("site", site);
        return new TelemetryEvent("capture.start_failed", Kind.Signal, Severity.Error, Gate.Required, a);
    }

    public static TelemetryEvent CaptureRecoveryScheduled(string failureClass, long attempt, long? delayS = null, string? gateState = null)
    {
        var a = new Attributes(4);
        a.AddIdentifier("failure_class", failureClass);
        a.Add("attempt", attempt);
        // delay_s and gate_state are added only when supplied, so CaptureRecoveryScheduled("x", 2)
        // gives just failure_class and attempt.
        if (delayS is { } d) a.Add("delay_s", d);
        if (gateState is not null) a.AddIdentifier("gate_state", gateState);
        return new TelemetryEvent("capture.recovery_scheduled", Kind.Signal, Severity.Warn, Gate.Standard, a);
    }

    public static TelemetryEvent CaptureRecovered(long attempts, long? unavailableMs = null)
    {
        var a = new Attributes(2);
        a.Add("attempts", attempts);
        if (unavailableMs is { } u) a.Add("unavailable_ms", u);
        return new TelemetryEvent("capture.recovered", Kind.Signal, Severity.Info, Gate.Standard, a);
    }

    public static TelemetryEvent CaptureAvailabilityChanged(AvailabilityState state, string? failureClass = null)
    {
        var a = new Attributes(2);
        a.Add("state", WireEnums.ToWire(state));
        if (failureClass is not null) a.AddIdentifier("failure_class", failureClass);
        // Severity and gate are constants, so every state change is reported at Warn with
        // Gate.Required, whatever state is passed.
        return new TelemetryEvent("capture.availability_changed", Kind.Signal, Severity.Warn, Gate.Required, a);
    }

    public static TelemetryEvent EncoderStall(
        long elapsedMs,
        string? recordingId = null,
        long? segmentIndex = null,
        long? displayIndex = null,
        bool? sealedSuspect = null)
    {
        var a = new Attributes(5);
        a.Add("elapsed_ms", elapsedMs);
        if (recordingId is not null) a.AddIdentifier("recording_id", recordingId);
        if (segmentIndex is { } s) a.Add("segment_index", s);
        if (displayIndex is { } d) a.Add("display_index", d);
        if (sealedSuspect is { } ss) a.Add("sealed_suspect", ss);
        return new TelemetryEvent("encoder.stall", Kind.Signal, Severity.Warn, Gate.Standard, a);
    }

    public static TelemetryEvent UiaStoodDown(string reason)
    {
        var a = new Attributes(1);
        a.AddIdentifier("reason", reason);
        return new TelemetryEvent("uia.stood_down", Kind.Signal, Severity.Warn, Gate.Required, a);
    }

    public static TelemetryEvent DiskLow(long availableBytes, long thresholdBytes, DiskAction action)
    {
        var a = new Attributes(3);
        // DiskLow has no optional arguments, so every event carries all three keys, with the two
        // byte counts passed exactly as given.
        a.Add("available_bytes", availableBytes);
        a.Add("threshold_bytes", thresholdBytes);
        a.Add("action", WireEnums.ToWire(action));
        return new TelemetryEvent("disk.low", Kind.Signal, Severity.Warn, Gate.Required, a);
    }
}
