/*
 * Builds session lifecycle and capture-contention events. Session started and ended are Kind.Wide
 * and keyed by recording_id; parking, contention and start failure are Signals. Each factory adds
 * its required keys first, then optional ones only when non-null, mapping enums through
 * WireEnums.ToWire.
 */
namespace ClientTelemetry;

public static partial class Ev
{
    public static TelemetryEvent SessionStarted(
        string recordingId,
        long? displayCount = null,
        bool? batteryExempt = null,
        bool? powerSave = null,
        StandbyBucket? standbyBucket = null,
        bool? backgroundRestricted = null)
    {
        // Only recording_id is always present; the power and standby values are added one by one,
        // so SessionStarted("r", powerSave: true) gives recording_id and power_save.
        var a = new Attributes(6);
        a.AddIdentifier("recording_id", recordingId);
        if (displayCount is { } a1) a.Add("display_count", a1);
        if (batteryExempt is { } a2) a.Add("battery_exempt", a2);
        if (powerSave is { } a3) a.Add("power_save", a3);
        if (standbyBucket is { } a4) a.Add("standby_bucket", WireEnums.ToWire(a4));
        if (backgroundRestricted is { } a5) a.Add("background_restricted", a5);
        return new TelemetryEvent("session.started", Kind.Wide, Severity.Info, Gate.Standard, a);
    }

    public static TelemetryEvent SessionEnded(string recordingId, SessionEndReason endReason)
    {
        var a = new Attributes(2);
        a.AddIdentifier("recording_id", recordingId);
        a.Add("end_reason", WireEnums.ToWire(endReason));
        // There are no optional arguments, so both keys are always present.
        return new TelemetryEvent("session.ended", Kind.Wide, Severity.Info, Gate.Standard, a);
    }

    public static TelemetryEvent SessionParked(
        string recordingId,
        string reason,
        long heldMs,
        bool atStart,
        ParkEnd endedBy,
        string? heldBy = null,
        long? refusals = null,
        ResumeRefusal? refused = null)
    {
        // Five keys are always added (recording_id, reason, held_ms, at_start, ended_by); held_by,
        // refusals and refused are added only when given, for up to eight.
        var a = new Attributes(8);
        a.AddIdentifier("recording_id", recordingId);
        a.AddIdentifier("reason", reason);
        a.Add("held_ms", heldMs);
        a.Add("at_start", atStart);
        a.Add("ended_by", WireEnums.ToWire(endedBy));
        if (heldBy is not null) a.AddIdentifier("held_by", heldBy);
        if (refusals is { } r) a.Add("refusals", r);
        if (refused is { } rr) a.Add("refused", WireEnums.ToWire(rr));
        return new TelemetryEvent("session.parked", Kind.Signal, Severity.Info, Gate.Standard, a);
    }

    public static TelemetryEvent CaptureContentionStarted(ContentionMatch match, string matchHash, bool? inFront = null)
    {
        var a = new Attributes(3);
        a.Add("match", WireEnums.ToWire(match));
        // match_hash is added as a required identifier string exactly as passed; no hashing is
        // done here.
        a.AddIdentifier("match_hash", matchHash);
        if (inFront is { } inFr) a.Add("in_front", inFr);
        return new TelemetryEvent("capture.contention_started", Kind.Signal, Severity.Info, Gate.Standard, a);
    }

    public static TelemetryEvent CaptureContentionEnded(ContentionEnd reason, long heldMs)
    {
        var a = new Attributes(2);
        a.Add("reason", WireEnums.ToWire(reason));
        a.Add("held_ms", heldMs);
        // held_ms comes from the caller, since the start and end contention factories share no
        // state.
        return new TelemetryEvent("capture.contention_ended", Kind.Signal, Severity.Info, Gate.Standard, a);
    }

    public static TelemetryEvent SessionStartFailed(SessionStartFailure reason, string? errorCode = null, string? errorMessage = null)
    {
        var a = new Attributes(3);
        a.Add("reason", WireEnums.ToWire(reason));
        if (errorCode is not null) a.AddIdentifier("error_code", errorCode);
        if (errorMessage is not null) a.AddText("error_message", errorMessage, 256);
        // The only factory in this file at Severity.Error with Gate.Required; the others use Info
        // with Gate.Standard.
        return new TelemetryEvent("session.start_failed", Kind.Signal, Severity.Error, Gate.Required, a);
    }
}
