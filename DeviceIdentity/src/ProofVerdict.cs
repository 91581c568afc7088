/*
 * Reads a 403 or 400 response into a proof verdict. It parses the JSON "error" object, keeps only
 * the four known proof codes, and takes reason and server_time from that object or, where absent,
 * from its "details" object. Any other status, a missing error object, an unknown code or
 * malformed JSON yields null, so callers treat the response as unrelated to the proof.
 */
using System.Text.Json;
using System.Net;
using System.Net.Http;

namespace DeviceIdentity;

// The proof-specific readings of one refused response body.
internal sealed record ProofVerdict(string Code, string? Reason, long? ServerTime)
{
    public const string RequiredCode = "device_proof_required";
    public const string InvalidCode = "device_proof_invalid";
    public const string KeyMismatchCode = "device_key_mismatch";
    public const string MalformedCode = "invalid_device_proof";

    public const string ClockReason = "clock";

    public bool IsRefusal => Code is InvalidCode or KeyMismatchCode or MalformedCode;

    public bool IsDemand => Code == RequiredCode;

    /// <summary>
    /// A clock refusal needs all three parts: the invalid code, reason "clock", and a server time
    /// to learn the offset from.
    /// </summary>
    public bool IsClockRefusalWithServerTime =>
        Code == InvalidCode && Reason == ClockReason && ServerTime is not null;

    public static async Task<ProofVerdict?> ReadAsync(HttpResponseMessage response)
    {
        // The bodies of other statuses are never read.
        if (response.StatusCode is not HttpStatusCode.Forbidden and not HttpStatusCode.BadRequest)
        {
            return null;
        }

        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(body);
            if (!document.RootElement.TryGetProperty("error", out var error) ||
                error.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var code = StringProperty(error, "code");
            if (code is not (InvalidCode or KeyMismatchCode or MalformedCode or RequiredCode))
            {
                return null;
            }

            var reason = StringProperty(error, "reason");
            var serverTime = Int64Property(error, "server_time");
            if (error.TryGetProperty("details", out var details) &&
                details.ValueKind == JsonValueKind.Object)
            {
                // The error's own values win, because ??= fills only what the error object lacked.
                reason ??= StringProperty(details, "reason");
                serverTime ??= Int64Property(details, "server_time");
            }

            return new ProofVerdict(code, reason, serverTime);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? StringProperty(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A fractional number such as 1.5, or a value beyond the long range, gives null instead of
    /// throwing.
    /// </summary>
    private static long? Int64Property(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt64(out var number)
            ? number
            : null;
}
