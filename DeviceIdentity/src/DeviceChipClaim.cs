using System.Text.Json.Serialization;

namespace DeviceIdentity;

/// <summary>
/// Unsigned claim sent in the <c>DeviceChipClaim</c> bootstrap header and detection
/// telemetry property. This is identity evidence, not an authorization signal.
/// </summary>
public record DeviceChipClaim
{
    /// <summary>
    /// Snake case names fix the JSON shape used in the header and telemetry.
    /// </summary>
    [JsonPropertyName("ek_sha256")]
    public string EkSha256 { get; init; } = "";

    [JsonPropertyName("ek_certificate")]
    public string EkCertificate { get; init; } = "";

    /// <summary>
    /// Defaults to "none" while the other fields default to empty strings.
    /// </summary>
    [JsonPropertyName("source")]
    public string Source { get; init; } = "none";
}
