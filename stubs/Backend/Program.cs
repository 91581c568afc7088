// Stand-in for the product's backend (README, "Stand-ins"): one minimal-API program serving only
// what the client calls, doing the real work on what it receives. Files live under --data (default: a
// fresh temp folder). Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// Parts of a multipart upload are 64 MiB, over the server's default body limit.
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
var app = builder.Build();
var data = app.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(data);

// Telemetry ingest: each batch is stored under its batch_id, the idempotency key, so a retry of the
// same batch replaces rather than duplicates it.
app.MapPost("/v1/batches", async (HttpRequest req) =>
{
    if (req.Headers.Authorization.ToString() is not { Length: > 7 } auth || !auth.StartsWith("Bearer ")) return Results.Unauthorized();
    using var body = await JsonDocument.ParseAsync(req.Body);
    if (!body.RootElement.TryGetProperty("batch_id", out var id) || !Guid.TryParse(id.GetString(), out var batchId))
        return Results.BadRequest();
    var dir = Directory.CreateDirectory(Path.Combine(data, "telemetry")).FullName;
    await File.WriteAllTextAsync(Path.Combine(dir, batchId.ToString("N") + ".json"), body.RootElement.GetRawText());
    return Results.Accepted();
});

// Update feed: {feed}/releases.{channel}.json and the packages it names, served from the data folder's
// feed/ as the tests lay them out; ranges are honoured so a cut-off download can resume.
app.MapGet("/win/{file}", (string file) =>
{
    var path = Path.Combine(data, "feed", Path.GetFileName(file));
    return File.Exists(path)
        ? Results.File(path, file.EndsWith(".json") ? "application/json" : "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});

// --- Sign-in (a plain stand-in), the desktop functions, and the test's own controls -------------------
// State lives in memory for the process: users by email, codes bound to their PKCE challenge, the tokens
// handed out, devices, consents. Bans, the version floor and the recording pause change only through
// /test/* calls.
var state = new BackendState();

app.MapGet("/auth/v1/authorize", (string redirect_to, string code_challenge, string? code_challenge_method) =>
{
    if (code_challenge_method != "S256") return Results.BadRequest(new { error = "invalid_request" });
    var code = state.IssueCode(state.BrowserUser, code_challenge);
    return Results.Redirect(redirect_to + (redirect_to.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code));
});

app.MapPost("/auth/v1/token", async (HttpRequest req, string grant_type) =>
{
    using var body = await JsonDocument.ParseAsync(req.Body);
    var root = body.RootElement;
    var user = grant_type switch
    {
        "pkce" => state.RedeemCode(Str(root, "auth_code"), Str(root, "code_verifier")),
        "refresh_token" => state.RedeemRefresh(Str(root, "refresh_token")),
        _ => null,
    };
    if (user is null) return Results.Json(new { error = "invalid_grant", error_description = "the grant is not valid" }, statusCode: 400);
    var (access, refresh) = state.IssueTokens(user);
    return Results.Json(new { access_token = access, refresh_token = refresh, expires_in = 3600, token_type = "bearer", user = new { id = user.Id, email = user.Email } });
});

app.MapPost("/functions/v1/desktop-v2-check-version", async (HttpRequest req) =>
{
    using var body = await JsonDocument.ParseAsync(req.Body);
    var floor = state.MinVersion;
    if (floor is not null && Version.TryParse(Str(body.RootElement, "app_version"), out var v) && v < Version.Parse(floor))
        return Results.Json(new { error = new { code = "update_required", message = "this version is below the minimum", min_version = floor } }, statusCode: 426);
    return Results.Json(new { status = "ok" });
});

app.MapPost("/functions/v1/desktop-v2-complete-signin", (HttpRequest req) => state.Authorized(req, user =>
    state.ProfileBans.Contains(user.Email)
        ? Results.Json(new { status = "profile_banned", notice = new { kind = "profile_ban" } })
        : Results.Json(new { status = "ok" })));

app.MapPost("/functions/v1/desktop-v2-register-device", (HttpRequest req) => state.Authorized(req, async user =>
{
    var bytes = await Bytes(req);
    using var body = JsonDocument.Parse(bytes);
    var root = body.RootElement;
    var hardware = Str(root, "hardware_uuid") ?? Str(root, "machine_guid");
    if (hardware is null) return Results.Json(new { error = new { code = "invalid_request", message = "hardware_uuid or machine_guid is required" } }, statusCode: 400);
    var device = state.Devices.GetOrAdd(hardware, _ => new Device(Guid.NewGuid().ToString(), user.Email));
    if (state.DeviceBans.Contains(hardware)) return Results.Json(new { status = "device_banned", device_id = device.Id, notice = new { kind = "device_ban" } });
    if (device.OwnerEmail != user.Email) return Results.Json(new { status = "linked_to_other_user", linked_email = device.OwnerEmail });
    // The key is enrolled only when the body names it and the proof verifies with it over the bytes that arrived.
    var publicKey = Str(root, "public_key");
    var enrolled = publicKey is not null && ProofVerifies(req, user, bytes, Convert.FromBase64String(publicKey));
    if (enrolled) device.PublicKey = publicKey;
    return Results.Json(new { status = "ok", device_id = device.Id, key_status = enrolled ? "enrolled" : "absent" });
}));

app.MapPost("/functions/v1/desktop-v2-consent", (HttpRequest req) => state.Authorized(req, async user =>
{
    using var body = await JsonDocument.ParseAsync(req.Body);
    var type = Str(body.RootElement, "document_type");
    if (type is null || Str(body.RootElement, "document_version") is not { } version) return Results.BadRequest(new { error = new { code = "invalid_request" } });
    state.Consents.Add((user.Email, type, version));
    return Results.Json(new { recorded = true });
}));

app.MapPost("/functions/v1/desktop-v2-sync", (HttpRequest req) => state.Authorized(req, async user =>
{
    using var body = await JsonDocument.ParseAsync(req.Body);
    // A banned device is refused here too, as the device the sync names.
    var hardware = state.Devices.FirstOrDefault(d => d.Value.Id == Str(body.RootElement, "device_id")).Key;
    if (hardware is not null && state.DeviceBans.Contains(hardware))
        return Results.Json(new { error = new { code = "device_banned" } }, statusCode: 403);
    var pause = state.Pause;
    return Results.Json(new
    {
        has_config = true,
        config_version = state.ConfigVersion,
        config = state.Config,
        synced_at = DateTimeOffset.UtcNow,
        next_sync_after_seconds = 90,
        status = "synced",
        recording = new { paused = pause is not null, pause_id = pause?.PauseId, since = pause?.Since },
    });
}));

app.MapPost("/functions/v1/desktop-dashboard", (HttpRequest req) => state.Authorized(req, async user =>
{
    using var body = await JsonDocument.ParseAsync(req.Body);
    var args = body.RootElement.TryGetProperty("params", out var p) ? p : default;
    var envelope = state.EnvelopeOf(user);
    return Str(body.RootElement, "action") switch
    {
        "get_dashboard" => Results.Json(new
        {
            user = new { id = user.Id, email = user.Email },
            devices = state.Devices.Values.Count(d => d.OwnerEmail == user.Email),
            consents = state.Consents.Count(c => c.Email == user.Email),
            recording_paused = state.Pause is not null,
            // The hint says which envelope revision is current; the client fetches it when it differs.
            communications = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("include_communications", out var include)
                && include.ValueKind == JsonValueKind.True ? new { schema_version = 1, revision = envelope.Revision } : null,
        }),
        "get_communications" => Results.Json(envelope),
        // Recorded only for the notice and revision the user is shown now.
        "present_guard_notice" => envelope.GuardNotice is { } notice && notice.Id == Str(args, "notice_id") && notice.Revision == Str(args, "content_revision")
            ? Results.Json(new { presented = state.Present(user, notice) })
            : Results.Json(new { error = new { code = "notice_not_found" } }, statusCode: 404),
        "get_referral" => Results.Json(new { code = user.Id[..8], referrals = 0 }),
        var other => Results.Json(new { error = new { code = "unknown_action", message = other } }, statusCode: 400),
    };
}));

// Uploads: upload-request hands out presigned URLs to this program's own object store (objects/), one
// PUT for a file under 128 MiB, 64 MiB parts above; a PUT is stored only when its x-amz-checksum-sha256
// matches the bytes; a part PUT answers with its ETag; multipart-complete assembles the parts in order;
// upload-complete checks each object against what was declared and records the segment.
var web = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
const long MultipartThreshold = 128L * 1024 * 1024, PartSize = 64L * 1024 * 1024;
var objects = Directory.CreateDirectory(Path.Combine(data, "objects")).FullName;
string ObjectPath(string key) => Path.Combine(objects, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))));

