using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TorvoTec.Sync;

namespace TorvoTec.Upload
{
    /// <summary>
    /// Chooses whether the upload-completion request carries a region
    /// header. Default header = us-east-1; policy "auto" = no header; a
    /// valid region string from the policy is sent verbatim. READ-ONLY:
    /// never repairs or rewrites a region.
    /// </summary>
    public static class UploadCompletionRegion
    {
        /// <summary>
        /// Used whenever no policy value has been applied or the last one was absent or malformed,
        /// so the header defaults to this region.
        /// </summary>
        public const string Default = "us-east-1";
        const string Auto = "auto";
        static volatile string _served;
        /// <summary>
        /// Matches shapes like "us-east-1" or "eu-west-2": two letters, a word, one digit;
        /// "us-gov-west-1" does not match and falls back to the default.
        /// </summary>
        static readonly Regex RegionPattern = new(
            "^[a-z]{2}-[a-z]+-[0-9]$", RegexOptions.Compiled);

        static string Effective => _served ?? Default;

        /// <summary>null when auto: send no header at all.</summary>
        public static string HeaderValue =>
            Effective == Auto ? null : Effective;

        /// <summary>
        /// Applies the upload_policy completion_region key: a valid region
        /// or "auto" replaces the cache; an absent or malformed value falls
        /// back to the default. Logs only when the applied value changes.
        /// </summary>
        public static void Apply(DesktopUploadPolicy upload)
        {
            string next = null;
            // Case and surrounding spaces are ignored, so " US-EAST-1 " is accepted as
            // "us-east-1".
            string raw = upload?.CompletionRegion?.Trim().ToLowerInvariant();
            if (raw != null && (raw == Auto || RegionPattern.IsMatch(raw)))
                next = raw;
            // A rejected value clears the cache rather than keeping the previous region, so bad
            // policy input always reverts to the default.
            _served = next;
            string c = next == null ? "absent" : "region=" + next;
            // The description is compared instead of the region so repeated applies of the same
            // policy log once; absent and malformed both read "absent".
            if (!string.Equals(_lastAppliedDescription, c,
                StringComparison.Ordinal))
            {
                _lastAppliedDescription = c;
                IxvetoLog.Upload("completion region policy applied "
                    + c + " (default " + Default
                    + "; auto sends no header)");
            }
        }

        /// <summary>
        /// Restores both fields together so a following Apply of an absent policy does not log.
        /// </summary>
        internal static void ResetForTest()
        {
            _served = null;
            _lastAppliedDescription = "absent";
        }

        static volatile string _lastAppliedDescription = "absent";
    }

    internal sealed record UploadFailure(bool RetryInLoop,
        S3UploadFailure S3, string HealCode, HealScope? HealScope,
        string HealFile, bool UploadGone, bool ServerRejected,
        ClientTelemetry.ErrorKind ErrorKind,
        ClientTelemetry.UploadPhase Phase, long? HttpStatus,
        string ErrorCode, string DurableErrorCode)
    {
        /// <summary>
        /// These failures mean the presigned URL or multipart upload can no longer be used, so the
        /// next attempt must fetch a new presign.
        /// </summary>
        public bool NeedsPresign =>
            S3 is S3UploadFailure.PresignRejected
            or S3UploadFailure.DigestMismatch
            or S3UploadFailure.NoSuchUpload;
        /// <summary>
        /// True when the in-loop retry cannot cure the failure and control must leave the loop to
        /// re-presign, heal or restart the upload.
        /// </summary>
        public bool EscapesLoop =>
            NeedsPresign || HealCode != null || UploadGone;
    }
}
