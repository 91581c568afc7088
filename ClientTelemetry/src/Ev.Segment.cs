/*
 * Builds the per-segment events for a recording: sealing with its quality and resource metrics,
 * quarantine, deletion and suspect flags. Sealed, quarantined and deleted use Kind.Wide;
 * SegmentSuspect is a Signal. All of them carry recording_id, and segment_index is required
 * everywhere except deletion. Optional values are added only when non-null, enums go through
 * WireEnums.ToWire, and doubles and longs are passed to Add as they are.
 */
namespace ClientTelemetry;

public static partial class Ev
{
    public static TelemetryEvent SegmentSealed(
        string recordingId,
        long segmentIndex,
        SegmentDisposition disposition,
        long durationMs,
        long? maskTriggers = null,
        long? displayCount = null,
        FateOrigin? origin = null,
        string? deviceModel = null,
        long? thermalMax = null,
        long? thermalThrottledMs = null,
        double? thermalHeadroomMax = null,
        double? appCpuShare = null,
        double? helperCpuShare = null,
        long? appMemoryMb = null,
        long? helperMemoryMb = null,
        long? lowMemoryEvents = null,
        long? frames = null,
        long? framesDropped = null,
        long? maxGapMs = null,
        long? encoderResets = null,
        long? uiResponseP95Ms = null,
        long? batteryStart = null,
        long? batteryEnd = null,
        long? chargingMs = null,
        AudioState? audioState = null,
        string? audioReason = null,
        RecordingCore? recorderCore = null,
        CaptureSource? captureSource = null,
        EncoderKind? encoder = null,
        long? freshFrames = null,
        long? audioZerosMs = null,
        long? audioDroppedMs = null,
        long? audioCorrections = null,
        long? audioMaxErrorMs = null,
        long? audioDriftPpm = null,
        long? audioSilenceMs = null,
        HelperInputPriority? helperInputPriority = null,
        long? samplesDroppedChain = null,
        TimingQuality? timingQuality = null,
        long? appFrozenMs = null)
    {
        // The count of 40 equals the parameter count. Only recording_id, segment_index,
        // disposition and duration_ms are always added, so a call with just those four gives a
        // four-key event.
        var a = new Attributes(40);
        a.AddIdentifier("recording_id", recordingId);
        a.Add("segment_index", segmentIndex);
        a.Add("disposition", WireEnums.ToWire(disposition));
        a.Add("duration_ms", durationMs);
        // The pattern variables a0 to a33 are only local names; the key string on each line is
        // what reaches the attribute set.
        if (maskTriggers is { } a0) a.Add("mask_triggers", a0);
        if (displayCount is { } a1) a.Add("display_count", a1);
        if (origin is { } a2) a.Add("origin", WireEnums.ToWire(a2));
        if (deviceModel is not null) a.AddIdentifier("device_model", deviceModel);
        if (thermalMax is { } a3) a.Add("thermal_max", a3);
        if (thermalThrottledMs is { } a4) a.Add("thermal_throttled_ms", a4);
        // thermal_headroom_max, app_cpu_share and helper_cpu_share are doubles, the only
        // non-integer metrics in this event.
        if (thermalHeadroomMax is { } a5) a.Add("thermal_headroom_max", a5);
        if (appCpuShare is { } a6) a.Add("app_cpu_share", a6);
        if (helperCpuShare is { } a7) a.Add("helper_cpu_share", a7);
        if (appMemoryMb is { } a8) a.Add("app_memory_mb", a8);
        if (helperMemoryMb is { } a9) a.Add("helper_memory_mb", a9);
        if (lowMemoryEvents is { } a10) a.Add("low_memory_events", a10);
        if (frames is { } a11) a.Add("frames", a11);
        if (framesDropped is { } a12) a.Add("frames_dropped", a12);
        if (maxGapMs is { } a13) a.Add("max_gap_ms", a13);
        if (encoderResets is { } a14) a.Add("encoder_resets", a14);
        // ui_response_p95_ms arrives already computed; no percentile is worked out here.
        if (uiResponseP95Ms is { } a15) a.Add("ui_response_p95_ms", a15);
        if (batteryStart is { } a16) a.Add("battery_start", a16);
        // battery_start and battery_end are separate keys, and their difference is not computed
        // here.
        if (batteryEnd is { } a17) a.Add("battery_end", a17);
        if (chargingMs is { } a18) a.Add("charging_ms", a18);
        if (audioState is { } a19) a.Add("audio_state", WireEnums.ToWire(a19));
        // audio_reason and device_model are the only free strings in this event, and both go
        // through AddIdentifier rather than AddText.
        if (audioReason is not null) a.AddIdentifier("audio_reason", audioReason);
        if (recorderCore is { } a20) a.Add("recorder_core", WireEnums.ToWire(a20));
        if (captureSource is { } a21) a.Add("capture_source", WireEnums.ToWire(a21));
        if (encoder is { } a22) a.Add("encoder", WireEnums.ToWire(a22));
        if (freshFrames is { } a23) a.Add("fresh_frames", a23);
        if (audioZerosMs is { } a24) a.Add("audio_zeros_ms", a24);
        if (audioDroppedMs is { } a25) a.Add("audio_dropped_ms", a25);
        if (audioCorrections is { } a26) a.Add("audio_corrections", a26);
        if (audioMaxErrorMs is { } a27) a.Add("audio_max_error_ms", a27);
        if (audioDriftPpm is { } a28) a.Add("audio_drift_ppm", a28);
        if (audioSilenceMs is { } a29) a.Add("audio_silence_ms", a29);
        if (helperInputPriority is { } a30) a.Add("helper_input_priority", WireEnums.ToWire(a30));
        if (samplesDroppedChain is { } a31) a.Add("samples_dropped_chain", a31);
        if (timingQuality is { } a32) a.Add("timing_quality", WireEnums.ToWire(a32));
        if (appFrozenMs is { } a33) a.Add("app_frozen_ms", a33);
        // Of the three Wide events in this file, only this one uses Gate.Standard; quarantined and
        // deleted use Gate.Required.
        return new TelemetryEvent("segment.sealed", Kind.Wide, Severity.Info, Gate.Standard, a);
    }

