using System.Net;
using System.Text.Json;
using ClientTelemetry;
using TorvoTec.Tests.Support;

namespace TorvoTec.Tests.ClientTelemetryTests;

public sealed class TelemetryTests : IDisposable
{
    private readonly string _state = TempDir.New();
    private readonly List<JsonDocument> _sent = new();

    public TelemetryTests()
    {
        Telemetry.ApplyConfig(new TelemetryConfigWire { Level = "standard" }, loggingEnabled: true);
        // Events other parts emitted while no run was started wait in the shared intake; a throwaway
        // run takes them, so each test sees only its own.
        Telemetry.Start(new TelemetryHost("torvotec", "1.2.3", "windows", TempDir.New(), new Uri("http://127.0.0.1:9/"), _ => ValueTask.FromResult<string?>(null)) { SendEnabled = false });
        Telemetry.Stop();
    }

    public void Dispose() => Telemetry.Stop();

    private TelemetryHost Host(Uri ingest, string? token = "tok", HttpMessageHandler? handler = null, bool sendEnabled = true) =>
        new("torvotec", "1.2.3", "windows", _state, ingest, _ => ValueTask.FromResult(token))
        { OsVersion = "10.0", Arch = "x64", HttpHandler = handler, SendEnabled = sendEnabled };

    private HttpMessageHandler Answer(Func<HttpResponseMessage> answer) => new Handler(req =>
    {
        _sent.Add(JsonDocument.Parse(req.Content!.ReadAsStream()));
        return answer();
    });

    private string[] Pending() => Directory.GetFiles(Path.Combine(_state, "outbox", "pending"));

    private static void EmitEnded(string recordingId)
    {
        Telemetry.Emit(Ev.SessionEnded(recordingId, SessionEndReason.User));
        Telemetry.FlushToDisk();
    }

    [Fact]
    public void Events_reach_the_ingest_as_one_batch_with_the_documented_body()
    {
        using var backend = new BackendServer();
        Telemetry.Start(Host(new Uri(backend.BaseUrl, "/v1/batches")));
        Telemetry.SetIdentity("user-1", "device-1");
        Telemetry.Emit(Ev.SessionEnded("rec 1", SessionEndReason.User));
        Telemetry.Emit(Ev.UploadBlocked(BlockReason.Auth));
        Telemetry.Drain(TimeSpan.FromSeconds(10));

        var file = Assert.Single(Directory.GetFiles(Path.Combine(backend.DataDir, "telemetry")));
        var body = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
        Assert.Equal(1, body.GetProperty("schema_version").GetInt32());
        Assert.Equal("torvotec", body.GetProperty("app").GetProperty("name").GetString());
        Assert.Equal("user-1", body.GetProperty("user_id").GetString());
        Assert.Equal("device-1", body.GetProperty("device_id").GetString());
        Assert.Equal(JsonValueKind.Null, body.GetProperty("organization_id").ValueKind);
        Assert.Equal("x64", body.GetProperty("os").GetProperty("arch").GetString());
        Assert.Equal(0, body.GetProperty("health").GetProperty("retries").GetInt64());
        var events = body.GetProperty("events").EnumerateArray().ToList();
        Assert.Equal(new[] { "session.ended", "upload.blocked" }, events.Select(e => e.GetProperty("name").GetString()));
        Assert.Equal(9, events[0].GetProperty("severity").GetInt32());
        Assert.Equal("wide", events[0].GetProperty("kind").GetString());
        Assert.Equal("standard", events[0].GetProperty("gate").GetString());
        Assert.Equal("user", events[0].GetProperty("attrs").GetProperty("end_reason").GetString());
        // An identifier carries no whitespace off the device.
        Assert.Equal("rec_1", events[0].GetProperty("attrs").GetProperty("recording_id").GetString());
        Assert.True(events[1].GetProperty("seq").GetInt64() > events[0].GetProperty("seq").GetInt64());
        Assert.Empty(Pending());
    }

    [Fact]
    public void Events_persist_in_the_outbox_across_a_restart_and_are_sent_later()
    {
        Telemetry.Start(Host(new Uri("http://127.0.0.1:9/v1/batches"), token: null));
        EmitEnded("rec-before-restart");
        Telemetry.Stop();
        Assert.Single(Pending());

        using var backend = new BackendServer();
        Telemetry.Start(Host(new Uri(backend.BaseUrl, "/v1/batches")));
        Telemetry.SetIdentity("user-1", "device-1");
        Telemetry.Drain(TimeSpan.FromSeconds(10));

        var file = Assert.Single(Directory.GetFiles(Path.Combine(backend.DataDir, "telemetry")));
        Assert.Contains("rec-before-restart", File.ReadAllText(file));
        Assert.Empty(Pending());
    }

