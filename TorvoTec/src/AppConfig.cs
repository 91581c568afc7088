/*
 * Holds the application's fixed names, header and error codes, file names, timing limits and
 * service addresses, as constants or as properties computed at read time. Endpoint properties
 * append a function path to one base address, and the environment-backed values fall back to
 * built-in defaults when the variable is unset. DeviceIdentity and SystemAudio gather many of
 * these values into settings records for other components, creating a new record on each read.
 */
using System.Net.Http;

namespace TorvoTec;

/// <summary>
/// Central constants, endpoints and tunables. Properties built from environment variables are read
/// again on every access, so a change only applies to later reads.
/// </summary>
public static class AppConfig
{
    /// <summary>
    /// Const values are copied into calling code when it is compiled, while the properties further
    /// down are evaluated on each read.
    /// </summary>
    public const string AppName = "ixveto";
    public const int DefaultCaptureFramesPerSecond = 30;
    public const string DeviceKeyName = "Ixveto Device Key v1";
    public const string DeviceKeyRsaName = "Ixveto Device Key v1 RSA";
    /// <summary>
    /// Key storage lookups are matched against this exact provider name, so it must stay spelled as
    /// the platform registers it.
    /// </summary>
    public const string PlatformCryptoProviderName = "Microsoft Platform Crypto Provider";
    public const string DeviceKeyIdHeader = "x-device-key-id";
    public const string DeviceTimestampHeader = "x-device-ts";
    public const string DeviceSignatureHeader = "x-device-signature";
    public const string DeviceProofPrefix = "ixveto-device-proof/v1";
    /// <summary>
    /// DeviceProofInvalidCode and InvalidDeviceProofCode are two different strings, so a check
    /// against one does not match the other.
    /// </summary>
    public const string DeviceProofInvalidCode = "device_proof_invalid";
    public const string DeviceKeyMismatchCode = "device_key_mismatch";
    public const string InvalidDeviceProofCode = "invalid_device_proof";
    public const string DeviceProofRequiredCode = "device_proof_required";
    public const string DeviceProofClockReason = "clock";
    /// <summary>
    /// This byte limit and the base64 character limit below reach their users only through the
    /// DeviceIdentity bundle at the end of the class.
    /// </summary>
    public const int HardwareFacetsMaxBytes = 3072;
    public const int EndorsementCertificateMaxBase64Chars = 4096;
    /// <summary>
    /// The certificate cache and attempt marker file names are passed into the DeviceIdentity
    /// bundle next to DeviceAuthDirectory.
    /// </summary>
    public const string EndorsementCertificateCacheFileName = "ek-cert.der";
    public const string EndorsementCertificateAttemptMarkerFileName = "ek-cert.attempted";
    public const string IntelEndorsementCertificateServiceUrl = "https://ekop.intel.com/ekcertservice/";
    public const string AmdEndorsementCertificateServiceUrl = "https://ftpm.amd.com/pki/aia/";

    /// <summary>
    /// Both names are currently the same text. LocalDataFolderName also sets the folder used by
    /// DeviceAuthDirectory, by SystemAudio and by IxvetoLog's logs, so changing it moves all three.
    /// </summary>
    public static string LocalAppName => "Ixveto";
    public static string LocalDataFolderName => "Ixveto";
    /// <summary>
    /// The Global\ prefix makes the mutex machine-wide, across sessions, while the command pipe is
    /// limited to the current user by its ACL.
    /// </summary>
    public static string MutexName => @"Global\TorvoTec_SingleInstance";
    /// <summary>
    /// These pipe names have no session or user part, so processes can only find each other if they
    /// use the same string.
    /// </summary>
    public static string AppCommandPipeName => "TorvoTecAppCommand";
    public static string OAuthCallbackPipeName => "TorvoTecOAuthCallback";
    public static string UiaProbePipeNamePrefix => "TorvoTecUiaProbe-";
    public static string StartupRunValueName => "TorvoTec";

