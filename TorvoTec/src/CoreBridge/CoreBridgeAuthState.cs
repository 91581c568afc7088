/*
 * Immutable snapshot of sign-in status, serialized with System.Text.Json under snake_case keys; a
 * default instance reads as signed out, with SignedIn false and every nullable field null.
 */
using System.Text.Json.Serialization;
using TorvoTec.Auth;

namespace TorvoTec.CoreBridge;

public sealed record CoreBridgeAuthState
{
    [JsonPropertyName("state")]
    public string State { get; init; } = AuthState.SignedOut.ToString();

    [JsonPropertyName("signed_in")]
    public bool SignedIn { get; init; }

    [JsonPropertyName("session_generation")]
    public int? SessionGeneration { get; init; }

    [JsonPropertyName("user_id")]
    public string? UserId { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    /// <summary>
    /// Kept as a raw JsonElement, so this record does not fix the notice's shape.
    /// </summary>
    [JsonPropertyName("notice")]
    public System.Text.Json.JsonElement? Notice { get; init; }

    [JsonPropertyName("linked_email")]
    public string? LinkedEmail { get; init; }

    [JsonPropertyName("last_error")]
    public string? LastError { get; init; }

    [JsonPropertyName("last_error_code")]
    public string? LastErrorCode { get; init; }
}
