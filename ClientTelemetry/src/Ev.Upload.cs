/*
 * Builds per-segment upload outcome events: a Wide upload.finished with timing and size
 * breakdowns, plus Signal events for failures, blocks and integrity rejections. Finished, failed
 * and integrity_rejected require both recording_id and segment_index, while UploadBlocked makes
 * both optional. Optional values are dropped when null, enums pass through WireEnums.ToWire, and
 * error messages use AddText with 256 as the limit.
 */
namespace ClientTelemetry;

public static partial class Ev
{
    public static TelemetryEvent UploadFinished(
        string recordingId,
        long segmentIndex,
        long attempts,
        long? files = null,
        long? bytes = null,
        long? elapsedMs = null,
        long? requestMs = null,
        long? putMs = null,
        long? completeMs = null,
        bool? multipart = null,
        string? serverStatus = null,
        long? wakeMs = null)
    {
        // The count of 12 equals the parameter count, and three keys are always present;
        // UploadFinished("r", 4, 1) gives recording_id, segment_index=4 and attempts=1.
        var a = new Attributes(12);
        a.AddIdentifier("recording_id", recordingId);
        a.Add("segment_index", segmentIndex);
        a.Add("attempts", attempts);
        if (files is { } a2) a.Add("files", a2);
        if (bytes is { } a3) a.Add("bytes", a3);
        if (elapsedMs is { } a4) a.Add("elapsed_ms", a4);
        // request_ms, put_ms and complete_ms are separate optional timings alongside elapsed_ms;
        // this code does not check that they add up.
        if (requestMs is { } a5) a.Add("request_ms", a5);
        if (putMs is { } a6) a.Add("put_ms", a6);
        if (completeMs is { } a7) a.Add("complete_ms", a7);
        if (multipart is { } a8) a.Add("multipart", a8);
        if (serverStatus is not null) a.AddIdentifier("server_status", serverStatus);
        if (wakeMs is { } a11) a.Add("wake_ms", a11);
        return new TelemetryEvent("upload.finished", Kind.Wide, Severity.Info, Gate.Standard, a);
    }

    public static TelemetryEvent UploadFailed(
        string recordingId,
        long segmentIndex,
        long attempt,
        UploadPhase phase,
        ErrorKind errorKind,
        long? httpStatus = null,
        string? errorCode = null,
        string? errorMessage = null,
        long? retryInS = null)
    {
        var a = new Attributes(9);
        a.AddIdentifier("recording_id", recordingId);
        a.Add("segment_index", segmentIndex);
        // The key is the singular attempt, unlike the attempts key used by UploadFinished.
        a.Add("attempt", attempt);
        a.Add("phase", WireEnums.ToWire(phase));
        a.Add("error_kind", WireEnums.ToWire(errorKind));
        if (httpStatus is { } a5) a.Add("http_status", a5);
        if (errorCode is not null) a.AddIdentifier("error_code", errorCode);
        if (errorMessage is not null) a.AddText("error_message", errorMessage, 256);
        // retry_in_s is added only when the caller passes a retry delay.
        if (retryInS is { } a8) a.Add("retry_in_s", a8);
        return new TelemetryEvent("upload.failed", Kind.Signal, Severity.Warn, Gate.Required, a);
    }

    public static TelemetryEvent UploadBlocked(
        BlockReason reason,
        string? recordingId = null,
        long? segmentIndex = null,
        long? httpStatus = null)
    {
        var a = new Attributes(4);
        // Only reason is required, so a block can be reported without naming a recording or
        // segment.
        a.Add("reason", WireEnums.ToWire(reason));
        if (recordingId is not null) a.AddIdentifier("recording_id", recordingId);
        if (segmentIndex is { } a3) a.Add("segment_index", a3);
        if (httpStatus is { } a4) a.Add("http_status", a4);
        return new TelemetryEvent("upload.blocked", Kind.Signal, Severity.Warn, Gate.Required, a);
    }

    public static TelemetryEvent UploadIntegrityRejected(
        string recordingId,
        long segmentIndex,
        string fileName,
        UploadPhase phase,
        long attempt,
        long? httpStatus = null,
        bool? rehashChanged = null,
        string? errorMessage = null)
    {
        var a = new Attributes(8);
        a.AddIdentifier("recording_id", recordingId);
        a.Add("segment_index", segmentIndex);
        // file_name is a required identifier, so each rejection names exactly one file.
        a.AddIdentifier("file_name", fileName);
        a.Add("phase", WireEnums.ToWire(phase));
        a.Add("attempt", attempt);
        if (httpStatus is { } a5) a.Add("http_status", a5);
        // rehash_changed is an optional boolean, added only when the caller supplies it.
        if (rehashChanged is { } a6) a.Add("rehash_changed", a6);
        if (errorMessage is not null) a.AddText("error_message", errorMessage, 256);
        return new TelemetryEvent("upload.integrity_rejected", Kind.Signal, Severity.Warn, Gate.Required, a);
    }
}