    /// <summary>
    /// Every function endpoint below is built from this base, so overriding the variable redirects
    /// them all together.
    /// </summary>
    public static string SupabaseUrl => Environment.GetEnvironmentVariable("IXVETO_SUPABASE_URL") ?? "https://auth.recorder.example";
    /// <summary>
    /// The fallback text is used as-is when the variable is unset.
    /// </summary>
    public static string SupabasePublishableKey => Environment.GetEnvironmentVariable("IXVETO_SUPABASE_PUBLISHABLE_KEY") ?? "YOUR_SUPABASE_PUBLISHABLE_KEY";
    public static string CheckVersionUrl => $"{SupabaseUrl}/functions/v1/desktop-v2-check-version";
    /// <summary>
    /// The update feed has its own variable and does not follow the base URL override.
    /// </summary>
    public static string UpdateFeedUrl => Environment.GetEnvironmentVariable("IXVETO_UPDATE_FEED_URL") ?? "https://updates.recorder.example/win";
    public static string DesktopDashboardUrl => $"{SupabaseUrl}/functions/v1/desktop-dashboard";
    public static string AppVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";
    public static string AuthCallbackScheme => "com.ixveto.app";
    /// <summary>
    /// Any value other than "0" turns the fallback on, including an unset variable, "false" or an
    /// empty string.
    /// </summary>
    public static bool EnableCustomSchemeFallback =>
        !string.Equals(Environment.GetEnvironmentVariable("IXVETO_ENABLE_CUSTOM_SCHEME_FALLBACK"), "0", StringComparison.OrdinalIgnoreCase);
    public static string NativeAuthRedirectUrl => Environment.GetEnvironmentVariable("IXVETO_NATIVE_AUTH_REDIRECT_URL") ?? "https://recorder.example/auth/native-callback";
    /// <summary>
    /// The loopback redirect uses a fixed port unless it is overridden, so it depends on that port
    /// being free locally.
    /// </summary>
    public static string LoopbackAuthRedirectUrl => Environment.GetEnvironmentVariable("IXVETO_LOOPBACK_AUTH_REDIRECT_URL") ?? "http://127.0.0.1:57391/auth/callback";
    public static string UploadRequestUrl => $"{SupabaseUrl}/functions/v1/desktop-v2-upload-request";
    public static string UploadCompleteUrl => $"{SupabaseUrl}/functions/v1/desktop-v2-upload-complete";
    public static string UploadMultipartCompleteUrl => $"{SupabaseUrl}/functions/v1/desktop-v2-upload-multipart-complete";
    public static string DesktopSyncUrl => $"{SupabaseUrl}/functions/v1/desktop-v2-sync";
    public static string CompleteSignInUrl => $"{SupabaseUrl}/functions/v1/desktop-v2-complete-signin";
    public static string RegisterDeviceUrl => $"{SupabaseUrl}/functions/v1/desktop-v2-register-device";
    public static string ConsentUrl => $"{SupabaseUrl}/functions/v1/desktop-v2-consent";

    public static string CredentialVaultResource => "com.ixveto.app.auth";
    public static string CredentialVaultKey => "ixveto.auth.session";

    /// <summary>
    /// A new Uri is built on each read, so a malformed override throws from the Uri constructor at
    /// the point of access rather than at startup.
    /// </summary>
    public static Uri TelemetryIngestUrl => new(Environment.GetEnvironmentVariable("IXVETO_TELEMETRY_INGEST_URL") ?? "https://telemetry.recorder.example/v1/batches");

    public static int ClipDurationSeconds => 300;
    public static long MinimumDiskSpaceBytes => 2_000_000_000L;
    /// <summary>
    /// The display count is clamped to at least 1, and the result is never below 2 GB. For example,
    /// 1 display gives max(2e9, 2e9) = 2 GB, 3 displays give 4 GB, and 0 or -5 give 2 GB.
    /// </summary>
    public static long MinimumDiskSpaceBytesForDisplayCount(int displayCount) =>
        Math.Max(MinimumDiskSpaceBytes, Math.Max(displayCount, 1) * 1_000_000_000L + 1_000_000_000L);
    public static int DiskCheckIntervalSeconds => 30;
    public static int CapabilityPrivacyPollIntervalMs
    {
        get
        {
            if (!int.TryParse(
                    Environment.GetEnvironmentVariable("IXVETO_CAPABILITY_PRIVACY_POLL_MS"),
                    out var value))
            {
                return 150;
            }

            // Values under the floor are raised to it (50 becomes 100), and unparsable input falls
            // back to 150, so polling never gets faster than 100 ms.
            return Math.Max(100, value);
        }
    }

