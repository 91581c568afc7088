/*
 * Turns an exception raised during an upload into an UploadFailure record. The record says whether
 * to retry in the loop, which S3 failure applies, whether a heal is needed, and whether the upload
 * is gone or rejected by the server. It also carries a telemetry kind, phase, HTTP status and two
 * error codes. Classify dispatches on the exception type, unwraps the wrapper exceptions, and
 * hands object-storage and API errors to ClassifyS3 and ClassifyApi. Other types go through Plain,
 * which fills in neutral defaults. RecoveryResetsMultipartState reuses Classify, and the exception
 * types at the end carry the extra context Classify reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TorvoTec.Auth;
using TorvoTec.Sync;

namespace TorvoTec.Upload
{
    internal static class UploadFailurePolicy
    {
        /// <summary>
        /// Matched against APIClientException.Operation: these three operations make a failure
        /// upload-scoped, and they pick the phase and the heal scope.
        /// </summary>
        const string UploadRequestOperation = "desktop-v2-upload-request";
        const string UploadCompleteOperation = "desktop-v2-upload-complete";
        const string MultipartCompleteOperation =
            "desktop-v2-upload-multipart-complete";

        /// <summary>
        /// The same three codes drive both the heal code and the IntegrityHeal kind; HealReaction
        /// must stay in step with this list.
        /// </summary>
        static bool IsHealCode(string code) =>
            code == "missing_uploaded_object"
            || code == "size_mismatch" || code == "hash_metadata_mismatch";

        /// <summary>
        /// Any other code, including null, yields null.
        /// </summary>
        public static ClientTelemetry.UploadReaction? HealReaction(string code) =>
            code switch
            {
                "missing_uploaded_object" =>
                    ClientTelemetry.UploadReaction.HealMissingObject,
                "size_mismatch" => ClientTelemetry.UploadReaction.HealSizeMismatch,
                "hash_metadata_mismatch" =>
                    ClientTelemetry.UploadReaction.HealHashMismatch,
                _ => null,
            };

        /// <summary>
        /// Case order matters: the two wrapper exceptions are unwrapped before anything else. The
        /// default arm recurses into the inner exception, so a nested chain resolves to its
        /// innermost recognised type.
        /// </summary>
        public static UploadFailure Classify(Exception ex)
        {
            switch (ex)
            {
                case SegmentFateRecordedException recorded:
                {
                    // The fate wrapper classifies as its original cause;
                    // without one it lands under its own recorded code.
                    Exception cause = recorded.InnerException;
                    // The cause == ex guard keeps a self-referencing inner exception from
                    // recursing forever. The recorded code fills both ErrorCode and
                    // DurableErrorCode, and RetryInLoop stays false.
                    if (cause == null || cause == ex)
                        return Plain(ex, ClientTelemetry.ErrorKind.Unknown) with
                        {
                            ErrorCode = recorded.ErrorCode,
                            DurableErrorCode = recorded.ErrorCode,
                        };
                    // With a cause present the wrapper is transparent: the result is exactly the
                    // cause's classification, and the recorded code is dropped.
                    return Classify(cause);
                }
                // Classify(rejected.Cause) keeps the cause's kind, phase, status and UploadGone
                // flag. Forcing S3 to Other turns NeedsPresign off, so a DigestMismatch cause no
                // longer asks for a fresh presign.
                case UploadDigestRejectedException rejected:
                    // A repeated digest rejection must stop retrying and
                    // lands as a server rejection.
                    return Classify(rejected.Cause) with
                    {
                        RetryInLoop = false,
                        S3 = S3UploadFailure.Other,
                        ServerRejected = true,
                        ErrorCode = "digest_rejected_unchanged",
                        DurableErrorCode = "digest_rejected_unchanged",
                    };
                case MultipartCompleteRejectedException completeRejected:
                    // Always a file-scoped IntegrityHeal: the code becomes HealCode and ErrorCode,
                    // and the durable code gets a prefix, so code size_mismatch gives
                    // multipart_complete_size_mismatch. A non-null HealCode makes EscapesLoop
                    // true.
                    return new UploadFailure(
                        RetryInLoop: false,
                        S3UploadFailure.Other,
                        completeRejected.Code,
                        HealScope.File,
                        completeRejected.FileName,
                        UploadGone: false,
                        ServerRejected: false,
                        ClientTelemetry.ErrorKind.IntegrityHeal,
                        ClientTelemetry.UploadPhase.MultipartComplete,
                        HttpStatus: null,
                        completeRejected.Code,
                        "multipart_complete_" + completeRejected.Code);
                case S3UploadException s3:
                    return ClassifyS3(s3);
                case APIClientException api:
                    return ClassifyApi(api);
                case System.Security.Authentication.AuthenticationException:
                    return Plain(ex, ClientTelemetry.ErrorKind.Tls);
                case TaskCanceledException:
                    // Before OperationCanceled: a HttpClient timeout is
                    // "timeout" and retryable, not "cancelled".
                    return Plain(ex, ClientTelemetry.ErrorKind.Timeout,
                        retryInLoop: true,
                        durableErrorCode: "timeout");
                case OperationCanceledException:
                    return Plain(ex, ClientTelemetry.ErrorKind.Cancelled,
                        durableErrorCode: "cancelled");
                // HttpRequestException.StatusCode is nullable, so HttpStatus stays null when the
                // exception carries no status.
                case HttpRequestException http:
                {
                    // A TLS failure wrapped in the request exception keeps
                    // its TLS kind; everything else is a network failure.
                    return Plain(ex, http.InnerException
                    is System.Security.Authentication.AuthenticationException
                    ? ClientTelemetry.ErrorKind.Tls
                    : ClientTelemetry.ErrorKind.Network,
                    retryInLoop: true,
                    httpStatus: (long?)http.StatusCode,
                    durableErrorCode: "network");
                }
                // Local file access failures are reported as Disk and are not retried in the loop.
                case IOException or UnauthorizedAccessException:
                    return Plain(ex, ClientTelemetry.ErrorKind.Disk);
                default:
                {
                    // Unrecognised types borrow only the kind and phase of their inner exception;
                    // retry, heal and status fields keep Plain's defaults. ErrorCode names the
                    // outer type, so an unknown wrapper around a TaskCanceledException reports
                    // Timeout but is not retried.
                    Exception inner = ex.InnerException;
                    UploadFailure innerPolicy = inner != null && inner != ex
                        ? Classify(inner) : null;
                    return Plain(ex,
                        innerPolicy?.ErrorKind
                            ?? ClientTelemetry.ErrorKind.Unknown,
                        phase: innerPolicy?.Phase
                            ?? ClientTelemetry.UploadPhase.Local);
                }
            }
        }

        static UploadFailure ClassifyS3(S3UploadException s3)
        {
            int status = (int)s3.StatusCode;
            // Only the three listed failures get a dedicated kind. ObjectExists, PayloadTooLarge
            // and Other fall back on status: 500 and above is Http5xx, and anything lower, even a
            // non-4xx value, is Http4xx.
            ClientTelemetry.ErrorKind kind = s3.Failure switch
            {
                S3UploadFailure.PresignRejected
                    => ClientTelemetry.ErrorKind.PresignRejected,
                S3UploadFailure.DigestMismatch
                    => ClientTelemetry.ErrorKind.DigestMismatch,
                S3UploadFailure.NoSuchUpload
                    => ClientTelemetry.ErrorKind.UploadGone,
                _ => status >= 500
                    ? ClientTelemetry.ErrorKind.Http5xx
                    : ClientTelemetry.ErrorKind.Http4xx,
            };
            string body = s3.ResponseBody;
            // ErrorCode names the failure, but the durable code uses only the status.
            // DigestMismatch at 400 therefore gives ErrorCode digest_mismatch and DurableErrorCode
            // s3_400.
            string errorCode = s3.Failure switch
            {
                S3UploadFailure.PresignRejected => "presign_rejected",
                S3UploadFailure.DigestMismatch => "digest_mismatch",
                S3UploadFailure.ObjectExists => "object_exists",
                S3UploadFailure.NoSuchUpload => "upload_gone",
                S3UploadFailure.PayloadTooLarge => "payload_too_large",
                _ => $"s3_{status}",
            };
            // RequestTimeout in any body spelling (XML <Code> element,
            // quoted JSON code, or bare token) is retryable; ordinary
            // object-storage C4xx stays terminal.
            bool requestTimeout = status == 400
                && body != null
                && body.Contains("RequestTimeout",
                    StringComparison.OrdinalIgnoreCase);
            // These statuses recur with the SAME chunk and are
            // deterministic: they count as a server rejection instead of
            // cycling presign+PUT forever.
            bool terminalOther = s3.Failure == S3UploadFailure.DigestMismatch
                || s3.Failure == S3UploadFailure.PayloadTooLarge
                || s3.Failure == S3UploadFailure.Other
                    && status >= 400 && status < 500 && !requestTimeout;
            // Retry covers 5xx, 429 and the 400 RequestTimeout case. Other with 403 is not retried
            // and is ServerRejected; Other with 503 is retried as Http5xx with code s3_503. Phase
            // is MultipartPart only when the exception carries a part number.
            return new UploadFailure(
                RetryInLoop: status >= 500 || status == 429 || requestTimeout,
                s3.Failure,
                HealCode: null,
                HealScope: null,
                HealFile: null,
                UploadGone: s3.Failure == S3UploadFailure.NoSuchUpload,
                ServerRejected: terminalOther,
                kind,
                s3.PartNumber != null
                    ? ClientTelemetry.UploadPhase.MultipartPart
                    : ClientTelemetry.UploadPhase.Local,
                HttpStatus: status,
                errorCode,
                $"s3_{status}");
        }

        static UploadFailure ClassifyApi(APIClientException api)
        {
            int status = api.StatusCode;
            // A session/blocked/version/paused rejection cannot be cured
            // mid-upload: it is never retried in the loop.
            bool serverRejection = api.IsSessionExpired
                || api.IsUpdateRequired || api.IsDeviceOrProfileBlocked
                || api.IsRecordingPaused;
            bool retryInLoop = api.IsRetryable && !serverRejection;
            // Only these three operations can produce a ServerRejected result or count as a
            // device-proof rejection.
            bool uploadScoped = api.Operation is UploadRequestOperation
                or UploadCompleteOperation or MultipartCompleteOperation;
            // The gone state is recognised only on the multipart-complete call. The same code from
            // another operation still maps to kind UploadGone below, but it leaves the UploadGone
            // flag false.
            S3UploadFailure s3Failure = api.Operation is MultipartCompleteOperation
                    && api.Code == "multipart_upload_not_found"
                ? S3UploadFailure.NoSuchUpload
                : S3UploadFailure.Other;
            // Either completion call carries a heal code only when its code is one of the heal codes.
            string healCode = api.Operation is UploadCompleteOperation
                or MultipartCompleteOperation
                && IsHealCode(api.Code)
                    ? api.Code
                    : null;
            // Scope follows the operation: the single upload-complete call heals the segment, and
            // multipart complete heals the whole file. HealFile is left null here.
            HealScope? healScope = healCode != null
                ? api.Operation == UploadCompleteOperation
                    ? HealScope.Segment
                    : HealScope.File
                : null;
            // Arms are ordered: a 401 with a heal code is IntegrityHeal, and 408 is reached only
            // after the 5xx and below-400 checks.
            ClientTelemetry.ErrorKind kind = api switch
            {
                { Code: "multipart_upload_not_found" }
                    => ClientTelemetry.ErrorKind.UploadGone,
                _ when IsHealCode(api.Code)
                    => ClientTelemetry.ErrorKind.IntegrityHeal,
                _ when status == 401 || api.IsSessionExpired
                    => ClientTelemetry.ErrorKind.Auth,
                _ when api.IsUpdateRequired
                    => ClientTelemetry.ErrorKind.UpdateRequired,
                _ when api.IsDeviceOrProfileBlocked || api.IsRecordingPaused
                    => ClientTelemetry.ErrorKind.Blocked,
                _ when status >= 500
                    => ClientTelemetry.ErrorKind.Http5xx,
                _ when status < 400
                    => ClientTelemetry.ErrorKind.Unknown,
                _ when status == 408
                    => ClientTelemetry.ErrorKind.Timeout,
                _ => ClientTelemetry.ErrorKind.Http4xx,
            };
            // Unrecognised operations land in the Local phase.
            ClientTelemetry.UploadPhase phase = api.Operation switch
            {
                UploadRequestOperation => ClientTelemetry.UploadPhase.Request,
                MultipartCompleteOperation
                    => ClientTelemetry.UploadPhase.MultipartComplete,
                UploadCompleteOperation => ClientTelemetry.UploadPhase.Complete,
                _ => ClientTelemetry.UploadPhase.Local,
            };
            // ServerRejected needs an upload-scoped 4xx other than 401 or 426 that is not
            // retryable and carries none of the four rejection flags. For example, upload-complete
            // returning 409 with code conflict, not retryable, gives ServerRejected true, Http4xx,
            // ErrorCode conflict and DurableErrorCode api_409_conflict. An empty code makes
            // ErrorCode the exception type name. A whitespace-only code is kept as ErrorCode,
            // while the durable code falls back to api_{status}.
            bool deviceProofRejected = uploadScoped && api.Code
                is "device_proof_required" or "device_key_mismatch"
                or "device_proof_invalid";
            // Device-proof rejections are not counted as server rejections.
            return new UploadFailure(
                RetryInLoop: retryInLoop,
                s3Failure,
                healCode,
                healScope,
                HealFile: null,
                UploadGone: s3Failure == S3UploadFailure.NoSuchUpload,
                ServerRejected: uploadScoped && status >= 400
                    && status < 500 && status != 401
                    && status != 426 && !serverRejection
                    && !retryInLoop && !deviceProofRejected,
                kind,
                phase,
                HttpStatus: status,
                ErrorCode: string.IsNullOrEmpty(api.Code)
                    ? api.GetType().Name : api.Code,
                string.IsNullOrWhiteSpace(api.Code)
                    ? $"api_{status}"
                    : $"api_{status}_{api.Code}");
        }

        /// <summary>
        /// Returns TRUE when the attempt's multipart state is up for
        /// reset: an InvalidOperationException, or a failure classified as
        /// UploadGone or ServerRejected. Returns FALSE for
        /// MultipartCompleteRejectedException, which propagates untouched.
        /// </summary>
        public static bool RecoveryResetsMultipartState(Exception ex)
        {
            if (ex is MultipartCompleteRejectedException)
                return false;
            // Any InvalidOperationException, including derived types such as
            // ObjectDisposedException, requests a reset without being classified.
            if (ex is InvalidOperationException)
                return true;
            // Failures that are only retryable, such as timeouts or 5xx responses, leave the
            // multipart state in place.
            UploadFailure failure = Classify(ex);
            return failure.UploadGone || failure.ServerRejected;
        }

        /// <summary>
        /// A neutral failure: no heal, not gone, not rejected, S3 set to Other. ErrorCode is the
        /// exception type name, and DurableErrorCode falls back to it when none is given.
        /// </summary>
        static UploadFailure Plain(Exception ex,
            ClientTelemetry.ErrorKind kind, bool retryInLoop = false,
            ClientTelemetry.UploadPhase phase =
                ClientTelemetry.UploadPhase.Local,
            long? httpStatus = null, string durableErrorCode = null)
        {
            return new UploadFailure(retryInLoop,
                S3UploadFailure.Other,
                HealCode: null,
                HealScope: null,
                HealFile: null,
                UploadGone: false,
                ServerRejected: false,
                kind,
                phase,
                httpStatus,
                ErrorCode: ex.GetType().Name,
                DurableErrorCode: durableErrorCode ?? ex.GetType().Name);
        }
    }

    /// <summary>
    /// Carries the file name and server code of a rejected multipart completion; Classify maps it
    /// to a file-scoped IntegrityHeal.
    /// </summary>
    sealed class MultipartCompleteRejectedException : Exception
    {
        public MultipartCompleteRejectedException(string fileName, string code)
            : base($"multipart complete rejected {fileName}: {code}")
        {
            FileName = fileName;
            Code = code;
        }
        public string FileName { get; }
        public string Code { get; }
    }

    /// <summary>
    /// The cause is also passed on as InnerException, but Classify reads the typed Cause property.
    /// </summary>
    sealed class UploadDigestRejectedException : Exception
    {
        public UploadDigestRejectedException(string fileName, S3UploadException cause)
            : base($"digest rejected again for unchanged {fileName}", cause)
        {
            FileName = fileName;
            Cause = cause;
        }
        public string FileName { get; }
        public S3UploadException Cause { get; }
    }

    /// <summary>
    /// Wraps a cause with a recorded error code. Classify uses ErrorCode only when the inner
    /// exception is missing or is the exception itself.
    /// </summary>
    sealed class SegmentFateRecordedException : Exception
    {
        public SegmentFateRecordedException(
            string reason, string errorCode, Exception cause,
            bool countsAsFailedUpload) : base(reason, cause)
        {
            ErrorCode = errorCode;
            CountsAsFailedUpload = countsAsFailedUpload;
        }
        public string ErrorCode { get; }
        public bool CountsAsFailedUpload { get; }
    }

    internal sealed record UploadFileDigest(string Sha256,
        IReadOnlyList<string> PartSha256);
}
