/*
 * Builds the authentication telemetry events. Each factory fills an Attributes set with fixed
 * snake_case keys, converts enum arguments through WireEnums.ToWire and leaves out optional
 * arguments that are null. It then wraps the set in a TelemetryEvent with a fixed name, kind,
 * severity and gate.
 */
namespace ClientTelemetry;

public static partial class Ev
{
    public static TelemetryEvent AuthRefreshFailed(AuthFailureReason reason, long? httpStatus = null, bool? transient = null)
    {
        // The count of 3 matches the most keys this method can add. AuthRefreshFailed(r,
        // httpStatus: 401) yields reason and http_status but no transient key.
        var a = new Attributes(3);
        a.Add("reason", WireEnums.ToWire(reason));
        // `is { } h` unwraps the nullable, so a null status leaves the key out rather than sending
        // a null value.
        if (httpStatus is { } h) a.Add("http_status", h);
        if (transient is { } t) a.Add("transient", t);
        return new TelemetryEvent("auth.refresh_failed", Kind.Signal, Severity.Warn, Gate.Required, a);
    }

    public static TelemetryEvent AuthForcedSignout(SignoutTrigger trigger, long? httpStatus = null)
    {
        var a = new Attributes(2);
        a.Add("trigger", WireEnums.ToWire(trigger));
        if (httpStatus is { } h) a.Add("http_status", h);
        return new TelemetryEvent("auth.forced_signout", Kind.Signal, Severity.Error, Gate.Required, a);
    }

    public static TelemetryEvent AuthDeviceKeyRecovery(
        DeviceKeyRecoveryOutcome outcome,
        DeviceKeyRung rungBefore,
        string cause,
        string causeHr,
        long attempts,
        long tookMs,
        DeviceKeyRung? rungAfter = null)
    {
        var a = new Attributes(7);
        a.Add("outcome", WireEnums.ToWire(outcome));
        a.Add("rung_before", WireEnums.ToWire(rungBefore));
        // cause and cause_hr are strings added through AddIdentifier rather than plain Add, like
        // most string keys in these factories.
        a.AddIdentifier("cause", cause);
        a.AddIdentifier("cause_hr", causeHr);
        a.Add("attempts", attempts);
        a.Add("took_ms", tookMs);
        if (rungAfter is { } ra) a.Add("rung_after", WireEnums.ToWire(ra));
        return new TelemetryEvent("auth.device_key_recovery", Kind.Signal, Severity.Warn, Gate.Standard, a);
    }

    public static TelemetryEvent AuthStateChanged(AuthState to)
    {
        var a = new Attributes(1);
        a.Add("to", WireEnums.ToWire(to));
        return new TelemetryEvent("auth.state_changed", Kind.Signal, Severity.Info, Gate.Standard, a);
    }

    public static TelemetryEvent AuthBanNoticeShown(BanScope scope, BanNoticeSource source, string? noticeKind = null)
    {
        var a = new Attributes(3);
        a.Add("scope", WireEnums.ToWire(scope));
        a.Add("source", WireEnums.ToWire(source));
        // notice_kind is the only optional key here; scope and source are always present.
        if (noticeKind is not null) a.AddIdentifier("notice_kind", noticeKind);
        return new TelemetryEvent("auth.ban_notice_shown", Kind.Signal, Severity.Info, Gate.Required, a);
    }
}
