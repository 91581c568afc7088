/*
 * Gives callers named entry points for the client's counters and distributions, each passing a
 * fixed metric name to Telemetry.Count or Telemetry.Observe. Unlabeled counters pass null as the
 * label. Labeled ones take an enum value and pass the text WireEnums.ToWire returns for it, so a
 * caller cannot supply free-text labels. Catalog builds the counters.flushed event of kind
 * Counters at Info severity with the Required gate from the attributes it is given.
 */
namespace ClientTelemetry;

/// <summary>Discrete events that may yield signals at Info or higher.</summary>
public static class Count
{
    /// <summary>
    /// The amount defaults to 1 and is passed on unchanged with a fixed name literal. Null is the
    /// same value CounterStore.Count uses to choose its plain, unlabeled map, and a zero amount is
    /// one CounterStore.Count ignores.
    /// </summary>
    public static void SessionStart(long by = 1) =>
        Telemetry.Count("session_start", null, by);

    public static void SessionCleanStop(long by = 1) =>
        Telemetry.Count("session_clean_stop", null, by);

    public static void SessionDirtyStart(long by = 1) =>
        Telemetry.Count("session_dirty_start", null, by);

    public static void CaptureStartAttempt(long by = 1) =>
        Telemetry.Count("capture_start_attempt", null, by);

    /// <summary>
    /// The label is whatever WireEnums.ToWire yields for the enum value. Adding a reason therefore
    /// means extending the enum, not passing a new string here.
    /// </summary>
    public static void CaptureStartFail(CaptureStartFailReason label, long by = 1) =>
        Telemetry.Count("capture_start_fail", WireEnums.ToWire(label), by);

    public static void CaptureDenied(CaptureDenialClass label, long by = 1) =>
        Telemetry.Count("capture_denied", WireEnums.ToWire(label), by);

    public static void CaptureBackendFallback(CaptureBackend label, long by = 1) =>
        Telemetry.Count("capture_backend_fallback", WireEnums.ToWire(label), by);

    public static void CaptureRecovery(CaptureRecoveryLabel label, long by = 1) =>
        Telemetry.Count("capture_recovery", WireEnums.ToWire(label), by);

    public static void InputHookRearm(long by = 1) =>
        Telemetry.Count("input_hook_rearm", null, by);

    /// <summary>
    /// The by parameter carries a quantity here, so a caller can add several minutes in one call
    /// instead of calling once per minute.
    /// </summary>
    public static void RecordingMinutes(long by = 1) =>
        Telemetry.Count("recording_minutes", null, by);

    public static void EncoderStall(EncoderStallLabel label, long by = 1) =>
        Telemetry.Count("encoder_stall", WireEnums.ToWire(label), by);

    public static void EncoderThrottleEvents(long by = 1) =>
        Telemetry.Count("encoder_throttle_events", null, by);

    public static void SystemAudioLatched(long by = 1) =>
        Telemetry.Count("system_audio_latched", null, by);

    public static void MaskTriggers(long by = 1) =>
        Telemetry.Count("mask_triggers", null, by);

    public static void SegmentSealed(long by = 1) =>
        Telemetry.Count("segment_sealed", null, by);

    public static void SegmentUploadOk(long by = 1) =>
        Telemetry.Count("segment_upload_ok", null, by);

    public static void SegmentUploadFail(UploadFailReason label, long by = 1) =>
        Telemetry.Count("segment_upload_fail", WireEnums.ToWire(label), by);

    public static void UploadReaction(UploadReaction label, long by = 1) =>
        Telemetry.Count("upload_reaction", WireEnums.ToWire(label), by);

    public static void AlreadyUploaded(AlreadyUploadedOutcome label, long by = 1) =>
        Telemetry.Count("already_uploaded", WireEnums.ToWire(label), by);

    /// <summary>
    /// As with RecordingMinutes, by is an amount of seconds, so one call can add a whole wake
    /// interval.
    /// </summary>
    public static void UploadWakeSeconds(long by = 1) =>
        Telemetry.Count("upload_wake_seconds", null, by);

    public static void UploadPauseOpened(long by = 1) =>
        Telemetry.Count("upload_pause_opened", null, by);