app.MapPost("/functions/v1/desktop-v2-upload-request", (HttpRequest req) => state.Authorized(req, async user =>
{
    if (state.Fault("upload-request") is { } fault) return fault;
    var bytes = await Bytes(req);
    var body = JsonSerializer.Deserialize<UploadRequestBody>(bytes, web)!;
    if (state.Pause is not null) return Results.Json(new { error = new { code = "recording_paused", message = "recording is paused" } }, statusCode: 409);
    if (state.MinVersion is { } floor && Version.TryParse(body.AppVersion, out var v) && v < Version.Parse(floor))
        return Results.Json(new { error = new { code = "update_required", min_version = floor } }, statusCode: 426);
    // A signed request must verify with the key the device enrolled.
    if (req.Headers.ContainsKey("x-device-signature") &&
        (state.Devices.Values.FirstOrDefault(d => d.Id == body.DeviceId)?.PublicKey is not { } key || !ProofVerifies(req, user, bytes, Convert.FromBase64String(key))))
        return Results.Json(new { error = new { code = "device_proof_invalid" } }, statusCode: 401);
    var targets = body.Files.Select(f =>
    {
        var key = $"{user.Id}/{body.ClientSessionId}/{body.SegmentIndex}/{Path.GetFileName(f.Name)}";
        state.Declared[key] = (f.SizeBytes, f.Sha256);
        if (f.SizeBytes < MultipartThreshold)
            return new UploadTarget(f.Name, key, "single_put", state.Presign(req, new Presigned(key, null, 0)), Checksum(f.Sha256), null, null, null);
        var uploadId = f.UploadId is { } known && state.Uploads.ContainsKey(known) ? known : Guid.NewGuid().ToString("N");
        state.Uploads.TryAdd(uploadId, new ConcurrentDictionary<int, string>());
        var parts = Enumerable.Range(1, (int)((f.SizeBytes + PartSize - 1) / PartSize)).Select(n => new UploadPartTarget(n,
            state.Presign(req, new Presigned(key, uploadId, n)), Checksum(f.PartSha256?.ElementAtOrDefault(n - 1)))).ToList();
        return new UploadTarget(f.Name, key, "multipart", null, null, uploadId, PartSize, parts);
    }).ToList();
    return Results.Json(new { files = targets }, web);
}));

