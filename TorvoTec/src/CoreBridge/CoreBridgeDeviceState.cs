/*
 * Immutable record holding only an optional device id, written to JSON as "id".
 */
using System.Text.Json.Serialization;

namespace TorvoTec.CoreBridge;

public sealed record CoreBridgeDeviceState
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }
}
