/*
 * Immutable record of the app's name, version and platform, written to JSON under lowercase keys,
 * with the name and version defaulting from AppConfig.
 */
using System.Text.Json.Serialization;

namespace TorvoTec.CoreBridge;

public sealed record CoreBridgeAppState
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = AppConfig.LocalAppName;

    [JsonPropertyName("version")]
    public string Version { get; init; } = AppConfig.AppVersion;

    /// <summary>
    /// Fixed to "windows" unless a caller sets it in an initializer.
    /// </summary>
    [JsonPropertyName("platform")]
    public string Platform { get; init; } = "windows";
}