    [Fact]
    public void Counters_and_distributions_roll_up_into_counters_flushed()
    {
        Telemetry.Start(Host(new Uri("http://ingest.test/v1/batches"), handler: Answer(() => new HttpResponseMessage(HttpStatusCode.Accepted))));
        Telemetry.SetIdentity("user-1", "device-1");
        Count.SessionStart();
        Count.SessionStart();
        Count.SegmentUploadFail(UploadFailReason.Network);
        Observe.MemoryPrivateMb(300);
        Telemetry.Drain(TimeSpan.FromSeconds(10));

        var e = Assert.Single(_sent.Single().RootElement.GetProperty("events").EnumerateArray());
        Assert.Equal("counters.flushed", e.GetProperty("name").GetString());
        var attrs = e.GetProperty("attrs");
        Assert.Equal(2, attrs.GetProperty("counters").GetProperty("session_start").GetInt64());
        Assert.Equal(1, attrs.GetProperty("counters").GetProperty("segment_upload_fail").GetProperty("network").GetInt64());
        Assert.Equal(1, attrs.GetProperty("distributions").GetProperty("memory_private_mb").GetProperty("le_512").GetInt64());
    }

    [Fact]
    public void Accepted_batch_is_deleted_and_other_4xx_deletes_it_as_rejected()
    {
        var status = HttpStatusCode.BadRequest;
        Telemetry.Start(Host(new Uri("http://ingest.test/v1/batches"), handler: Answer(() => new HttpResponseMessage(status))));
        Telemetry.SetIdentity("user-1", "device-1");
        EmitEnded("rec-a");
        Telemetry.Drain(TimeSpan.FromSeconds(10));
        Assert.Empty(Pending());

        status = HttpStatusCode.OK;
        EmitEnded("rec-b");
        Telemetry.Drain(TimeSpan.FromSeconds(10));
        Assert.Empty(Pending());
        // The next accepted batch reports the rejected event; the counters' own batch follows it.
        Assert.Equal(1, _sent[1].RootElement.GetProperty("health").GetProperty("send_rejected").GetInt64());
    }

    [Fact]
    public void Throttled_batch_is_kept_and_held_until_retry_after()
    {
        Telemetry.Start(Host(new Uri("http://ingest.test/v1/batches"), handler: Answer(() =>
        {
            var res = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
            res.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(120));
            return res;
        })));
        Telemetry.SetIdentity("user-1", "device-1");
        EmitEnded("rec-a");
        Telemetry.Drain(TimeSpan.FromSeconds(10));
        Telemetry.Drain(TimeSpan.FromSeconds(10));
        Assert.Single(_sent);
        Assert.Single(Pending());
    }

    [Theory]
    [InlineData(401)]
    [InlineData(500)]
    [InlineData(503)]
    [InlineData(0)] // network error
    public void Failed_send_keeps_the_batch_and_retries_it(int code)
    {
        Telemetry.Start(Host(new Uri("http://ingest.test/v1/batches"), handler: Answer(() =>
            code == 0 ? throw new HttpRequestException("unreachable") : new HttpResponseMessage((HttpStatusCode)code))));
        Telemetry.SetIdentity("user-1", "device-1");
        EmitEnded("rec-a");
        Telemetry.Drain(TimeSpan.FromSeconds(10));
        Assert.Single(Pending());
        Telemetry.Drain(TimeSpan.FromSeconds(10));
        Assert.Equal(2, _sent.Count);
        Assert.Equal(_sent[0].RootElement.GetProperty("batch_id").GetString(), _sent[1].RootElement.GetProperty("batch_id").GetString());
        Assert.Equal(1, _sent[1].RootElement.GetProperty("health").GetProperty("retries").GetInt64());
        Assert.Single(Pending());
    }

    [Theory]
    [InlineData("no-sending")]
    [InlineData("no-user")]
    [InlineData("no-token")]
    [InlineData("sending-turned-off")]
    public void Nothing_is_sent_without_sending_enabled_a_user_and_a_token(string missing)
    {
        Telemetry.Start(Host(new Uri("http://ingest.test/v1/batches"), token: missing == "no-token" ? "" : "tok",
            handler: Answer(() => new HttpResponseMessage(HttpStatusCode.OK)), sendEnabled: missing != "no-sending"));
        if (missing == "sending-turned-off") Telemetry.SetSendEnabled(false);
        Telemetry.SetIdentity(missing == "no-user" ? null! : "user-1", "device-1");
        EmitEnded("rec-a");
        Telemetry.Drain(TimeSpan.FromSeconds(10));
        Assert.Empty(_sent);
        Assert.Single(Pending());
    }

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken ct) => answer(request);
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(answer(request));
    }
}