app.MapPut("/objects/{token}", async (string token, HttpRequest req) =>
{
    if (!state.Presigns.TryGetValue(token, out var target))
        return Results.Content("<Error><Code>AccessDenied</Code></Error>", "application/xml", statusCode: 403);
    if (state.Fault(target.UploadId is null ? "put" : "part", target.Part) is { } fault) return fault;
    var body = await Bytes(req);
    if (req.Headers["x-amz-checksum-sha256"].ToString() is { Length: > 0 } sum && sum != Convert.ToBase64String(SHA256.HashData(body)))
        return Results.Content("<Error><Code>BadDigest</Code></Error>", "application/xml", statusCode: 400);
    var etag = "\"" + Convert.ToHexString(MD5.HashData(body)).ToLowerInvariant() + "\"";
    if (target.UploadId is null)
        await File.WriteAllBytesAsync(ObjectPath(target.Key), body);
    else
    {
        await File.WriteAllBytesAsync(ObjectPath(target.Key) + "." + target.UploadId + "." + target.Part, body);
        state.Uploads[target.UploadId][target.Part] = etag;
    }
    state.PutCount.AddOrUpdate($"{target.Key}#{target.Part}", 1, (_, n) => n + 1);
    req.HttpContext.Response.Headers.ETag = etag;
    return Results.Ok();
});

