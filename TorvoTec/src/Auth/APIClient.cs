using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DesktopUpdates;
using DeviceIdentity;
using TorvoTec.Net;
using TorvoTec.Update;

namespace TorvoTec.Auth;

/// <summary>
/// The app's client for the backend: the auth token endpoints and the desktop functions under
/// <see cref="AppConfig.SupabaseUrl"/>. Every refusal surfaces as an <see cref="APIClientException"/>;
/// a version floor (426 / update_required) is also handed to <see cref="AppUpdates.Heard"/>. The device
/// registration is sent through DeviceIdentity's proof loop, this client being its transport.
/// </summary>
public sealed class APIClient
{
    private static readonly HttpClient Http = new(ResilientDns.CreateHandler()) { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    internal const string UploadRegionHeader = "x-upload-region";

    private volatile string? _accessToken;
    private readonly DeviceProofCalls _proofCalls = new(
        () => DeviceKey.Current!,
        (code, operation, ct) => AuthManager.Instance.ReregisterDeviceAsync(code, operation, ct));

    /// <summary>The bearer for later calls; an empty string clears it.</summary>
    public void SetAccessToken(string token) => _accessToken = string.IsNullOrEmpty(token) ? null : token;

    public Task<SupabaseTokenResponse> RefreshTokenAsync(string refreshToken, CancellationToken ct) =>
        PostAsync<SupabaseTokenResponse>("token-refresh", $"{AppConfig.SupabaseUrl}/auth/v1/token?grant_type=refresh_token",
            new { refresh_token = refreshToken }, bearer: false, ct);

    public Task<SupabaseTokenResponse> ExchangePkceCodeAsync(string code, string verifier) =>
        PostAsync<SupabaseTokenResponse>("token-exchange", $"{AppConfig.SupabaseUrl}/auth/v1/token?grant_type=pkce",
            new { auth_code = code, code_verifier = verifier }, bearer: false, CancellationToken.None);

    public Task<CompleteSignInResponse> CompleteSignInAsync() =>
        PostAsync<CompleteSignInResponse>("complete-signin", AppConfig.CompleteSignInUrl,
            new { platform = "windows", app_version = AppConfig.AppVersion }, bearer: true, CancellationToken.None);

    public async Task<bool> RecordConsentAsync(string documentType, string documentVersion, bool ageConfirmed, string? deviceId)
    {
        var answer = await PostAsync<JsonElement>("consent", AppConfig.ConsentUrl, new
        {
            document_type = documentType,
            document_version = documentVersion,
            age_confirmed = ageConfirmed,
            device_id = deviceId,
        }, bearer: true, CancellationToken.None).ConfigureAwait(false);
        return answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("recorded", out var recorded) && recorded.ValueKind == JsonValueKind.True;
    }

    public Task<JsonElement> PostDashboardActionAsync(string action, object actionParams, CancellationToken ct, TimeSpan? requestTimeout) =>
        PostAsync<JsonElement>("dashboard:" + action, AppConfig.DesktopDashboardUrl,
            new { action, @params = actionParams }, bearer: true, ct, requestTimeout);

    /// <summary>The desktop sync answer as the server sent it (config, recording pause, next sync).</summary>
    internal Task<JsonElement> SyncAsync(string? deviceId, long configVersion, CancellationToken ct) =>
        PostAsync<JsonElement>("sync", AppConfig.DesktopSyncUrl,
            new { device_id = deviceId, config_version = configVersion, app_version = AppConfig.AppVersion, platform = "windows" },
            bearer: true, ct);

    /// <summary>
    /// Registers this device for the user, signed with the device key when one can sign. The signed
    /// body names the key; the unsigned one does not.
    /// </summary>
    public async Task<DeviceCheckResult> RegisterDeviceAsync(string? hwUuid, string platform, string model, string osVersion,
        string hostname, string? machineGuid, string userId, string? publicKeyBase64, string? attestationKind,
        DeviceChipClaim? chip, JsonElement? facets)
    {
        const string operation = "register-device";
        var fields = new Dictionary<string, object?>
        {
            ["hardware_uuid"] = hwUuid,
            ["platform"] = platform,
            ["model"] = model,
            ["os_version"] = osVersion,
            ["hostname"] = hostname,
            ["machine_guid"] = machineGuid,
            ["user_id"] = userId,
            ["app_version"] = AppConfig.AppVersion,
            ["chip_claim"] = chip,
            ["facets"] = facets,
        };
        var unsigned = JsonSerializer.SerializeToUtf8Bytes(fields, Json);
        byte[]? signed = null;
        if (publicKeyBase64 is not null)
        {
            fields["public_key"] = publicKeyBase64;
            fields["attestation_kind"] = attestationKind;
            signed = JsonSerializer.SerializeToUtf8Bytes(fields, Json);
        }
        var sent = await _proofCalls.SendAsync(ProofCall.Registration, operation, userId, unsigned, signed,
            (body, proof, ct) => SendProofAsync(AppConfig.RegisterDeviceUrl, body, proof, ct), CancellationToken.None).ConfigureAwait(false);
        using var response = sent.Response;
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var error = Refusal(operation, response, text);
            error.ProofSigned = sent.Signed;
            throw error;
        }
        var result = JsonSerializer.Deserialize<DeviceCheckResult>(text) ?? throw Refusal(operation, response, text);
        return result with { Signed = sent.Signed, SignedKeyId = sent.Signed ? sent.KeyId : null };
    }