    public static void AuthRefreshOk(long by = 1) =>
        Telemetry.Count("auth_refresh_ok", null, by);

    public static void AuthRefreshFail(AuthFailureReason label, long by = 1) =>
        Telemetry.Count("auth_refresh_fail", WireEnums.ToWire(label), by);

    public static void DiskLow(long by = 1) =>
        Telemetry.Count("disk_low", null, by);

    public static void Upgrade(UpdateOutcome label, long by = 1) =>
        Telemetry.Count("upgrade", WireEnums.ToWire(label), by);

    public static void SegmentDeleted(DeleteCause label, long by = 1) =>
        Telemetry.Count("segment_deleted", WireEnums.ToWire(label), by);

    public static void DnsFallback(DnsEvent label, long by = 1) =>
        Telemetry.Count("dns_fallback", WireEnums.ToWire(label), by);

    public static void UpdateCacheRepair(UpdateCacheRepairLabel label, long by = 1) =>
        Telemetry.Count("update_cache_repair", WireEnums.ToWire(label), by);

    public static void InputNonFinite(InputNonFiniteLabel label, long by = 1) =>
        Telemetry.Count("input_non_finite", WireEnums.ToWire(label), by);

    /// <summary>
    /// Unlabeled like the session counters; only the call count is passed on.
    /// </summary>
    public static void LocalLogWriteFailed(long by = 1) =>
        Telemetry.Count("local_log_write_failed", null, by);

    public static void ContainedException(ContainedExceptionSource label, long by = 1) =>
        Telemetry.Count("contained_exception", WireEnums.ToWire(label), by);

    public static void AppExit(AppExitReason label, long by = 1) =>
        Telemetry.Count("app_exit", WireEnums.ToWire(label), by);

    public static void UiaProbe(UiaProbeEvent label, long by = 1) =>
        Telemetry.Count("uia_probe", WireEnums.ToWire(label), by);

    public static void AxRecords(AxRecordKind label, long by = 1) =>
        Telemetry.Count("ax_records", WireEnums.ToWire(label), by);

    public static void AxWalksPartial(AxPartialReason label, long by = 1) =>
        Telemetry.Count("ax_walks_partial", WireEnums.ToWire(label), by);

    public static void AxActions(AxActStatus label, long by = 1) =>
        Telemetry.Count("ax_actions", WireEnums.ToWire(label), by);

    /// <summary>
    /// Combines both patterns: the reason becomes the label, and by carries a number of seconds for
    /// that reason.
    /// </summary>
    public static void AxDarkSeconds(AxDarkReason label, long by = 1) =>
        Telemetry.Count("ax_dark_seconds", WireEnums.ToWire(label), by);

    public static void AxHelper(AxHelperEvent label, long by = 1) =>
        Telemetry.Count("ax_helper", WireEnums.ToWire(label), by);
}

/// <summary>Unlabeled distributions, bucketed locally before persistence and transport.</summary>
public static class Observe
{
    /// <summary>
    /// Each method passes the raw value unconverted and unchecked. If it reaches
    /// CounterStore.Bucket, NaN, zero and negative values all fall into le_1.
    /// </summary>
    public static void UploadLatencyS(double value) => Telemetry.Observe("upload_latency_s", value);

    public static void UploadPauseS(double value) => Telemetry.Observe("upload_pause_s", value);

    public static void MemoryPrivateMb(double value) =>
        Telemetry.Observe("memory_private_mb", value);

    /// <summary>
    /// Takes an already computed percentile as a single value; this class keeps no samples of its
    /// own.
    /// </summary>
    public static void EncodeP95Ms(double value) => Telemetry.Observe("encode_p95_ms", value);

    public static void AxWalkMs(double value) => Telemetry.Observe("ax_walk_ms", value);

    public static void AxChainLagMs(double value) => Telemetry.Observe("ax_chain_lag_ms", value);
}

/// <summary>The single authoritative event catalog (observability-spec.md section 10).</summary>
internal static class Catalog
{
    /// <summary>Periodic flush of the process-local counter/distribution store.</summary>
    public static TelemetryEvent CountersFlushed(Attributes a) =>
        new("counters.flushed", Kind.Counters, Severity.Info, Gate.Required, a);
}