    public static TelemetryEvent SegmentQuarantined(
        string recordingId,
        long segmentIndex,
        string reason,
        FateOrigin? origin = null,
        string? detail = null,
        long? attempts = null)
    {
        var a = new Attributes(6);
        a.AddIdentifier("recording_id", recordingId);
        a.Add("segment_index", segmentIndex);
        // reason is a required identifier string here, whereas SegmentDeleted takes the quarantine
        // cause as the QuarantineReason enum.
        a.AddIdentifier("reason", reason);
        if (origin is { } o) a.Add("origin", WireEnums.ToWire(o));
        // detail is free text with a 256 limit, the same limit used for error messages elsewhere.
        if (detail is not null) a.AddText("detail", detail, 256);
        if (attempts is { } a4) a.Add("attempts", a4);
        return new TelemetryEvent("segment.quarantined", Kind.Wide, Severity.Info, Gate.Required, a);
    }

    public static TelemetryEvent SegmentDeleted(
        string recordingId,
        DeleteCause cause,
        long? segmentIndex = null,
        QuarantineReason? quarantineReason = null,
        SegmentDisposition? disposition = null,
        long? attempts = null,
        string? lastErrorCode = null,
        double? waitedHours = null,
        long? bytes = null,
        string? detail = null)
    {
        // Only recording_id and cause are required. Unlike the other segment events, segment_index
        // is optional here, so an event can carry no segment index at all.
        var a = new Attributes(10);
        a.AddIdentifier("recording_id", recordingId);
        a.Add("cause", WireEnums.ToWire(cause));
        if (segmentIndex is { } a2) a.Add("segment_index", a2);
        if (quarantineReason is { } a3) a.Add("quarantine_reason", WireEnums.ToWire(a3));
        if (disposition is { } a4) a.Add("disposition", WireEnums.ToWire(a4));
        if (attempts is { } a5) a.Add("attempts", a5);
        if (lastErrorCode is not null) a.AddIdentifier("last_error_code", lastErrorCode);
        // waited_hours is a double, so fractional hours are kept, for example 1.5 for ninety
        // minutes.
        if (waitedHours is { } a7) a.Add("waited_hours", a7);
        if (bytes is { } a8) a.Add("bytes", a8);
        if (detail is not null) a.AddText("detail", detail, 256);
        return new TelemetryEvent("segment.deleted", Kind.Wide, Severity.Info, Gate.Required, a);
    }

    public static TelemetryEvent SegmentSuspect(string recordingId, long segmentIndex, string reason)
    {
        var a = new Attributes(3);
        a.AddIdentifier("recording_id", recordingId);
        a.Add("segment_index", segmentIndex);
        a.AddIdentifier("reason", reason);
        // A Signal at Warn rather than a Wide event; with no optional arguments it always carries
        // exactly three keys.
        return new TelemetryEvent("segment.suspect", Kind.Signal, Severity.Warn, Gate.Standard, a);
    }
}