    /// <summary>
    /// Presigned targets for a segment's files, signed with the device key as an upload call once the
    /// key is acknowledged or a proof is demanded.
    /// </summary>
    internal async Task<UploadRequestResponse> RequestUploadAsync(UploadRequestBody body, string? userId, CancellationToken ct)
    {
        const string operation = "desktop-v2-upload-request";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
        var sent = await _proofCalls.SendAsync(ProofCall.Upload, operation, userId, bytes, bytes,
            (b, proof, c) => SendProofAsync(AppConfig.UploadRequestUrl, b, proof, c), ct).ConfigureAwait(false);
        using var response = sent.Response;
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw Refusal(operation, response, text);
        return JsonSerializer.Deserialize<UploadRequestResponse>(text, Json) ?? throw Refusal(operation, response, text);
    }

    internal Task<MultipartCompleteResponse> CompleteMultipartAsync(MultipartCompleteRequest body, CancellationToken ct) =>
        PostAsync<MultipartCompleteResponse>("desktop-v2-upload-multipart-complete", AppConfig.UploadMultipartCompleteUrl, body, bearer: true, ct);

    /// <summary>Records the uploaded segment; the completion region header is left out when the policy says auto.</summary>
    internal Task<UploadCompleteResponse> CompleteUploadAsync(UploadCompleteRequest body, string? region, CancellationToken ct) =>
        PostAsync<UploadCompleteResponse>("desktop-v2-upload-complete", AppConfig.UploadCompleteUrl, body, bearer: true, ct,
            region: region);

    /// <summary>
    /// The version check: 200 is up to date; 426 or update_required is the version floor, which is
    /// also handed to the update routine; anything else is an error with its text.
    /// </summary>
    public static async Task<(UpdateCheckStatus Status, string? Error)> CheckVersionResultAsync()
    {
        try
        {
            await new APIClient().PostAsync<JsonElement>("check-version", AppConfig.CheckVersionUrl,
                new { app_version = AppConfig.AppVersion, platform = "windows" }, bearer: false, CancellationToken.None).ConfigureAwait(false);
            return (UpdateCheckStatus.UpToDate, null);
        }
        catch (APIClientException ex) when (ex.IsUpdateRequired)
        {
            return (UpdateCheckStatus.UpdateRequired, null);
        }
        catch (Exception ex) when (ex is APIClientException or HttpRequestException or TaskCanceledException or JsonException)
        {
            return (UpdateCheckStatus.Error, ex.Message);
        }
    }