app.MapPost("/functions/v1/desktop-v2-upload-multipart-complete", (HttpRequest req) => state.Authorized(req, async user =>
{
    if (state.Fault("multipart-complete") is { } fault) return fault;
    var body = (await JsonDocument.ParseAsync(req.Body)).RootElement;
    var key = $"{user.Id}/{Str(body, "client_session_id")}/{body.GetProperty("segment_index").GetInt32()}/{Str(body, "file_name")}";
    if (Str(body, "upload_id") is not { } uploadId || !state.Uploads.TryRemove(uploadId, out var etags))
        return Results.Json(new { error = new { code = "multipart_upload_not_found" } }, statusCode: 404);
    var parts = body.GetProperty("parts").EnumerateArray().Select(p => (N: p.GetProperty("part_number").GetInt32(), ETag: Str(p, "etag"))).OrderBy(p => p.N).ToList();
    if (parts.Count != etags.Count || parts.Any(p => !etags.TryGetValue(p.N, out var e) || e != p.ETag))
        return Results.Json(new { error = new { code = "invalid_parts" } }, statusCode: 400);
    await using (var assembled = File.Create(ObjectPath(key)))
        foreach (var (n, _) in parts)
        {
            var part = ObjectPath(key) + "." + uploadId + "." + n;
            await using (var source = File.OpenRead(part)) await source.CopyToAsync(assembled);
            File.Delete(part);
        }
    var size = new FileInfo(ObjectPath(key)).Length;
    if (size != body.GetProperty("expected_size_bytes").GetInt64())
        return Results.Json(new { error = new { code = "size_mismatch" } }, statusCode: 400);
    return Results.Json(new { status = "completed", key, size_bytes = size, etag = "\"" + uploadId + "\"" });
}));

app.MapPost("/functions/v1/desktop-v2-upload-complete", (HttpRequest req) => state.Authorized(req, async user =>
{
    if (state.Fault("upload-complete") is { } fault) return fault;
    var body = (await JsonDocument.ParseAsync(req.Body)).RootElement;
    // A segment recorded while a pause (lifted since) was on is not taken.
    var started = DateTimeOffset.FromUnixTimeMilliseconds(body.GetProperty("started_wall_ms").GetInt64());
    if (state.PastPauses.Any(p => started >= p.Since && started < p.Until))
        return Results.Json(new { error = new { code = "recorded_before_resume" } }, statusCode: 409);
    foreach (var file in body.GetProperty("files").EnumerateArray())
    {
        var key = Str(file, "key")!;
        var path = ObjectPath(key);
        if (!File.Exists(path)) return Results.Json(new { error = new { code = "missing_uploaded_object", message = key } }, statusCode: 409);
        if (!state.Declared.TryGetValue(key, out var declared) || new FileInfo(path).Length != declared.Size)
            return Results.Json(new { error = new { code = "size_mismatch", message = key } }, statusCode: 409);
        await using var stream = File.OpenRead(path);
        if (Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant() != declared.Sha256)
            return Results.Json(new { error = new { code = "hash_metadata_mismatch", message = key } }, statusCode: 409);
    }
    var duration = body.TryGetProperty("claimed_duration_ms", out var d) ? d.GetInt64() : 0;
    var segment = new UploadedSegment(Guid.NewGuid().ToString(), Str(body, "client_session_id")!, body.GetProperty("segment_index").GetInt32(),
        req.Headers["x-upload-region"].ToString(), body.GetProperty("files").EnumerateArray().Select(f => Str(f, "key")!).ToArray());
    state.Segments.Add(segment);
    return Results.Json(new { recording_session_id = segment.ClientSessionId, recording_segment_id = segment.Id, status = "accepted", uploaded_duration_ms = duration, credited_amount_microusd = 0 });
}));

