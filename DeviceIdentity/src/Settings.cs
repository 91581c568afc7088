namespace DeviceIdentity;

/// <summary>
/// Read-through view of <see cref="DeviceIdentityRuntime.Current"/>: every access reads the settings
/// in force now, so a later Configure is picked up and a missing one fails at first use.
/// </summary>
internal static class Settings
{
    private static DeviceIdentitySettings Current => DeviceIdentityRuntime.Current;

    public static string DeviceKeyName => Current.DeviceKeyName;
    public static string DeviceKeyRsaName => Current.DeviceKeyRsaName;
    public static string PlatformCryptoProviderName => Current.PlatformCryptoProviderName;
    public static string DeviceProofPrefix => Current.DeviceProofPrefix;
    public static string[] DeviceKeyAcknowledgedStatuses => Current.DeviceKeyAcknowledgedStatuses;
    public static TimeSpan EndorsementCertificateBudget => Current.EndorsementCertificateBudget;
    public static TimeSpan HardwareFacetsBudget => Current.HardwareFacetsBudget;
    public static int HardwareFacetsMaxBytes => Current.HardwareFacetsMaxBytes;
    public static int EndorsementCertificateMaxBase64Chars => Current.EndorsementCertificateMaxBase64Chars;
    public static string DeviceAuthDirectory => Current.DeviceAuthDirectory;
    public static string EndorsementCertificateCacheFileName => Current.EndorsementCertificateCacheFileName;
    public static string EndorsementCertificateAttemptMarkerFileName => Current.EndorsementCertificateAttemptMarkerFileName;
    public static string IntelEndorsementCertificateServiceUrl => Current.IntelEndorsementCertificateServiceUrl;
    public static string AmdEndorsementCertificateServiceUrl => Current.AmdEndorsementCertificateServiceUrl;
}

/// <summary>Forwards to the runtime's auth log sink; nothing happens while none is configured.</summary>
internal static class Log
{
    public static void Auth(string message,
        [System.Runtime.CompilerServices.CallerMemberName] string member = "",
        [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) =>
        DeviceIdentityRuntime.AuthSink?.Invoke(message, member, file, line);
}

internal static partial class DeviceKey
{
    private sealed partial class ProviderNotReadyException
    {
        public ProviderNotReadyException(Rung rung, string phase, Exception inner)
            : base($"device key provider not ready rung={Name(rung)} phase={phase}", inner)
        {
            Rung = rung;
            Phase = phase;
        }
    }
}