    private async Task<T> PostAsync<T>(string operation, string url, object body, bool bearer, CancellationToken ct, TimeSpan? requestTimeout = null,
        string? region = null)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(requestTimeout ?? DefaultRequestTimeout);
        using var request = Request(url, JsonSerializer.SerializeToUtf8Bytes(body, Json), bearer);
        if (region is not null) request.Headers.TryAddWithoutValidation(UploadRegionHeader, region);
        using var response = await Http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw Refusal(operation, response, text);
        return JsonSerializer.Deserialize<T>(text, Json) ?? throw Refusal(operation, response, text);
    }

    /// <summary>
    /// The proof loop's transport: the body the proof signs, with the proof headers, when it signs;
    /// the unsigned body otherwise.
    /// </summary>
    private async Task<ProofSent> SendProofAsync(string url, byte[] body, ProofContext? proof, CancellationToken ct)
    {
        DeviceProof.Headers headers = default;
        var signed = proof is not null && proof.TrySign(out headers);
        if (proof is not null && !signed && proof.MustSign) throw new ProofUnavailableException();
        var request = Request(url, signed ? proof!.SignedBody : body, bearer: true);
        if (signed)
        {
            request.Headers.TryAddWithoutValidation(AppConfig.DeviceKeyIdHeader, headers.KeyId);
            request.Headers.TryAddWithoutValidation(AppConfig.DeviceTimestampHeader, headers.Timestamp);
            request.Headers.TryAddWithoutValidation(AppConfig.DeviceSignatureHeader, headers.Signature);
        }
        var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        return new ProofSent(response, signed, signed ? headers.KeyId : null);
    }

    /// <summary>A JSON POST to a platform host, with the bearer when asked for and one is set.</summary>
    private HttpRequestMessage Request(string url, byte[] body, bool bearer)
    {
        ResilientDns.RegisterEndpointHost(new Uri(url).Host);
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.TryAddWithoutValidation("apikey", AppConfig.SupabasePublishableKey);
        if (bearer && _accessToken is { } token) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>
    /// The refusal as an exception, with the code and message from the body's error object (or the
    /// auth server's flat error fields). A version floor goes to the update routine first.
    /// </summary>
    private static APIClientException Refusal(string operation, HttpResponseMessage response, string body)
    {
        string? code = null, message = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                var error = root.TryGetProperty("error", out var e) ? e : default;
                code = error.ValueKind == JsonValueKind.Object ? Text(error, "code")
                    : error.ValueKind == JsonValueKind.String ? error.GetString() : Text(root, "error_code") ?? Text(root, "code");
                message = (error.ValueKind == JsonValueKind.Object ? Text(error, "message") : null)
                    ?? Text(root, "message") ?? Text(root, "msg") ?? Text(root, "error_description");
            }
        }
        catch (JsonException)
        {
        }
        var exception = new APIClientException(operation, (int)response.StatusCode, body, code, message, response.Headers.RetryAfter?.Delta);
        if (exception.IsUpdateRequired) AppUpdates.Heard(operation, body);
        return exception;
    }

    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

/// <summary>The auth server's session answer.</summary>
public sealed record SupabaseTokenResponse
{
    [JsonPropertyName("access_token")] public string AccessToken { get; init; } = "";
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; init; } = "";
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; init; }
    [JsonPropertyName("user")] public SupabaseUser? User { get; init; }
}

public sealed record SupabaseUser
{
    [JsonPropertyName("id")] public string? Id { get; init; }
    [JsonPropertyName("email")] public string? Email { get; init; }
}

/// <summary>desktop-v2-complete-signin's answer: ok, profile_banned or signup_disabled, with the ban notice.</summary>
public sealed record CompleteSignInResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("notice")] public JsonElement? Notice { get; init; }
}

/// <summary>desktop-v2-register-device's answer, with whether this client signed the request.</summary>
public sealed record DeviceCheckResult
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("device_id")] public string? DeviceId { get; init; }
    [JsonPropertyName("key_status")] public string? KeyStatus { get; init; }
    [JsonPropertyName("notice")] public JsonElement? Notice { get; init; }
    [JsonPropertyName("linked_email")] public string? LinkedEmail { get; init; }
    [JsonIgnore] public bool Signed { get; init; }
    [JsonIgnore] public string? SignedKeyId { get; init; }
}
