using System.Net;
using System.Text.Json;
using ClientTelemetry;

namespace TorvoTec.Tests.Support;

/// <summary>
/// Runs code with telemetry started against an ingest that keeps what it is sent, and returns the events the run
/// emitted. Events queued before it, while telemetry was stopped, go to a throwaway ingest first.
/// </summary>
internal static class TelemetryCapture
{
    public static async Task<JsonElement[]> EventsOf(Func<Task> run)
    {
        Start(new List<string>());
        Telemetry.Drain(TimeSpan.FromSeconds(10));
        Telemetry.Stop();
        var sent = new List<string>();
        Start(sent);
        try
        {
            await run();
            Telemetry.Drain(TimeSpan.FromSeconds(10));
        }
        finally
        {
            Telemetry.Stop();
        }
        lock (sent) return sent.Select(b => JsonDocument.Parse(b).RootElement).SelectMany(b => b.GetProperty("events").EnumerateArray()).ToArray();
    }

    private static void Start(List<string> sent)
    {
        Telemetry.ApplyConfig(new TelemetryConfigWire { Level = "standard" }, loggingEnabled: true);
        Telemetry.Start(new TelemetryHost("torvotec", "1.0.0", "windows", TempDir.New(), new Uri("http://ingest.test/v1/batches"), _ => ValueTask.FromResult<string?>("tok"))
        {
            HttpHandler = new CapturingHandler(sent),
        });
        Telemetry.SetIdentity("user-1", "device-1");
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