// DNS over HTTPS (JSON API) answered from the test's own table; unknown names are NXDOMAIN. Its field
// names are case-exact ("Status", "Answer"), unlike the web default's camelCase.
var dnsJson = new JsonSerializerOptions();
app.MapGet("/dns-query", (string name) => state.Dns.TryGetValue(name.TrimEnd('.'), out var ip)
    ? Results.Json(new { Status = 0, Answer = new[] { new { name, type = 1, TTL = 60, data = ip } } }, dnsJson)
    : Results.Json(new { Status = 3 }, dnsJson));

app.MapPost("/test/browser-user", (TestUser u) => { state.BrowserUser = state.User(u.Email); return Results.Ok(); });
app.MapPost("/test/ban-profile", (TestUser u) => { state.ProfileBans.Add(u.Email); return Results.Ok(); });
app.MapPost("/test/ban-device", (TestDevice d) => { state.DeviceBans.Add(d.Hardware); return Results.Ok(); });
app.MapPost("/test/version-floor", (TestFloor f) => { state.MinVersion = f.MinVersion; return Results.Ok(); });
app.MapPost("/test/recording-pause", (TestPause p) => { state.SetPause(p.Paused, p.PauseId); return Results.Ok(); });
app.MapPost("/test/config", async (HttpRequest req) =>
{
    using var body = await JsonDocument.ParseAsync(req.Body);
    state.Config = body.RootElement.Clone();
    state.ConfigVersion++;
    return Results.Ok(new { config_version = state.ConfigVersion });
});
// The next `count` calls to an upload step ("upload-request", "put", "part" (of one part number when
// given), "multipart-complete", "upload-complete") answer with this status and error code instead.
app.MapPost("/test/fail", (TestFault f) => { state.Faults[f.Step] = f; return Results.Ok(); });
app.MapGet("/test/segments", () => Results.Json(state.Segments));
app.MapGet("/test/puts", () => Results.Json(state.PutCount));
app.MapGet("/test/object", (string key) => File.Exists(ObjectPath(key)) ? Results.File(ObjectPath(key)) : Results.NotFound());
app.MapPost("/test/dns", (TestDns d) => { state.Dns[d.Name] = d.Address; return Results.Ok(); });
app.MapPost("/test/guard-notice", (TestNotice n) =>
{
    state.GuardNotices.AddOrUpdate(n.Email, _ => new GuardNotice(Guid.NewGuid().ToString(), n.Title, n.Reason, n.Correction, n.EmailHint),
        (_, old) => old with { Title = n.Title, Reason = n.Reason, Correction = n.Correction, EmailHint = n.EmailHint });
    return Results.Ok();
});
app.MapGet("/test/presented", () => Results.Json(state.Presented.Select(p => new { email = p.Email, notice_id = p.NoticeId, revision = p.Revision })));
app.MapGet("/test/consents", () => Results.Json(state.Consents.Select(c => new { email = c.Email, document_type = c.Type, document_version = c.Version })));

app.Run();

static async Task<byte[]> Bytes(HttpRequest req)
{
    using var buffer = new MemoryStream();
    await req.Body.CopyToAsync(buffer);
    return buffer.ToArray();
}