    public static int CapabilityPollIntervalMs
    {
        get
        {
            if (!int.TryParse(
                    Environment.GetEnvironmentVariable("IXVETO_CAPABILITY_POLL_MS"),
                    out var value))
            {
                return 500;
            }

            // Same rule with a 250 ms floor and a 500 ms default.
            return Math.Max(250, value);
        }
    }
    /// <summary>
    /// This timeout is in minutes, unlike the seconds and millisecond values around it.
    /// </summary>
    public static int S3UploadTimeoutMinutes => 30;
    /// <summary>
    /// Only the exact string "1" enables this. "true" or " 1" leave it off.
    /// </summary>
    public static bool CaptureDebugLoggingEnabled => string.Equals(Environment.GetEnvironmentVariable("IXVETO_CAPTURE_DEBUG"), "1", StringComparison.Ordinal);
    /// <summary>
    /// A new array on each read, so callers may change their copy without affecting others.
    /// </summary>
    public static int[] BackgroundUploadRetryDelaysSeconds => new[] { 60, 180, 300 };
    /// <summary>
    /// The six delays add up to 109 seconds of waiting across all retries.
    /// </summary>
    public static int[] CaptureRetryDelaysSeconds => new[] { 3, 3, 3, 10, 30, 60 };
    public static int CaptureRetrySettleSeconds => 60;
    public static int MouseThrottleMs => 1;
    /// <summary>
    /// Unlike the poll intervals, zero is allowed here, so an override of 0 turns off the flush
    /// wait.
    /// </summary>
    public static int MouseDeltaFlushMs
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable("IXVETO_MOUSE_DELTA_FLUSH_MS");
            // Negative values clamp to 0; unparsable input gives 8 ms.
            return int.TryParse(raw, out var ms) ? Math.Max(0, ms) : 8;
        }
    }
    /// <summary>
    /// Status strings are compared exactly by whoever reads this list, so the server's spelling
    /// must match.
    /// </summary>
    public static string[] DeviceKeyAcknowledgedStatuses => new[] { "enrolled", "matched", "rotated" };
    public static TimeSpan DeviceKeyBudget => TimeSpan.FromSeconds(3);
    public static TimeSpan EndorsementCertificateBudget => TimeSpan.FromSeconds(3);
    public static TimeSpan HardwareFacetsBudget => TimeSpan.FromMilliseconds(2000);
    public static TimeSpan CloudMetadataProbeTimeout => TimeSpan.FromMilliseconds(200);
    public static int WindowTitlePollMs => 500;
    public static int TextSelectionPollMs => 2000;

    /// <summary>
    /// The three probe deadlines increase as 400, 750 and 1500 ms, and the connect timeout is far
    /// longer at 10 s.
    /// </summary>
    public static int UiaProbeBridgeDeadlineMs => 400;
    public static int UiaProbeForegroundDeadlineMs => 750;
    public static int UiaProbePollDeadlineMs => 1500;
    public static int UiaProbeConnectTimeoutMs => 10_000;
    public static int[] UiaProbeRespawnBackoffSeconds => new[] { 1, 5, 30 };
    public static int UiaProbeSpawnFailureLimit => 3;
    /// <summary>
    /// The death threshold, window and suppression values are all counts or minutes, not the
    /// milliseconds used by the deadlines above.
    /// </summary>
    public static int UiaProbeAppDeathThreshold => 3;
    public static int UiaProbeAppDeathWindowMinutes => 10;
    public static int UiaProbeAppSuppressionMinutes => 30;

    /// <summary>
    /// This resolves to the roaming AppData folder, then LocalDataFolderName, then "auth", and it
    /// is recomputed on every read.
    /// </summary>
    public static string DeviceAuthDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        LocalDataFolderName,
        "auth");

    /// <summary>
    /// Built fresh on each access from the constants above, so it reflects the current AppData
    /// path.
    /// </summary>
    public static DeviceIdentity.DeviceIdentitySettings DeviceIdentity => new(
        DeviceKeyName,
        DeviceKeyRsaName,
        PlatformCryptoProviderName,
        DeviceProofPrefix,
        DeviceKeyAcknowledgedStatuses,
        EndorsementCertificateBudget,
        HardwareFacetsBudget,
        CloudMetadataProbeTimeout,
        HardwareFacetsMaxBytes,
        EndorsementCertificateMaxBase64Chars,
        DeviceAuthDirectory,
        EndorsementCertificateCacheFileName,
        EndorsementCertificateAttemptMarkerFileName,
        IntelEndorsementCertificateServiceUrl,
        AmdEndorsementCertificateServiceUrl);

    /// <summary>
    /// The IXVETO_SYSTEM_AUDIO value is passed through raw, so it may be null. The OS version
    /// string comes from Environment.OSVersion at the moment of the read.
    /// </summary>
    public static SystemAudio.SystemAudioSettings SystemAudio => new(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            LocalDataFolderName),
        "system_audio_probe.json",
        AppVersion,
        Environment.OSVersion.Version.ToString(),
        Environment.GetEnvironmentVariable("IXVETO_SYSTEM_AUDIO"),
        LocalAppName);
}
