namespace DeviceIdentity;

/// <summary>
/// Process wide binding consumed by the device identity core. Configure once at
/// startup before the authentication core is used; settings are read at use time
/// rather than captured at startup.
/// </summary>
public static class DeviceIdentityRuntime
{
    private const string ConfigureFirst =
        "DeviceIdentityRuntime.Configure must run before the device identity core is used";

    /// <summary>
    /// Volatile so a thread that reads after Configure sees the new reference rather than a cached
    /// one; Configure may be called again and later reads pick up the replacement.
    /// </summary>
    private static volatile DeviceIdentitySettings? _settings;
    private static volatile DeviceIdentityLogSink? _auth;

    public static void Configure(DeviceIdentitySettings settings, DeviceIdentityLogSink auth)
    {
        // Both arguments are checked before either field is written, so a null argument leaves the
        // earlier binding intact.
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(auth);
        _settings = settings;
        _auth = auth;
    }

    /// <summary>
    /// Throws until Configure has run, so a missing setup fails at first use instead of returning
    /// null settings.
    /// </summary>
    internal static DeviceIdentitySettings Current =>
        _settings ?? throw new InvalidOperationException(ConfigureFirst);

    /// <summary>
    /// Unlike Current, this returns null before Configure rather than throwing, so callers must
    /// handle a missing sink.
    /// </summary>
    internal static DeviceIdentityLogSink? AuthSink => _auth;
}

/// <summary>
/// Settings consumed by the device identity core.
/// </summary>
public sealed record DeviceIdentitySettings(
    string DeviceKeyName,
    string DeviceKeyRsaName,
    string PlatformCryptoProviderName,
    string DeviceProofPrefix,
    string[] DeviceKeyAcknowledgedStatuses,
    TimeSpan EndorsementCertificateBudget,
    TimeSpan HardwareFacetsBudget,
    TimeSpan CloudMetadataProbeTimeout,
    int HardwareFacetsMaxBytes,
    int EndorsementCertificateMaxBase64Chars,
    string DeviceAuthDirectory,
    string EndorsementCertificateCacheFileName,
    string EndorsementCertificateAttemptMarkerFileName,
    string IntelEndorsementCertificateServiceUrl,
    string AmdEndorsementCertificateServiceUrl);
