/*
 * Session data bound to snake_case JSON keys through System.Text.Json; string fields default to
 * empty rather than null.
 */
using System.Text.Json.Serialization;

namespace TorvoTec.Auth;

public record UserSessionSummary
{
    [JsonPropertyName("user_id")]
    public string UserId { get; init; } = "";

    [JsonPropertyName("email")]
    public string Email { get; init; } = "";

    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; } = "";

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; init; } = "";

    /// <summary>
    /// Left at default(DateTimeOffset) when the JSON omits expires_at.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; init; }
}
