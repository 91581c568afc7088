using System.Net;
using System.Text.Json;
using ClientTelemetry;

namespace TorvoTec.Tests.Support;

/// <summary>
/// Runs code with telemetry started against an ingest that keeps what it is sent, and returns the events the run
/// emitted (events queued before it, while telemetry was not started, are sent first and left out).
/// </summary>
internal static class TelemetryCapture
{
    public static async Task<JsonElement[]> EventsOf(Func<Task> run)
    {
        var sent = new List<string>();
        int before;
        Telemetry.ApplyConfig(new TelemetryConfigWire { Level = "standard" }, loggingEnabled: true);
        Telemetry.Start(new TelemetryHost("torvotec", "1.0.0", "windows", TempDir.New(), new Uri("http://ingest.test/v1/batches"), _ => ValueTask.FromResult<string?>("tok"))
        {
            HttpHandler = new CapturingHandler(sent),
        });
        try
        {
            Telemetry.SetIdentity("user-1", "device-1");
            Telemetry.Drain(TimeSpan.FromSeconds(10));
            lock (sent) before = sent.Count;
            await run();
            Telemetry.Drain(TimeSpan.FromSeconds(10));
        }
        finally
        {
            Telemetry.Stop();
        }
        lock (sent)
            return sent.Skip(before).Select(b => JsonDocument.Parse(b).RootElement).SelectMany(b => b.GetProperty("events").EnumerateArray()).ToArray();
    }

    private sealed class CapturingHandler(List<string> sent) : HttpMessageHandler
    {
        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken ct)
        {
            var body = request.Content!.ReadAsStringAsync(ct).GetAwaiter().GetResult();
            lock (sent) sent.Add(body);
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(Send(request, ct));
    }
}