// The device proof: x-device-key-id is the SHA-256 of the key's SPKI, x-device-signature signs
// "ixveto-device-proof/v1\n{user id}\n{x-device-ts}\n{sha256 of the body}" (ECDSA P-256 or RSA PKCS#1, SHA-256).
static bool ProofVerifies(HttpRequest req, User user, byte[] body, byte[] spki)
{
    string keyId = req.Headers["x-device-key-id"].ToString(), ts = req.Headers["x-device-ts"].ToString();
    if (keyId != Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant()) return false;
    var message = Encoding.UTF8.GetBytes($"ixveto-device-proof/v1\n{user.Id.Trim().ToLowerInvariant()}\n{ts}\n{Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant()}");
    try
    {
        var signature = Convert.FromBase64String(req.Headers["x-device-signature"].ToString());
        using var ecdsa = ECDsa.Create();
        try { ecdsa.ImportSubjectPublicKeyInfo(spki, out _); return ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256); }
        catch (CryptographicException) { }
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(spki, out _);
        return rsa.VerifyData(message, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
    catch (FormatException) { return false; }
    catch (CryptographicException) { return false; }
}

static Dictionary<string, string>? Checksum(string? sha256Hex) =>
    sha256Hex is null ? null : new() { ["x-amz-checksum-sha256"] = Convert.ToBase64String(Convert.FromHexString(sha256Hex)) };

static string? Str(JsonElement e, string name) =>
    e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

sealed record User(string Id, string Email);
sealed record Device(string Id, string OwnerEmail) { public string? PublicKey { get; set; } }
sealed record Pause(long PauseId, DateTimeOffset Since);
sealed record TestUser(string Email);
sealed record TestDevice(string Hardware);
sealed record TestFloor(string? MinVersion);
sealed record TestPause(bool Paused, long PauseId);
sealed record TestDns(string Name, string Address);
sealed record TestNotice(string Email, string Title, string Reason, string Correction, string EmailHint);

/// <summary>A guard notice; its revision is a hash of its text, so it changes exactly when the text does.</summary>
sealed record GuardNotice(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("title")] string Title,
    [property: System.Text.Json.Serialization.JsonPropertyName("reason")] string Reason,
    [property: System.Text.Json.Serialization.JsonPropertyName("correction")] string Correction,
    [property: System.Text.Json.Serialization.JsonPropertyName("email_hint")] string EmailHint)
{
    [System.Text.Json.Serialization.JsonPropertyName("revision")]
    public string Revision => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Title}\n{Reason}\n{Correction}\n{EmailHint}")))[..16].ToLowerInvariant();
}

/// <summary>A user's communications envelope (schema 1); its revision follows what it holds.</summary>
sealed record Envelope(
    [property: System.Text.Json.Serialization.JsonPropertyName("owner_user_id")] string OwnerUserId,
    [property: System.Text.Json.Serialization.JsonPropertyName("guard_notice")] GuardNotice? GuardNotice)
{
    [System.Text.Json.Serialization.JsonPropertyName("schema_version")] public int SchemaVersion => 1;
    [System.Text.Json.Serialization.JsonPropertyName("revision")] public string Revision => "r-" + (GuardNotice?.Revision ?? "none");
    [System.Text.Json.Serialization.JsonPropertyName("signups_enabled")] public bool SignupsEnabled => true;
    [System.Text.Json.Serialization.JsonPropertyName("notices")] public object[] Notices => [];
}

sealed record TestFault(string Step, int Status, string? Code, int Count, int? Part = null);
sealed record Presigned(string Key, string? UploadId, int Part);
sealed record UploadRequestFile(string Name, long SizeBytes, string Sha256, List<string>? PartSha256, string? UploadId);
sealed record UploadRequestBody(string ClientSessionId, string? DeviceId, int SegmentIndex, string? AppVersion, List<UploadRequestFile> Files);
sealed record UploadPartTarget(int PartNumber, string Url, Dictionary<string, string>? Headers);
sealed record UploadTarget(string Name, string Key, string Mode, string? Url, Dictionary<string, string>? Headers, string? UploadId, long? PartSizeBytes, List<UploadPartTarget>? Parts);
sealed record UploadedSegment(string Id, string ClientSessionId, int SegmentIndex, string Region, string[] Keys);

sealed class BackendState
{
    public ConcurrentDictionary<string, Presigned> Presigns { get; } = new();
    public ConcurrentDictionary<string, ConcurrentDictionary<int, string>> Uploads { get; } = new();
    public ConcurrentDictionary<string, (long Size, string Sha256)> Declared { get; } = new();
    public ConcurrentDictionary<string, int> PutCount { get; } = new();
    public ConcurrentBag<UploadedSegment> Segments { get; } = new();
    public ConcurrentDictionary<string, TestFault> Faults { get; } = new();

    public string Presign(HttpRequest req, Presigned target)
    {
        var token = Token();
        Presigns[token] = target;
        return $"{req.Scheme}://{req.Host}/objects/{token}";
    }

    /// <summary>The injected answer for this step while its count lasts.</summary>
    public IResult? Fault(string step, int part = 0)
    {
        if (!Faults.TryGetValue(step, out var f) || f.Count <= 0 || f.Part is { } only && only != part) return null;
        Faults[step] = f with { Count = f.Count - 1 };
        return step is "put" or "part"
            ? Results.Content($"<Error><Code>{f.Code}</Code></Error>", "application/xml", statusCode: f.Status)
            : Results.Json(new { error = new { code = f.Code } }, statusCode: f.Status);
    }

    private readonly ConcurrentDictionary<string, User> _users = new();
    private readonly ConcurrentDictionary<string, (User User, string Challenge)> _codes = new();
    private readonly ConcurrentDictionary<string, User> _access = new();
    private readonly ConcurrentDictionary<string, User> _refresh = new();

    public BackendState() => BrowserUser = User("user@example.test");

    public User BrowserUser { get; set; }
    public ConcurrentDictionary<string, Device> Devices { get; } = new();
    public ConcurrentBag<string> ProfileBans { get; } = new();
    public ConcurrentBag<string> DeviceBans { get; } = new();
    public ConcurrentBag<(string Email, string Type, string Version)> Consents { get; } = new();
    public ConcurrentDictionary<string, GuardNotice> GuardNotices { get; } = new();
    /// <summary>Every presentation reported, repeats included.</summary>
    public ConcurrentQueue<(string Email, string NoticeId, string Revision)> Presented { get; } = new();

    public bool Present(User user, GuardNotice notice)
    {
        Presented.Enqueue((user.Email, notice.Id, notice.Revision));
        return true;
    }

    public Envelope EnvelopeOf(User user) => new(user.Id, GuardNotices.GetValueOrDefault(user.Email));
    public ConcurrentDictionary<string, string> Dns { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string? MinVersion { get; set; }
    public Pause? Pause { get; private set; }
    public ConcurrentBag<(DateTimeOffset Since, DateTimeOffset Until)> PastPauses { get; } = new();

    /// <summary>A pause starts now, or the one on is lifted now and kept as a past pause.</summary>
    public void SetPause(bool paused, long pauseId)
    {
        if (!paused && Pause is { } lifted) PastPauses.Add((lifted.Since, DateTimeOffset.UtcNow));
        Pause = paused ? new Pause(pauseId, DateTimeOffset.UtcNow) : null;
    }
    public long ConfigVersion { get; set; } = 1;
    public JsonElement Config { get; set; } = JsonDocument.Parse("""
        {"video":{"bits_per_pixel_per_second":0.1,"min_mbps":1.0,"max_mbps":8.0},"video_source":"served",
         "feature_flags":{"system_audio":false},"recorder_core_source":"global_default","upload_policy":{},
         "masking":{"mode":"default"},"telemetry":{"level":"standard","upload_interval_s":1800},"logging_enabled":true}
        """).RootElement.Clone();

    public User User(string email) => _users.GetOrAdd(email, e => new User(Guid.NewGuid().ToString(), e));

    public string IssueCode(User user, string challenge)
    {
        var code = Token();
        _codes[code] = (user, challenge);
        return code;
    }

    /// <summary>A code is good once, and only with the verifier whose S256 hash it was issued for.</summary>
    public User? RedeemCode(string? code, string? verifier)
    {
        if (code is null || verifier is null || !_codes.TryRemove(code, out var issued)) return null;
        var hash = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return hash == issued.Challenge ? issued.User : null;
    }

    /// <summary>A refresh token is good once: redeeming it rotates the pair.</summary>
    public User? RedeemRefresh(string? refresh) => refresh is not null && _refresh.TryRemove(refresh, out var user) ? user : null;

    public (string Access, string Refresh) IssueTokens(User user)
    {
        var (access, refresh) = (Token(), Token());
        _access[access] = user;
        _refresh[refresh] = user;
        return (access, refresh);
    }

    public async Task<IResult> Authorized(HttpRequest req, Func<User, Task<IResult>> answer)
    {
        var header = req.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && _access.TryGetValue(header[7..], out var user)
            ? await answer(user)
            : Results.Json(new { error = new { code = "unauthorized", message = "a valid session is required" } }, statusCode: 401);
    }

    public Task<IResult> Authorized(HttpRequest req, Func<User, IResult> answer) => Authorized(req, u => Task.FromResult(answer(u)));

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}

